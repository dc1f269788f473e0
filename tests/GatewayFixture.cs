using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarreMex.Payment.Stripe.Tests;

/// <summary>Starts the program once for all tests, the way its start does: Program.Main with listen=</summary>
public class GatewayFixture
{
    public readonly string Url;
    public readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(60) };

    public GatewayFixture()
    {
        Url = $"http://localhost:{FreePort()}/";
        var args = new[] { "SecretKey=sk_test_gateway", "PublicKey=pk_test_gateway", "listen=" + Url };
        new Thread(() => typeof(Gateway).Assembly.EntryPoint!.Invoke(null, [args])) { IsBackground = true }.Start();
        for (int i = 0; i < 100; i++)
        {
            try { Http.GetAsync(Url + "stripe/terminal.css").Result.EnsureSuccessStatusCode(); return; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        throw new Exception("the program did not start listening on " + Url);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public string Get(string path) => Http.GetStringAsync(Url + path).Result;
}

[CollectionDefinition("gateway")]
public class GatewayCollection : ICollectionFixture<GatewayFixture>;
