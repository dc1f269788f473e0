/*
 * Runs a card-reader session for one Stripe Terminal device by long polling. The device repeatedly
 * asks for "poll", and HandleRequest answers from the private state machine with a JSON Command:
 * getfcmtoken, discover, connect, startpayment, cancelpayment or nop. The device reports progress
 * through "status" and "readersdiscovered", and each report moves State. Every SetState bumps
 * UIVersion and pulses LockObject, which releases a poll blocked in Monitor.Wait. Payments are
 * queued by StartPayment and handed out on the next poll. Captures and voids are turned into
 * TransactionInfo and passed to OnTransaction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ACL;
using ACL.Net;
using FirebaseAdmin.Messaging;
using Newtonsoft.Json;
using Stripe;
using Stripe.Terminal;
using GarreMex.Payment;

namespace GarreMex.Payment.Stripe;

#pragma warning disable CS1591

public class Terminal
{
    //amounts are in cents
    public Terminal(string id, StripeClient client)
    {
        ID = id;
        _Client = client;
        
    }
    
    /// <summary>
    /// Envelope for every poll reply. Data holds the command payload already serialized to a JSON
    /// string, and Url is the UI page with the current version appended.
    /// </summary>
    public class Command(string name, string? data = null, string? url = null)
    {
        [JsonProperty("name")] public string Name = name;
        [JsonProperty("data")] public string? Data = data;
        [JsonProperty("url")] public string? Url = url;
    }

    /// <summary>
    /// Server-side session phases. The setup path goes None, InitFCM, DiscoverReaders,
    /// WaitingForReaders, ReadersFound, ConnectingReader and then Ready, as each poll or status
    /// report advances it.
    /// </summary>
    private enum TerminalState
    {
        None,
        InitFCM,
        DiscoverReaders,
        WaitingForReaders,
        ReadersFound,
        ConnectingReader,
        Ready,
        PaymentInProgress,
        Error,
        PaymentSuccess,
        PaymentFail,
        Updating,
        CancelPayment,
        CancelingPayment
    }

    public string ID;
    private StripeClient _Client;
    public CardReader[] Readers;
    public CardReader CurrentReader;
    /// <summary>
    /// Set by the "fcmtoken" status; StartPayment refuses to run until it is present.
    /// </summary>
    private string FCMToken;
    /// <summary>
    /// Incremented on every SetState. Poll compares it with LastRenderedVersion to decide whether
    /// to block.
    /// </summary>
    private int UIVersion;

    /// <summary>
    /// Write-only to callers; invoked from NotifyTransactionStatusFromPaymentIntent when it is set.
    /// </summary>
    public Action<TransactionInfo> OnTransaction { private get; set; }
    private TerminalState State;
    /// <summary>
    /// Payment queued by StartPayment and consumed once by a poll in Ready, PaymentSuccess or
    /// PaymentFail.
    /// </summary>
    private StartPaymentRequest CurrentPaymentRequest;
    private string RootURL;
    /// <summary>
    /// Version the device last loaded through "ui"; it starts at -1 so the first poll never waits.
    /// </summary>
    private int LastRenderedVersion = -1;

    private static string _CSS;

    private string CurrentMessage;
    private PaymentIntent CurrentPaymentIntent;
    private readonly object LockObject = new object();

    public void StartPayment(string idPayment, decimal amount, string currency)
    {
        // Without a token the device cannot be woken through FCMSender.
        if (FCMToken == null)
            throw new Exception("cannot start payment with terminal not registered with token");
        
        CurrentPaymentRequest = new StartPaymentRequest()
        {
            IDPayment = idPayment,
            Amount = (long)(amount * 100),
            Currency = currency
        };

        // Only queues the request. The "startpayment" command reaches the device on its next poll.
        FCMSender.WakeUp(FCMToken);
    }


    private class StartPaymentRequest
    {
        [JsonProperty("amount")] public long Amount;
        [JsonProperty("idPayment")] public string IDPayment;
        [JsonProperty("currency")] public string Currency;
    }

    private class ConnectReader
    {
        [JsonProperty("serialNumber")] public string SerialNumber;
        [JsonProperty("location")] public string Location;
    }

    private class DiscoverReader
    {
        [JsonProperty("simulate")] public bool Simulate;
    }

    public class CardReader
    {
        [JsonProperty("deviceID")] public string ID;
        [JsonProperty("deviceName")] public string Name;
        [JsonProperty("deviceType")] public string DeviceType;
    }

    public const string TerminalIDParam = "terminal";

    public HttpResponse HandleRequest(HttpRequest request)
    {
        // Snapshot of State taken before dispatch. The poll switch and the wait trace use this
        // copy even if a status request changes State meanwhile.
        var state = State;

        switch (request.CommandName)
        {
            case "manualpay":
            {
                // No amount means nothing is queued, but the same reply is still returned.
                var amountText = request["amount"];
                if (amountText != null)
                {
                    Guid idPayment = Guid.NewGuid();
                    StartPayment(idPayment.ToString(), DecimalFromString(amountText), "usd");
                }
                return new HttpResponse("...");
            }
            
            
            case "ui":
                // Records the version the device is rendering; an unparsable value sets 0.
                int.TryParse(request["v"], out LastRenderedVersion);
                return new HttpResponse(RenderUI());

            case "poll":
                switch (state)
                {
                    case TerminalState.None:
                        // Builds a URL such as "{host}ui?terminal=ID". GetCommandResponse appends
                        // "&v=N" to it, so every command points at the current UI page.
                        RootURL = $"{request.HostRootUrl}ui?{TerminalIDParam}={ID}";
                        Trace.WriteLine("set terminal root url " + RootURL);
                        SetState(TerminalState.InitFCM);
                        return GetCommandResponse("getfcmtoken");
                    
                    case TerminalState.DiscoverReaders:
                        SetState(TerminalState.WaitingForReaders);
                        return GetCommandResponse("discover", new DiscoverReader() 
                            { Simulate = Simulate });
                    
                    case TerminalState.ReadersFound:
                        var location = GetLocation();
                        // Connects to the first reader kept by the "readersdiscovered" filter.
                        var readerSerial = Readers.First().ID;
                        Trace.WriteLine($"connect reader {readerSerial} {location.Id} {location.DisplayName} {(location.Livemode ? "live" : "test")}");

                        SetState(TerminalState.ConnectingReader);
                        return GetCommandResponse("connect", new ConnectReader()
                        {
                            SerialNumber = readerSerial,
                            Location = location.Id
                        });

                    case TerminalState.PaymentSuccess:
                    case TerminalState.PaymentFail:
                    case TerminalState.Ready:
                        // The lock makes sure a queued request is sent once and then cleared, even
                        // with overlapping polls.
                        lock(LockObject)
                        {
                            if(CurrentPaymentRequest != null)
                            {
                                SetState(TerminalState.PaymentInProgress);

                                var result = GetCommandResponse("startpayment", CurrentPaymentRequest);
                                CurrentPaymentRequest = null;
                                return result;
                            }
                        }
                        // With nothing queued, the flow falls through to the wait below.
                        break;
                    
                    case TerminalState.CancelPayment:
                        SetState(TerminalState.CancelingPayment);
                        return GetCommandResponse("cancelpayment"); 
                }

                lock(LockObject)
                {
                    // Waits only when the device already shows the current version. Otherwise it
                    // returns nop at once so the device can pick up the newer page.
                    if (UIVersion == LastRenderedVersion) {
                        Trace.WriteLine($"waiting in poll for state change on {state} with version {UIVersion}");

                        // Monitor.Wait releases LockObject while blocked, which lets SetState take
                        // it and PulseAll. After MaxWaitTime (30 s) it gives up and still answers
                        // nop.
                        if (!Monitor.Wait(LockObject, MaxWaitTime))
                        {
                            Trace.WriteLine($"poll timeout version {UIVersion} [{LastRenderedVersion}]");
                        }
                        else
                        {
                            Trace.WriteLine($"poll pulsed {UIVersion} [{LastRenderedVersion}]");
                        }
                    }

                    return GetCommandResponse("nop");
                }

            case "status":
            {
                var status = request["status"];
                var data = request["data"];
                var message = request["message"];
                Trace.WriteLine($"stripe status terminal {ID}: {status} {data} {message}");

                switch (status)
                {
                    case "terminalstarted":
                        // Device restart: the next poll begins the handshake again with
                        // getfcmtoken.
                        SetState(TerminalState.None);
                        ResetUIState();
                        break;
                    
                    case "readerconnected":
                        // Uses the matching discovered reader, or a bare CardReader holding only
                        // the reported ID.
                        CurrentReader = Readers?.FirstOrDefault(r => r.ID == data) ?? new CardReader() { ID = data };
                        SetState(TerminalState.Ready);
                        break;
                    
                    case "paymentintentcreated":
                        var service = new PaymentIntentService(_Client);
                        // Fetches the intent so its amount can be rendered and used later if it is
                        // voided.
                        CurrentPaymentIntent = service.Get(data);
                        SetState(TerminalState.PaymentInProgress);
                        break;
                    
                    case "readerupdateprogress":
                        SetState(TerminalState.Updating);
                        CurrentMessage = data + "%";
                        break;
                    
                    case "readerupdatefinished":
                        ResetUIState();
                        SetState(TerminalState.Ready);
                        break;
                    
                    case "fcmtoken":
                        FCMToken = data;
                        SetState(TerminalState.DiscoverReaders);
                        break;
                    
                    case "readerfailed":
                        ResetUIState();
                        CurrentReader = null;
                        SetState(TerminalState.Error);
                        break;
                    
                    case "readerdisplay":
                        CurrentMessage = data;
                        // Re-enters the same state only to bump UIVersion and wake pollers, so the
                        // new message is rendered.
                        SetState(State);
                        break;
                    
                    case "paymentintentvoided":
                        if (CurrentPaymentIntent != null)
                        {
                            // Reports the intent as last fetched, without refreshing it from
                            // Stripe.
                            NotifyTransactionStatusFromPaymentIntent(CurrentPaymentIntent);
                            CurrentPaymentIntent = null;
                        }

                        ResetUIState();
                        SetState(TerminalState.Ready);
                        break;
                    
                    case "capture":
                        // True only when the intent ends up "succeeded" (see
                        // CapturePaymentIntent).
                        var captureResult = CapturePaymentIntent(data);
                        CurrentPaymentIntent = null;
                        ResetUIState();
                        SetState(captureResult ? TerminalState.PaymentSuccess : TerminalState.PaymentFail);
                        break;
                    
                    case "createpaymentintentfailure":
                        ResetUIState();
                        SetState(TerminalState.PaymentFail);
                        break;
                    
                    default:
                        // Unknown statuses still bump the version.
                        SetState(State);
                        break;
                }

                return new HttpResponse("ok");
            }

            case "readersdiscovered":
            {
                var readerInfo = request.ContentText;
                Trace.WriteLine("readers: " + readerInfo);
                var readers = JsonConvert.DeserializeObject<CardReader[]>(readerInfo);
                if (State == TerminalState.WaitingForReaders)
                {
                    // Prefers readers whose ID starts with "STRM" and falls back to "CHB20SIM"
                    // ones. If neither exists, Readers becomes empty and the state stays
                    // WaitingForReaders.
                    var validReaders = readers.Where(r => r.ID.StartsWith("STRM")).ToArray();
                    if (validReaders.Length == 0)
                        validReaders = readers.Where(r => r.ID.StartsWith("CHB20SIM")).ToArray();

                    Readers = validReaders;

                    if (validReaders.Any())
                    {
                        Trace.WriteLine("found valid readers: " + validReaders.Length);
                        SetState(TerminalState.ReadersFound);
                    }
                    else
                        Trace.WriteLine("no valid readers found yet");
                }
                else
                {
                    Trace.WriteLine("ignore out of sequence readersdiscovered");
                    // Out-of-sequence reports still bump the version and wake the poll.
                    SetState(State);
                }
                return new HttpResponse("ok");
            }

            case "getconnectiontoken":
                var token = new ConnectionTokenService(_Client).Create(new ConnectionTokenCreateOptions());
                Trace.WriteLine("stripe connection token for terminal " + ID);
                // Tracing is disabled so the connection token secret does not reach the trace log.
                return GetResponse(token, false);
            
            case "_createintent":
                //create intent for testing
                var svc = new PaymentIntentService(_Client);
                // Creates a fixed 123-cent manual-capture intent; the result is discarded and the
                // request falls through to return null.
                svc.Create(new PaymentIntentCreateOptions
                {
                    PaymentMethodTypes = new List<string> { "card_present" },
                    CaptureMethod = "manual",
                    Amount = 123,
                    Currency = "usd",
                    UseStripeSdk = true
                    
                });
                break;
        }

        return null;
    }

    private static TimeSpan MaxWaitTime = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Simulated readers are requested whenever the configured publishable key is a test key.
    /// </summary>
    private static bool Simulate => Config.Default.PublicKey.StartsWith("pk_test_");

    private void SetState(TerminalState state)
    {
        // Increment, assignment and pulse happen under one lock, so a poll that wakes sees the new
        // State and UIVersion together.
        lock(LockObject)
        {
            UIVersion++;
            Trace.WriteLine($"terminal {ID} state {State} -> {state} v{UIVersion}");

            State = state;
            Monitor.PulseAll(LockObject);
        }
    }

    private HttpResponse GetCommandResponse<T>(string command, T result)
        where T : class 
        => GetResponse(new Command(command, result == null ? null : JsonConvert.SerializeObject(result), RootURL + "&v=" + UIVersion.ToString()));

    private HttpResponse GetCommandResponse(string command) => GetCommandResponse<string>(command, null);

    private static HttpResponse GetResponse<T>(T result, bool traceContent = true)
    {
        var json = JsonConvert.SerializeObject(result);
        if (traceContent)
            Trace.WriteLine("response: " + json);

        return new HttpResponse(json);
    }


    /// <summary>
    /// Drops any queued payment. Only when an intent exists does the next poll send
    /// "cancelpayment".
    /// </summary>
    internal void CancelPayment()
    {
        CurrentPaymentRequest = null;
        if (CurrentPaymentIntent != null)
            SetState(TerminalState.CancelPayment);
    }

    private bool CapturePaymentIntent(string id)
    {
        Trace.WriteLine("stripe capture payment intent " + id);
        PaymentIntent resultIntent;
        try
        {
            // Capture uses the intent's own amount.
            resultIntent = new PaymentIntentService(_Client).Capture(id);
        }
        catch (StripeException e)
        {
            // cannot be captured (canceled, expired, already captured): report the intent as it stands
            Trace.WriteLine("stripe capture payment " + id + " failed: " + e.Message);
            // The fallback Get is not itself guarded, so a StripeException from it leaves this
            // method.
            resultIntent = new PaymentIntentService(_Client).Get(id);
        }
        Trace.WriteLine("stripe capture payment " + id + " result " + resultIntent.Status);
        Trace.WriteLine("stripe capture result details: " + JsonConvert.SerializeObject(resultIntent, Formatting.Indented));

        // Card-present details are only logged; the result depends on Status alone.
        var cardPresent = resultIntent.LatestCharge?.PaymentMethodDetails?.CardPresent;
        if (cardPresent != null)
        {

            var name = cardPresent.CardholderName;
            var expiry = cardPresent.ExpMonth.ToString() + "/" + cardPresent.ExpYear.ToString();
            var last4 = cardPresent.Last4;
            Trace.WriteLine($"stripe cardpresent {resultIntent.Id} {resultIntent.AmountReceived} {name} {expiry} {last4} {resultIntent.Status}");
        }

        return NotifyTransactionStatusFromPaymentIntent(resultIntent).State == TransactionState.Complete;
    }

    private TransactionInfo NotifyTransactionStatusFromPaymentIntent(PaymentIntent resultIntent)
    {
        //we should have an id in the metadata
        resultIntent.Metadata.TryGetValue("IDPayment", out var idString);

        var transaction = new TransactionInfo()
        {
            TransactionID = resultIntent.Id,
            ID = idString,
            ProviderCode = null,
            Timestamp = resultIntent.Created,
            State = resultIntent.Status == "succeeded" ? TransactionState.Complete: TransactionState.Failed,
            Amount = resultIntent.AmountReceived / 100m,
            Currency = resultIntent.Currency.ToUpper()
        };

        Trace.WriteLine($"notify trans status {transaction.ID} {transaction.TransactionID} {transaction.Amount} {transaction.Currency} {this.State} [{resultIntent.Status}]");

        ResetUIState();

        if (OnTransaction == null)
            Trace.WriteLine("no ontransaction for notify available");
        else
            OnTransaction(transaction);

        return transaction;
    }

    private void ResetUIState()
    {
        CurrentMessage = null;
    }

    private Location GetLocation()
    {
        var service = new LocationService(_Client);
        var locations = service.List();

        // Takes the first location from the returned list that is not marked deleted; a null
        // Deleted counts as not deleted.
        return locations.FirstOrDefault(l => !(l.Deleted ?? false));
    }

    private static decimal DecimalFromString(string amountText)
    {
        // Parses with invariant culture, so "1,234.50" yields 1234.50 regardless of server locale.
        return decimal.Parse(amountText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Loaded once and cached for all terminals.
    /// </summary>
    private static string CSS => _CSS ?? (_CSS = Gateway.StaticFiles["terminal.css"]);

    private static string Div(string cssClass, string content) =>
        $"<div class='{cssClass}'>{System.Net.WebUtility.HtmlEncode(content)}</div>";

    /// <summary>
    /// Shows the intent amount, for example "USD 12.34" from 1234 cents. It is null when no intent
    /// is held.
    /// </summary>
    private string CurrentAmount => CurrentPaymentIntent == null
        ? null
        : CurrentPaymentIntent.Currency?.ToUpperInvariant() + " " +
          (CurrentPaymentIntent.Amount / 100m).ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Renders the page the device loads through "ui". The state line includes UIVersion so each
    /// render is tied to one version.
    /// </summary>
    private string RenderUI()
    {
        return
            $@"
<html>
<head>
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<style>{CSS}</style>
</head>
<body>
{Div("message", CurrentMessage)}
{Div("amount", CurrentAmount)}
{Div("state", State.ToString() + " " + UIVersion.ToString())}
{StateImage(State)}
{(CanAcceptManualPayment ? ManualPaymentForm : null)}
</body>
</html>";
    }

    private static string StateImage(TerminalState state)
    {
        // Only the three payment outcome states get an icon; every other state renders no image.
        var image = state switch
        {
            TerminalState.PaymentSuccess => "icon-success.svg",
            TerminalState.PaymentFail => "icon-fail.svg",
            TerminalState.PaymentInProgress => "icon-processing.svg",
            _ => null
        };
        if (image == null)
            return null;

        return "<img src='" + image + "' class='stateicon' />";
    }


    /// <summary>
    /// The form appears only when no setup or payment is in progress.
    /// </summary>
    private bool CanAcceptManualPayment => State == TerminalState.Ready;

    /// <summary>
    /// Submits the amount to "manualpay" together with this terminal's ID under TerminalIDParam.
    /// The number input only accepts amounts of at least 1.
    /// </summary>
    private string ManualPaymentForm => 
$@"<form action='manualpay?bla=true'>
<div class='payform'>
<input type='hidden' name='{TerminalIDParam}' value='{ID}' />
<input name='amount' type='number' min='1' step='any' />
<input type='submit' />
</div>
</form>";


}
#pragma warning restore CS1591
