using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using Xunit;

namespace GarreMex.Payment.Stripe.Tests;

[Collection("gateway")]
public class CheckoutTests(GatewayFixture app)
{
    HttpResponseMessage Pay(string url, string amount) => app.Http.GetAsync(url + $"pay?amount={amount}&currency=usd").Result;

    [Fact]
    public void PayRegistersTheWebhookAndForwardsToACheckoutSession()
    {
        var url = app.StartProgram();
        var stale = app.Http.PostAsync(app.StandIn.BaseUrl + "/v1/webhook_endpoints",
            new FormUrlEncodedContent([new("url", "http://localhost:1/stale/"), new("enabled_events[0]", "*")])).Result;
        Assert.True(stale.IsSuccessStatusCode);

        var response = Pay(url, "12.50");

        // 12.50 must become 1250 cents, and the stale endpoint posted above must be gone, leaving
        // only the gateway's own URL.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var session = app.StandIn.Objects[response.Headers.Location!.Segments.Last()];
        Assert.Equal((1250, "usd"), ((long)session["amount_total"]!, (string)session["currency"]!));
        Assert.Equal(url + "return?id=" + session["client_reference_id"], (string)session["success_url"]!);
        Assert.Equal([url + "stripe/"], app.StandIn.Of("webhook_endpoint").Select(e => (string)e["url"]!));
    }

    [Theory]
    [InlineData("pay", "Success 12.50 USD")]
    [InlineData("cancel", "Fail 12.50 USD")]
    public void CheckoutResultReachesTheEngine(string choice, string transaction)
    {
        var checkoutPage = Pay(app.Url, "12.50").Headers.Location!;
        var returned = app.Http.PostAsync(checkoutPage + "/" + choice, null).Result.Headers.Location!;

        // The return URL ends in ?id= and the payment id, so the second part of the split is that
        // id.
        var id = returned.Query.Split('=')[1];
        Assert.StartsWith($"transaction {id}: {transaction}", app.Get(returned.ToString()));
    }

    [Fact]
    public void AmountUnderTheMinimumIsRefusedByStripe()
    {
        var sessions = app.StandIn.Of("checkout.session").Count();

        var response = Pay(app.Url, "0.20");

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("Amount must be at least", response.Content.ReadAsStringAsync().Result);
        Assert.Equal(sessions, app.StandIn.Of("checkout.session").Count());
    }
}
