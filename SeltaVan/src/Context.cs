using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace SeltaVan
{
    /// <summary>
    /// Application context
    /// </summary>
    public class Context
    {
        /// <summary>
        /// Uber object that holds common application states.
        ///
        /// Application States Include:
        /// -   Webserver specific states
        ///-    SSL Tunnel states
        /// -   Adapter information
        /// -   Session Metrics
        /// </summary>
        public AppState AppState { get; }

        /// <summary>
        /// Unified Store for trusted certificates.
        /// A trusted certificate is one that has been
        /// accepted/trusted by user at least once
        /// </summary>
        public X509Certificate2Collection TrustStore { get; }

        /// <summary>
        /// Unified Store for HTTP credentials.
        /// </summary>
        public CredentialCache CredentialCache { get; }

        /// <summary>
        /// Every context starts with an empty trust store and an empty credential cache.
        /// </summary>
        public Context()
        {
            AppState = new AppState();
            TrustStore = new X509Certificate2Collection();
            CredentialCache = new CredentialCache();
            try
            {
                // Any exception from reading the proxy file is swallowed, so construction never
                // fails because of it.
                System.IO.File.ReadAllText(Util.GetProxyFilePath());
            }
            catch (System.Exception) { }
        }
    }
}
