// Starts the stand-ins of Stripe, Google OAuth and FCM until stopped; POST /device on the http port starts a device.
// Arguments: http=PORT proxy=PORT ca=FILE [fcmkey=FILE]
using ACL.Sys;
using StandIns;

var arguments = new AppArguments(args);
var proxyPort = int.Parse(arguments["proxy"] ?? "8001");
var caFile = Path.GetFullPath(arguments["ca"] ?? "stand-in-ca.pem");
await StandIn.Start(int.Parse(arguments["http"] ?? "8000"), proxyPort, caFile);
if (arguments["fcmkey"] is { } keyFile)
    StandIn.WriteFcmKey(keyFile);
Console.WriteLine($"stand-ins ready; start the program with HTTPS_PROXY=http://127.0.0.1:{proxyPort} SSL_CERT_FILE={caFile}");
await Task.Delay(Timeout.Infinite);
