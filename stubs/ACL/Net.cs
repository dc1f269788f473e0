// Replacement of the ACL library's ACL.Net part (the maker's library is not available): the HTTP request and
// response that the payment engine hands to a gateway, and the MIME type lookup.
using System;
using System.IO;

namespace ACL.Net
{
    public class HttpRequest
    {
        public HttpRequest(System.Net.HttpListenerRequest request, string hostRootUrl)
        {
            Request = request;
            HostRootUrl = hostRootUrl;
            if (request.HasEntityBody)
            {
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
                var text = reader.ReadToEnd();
                ContentText = text.Length == 0 ? null : text;
            }
        }

        private readonly System.Net.HttpListenerRequest Request;

        /// <summary>Last segment of the path</summary>
        public string FileName => Path.GetFileName(Request.Url!.AbsolutePath);

        /// <summary>File name without extension</summary>
        public string CommandName => Path.GetFileNameWithoutExtension(FileName);

        public string? this[string name] => Request.QueryString[name];

        /// <summary>Request body, null when there is none</summary>
        public string? ContentText { get; }

        /// <summary>Absolute URL of the gateway's folder, ending in /</summary>
        public string HostRootUrl { get; }
    }

    public class HttpResponse(string content)
    {
        public string Content = content;
        public string ContentType = "text/html; charset=utf-8";
    }

    public static class MimeTypeMapper
    {
        public static string GetMimeType(string fileName) => MimeTypes.GetMimeType(fileName);
    }
}
