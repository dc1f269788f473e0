// Stand-in of the payment engine (the host program that loads gateway plug-ins; not available here): the types a
// gateway shares with it, and its test listener that serves one gateway over HTTP.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading;
using ACL.Net;
using GarreMex.Payment.Data;

namespace GarreMex.Payment.Data
{
    public class PaymentInfo
    {
        public decimal Amount;
        public string? Currency;
        public string? Description;
        public string? InvoiceNumber;

        public string? DescriptionWithInvoiceNumber() =>
            InvoiceNumber == null ? Description : $"{Description} {InvoiceNumber}".Trim();
    }
}

namespace GarreMex.Payment
{
    public enum PaymentMethod { CreditCard }

    public enum TransactionState { None, Success, Fail, Complete = Success, Failed = Fail }

    public class TransactionInfo
    {
        public string? TransactionID;
        public string? ID;
        public string? ProviderCode;
        public DateTime Timestamp;
        public TransactionState State;
        public decimal Amount;
        public string? Currency;

        public override string ToString() => $"transaction {ID}: {State} {Amount:0.00} {Currency} ({ProviderCode} {TransactionID}, {Timestamp:u})";
    }

    public class TransactionResult;

    /// <summary>The gateway has handed the payer on; the result comes later by OnTransaction</summary>
    public class TransactionDelegated(string? message) : TransactionResult
    {
        public string? Message = message;
    }

    public class StartPaymentRequest
    {
        public string IdPayment = "";
        public PaymentInfo Info = new();
        public string CallbackUrl = "";
        public string ReturnUrl = "";

        /// <summary>Set by the engine: the gateway calls it with the URL to send the payer to</summary>
        public Func<string, bool> Forward = _ => false;
    }

    public interface IGateway
    {
        string ProviderCode { get; }
        Action<TransactionInfo>? OnTransaction { set; }
        TransactionResult StartPayment(StartPaymentRequest request);
        HttpResponse HandleCallback(HttpRequest request);
    }

    public static class PaymentEngine
    {
        /// <summary>
        /// Serves the gateway under uri + ProviderCode + "/", and the test pages uri + "pay" and uri + "return",
        /// until the process is stopped. Each request runs on its own thread.
        /// </summary>
        public static void TestListen(string uri, IGateway gateway, string? callbackUrl)
        {
            var transactions = new ConcurrentDictionary<string, TransactionInfo>();
            gateway.OnTransaction = t =>
            {
                Console.WriteLine(t);
                if (t.ID != null) transactions[t.ID] = t;
            };
            var gatewayUrl = uri + gateway.ProviderCode + "/";
            var rootPath = new Uri(uri).AbsolutePath;

            var listener = new HttpListener();
            listener.Prefixes.Add(uri);
            listener.Start();
            Console.WriteLine($"listening on {uri}, gateway at {gatewayUrl}");
            while (true)
            {
                var context = listener.GetContext();
                new Thread(() => Serve(context)) { IsBackground = true }.Start();
            }

            void Serve(HttpListenerContext context)
            {
                var response = context.Response;
                HttpResponse? answer = null;
                try
                {
                    var path = context.Request.Url!.AbsolutePath[rootPath.Length..];
                    var query = context.Request.QueryString;
                    if (path.StartsWith(gateway.ProviderCode + "/"))
                        answer = gateway.HandleCallback(new HttpRequest(context.Request, gatewayUrl));
                    else if (path == "pay")
                    {
                        var id = Guid.NewGuid().ToString("N");
                        string? forward = null;
                        gateway.StartPayment(new StartPaymentRequest
                        {
                            IdPayment = id,
                            Info = new PaymentInfo
                            {
                                Amount = decimal.Parse(query["amount"] ?? "0", System.Globalization.CultureInfo.InvariantCulture),
                                Currency = query["currency"],
                                Description = query["description"],
                            },
                            CallbackUrl = callbackUrl ?? gatewayUrl,
                            ReturnUrl = uri + "return?id=" + id,
                            Forward = url => (forward = url) != null,
                        });
                        if (forward != null)
                            response.Redirect(forward);
                        else
                            answer = new HttpResponse("the gateway forwarded nowhere for payment " + id);
                    }
                    else if (path == "return")
                        answer = new HttpResponse(transactions.TryGetValue(query["id"] ?? "", out var t)
                            ? t.ToString() : $"no transaction yet for payment {query["id"]}") { ContentType = "text/plain" };
                    if (answer == null && response.StatusCode != 302)
                        response.StatusCode = 404;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    response.StatusCode = 500;
                    answer = new HttpResponse(e.Message) { ContentType = "text/plain" };
                }
                try
                {
                    var bytes = Encoding.UTF8.GetBytes(answer?.Content ?? "");
                    response.ContentType = answer?.ContentType;
                    response.OutputStream.Write(bytes);
                    response.Close();
                }
                catch (HttpListenerException) { } // the client went away (a device's poll it gave up on)
            }
        }
    }
}
