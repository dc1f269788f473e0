// Stand-in of the headless Android terminal device (the app that drives a Stripe Terminal card reader; not
// available here): long-polls the gateway, loads the screen each command names, discovers and connects a reader,
// and runs payment intents in the Stripe stand-in. An FCM wake-up makes it poll at once.
using System.Text.Json.Nodes;

namespace StandIns;

/// <param name="noCard">the payer walks away: no card is presented</param>
public class Device(StandIn standIn, string gatewayUrl, string terminal, bool noCard = false)
{
    public readonly string Token = "fcm_" + Guid.NewGuid().ToString("N");
    public string? Reader;

    /// <summary>The screen the device shows: the last page it loaded</summary>
    public string Page = "";
    readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    CancellationTokenSource Poll = new();
    string? Screen, PaymentIntent;

    public void WakeUp() => Poll.Cancel();

    public async Task Run(CancellationToken stop)
    {
        standIn.Devices[Token] = this;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await Status("terminalstarted");
                while (!stop.IsCancellationRequested)
                {
                    Poll = CancellationTokenSource.CreateLinkedTokenSource(stop);
                    JsonNode command;
                    try { command = JsonNode.Parse(await Http.GetStringAsync(Url("poll"), Poll.Token))!; }
                    catch (OperationCanceledException) when (!stop.IsCancellationRequested) { continue; } // woken up
                    var screen = (string?)command["url"];
                    if (screen != Screen)
                        Page = await Http.GetStringAsync(Screen = screen, stop);
                    await Do((string)command["name"]!, JsonNode.Parse((string?)command["data"] ?? "null"));
                }
            }
            catch (HttpRequestException e)
            {
                Console.WriteLine($"device {terminal}: {e.Message}");
                await Task.Delay(1000, stop);
            }
        }
    }

    async Task Do(string command, JsonNode? data)
    {
        switch (command)
        {
            case "getfcmtoken":
                await Status("fcmtoken", Token);
                break;
            case "discover":
                await Http.GetStringAsync(Url("getconnectiontoken"));
                var simulate = (bool)data!["simulate"]!;
                var reader = new JsonObject
                {
                    ["deviceID"] = (simulate ? "CHB20SIM" : "STRM") + Random.Shared.Next(100000, 999999),
                    ["deviceName"] = "Stand-in reader",
                    ["deviceType"] = simulate ? "chipper2X" : "stripeM2",
                };
                await Http.PostAsync(Url("readersdiscovered"), new StringContent(new JsonArray(reader).ToJsonString()));
                break;
            case "connect":
                await Status("readerconnected", Reader = (string)data!["serialNumber"]!);
                break;
            case "startpayment":
                var intent = await Stripe("payment_intents", new()
                {
                    ["amount"] = data!["amount"]!.ToString(),
                    ["currency"] = (string)data["currency"]!,
                    ["capture_method"] = "manual",
                    ["payment_method_types[0]"] = "card_present",
                    ["metadata[IDPayment]"] = (string)data["idPayment"]!,
                });
                if (intent["error"] is { } error)
                {
                    await Status("createpaymentintentfailure", null, (string?)error["message"]);
                    break;
                }
                await Status("paymentintentcreated", PaymentIntent = (string)intent["id"]!);
                await Status("readerdisplay", "Insert, tap or swipe card");
                if (!noCard)
                {
                    await Stripe($"payment_intents/{PaymentIntent}/confirm");
                    await Status("capture", PaymentIntent);
                }
                break;
            case "cancelpayment":
                await Stripe($"payment_intents/{PaymentIntent}/cancel");
                await Status("paymentintentvoided", PaymentIntent);
                break;
        }
    }

    async Task<JsonNode> Stripe(string path, Dictionary<string, string>? form = null)
    {
        var response = await Http.PostAsync($"{standIn.BaseUrl}/v1/{path}", new FormUrlEncodedContent(form ?? []));
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    Task Status(string status, string? data = null, string? message = null) => Http.GetStringAsync(
        $"{Url("status")}&status={status}&data={Uri.EscapeDataString(data ?? "")}&message={Uri.EscapeDataString(message ?? "")}");

    string Url(string command) => $"{gatewayUrl}{command}?terminal={terminal}";
}
