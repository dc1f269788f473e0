// Stand-in of the outside servers that the gateway reaches over HTTPS (not reachable here): Stripe's API and its
// Checkout page, Google's OAuth token endpoint and Firebase Cloud Messaging. Programs reach it through a CONNECT
// proxy (HTTPS_PROXY) that pipes each tunnel to its own TLS endpoint, whose certificate for the three hosts comes
// from a CA made at start and written as PEM (SSL_CERT_FILE). The Stripe objects live in memory.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace StandIns;

public class StandIn
{
    static readonly string[] Hosts = ["api.stripe.com", "oauth2.googleapis.com", "fcm.googleapis.com"];

    /// <summary>Stripe objects by id</summary>
    public readonly ConcurrentDictionary<string, JsonObject> Objects = new();

    /// <summary>Terminal devices by FCM token</summary>
    public readonly ConcurrentDictionary<string, Device> Devices = new();

    readonly ConcurrentDictionary<string, bool> AccessTokens = new();
    readonly ConcurrentDictionary<string, CancellationTokenSource> RunningDevices = new();
    readonly HttpClient Webhooks = new();

    /// <summary>Plain HTTP: the checkout pages, and the API for the device</summary>
    public string BaseUrl = "";

    public static async Task<StandIn> Start(int httpPort, int proxyPort, string caFile)
    {
        var standIn = new StandIn();
        var certificate = MakeCertificate(caFile);
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, httpPort);
            k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate));
        });
        var app = builder.Build();
        standIn.Map(app);
        await app.StartAsync();
        var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        standIn.BaseUrl = addresses.First(a => a.StartsWith("http:"));
        var tlsPort = new Uri(addresses.First(a => a.StartsWith("https:"))).Port;

        var proxy = new TcpListener(IPAddress.Loopback, proxyPort);
        proxy.Start();
        _ = Task.Run(async () =>
        {
            while (true)
                _ = Tunnel(await proxy.AcceptTcpClientAsync(), tlsPort);
        });
        standIn.Add("tml", "terminal.location", new JsonObject { ["display_name"] = "Stand-in store" });
        return standIn;
    }

    static async Task Tunnel(TcpClient client, int tlsPort)
    {
        using var _ = client;
        var stream = client.GetStream();
        var head = new byte[4096];
        int length = 0, read;
        while (!Encoding.ASCII.GetString(head, 0, length).Contains("\r\n\r\n"))
            if ((read = await stream.ReadAsync(head.AsMemory(length))) == 0) return;
            else length += read;
        if (!Encoding.ASCII.GetString(head, 0, length).StartsWith("CONNECT "))
        {
            await stream.WriteAsync("HTTP/1.1 405 Only CONNECT\r\n\r\n"u8.ToArray());
            return;
        }
        // The target named in the CONNECT line is never read, so every tunnel ends at the local
        // TLS endpoint whatever host was asked for.
        await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
        using var server = new TcpClient();
        await server.ConnectAsync(IPAddress.Loopback, tlsPort);
        await Task.WhenAny(stream.CopyToAsync(server.GetStream()), server.GetStream().CopyToAsync(stream));
    }

    static X509Certificate2 MakeCertificate(string caFile)
    {
        var from = DateTimeOffset.UtcNow.AddDays(-1);
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        using var ca = caRequest.CreateSelfSigned(from, from.AddYears(1));
        File.WriteAllText(caFile, ca.ExportCertificatePem());

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + Hosts[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var host in Hosts)
            names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var certificate = request.Create(ca, from, from.AddDays(30), RandomNumberGenerator.GetBytes(8));
        return X509CertificateLoader.LoadPkcs12(certificate.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>Writes a Firebase service-account key (a fresh RSA key) for the program to sign in with</summary>
    public static void WriteFcmKey(string path)
    {
        using var key = RSA.Create(2048);
        File.WriteAllText(path, new JsonObject
        {
            ["type"] = "service_account",
            ["project_id"] = "stand-in-project",
            ["private_key_id"] = NewId(""),
            ["private_key"] = key.ExportPkcs8PrivateKeyPem(),
            ["client_email"] = "gateway@stand-in-project.iam.gserviceaccount.com",
            ["client_id"] = "1",
            ["token_uri"] = "https://oauth2.googleapis.com/token",
        }.ToJsonString());
    }

    static string NewId(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    JsonObject Add(string prefix, string type, JsonObject o)
    {
        o["id"] = NewId(prefix + "_");
        o["object"] = type;
        o["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        o["livemode"] = false;
        o["metadata"] ??= new JsonObject();
        return Objects[(string)o["id"]!] = o;
    }

    public IEnumerable<JsonObject> Of(string type) => Objects.Values.Where(o => (string?)o["object"] == type);

    static IResult Json(JsonNode node, int status = 200) => Results.Content(node.ToJsonString(), "application/json", null, status);

    static IResult Error(string message, string code, int status = 400) => Json(new JsonObject
    {
        ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["code"] = code, ["message"] = message }
    }, status);

    /// <summary>
    /// The minimum here is 50 smallest units for every currency, whereas Stripe's minimum charge
    /// amount differs by currency.
    /// </summary>
    static IResult? AmountTooSmall(long amount, string? currency) => amount < 50
        ? Error($"Amount must be at least 50 cents {currency}", "amount_too_small") : null;

    /// <summary>
    /// All matching objects come back in one page with has_more false, while Stripe pages its lists
    /// with ten items by default.
    /// </summary>
    static IResult List(string url, IEnumerable<JsonObject> items) => Json(new JsonObject
    {
        ["object"] = "list", ["url"] = url, ["has_more"] = false,
        ["data"] = new JsonArray(items.Select(i => i.DeepClone()).ToArray()),
    });

    /// <summary>A Stripe form body (a[b][0]=v) as JSON: lists come as objects with keys 0, 1, …</summary>
    static async Task<JsonObject> Form(HttpRequest request)
    {
        var root = new JsonObject();
        if (request.HasFormContentType)
            foreach (var (key, value) in await request.ReadFormAsync())
            {
                var parts = key.Replace("]", "").Split('[');
                var node = root;
                foreach (var part in parts[..^1])
                    node = (JsonObject)(node[part] ??= new JsonObject());
                node[parts[^1]] = value.ToString();
            }
        return root;
    }

    static JsonArray Values(JsonNode? list) => new(list?.AsObject().Select(p => p.Value!.DeepClone()).ToArray() ?? []);

    void Map(WebApplication app)
    {
        app.MapPost("/v1/checkout/sessions", async (HttpRequest request) =>
        {
            var form = await Form(request);
            var items = form["line_items"]!.AsObject().Select(i => i.Value!).ToList();
            var total = items.Sum(i => long.Parse((string)i["price_data"]!["unit_amount"]!) * long.Parse((string?)i["quantity"] ?? "1"));
            var currency = (string?)items[0]["price_data"]!["currency"];
            var session = new JsonObject
            {
                ["amount_total"] = total, ["amount_subtotal"] = total, ["currency"] = currency,
                ["payment_status"] = "unpaid", ["status"] = "open",
                ["payment_method_types"] = Values(form["payment_method_types"]),
            };
            foreach (var name in new[] { "mode", "success_url", "cancel_url", "client_reference_id" })
                session[name] = form[name]?.DeepClone();
            if (AmountTooSmall(total, currency) is { } error)
                return error;
            Add("cs_test", "checkout.session", session);
            session["url"] = $"{BaseUrl}/checkout/{session["id"]}";
            return Json(session);
        });
        app.MapGet("/checkout/{id}", (string id) => Objects.TryGetValue(id, out var s) ? Results.Content($"""
            <html><body><h1>Pay {(long)s["amount_total"]! / 100m:0.00} {((string?)s["currency"])?.ToUpperInvariant()}</h1>
            <p>{s["status"]}</p>
            <form method="post" action="/checkout/{id}/pay"><button>Pay</button></form>
            <form method="post" action="/checkout/{id}/cancel"><button>Cancel</button></form>
            </body></html>
            """, "text/html") : Results.NotFound());
        app.MapPost("/checkout/{id}/{choice}", async (string id, string choice) =>
        {
            if (!Objects.TryGetValue(id, out var session) || (string?)session["status"] != "open")
                return Results.NotFound();
            var paid = choice == "pay";
            // Cancel expires the session and sends checkout.session.expired at once. On Stripe,
            // leaving by the cancel link only redirects the payer, and the session stays open
            // until it expires.
            session["status"] = paid ? "complete" : "expired";
            session["payment_status"] = paid ? "paid" : "unpaid";
            var ev = Add("evt", "event", new JsonObject
            {
                ["type"] = paid ? "checkout.session.completed" : "checkout.session.expired",
                ["data"] = new JsonObject { ["object"] = session.DeepClone() },
                ["request"] = new JsonObject { ["id"] = null, ["idempotency_key"] = null },
            });
            // Each event goes to every endpoint whatever its enabled_events, with no
            // Stripe-Signature header and one try only. Stripe filters by enabled_events, signs
            // each delivery and retries failed ones.
            foreach (var endpoint in Of("webhook_endpoint").ToList())
                try { await Webhooks.PostAsync((string)endpoint["url"]!, new StringContent(ev.ToJsonString(), Encoding.UTF8, "application/json")); }
                catch (HttpRequestException e) { Console.WriteLine($"webhook {endpoint["url"]}: {e.Message}"); }
            return Results.Redirect((string)session[paid ? "success_url" : "cancel_url"]!);
        });

        IResult Get(string id) => Objects.TryGetValue(id, out var o) ? Json(o) : Error("No such object: " + id, "resource_missing", 404);
        app.MapGet("/v1/events/{id}", Get);
        app.MapGet("/v1/payment_intents/{id}", Get);

        app.MapGet("/v1/webhook_endpoints", () => List("/v1/webhook_endpoints", Of("webhook_endpoint")));
        app.MapPost("/v1/webhook_endpoints", async (HttpRequest request) =>
        {
            var form = await Form(request);
            form["enabled_events"] = Values(form["enabled_events"]);
            form["status"] = "enabled";
            // The created endpoint carries no signing secret, unlike Stripe, which returns one in
            // the create response.
            return Json(Add("we", "webhook_endpoint", form));
        });
        app.MapDelete("/v1/webhook_endpoints/{id}", (string id) => Objects.TryRemove(id, out _)
            ? Json(new JsonObject { ["id"] = id, ["object"] = "webhook_endpoint", ["deleted"] = true })
            : Get(id));

        app.MapPost("/v1/terminal/connection_tokens", () =>
            Json(new JsonObject { ["object"] = "terminal.connection_token", ["secret"] = NewId("pst_test_") }));
        app.MapGet("/v1/terminal/locations", () => List("/v1/terminal/locations", Of("terminal.location")));

        app.MapPost("/v1/payment_intents", async (HttpRequest request) =>
        {
            var intent = await Form(request);
            var amount = long.Parse((string?)intent["amount"] ?? "0");
            if (AmountTooSmall(amount, (string?)intent["currency"]) is { } error)
                return error;
            intent["amount"] = amount;
            intent["amount_received"] = 0;
            intent["payment_method_types"] = Values(intent["payment_method_types"]);
            intent["capture_method"] ??= "automatic";
            intent["status"] = "requires_payment_method";
            return Json(Add("pi", "payment_intent", intent));
        });
        app.MapPost("/v1/payment_intents/{id}/{action}", (string id, string action) =>
        {
            if (!Objects.TryGetValue(id, out var intent))
                return Get(id);
            lock (intent)
            {
                var status = (string)intent["status"]!;
                // Confirm succeeds here with no payment method attached, whereas Stripe refuses to
                // confirm an intent that has none.
                var (from, to) = action switch
                {
                    "confirm" => (new[] { "requires_payment_method", "requires_confirmation" },
                                  (string?)intent["capture_method"] == "manual" ? "requires_capture" : "succeeded"),
                    "capture" => (["requires_capture"], "succeeded"),
                    "cancel" => (["requires_payment_method", "requires_confirmation", "requires_capture"], "canceled"),
                    _ => (Array.Empty<string>(), ""),
                };
                if (!from.Contains(status))
                    return Error($"You cannot {action} this PaymentIntent because it has a status of {status}.", "payment_intent_unexpected_state");
                intent["status"] = to;
                if (to == "succeeded")
                    intent["amount_received"] = intent["amount"]!.DeepClone();
                return Json(intent);
            }
        });

        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            // Any non-empty assertion is accepted, with no check of the JWT's signature or claims
            // as Google makes, and the issued tokens never expire despite expires_in.
            if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer" || string.IsNullOrEmpty(form["assertion"]))
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            var token = NewId("ya29.");
            AccessTokens[token] = true;
            return Results.Json(new { access_token = token, expires_in = 3600, token_type = "Bearer" });
        });
        app.MapPost("/v1/projects/{project}/messages:send", async (HttpRequest request, string project) =>
        {
            if (!AccessTokens.ContainsKey(request.Headers.Authorization.ToString().Replace("Bearer ", "")))
                return Results.Json(new { error = new { code = 401, message = "Request had invalid authentication credentials.", status = "UNAUTHENTICATED" } }, statusCode: 401);
            var message = (await JsonNode.ParseAsync(request.Body))!["message"]!;
            if (!Devices.TryGetValue((string?)message["token"] ?? "", out var device))
                return Results.Json(new { error = new { code = 404, message = "Requested entity was not found.", status = "NOT_FOUND" } }, statusCode: 404);
            device.WakeUp();
            return Results.Json(new { name = $"projects/{project}/messages/{NewId("")}" });
        });

        // (re)starts the terminal device of a gateway's terminal
        app.MapPost("/device", (string gateway, string terminal, bool? nocard) =>
        {
            var stop = new CancellationTokenSource();
            RunningDevices.AddOrUpdate(gateway + terminal, stop, (_, running) => { running.Cancel(); return stop; });
            _ = new Device(this, gateway, terminal, nocard == true).Run(stop.Token);
            return Results.Text($"device of terminal {terminal} started for {gateway}\n");
        });
    }
}
