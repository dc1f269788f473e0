using ACL.Sys;

namespace GarreMex.Payment.Stripe
{
    /// <summary>
    /// Stripe gateway configuration
    /// </summary>
    internal class Config
    {

        /// <summary>
        /// Stripe API SecretKey - server side
        /// </summary>
        public string SecretKey;

        /// <summary>
        /// Stripe API PublicKey - Publishable key
        /// </summary>
        public string PublicKey;

        /// <summary>
        /// If true the gateway is active
        /// </summary>
        public bool Active;

        /// <summary>
        /// Stripe Payment currency
        /// </summary>
        public string Currency = "USD";


        private static Config? _Default;

        /// <summary>
        /// Default config, loaded from its etc file or created there on first use
        /// </summary>
        internal static Config? Default
        {
            get => _Default ?? (_Default = EtcHandler<Config>.LoadOrCreate("PAYMENT_STRIPE_CONFIG", Tools.GetFullEtcPath("Stripe"), null));
            set => _Default = value;
        }
    }
}
