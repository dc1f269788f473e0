/*
 * Drives payments through the gateway's HTTP endpoints and checks the result in two places: the
 * payment intents recorded by the fixture and the simulated device's page. Most tests call
 * StartProgram for a program of their own, so the terminal they start is the only one
 * payviaterminal can pick. The page changes asynchronously, so checks on it go through WaitFor,
 * which polls every 50 ms and throws after 20 s. The collection runs with test parallelization
 * disabled for the whole assembly.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;
using static GarreMex.Payment.Stripe.Tests.GatewayFixture;

namespace GarreMex.Payment.Stripe.Tests;

/// <summary>Each test has a program of its own: payviaterminal takes a gateway's first terminal</summary>
[Collection("gateway")]
public class TerminalTests(GatewayFixture app)
{
    /// <summary>
    /// Blocks until the gateway answers; the JSON holds success and, when paid, idtransaction.
    /// </summary>
    JsonNode PayViaTerminal(string url, string id) =>
        JsonNode.Parse(app.Get(url + $"stripe/payviaterminal?id={id}&amount=5.00&currency=usd"))!;

    /// <summary>
    /// Single throws on zero or several matches, so every test uses payment ids no other test
    /// reuses.
    /// </summary>
    JsonObject IntentOf(string idPayment) =>
        app.StandIn.Of("payment_intent").Single(i => (string?)i["metadata"]!["IDPayment"] == idPayment);

    [Fact]
    public void PayViaTerminalRunsOnTheWokenDevice()
    {
        var url = app.StartProgram();
        // No device has started yet, so the gateway has no terminal and the payment fails.
        Assert.False((bool)PayViaTerminal(url, "NONE")["success"]!);

        var device = app.StartDevice(url, "1");
        WaitFor(() => device.Page.Contains("Ready"));
        Assert.StartsWith("CHB20SIM", device.Reader);

        var watch = Stopwatch.StartNew();
        var answer = PayViaTerminal(url, "A1");
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10)); // the FCM wake-up, not the 30 s poll
        Assert.True((bool)answer["success"]!);
        var intent = IntentOf("A1");
        Assert.Equal((string?)intent["id"], (string?)answer["idtransaction"]);
        // The 5.00 usd request is recorded in minor units: 5.00 × 100 = 500.
        Assert.Equal(("succeeded", 500), ((string)intent["status"]!, (long)intent["amount_received"]!));

        // Two payments sent at once to the same terminal must both succeed.
        var atOnce = new[] { "A2", "A3" }.Select(id => Task.Run(() => PayViaTerminal(url, id))).ToArray();
        Assert.All(atOnce, payment => Assert.True((bool)payment.Result["success"]!));
    }

    [Fact] // the payer walks away
    public void AbandonedPaymentIsCanceledAfterTheWait()
    {
        // This payment was started in the fixture's constructor and answers only after its 300 s
        // wait. The intent must then end canceled and the return page must report Fail.
        Assert.False((bool)JsonNode.Parse(app.AbandonedPayment.Result)!["success"]!);
        WaitFor(() => (string?)IntentOf("GONE")["status"] == "canceled");
        WaitFor(() => app.Get(app.AbandonedUrl + "return?id=GONE").StartsWith("transaction GONE: Fail"));
    }

    [Fact]
    public void ManualPaymentReachesTheEngine()
    {
        var url = app.StartProgram();
        var device = app.StartDevice(url, "1");
        WaitFor(() => device.Page.Contains("Ready"));

        app.Get(url + "stripe/manualpay?terminal=1&amount=8.40");

        WaitFor(() => device.Page.Contains("PaymentSuccess"));
        // 8.40 becomes 840 minor units, and no other test uses that amount, so it picks out this
        // payment's intent.
        var id = (string)app.StandIn.Of("payment_intent").Single(i => (long)i["amount"]! == 840)["metadata"]!["IDPayment"]!;
        Assert.StartsWith($"transaction {id}: Success 8.40 USD", app.Get(url + "return?id=" + id));
    }

    [Fact]
    public void ScreenFollowsTheTerminalStateAndEvents()
    {
        var url = app.StartProgram();
        var device = app.StartDevice(url, "1", noCard: true);
        WaitFor(() => device.Page.Contains("Ready"));
        Assert.Contains("manualpay", device.Page);
        void Status(string status, string data) => app.Get(url + $"stripe/status?terminal=1&status={status}&data={data}");

        app.Get(url + "stripe/manualpay?terminal=1&amount=0.20"); // refused by Stripe
        WaitFor(() => device.Page.Contains("PaymentFail"));
        Assert.Contains("icon-fail.svg", device.Page);
        Assert.DoesNotContain("manualpay", device.Page);

        Status("readerupdateprogress", "40");
        WaitFor(() => device.Page.Contains("Updating"));
        // The update progress is shown as the message, here 40 → "40%"; readerupdatefinished
        // clears it.
        Assert.Contains("<div class='message'>40%</div>", device.Page);
        Status("readerupdatefinished", "");
        WaitFor(() => device.Page.Contains("Ready"));
        Assert.Contains("<div class='message'></div>", device.Page);

        app.Get(url + "stripe/manualpay?terminal=1&amount=7.25");
        WaitFor(() => device.Page.Contains("USD 7.25") && device.Page.Contains("Insert, tap or swipe card"));
        Assert.Contains("PaymentInProgress", device.Page);
        Assert.Contains("icon-processing.svg", device.Page);
        Assert.DoesNotContain("manualpay", device.Page);

        Status("readerfailed", "");
        WaitFor(() => device.Page.Contains("Error"));
        // After readerfailed the Error screen shows an empty message.
        Assert.Equal("", device.Page.Split("<div class='message'>")[1].Split("</div>")[0]);

        // the reader reports a capture for an intent that was canceled meanwhile
        var intent = app.StandIn.Of("payment_intent").Single(i => (long)i["amount"]! == 725);
        // Cancels the intent directly at the payment service, so the capture report below refers
        // to an intent that is no longer payable.
        app.Http.PostAsync($"{app.StandIn.BaseUrl}/v1/payment_intents/{intent["id"]}/cancel", null).Wait();
        Status("capture", (string)intent["id"]!);
        WaitFor(() => device.Page.Contains("PaymentFail"));
        Assert.StartsWith($"transaction {intent["metadata"]!["IDPayment"]}: Fail", app.Get(url + "return?id=" + intent["metadata"]!["IDPayment"]));
    }
}
