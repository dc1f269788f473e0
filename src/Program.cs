/*
 * Runs the gateway on its own. It parses the arguments and may replace the configuration with keys
 * given on the command line. When a listen address is given, it hands a new Gateway and the
 * callback URL to the payment engine's test listener.
 */
using ACL.Net;
using ACL.Sys;
using System;
using System.Diagnostics;

namespace GarreMex.Payment.Stripe
{
    class Program
    {
        static void Main(string[] args)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                Trace.Listeners.Add(new ConsoleTraceListener());

            AppArguments appArgs = new(args);

            //Parameters override Config
            var secretKey = appArgs["SecretKey"];
            // The replacement is set before any Gateway is built, so the constructor uses these
            // keys; Currency keeps its default USD.
            if (secretKey != null)
            {
                Config.Default = new Config
                {
                    SecretKey = secretKey,
                    PublicKey = appArgs["PublicKey"],
                    Active = true
                };
            }
            string testUri = appArgs["listen"];
            string callbackUrl = appArgs["callbackUrl"];

            if (testUri != null)
            {
                PaymentEngine.TestListen(testUri,
                                         new Gateway(),
                                         callbackUrl);
            }
        }
    }
}
