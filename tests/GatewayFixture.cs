using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarreMex.Payment.Stripe.Tests;

/// <summary>
/// Starts the stand-ins (Stripe, Google, FCM), points this process at them the way the README points the program
/// (HTTPS_PROXY, SSL_CERT_FILE, read once before the first HTTPS request), then the program itself: Program.Main.
/// </summary>
public class GatewayFixture
{
    public readonly StandIn StandIn;
    public readonly string Url;
    public readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(6) };

    /// <summary>A payviaterminal whose payer walks away, started first: its 300 s wait runs beside the other tests</summary>
    public readonly Task<string> AbandonedPayment;
    public readonly string AbandonedUrl;

    public GatewayFixture()
    {
        var caFile = Path.Combine(Path.GetTempPath(), $"stand-in-ca-{Guid.NewGuid():N}.pem");
        var proxyPort = FreePort();
        Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://127.0.0.1:{proxyPort}");
        setenv("SSL_CERT_FILE", caFile, 1); // OpenSSL reads the process environment, not .NET's copy
        StandIn = StandIn.Start(0, proxyPort, caFile).Result;
        StandIn.WriteFcmKey(Path.Combine(AppContext.BaseDirectory, "stripe-fcm.json"));
        Url = StartProgram();

        AbandonedUrl = StartProgram();
        var device = StartDevice(AbandonedUrl, "1", noCard: true);
        WaitFor(() => device.Page.Contains("Ready"));
        AbandonedPayment = Task.Run(() => Get(AbandonedUrl + "stripe/payviaterminal?id=GONE&amount=5.00&currency=usd"));
    }

    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    /// <summary>Program.Main with listen= on a free port: a gateway of its own, with no terminal yet</summary>
    public string StartProgram()
    {
        var url = $"http://localhost:{FreePort()}/";
        var args = new[] { "SecretKey=sk_test_gateway", "PublicKey=pk_test_gateway", "listen=" + url };
        new Thread(() => typeof(Gateway).Assembly.EntryPoint!.Invoke(null, [args])) { IsBackground = true }.Start();
        WaitFor(() => Http.GetAsync(url + "stripe/terminal.css").ContinueWith(t => t.IsCompletedSuccessfully).Result);
        return url;
    }

    public Device StartDevice(string url, string terminal, bool noCard = false)
    {
        var device = new Device(StandIn, url + "stripe/", terminal, noCard);
        _ = device.Run(CancellationToken.None);
        return device;
    }

    public static void WaitFor(Func<bool> condition)
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); !condition(); Thread.Sleep(50))
            if (DateTime.UtcNow > until)
                throw new TimeoutException();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public string Get(string url) => Http.GetStringAsync(url).Result;
}

[CollectionDefinition("gateway")]
public class GatewayCollection : ICollectionFixture<GatewayFixture>;
