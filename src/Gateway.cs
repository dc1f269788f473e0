/*
 * Takes Stripe card payments for the payment engine in two ways: hosted Checkout sessions and
 * in-person terminals. StartPayment makes sure a webhook points at the callback URL, creates a
 * session, forwards the payer to its URL and returns a delegated result. The outcome later reaches
 * HandleCallback as a webhook event, which is re-fetched from Stripe and turned into a
 * TransactionInfo for OnTransaction. HandleCallback also serves static files, routes terminal
 * requests to per-number Terminal objects created on demand, and runs blocking pay-via-terminal
 * requests. The webhook URL cache and its lock are static, so all Gateway instances share them.
 */
using ACL.Net;
using ACL.Sys;
using Newtonsoft.Json;
using Stripe;
using Stripe.Checkout;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GarreMex.Payment.Data;

namespace GarreMex.Payment.Stripe
{
    /// <summary>
    /// TEST https://stripe.com/docs/testing#cards
    /// </summary>
    public class Gateway : IGateway
    {
        /// <summary>
        /// Text file (hard path relative to exe)
        /// </summary>
        public static readonly Cache<string, string> StaticFiles = new(fileName => System.IO.File.ReadAllText(Path.Combine(Tools.ExeDirectory, fileName)));

        /// <summary>
        /// The Stripe Client
        /// </summary>
        private readonly StripeClient _Client;

        /// <summary>
        /// The currency used - defined by Stripe config
        /// </summary>
        public string Currency;

        /// <summary>
        /// Last URL known to have a webhook endpoint, so RegisterWebHook can skip the Stripe calls
        /// when the same callback URL comes again.
        /// </summary>
        private static string RegisteredWebhookUrl = null;

        // provides transaction event to the payment engine
        public System.Action<TransactionInfo>? OnTransaction { private get; set; }

        /// <summary>
        /// Terminals keyed by terminal number and created on first request; new entries are added
        /// only while the dictionary itself is locked.
        /// </summary>
        private readonly IDictionary<string, Terminal?> Terminals = new System.Collections.Concurrent.ConcurrentDictionary<string, Terminal?>();

        public override string ToString() => Name;

        /// <summary>
        /// Gateway status
        /// </summary>
        public bool Active => Config.Default.Active;

        public PaymentMethod[] PaymentMethods => new[] { PaymentMethod.CreditCard };

        public string Name => "Stripe";

        public string ProviderCode => "stripe";

        /// <summary>
        /// Ctor: Loads the client
        /// </summary>
        public Gateway()
        {
            // The key and currency are read once here, so Config.Default must be set before the
            // Gateway is built (Program may replace it).
            _Client = new StripeClient(Config.Default.SecretKey);
            Currency = Config.Default.Currency;
        }

        /// <summary>
        /// Static guard for RegisterWebHook, shared across instances along with
        /// RegisteredWebhookUrl.
        /// </summary>
        private static readonly object Lock = new(); 

        /// <summary>
        /// Perform Post operations
        /// </summary>
        /// <param name="request"></param>
        public TransactionResult StartPayment(StartPaymentRequest request)
        {
            // Runs before the session exists, so the completion event has an endpoint to reach.
            RegisterWebHook(request.CallbackUrl);

            PaymentInfo paymentInfo = request.Info;

            var options = new SessionCreateOptions
            {
                PaymentMethodTypes = ["card"],
                LineItems =
                [
                    new()
                    {
                        // Stripe takes the amount in the smallest unit: 12.34 becomes 1234, and
                        // the cast truncates, so 12.345 also gives 1234. The currency falls back
                        // to the configured one and is lowercased.
                        PriceData = new SessionLineItemPriceDataOptions
                        {
                            UnitAmount = (long)(paymentInfo.Amount * 100),
                            Currency = (paymentInfo.Currency ?? Currency)?.ToLower(),
                            ProductData = new SessionLineItemPriceDataProductDataOptions
                            {
                                Name = paymentInfo.DescriptionWithInvoiceNumber() ?? request.IdPayment
                            },
                        },
                        Quantity = 1,
                    },
                ],
                Mode = "payment",
                SuccessUrl = request.ReturnUrl,
                CancelUrl = request.ReturnUrl,
                ClientReferenceId = request.IdPayment,
            };

            var service = new SessionService(_Client);
            var session = service.Create(options);

            Trace.WriteLine($"stripe start session {session.Id} for payment {request.IdPayment} with amount {paymentInfo.Amount} to url {session.Url}");
            // Sends the payer to Stripe's hosted page; the value returned by Forward is discarded.
            _ = request.Forward(session.Url);

            // Redirect
            return new TransactionDelegated(null);
        }

        /// <summary>
        /// Handle gateway callback
        /// The transaction Object is sent to the gateway Event handler from the IGateway interface
        /// The ReturnUrl is being handled here from the Delegate of the Transaction (Forward field)
        /// </summary>
        /// <param name="request"></param>
        public HttpResponse HandleCallback(HttpRequest request)
        {
            string filename = request.FileName;

            string ext = Path.GetExtension(filename);
            // Only these three extensions are served from files, through the StaticFiles cache
            // keyed by file name.
            if (ext == ".svg" || ext == ".css" || ext == ".js")
            {
                string mimeType = MimeTypeMapper.GetMimeType(filename);
                return new HttpResponse(StaticFiles[filename]) { ContentType = mimeType };
            }

            if (request.CommandName == "payviaterminal")
            {
                var id = request["id"];
                var amountText = request["amount"];
                var currency = request["currency"];
                // Parsed with the invariant culture, so the amount must use a dot, as in 12.50; a
                // missing or malformed value throws.
                decimal amount = decimal.Parse(amountText, System.Globalization.CultureInfo.InvariantCulture);
                // Takes the first terminal the dictionary enumerates; with none registered, no
                // payment starts and the response reports failure.
                var terminal = Terminals.Values.FirstOrDefault();
                string? idtrans = null;
                // Stays at the request time unless a terminal result arrives.
                DateTimeOffset timestamp = DateTimeOffset.UtcNow;

                if(terminal == null)
                {
                    Trace.WriteLine($"no available terminal found for payment {id} with {amountText} {currency}");
                }
                else lock (terminal) // one payment at a time: the terminal holds one callback and one pending request
                {
                    // Private monitor for this one wait, pulsed by the callback below.
                    var lockObject = new object();

                    // Replaces the engine callback for the duration of the wait, so the terminal's
                    // next result wakes this request instead.
                    terminal.OnTransaction = transaction =>
                    {
                        timestamp = transaction.Timestamp;
                        // Success counts only if the result is for the requested id; any result,
                        // matching or not, still ends the wait.
                        if (transaction.State == TransactionState.Success && transaction.ID == id)
                        {
                            idtrans = transaction.TransactionID;
                            Trace.WriteLine($"transaction success {id} {transaction.TransactionID} {transaction.Amount}");
                        }
                        else
                        {
                            Trace.WriteLine($"transaction mismatch/fail {id}->{transaction.ID} {transaction.State} {transaction.TransactionID} {transaction.Amount}");
                        }
                        lock (lockObject)
                        {
                            Monitor.Pulse(lockObject);
                        }
                    };

                    // terminal must respond within 300 secs
                    lock (lockObject)
                    {
                        // The payment starts while lockObject is held, so a callback on another
                        // thread blocks on that lock until Wait releases it, and its pulse is not
                        // missed.
                        terminal.StartPayment(id, amount, currency ?? "usd");
                        Trace.WriteLine("starting to wait for lock pulse on transaction " + id + " "  + amountText);
                        // Wait returns false after 300 seconds without a pulse; the terminal
                        // payment is then cancelled and idtrans stays null.
                        if (Monitor.Wait(lockObject, TimeSpan.FromSeconds(300)) == false)
                        {
                            Trace.WriteLine("timeout waiting for result for transaction " + id + " " + amountText);
                            terminal.CancelPayment();
                        }
                        else
                        {
                            Trace.WriteLine("got lock pulse for transaction " + id + " " + amountText);
                        }
                    }
                    // Restores the engine callback so later terminal results reach the payment
                    // engine again.
                    terminal.OnTransaction = OnTransaction;
                }

                // success is true only when a matching successful result set idtrans.
                var responseObj = new
                {
                    success = idtrans != null,
                    idtransaction = idtrans,
                    timestamp = timestamp,
                };

                var result = JsonConvert.SerializeObject(responseObj);

                Trace.WriteLine("payviaterminal result: " + result);
                return new HttpResponse(result);
            }

            // Any request carrying a terminal number goes to that terminal, whatever its content.
            var terminalNumber = request[Terminal.TerminalIDParam];
            if (terminalNumber != null)
            {
                // Check, lock, check again: two first requests for one number build a single
                // Terminal, and Add would throw on a duplicate key.
                if(Terminals.TryGetValue(terminalNumber, out var terminal) == false)
                {
                    lock (Terminals)
                    {
                        if (Terminals.TryGetValue(terminalNumber, out terminal) == false)
                        {
                            // New terminals report to the engine callback that is current at
                            // creation.
                            terminal = new Terminal(terminalNumber, _Client) { OnTransaction = OnTransaction};
                            Terminals.Add(terminalNumber, terminal);
                        }
                    }
                }
                return terminal.HandleRequest(request);
            }

            // Any other request with a body is treated as a Stripe webhook event.
            if(request.ContentText != null)
            {
                Trace.WriteLine("stripe callback: " + request.ContentText);
                var ev = JsonConvert.DeserializeObject<Event>(request.ContentText);
                var session = ev?.Data?.Object as Session;

                // Only checkout-session events are re-read from Stripe by id, so the values used
                // come from the API rather than from the posted body.
                if (session != null)
                {
                    // Load the event from Stripe so that the transaction values come from the API
                    ev = new EventService(_Client).Get(ev!.Id);
                    session = ev?.Data?.Object as Session;
                }

                // Other events are acknowledged with ok but produce no transaction. The total is
                // in the smallest unit, so 1234 becomes 12.34; the state is Success only for
                // payment status paid, and Fail otherwise.
                if(session != null)
                {
                    // Update Transaction values from handled Event
                    var transaction = new TransactionInfo()
                    {
                        TransactionID = session.Id,
                        ID = session.ClientReferenceId,
                        ProviderCode = ProviderCode,
                        Timestamp = ev.Created,
                        State = session.PaymentStatus == "paid" ? TransactionState.Success : TransactionState.Fail,
                        Amount = session.AmountTotal!.Value / 100m,
                        Currency = session.Currency!.ToUpper(),
                    };
                    // OnTransaction must be assigned by now; the call throws if it is null.
                    OnTransaction!(transaction);
                }

                return new HttpResponse("ok");
            }

            // Reached by requests with no static extension, command, terminal number or body.
            Trace.WriteLine("unknown stripe call");
            return new HttpResponse("unknown stripe call");
        }

        /// <summary>
        /// Registers the Webhook
        /// </summary>
        public void RegisterWebHook(string url)
        {
            // The unlocked check skips the common repeat case; the check is repeated under Lock so
            // concurrent callers register only once.
            if (RegisteredWebhookUrl == url) return;
            lock (Lock)
            {
                if (RegisteredWebhookUrl == url) return;

                var service = new WebhookEndpointService(_Client);

                var options = new WebhookEndpointListOptions()
                {
                    Limit = 100
                };

                // Lists at most 100 endpoints of the account.
                var webhooks = service.List(options).ToArray();
                var existing = webhooks.FirstOrDefault(h => h.Url == url);

                if (existing != null)
                {
                    RegisteredWebhookUrl = url;
                    Trace.WriteLine("stripe: existing webhook " + existing.Id + " for " + url);
                    return;
                }

                // No endpoint matched, so every listed endpoint is deleted before one is created
                // for the new URL.
                foreach (var wh in webhooks)
                {
                    Trace.WriteLine($"stripe: cleanup stale webhook {wh.Id} for {wh.Url} on events {string.Join("|", wh.EnabledEvents)}");
                    service.Delete(wh.Id, null);
                }

                // create new webhook for requested callback URL
                var newWebhook = service.Create(new WebhookEndpointCreateOptions()
                {
                    EnabledEvents = ["*"],
                    Url = url
                });

                // The new endpoint subscribes to all events; HandleCallback acts only on those
                // carrying a Checkout session.
                Trace.WriteLine("stripe: new webhook " + newWebhook.Id + " for " + url);
                // Cached only after creation succeeds, so a failed create is tried again on the
                // next payment.
                RegisteredWebhookUrl = url;
            }
        }
    }
}
