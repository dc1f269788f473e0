/*
 * Two tests against the shared gateway fixture. One checks that the running program serves files
 * under stripe/ with their content type. The other points PAYMENT_STRIPE_CONFIG at a new path and
 * resets Config.Default to null. It expects the first read to write a file with defaults and the
 * second to read an edited file back. It restores both in finally, so later tests in the
 * collection keep the running settings.
 */
using System;
using System.IO;
using Xunit;

namespace GarreMex.Payment.Stripe.Tests;

[Collection("gateway")]
public class StartTests(GatewayFixture app)
{
    [Fact]
    public void ListenerServesStaticFilesWithTheirMimeType()
    {
        var response = app.Http.GetAsync(app.Url + "stripe/icon-success.svg").Result;
        Assert.Equal("image/svg+xml", response.Content.Headers.ContentType!.MediaType);
        Assert.Contains("<svg", response.Content.ReadAsStringAsync().Result);
        Assert.Equal("text/css", app.Http.GetAsync(app.Url + "stripe/terminal.css").Result.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public void ConfigIsCreatedWithDefaultsThenReadBack()
    {
        // A fresh Guid directory means no file exists yet, so the first read must create it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "/Stripe.json");
        var running = Config.Default;
        Environment.SetEnvironmentVariable("PAYMENT_STRIPE_CONFIG", path);
        try
        {
            // Clearing Default makes the next read load from the path in the variable.
            Config.Default = null;
            Assert.Equal("USD", Config.Default!.Currency);
            Assert.Contains("\"Currency\": \"USD\"", File.ReadAllText(path));

            File.WriteAllText(path, """{"SecretKey":"sk_test_file","PublicKey":"pk_test_file","Active":true,"Currency":"EUR"}""");
            Config.Default = null;
            Assert.Equal(("sk_test_file", "pk_test_file", true, "EUR"),
                (Config.Default!.SecretKey, Config.Default.PublicKey, Config.Default.Active, Config.Default.Currency));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PAYMENT_STRIPE_CONFIG", null);
            Config.Default = running;
        }
    }
}
