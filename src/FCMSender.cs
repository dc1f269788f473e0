/*
 * Sends Firebase Cloud Messaging data messages that wake a device. The static constructor runs
 * Init before the class is first used. Init builds a Firebase app from a service-account key file
 * in the executable's directory, so that file must be present before WakeUp is called. DataMessage
 * builds a high-priority Android message carrying the text and a UTC timestamp, and WakeUp sends
 * it to one token.
 */
using ACL.Sys;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using System.IO;
using System.Collections.Generic;

// wakes up a headless device to resume stripe polling

namespace GarreMex.Payment.Stripe
{
    public class FCMSender
    {
        /// <summary>
        /// Set once by Init and used by every WakeUp call.
        /// </summary>
        static FirebaseMessaging Messaging;

        static FCMSender()
        {
            Init();
        }

        static void Init()
        {
            string keyFileName = "stripe-fcm.json";
            string keyFile = Path.Combine(Tools.ExeDirectory, keyFileName);

            var options = new AppOptions
            {
                Credential = GoogleCredential.FromFile(keyFile).CreateScoped(new[] { "https://www.googleapis.com/auth/firebase.messaging" }),
            };

            var app = FirebaseApp.Create(options);

            Messaging = FirebaseMessaging.GetMessaging(app);
        }

        private static Message DataMessage(string toFCMToken, string message) => new()
        {
            Token = toFCMToken,
            Data = new Dictionary<string, string>
                        {
                            { "message", message },
                            { "timestamp", DateTime.UtcNow.ToString() }
                        },
            Android = new AndroidConfig
            {
                Priority = Priority.High
            }
        };

        /// <summary>
        /// Post an FCM to wake up the dormant mobile
        /// </summary>
        /// <param name="token">FCM token of the target device under wake</param>
        public static async Task WakeUp(string token)
        {
            // A null token sends nothing, and the returned task completes at once.
            if (token != null)
            {
                Trace.WriteLine("post fcm wakeup to " + token);
                await Messaging.SendAsync(DataMessage(token, "wakeup"));
            }
        }
    }
}
