/*
 * Runs one logon session against a gateway's REST API over a single shared HttpClient. Init must
 * run first: it builds the TLS handler, the certificate trust prompt, the User-Agent and the proxy
 * choice. GetAPIVersion, GetAgent, GetRealms and StartLogon use paths relative to the server base
 * address. StartLogon or ClientCertAuthentication then store the session URL from the response
 * Location header in location, and the later session calls append their own path to it. Each
 * request method catches and logs its own exceptions and returns an empty result or a status code
 * instead of throwing. The shared result field carries dialog and retry outcomes back through
 * GetAPIVersion.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeltaVan
{
    /// <summary>
    /// Keeps one handler, one client and one session location for its lifetime; calling Init again
    /// builds a new handler and client, and that is the only point where a changed options value is
    /// applied.
    /// </summary>
    public class LogonAgent
    {
        private readonly Logger logger = Logger.Instance;

        private static readonly string TAG = "LogonAgent";

        private Form owner;

        private IWin32Window window;

        /// <summary>
        /// Kept after the HttpClient is built so later calls can still change proxy use, proxy
        /// credentials, client certificates and cookies on the live handler.
        /// </summary>
        WebRequestHandler clientHandler;

        private HttpClient client;

        /// <summary>
        /// Maps a host name to the last remote endpoint a connection to that host was bound to; it
        /// is filled by the delegate installed in AddIPEndPointDelegate and read by RemoteEndPoint.
        /// </summary>
        private Dictionary<string, IPEndPoint> remoteEndPoints;

        /// <summary>
        /// Absolute session URL set by StartLogon, ClientCertAuthentication or the Location setter;
        /// session calls format it as "{0}/path", so it must be set before any of them run.
        /// </summary>
        private Uri location;

        /// <summary>
        /// Read only when Init builds the handler; GetAPIVersion switches it from Manual to
        /// Automatic after a secure channel failure, so the switch takes effect on the next Init.
        /// </summary>
        private ClientCertificateOption options = Util.IsAutoSelectCertificate() ? ClientCertificateOption.Automatic : ClientCertificateOption.Manual;

        /// <summary>
        /// Holds the outcome of the most recent certificate dialog, proxy login dialog or retry
        /// decision; the certificate callback, GetAPIVersion and the proxy dialog all write it, and
        /// GetAPIVersion returns it.
        /// </summary>
        private DialogResult result;

        /// <summary>
        /// Proxy URI chosen by Init; it equals the client base address when no proxy applies, and
        /// it is the key under which proxy credentials are looked up and saved.
        /// </summary>
        private Uri appProxy = null;

        /// <summary>
        /// Builds the handler and client for the given server host and sets up the proxy;
        /// trustStore is changed in place when the user accepts an untrusted certificate, and
        /// deviceMode turns off every prompt, revocation checks and proxy use.
        /// </summary>
        public void Init(Form owner, IWin32Window window, string server, X509Certificate2Collection trustStore, bool deviceMode)
        {
            this.owner = owner;
            this.window = window;
            // Revocation lists are checked only outside device mode and only when the setting does
            // not turn the check off.
            clientHandler = new WebRequestHandler
            {
                CheckCertificateRevocationList = !deviceMode && !Util.IsDisableRevocationCheck(),
                ClientCertificateOptions = options
            };
            // Called on each TLS handshake; it decides from the policy errors, the trust store
            // and, outside device mode, the user's answer in CertForm.
            clientHandler.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) =>
            {
                // A certificate that passes normal chain and name checks is accepted without
                // consulting the trust store or the user.
                if (sslPolicyErrors == SslPolicyErrors.None)
                {
                    return true;
                }
                logger.LogError(TAG, string.Format("SSL certificate error: {0}", sslPolicyErrors));
                // Each chain status is logged with its detail text so the reason for a rejected
                // certificate can be found in the log.
                foreach (var status in chain.ChainStatus)
                {
                    logger.LogError(TAG, string.Format("Chain Error: {0}, {1}", status.Status, status.StatusInformation));
                }

                // A certificate the user has accepted before, or that the caller put in the trust
                // store, is accepted despite the policy errors.
                bool accepted = trustStore.Contains(certificate as X509Certificate2);
                if (!accepted)
                {
                    // Device mode has no user to ask, so the untrusted certificate is rejected by
                    // setting result to Cancel.
                    if (deviceMode)
                    {
                        result = DialogResult.Cancel;
                    }
                    else
                    {
                        // The dialog shows the server name, the certificate, its chain and the
                        // policy errors so the user can decide whether to trust it.
                        using (Form form = new CertForm(server, certificate as X509Certificate2, chain, sslPolicyErrors))
                        {
                            // Without an owner form the dialog is shown modally over the given
                            // window on the thread running the callback.
                            if (owner == null)
                            {
                                result = form.ShowDialog(window);
                            }
                            else
                            {
                                // The callback runs off the UI thread, so Invoke moves both the
                                // Show and the modal dialog onto the owner's thread and blocks the
                                // handshake until the user answers.
                                owner.Invoke(new MethodInvoker(() =>
                                {
                                    owner.Show();
                                    result = form.ShowDialog(owner);
                                }));
                            }
                        }
                    }

                    // Only an explicit Yes accepts the certificate; Cancel, No or closing the
                    // dialog all fail the handshake.
                    accepted = result == DialogResult.Yes;
                    if (accepted)
                    {
                        logger.LogDebug(TAG, "Certificate accepted, adding it to local trust store");
                        // A copy is added to the caller's collection, so a later handshake in this
                        // process with the same certificate passes the Contains check without
                        // another prompt.
                        var cert = new X509Certificate2(certificate);
                        trustStore.Add(cert);
                    }
                }
                else
                {
                    logger.LogDebug(TAG, "Certificate found in local trust store");
                }

                return accepted;
            };

            // When protocol logging is on, the handler is wrapped in LoggingHandler; otherwise the
            // client uses the handler directly. Both cases use the same base address and a
            // 120-second timeout.
            if (Util.IsProtocolLogging())
            {
                client = new HttpClient(new LoggingHandler(clientHandler))
                {
                    BaseAddress = new Uri("https://" + server),
                    Timeout = TimeSpan.FromSeconds(120)
                };
            }
            else
            {
                client = new HttpClient(clientHandler)
                {
                    BaseAddress = new Uri("https://" + server),
                    Timeout = TimeSpan.FromSeconds(120)
                };
            }

            // Replaces any default Accept values with a single wildcard so the server chooses the
            // response format.
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
            ProductInfoHeaderValue appinfo = new ProductInfoHeaderValue(Util.GetAssemblyName(), Util.GetAppVersion());
            // The single-string ProductInfoHeaderValue constructor takes a comment, which must be
            // wrapped in parentheses, so the app name and OS version are sent as a User-Agent
            // comment after the product token.
            ProductInfoHeaderValue sysinfo = new ProductInfoHeaderValue("(PritaVio " + Util.GetAppName(false) + "; " + Environment.OSVersion.VersionString + ")");
            client.DefaultRequestHeaders.UserAgent.Add(appinfo);
            client.DefaultRequestHeaders.UserAgent.Add(sysinfo);

            // A new map on each Init drops endpoints recorded for a previous client.
            remoteEndPoints = new Dictionary<string, IPEndPoint>();

            try
            {
                // The system proxy is asked which proxy to use for the base address; GetProxy
                // returns the destination itself when that address bypasses the proxy.
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                // In device mode, or when proxy use is turned off, appProxy is forced to the base
                // address so the check below takes the no-proxy branch.
                appProxy = deviceMode || Util.IsDisableProxy() ? client.BaseAddress : proxy.GetProxy(client.BaseAddress);
                // Uri equality compares the addresses, so this branch runs only when a distinct
                // proxy was returned.
                if (appProxy != client.BaseAddress)
                {
                    logger.LogDebug(TAG, string.Format("Proxy for {0} is {1}", client.BaseAddress, appProxy));
                    // The proxy is used only if a test connection to it succeeds; if it cannot be
                    // reached, the client connects directly.
                    if (Util.TestConnection(appProxy))
                    {
                        clientHandler.UseProxy = true;
                        clientHandler.Proxy = proxy;
                    }
                    else
                    {
                        logger.LogError(TAG, string.Format("Proxy {0} not reachable", appProxy));
                        clientHandler.UseProxy = false;
                    }
                }
                else
                {
                    logger.LogDebug(TAG, string.Format("No proxy for {0}", client.BaseAddress));
                    clientHandler.UseProxy = false;
                }
            }
            catch (Exception ex)
            {
                // A failure while finding or testing the proxy is logged and leaves the handler's
                // proxy settings as they were.
                logger.LogError(TAG, ex);
            }
        }

        /// <summary>
        /// Disposing the client also disposes the handler it was built with, so the agent cannot
        /// send requests afterwards without another Init.
        /// </summary>
        public void Dispose()
        {
            client.Dispose();
        }

        /// <summary>
        /// Returns the endpoint recorded for the session host, or null before a session location
        /// exists or before any connection to that host was bound.
        /// </summary>
        public IPEndPoint RemoteEndPoint
        {
            get
            {
                if (location != null && remoteEndPoints.ContainsKey(location.Host))
                    return remoteEndPoints[location.Host];
                else
                    return null;
            }
        }

        public Uri Location
        {
            get => location;
            set => location = value;
        }

        /// <summary>
        /// Installs a bind delegate on the ServicePoint for the address; each time a connection to
        /// that host is opened, the remote endpoint it resolved to is stored under the host name,
        /// replacing any earlier entry.
        /// </summary>
        private void AddIPEndPointDelegate(Uri address)
        {
            ServicePointManager.FindServicePoint(address).BindIPEndPointDelegate = (servicePoint, remoteEndPoint, retryCount) =>
            {
                logger.LogDebug(TAG, string.Format("{0} resolved to {1}", address.Host, remoteEndPoint));
                if (remoteEndPoints.ContainsKey(address.Host))
                {
                    remoteEndPoints[address.Host] = remoteEndPoint;
                }
                else
                {
                    remoteEndPoints.Add(address.Host, remoteEndPoint);
                }
                // Returning null lets the system choose the local endpoint, so the delegate only
                // records the endpoint and does not change the binding.
                return null;
            };
        }

        /// <summary>
        /// Logs the status and reason of a failed response, then tries to read the body as an
        /// APIException for a more detailed log line.
        /// </summary>
        private async Task HandleError(HttpResponseMessage response)
        {
            logger.LogError(TAG, string.Format("Status:[{0}] Reason:[{1}]", response.StatusCode, response.ReasonPhrase));
            try
            {
                var error = await response.Content.ReadAsAsync<APIException>();
                logger.LogError(TAG, error.ToString());
            }
            catch (Exception)
            {
                // Do nothing, incase can't be deserialized
            }
        }

        /// <summary>
        /// Fetches the server API version and reports back the version, the last dialog or retry
        /// outcome, whether the proxy is in use, the chosen proxy and a failure reason; the caller
        /// uses the DialogResult to decide whether to retry after a proxy login or a client
        /// certificate mode change.
        /// </summary>
        public async Task<Tuple<APIVersion, DialogResult, bool, Uri, string>> GetAPIVersion(CredentialCache credentialCache, CancellationToken token)
        {
            logger.LogInfo(TAG, "GetAPIVersion() ...");
            APIVersion version = null;
            String reason = null;
            string uri = "/__api__/Version";
            // Registers endpoint recording for the base address so RemoteEndPoint can report where
            // this first connection went.
            AddIPEndPointDelegate(client.BaseAddress);
            try
            {
                // Proxy credentials are looked up again before each version request, so
                // credentials saved by the login dialog below are used on the next call.
                if (clientHandler.UseProxy && clientHandler.Proxy != null)
                {
                    clientHandler.Proxy.Credentials = ProxyUtil.GetCredentials(credentialCache, appProxy);
                }

                HttpResponseMessage response = await client.GetAsync(uri, token);
                if (response.IsSuccessStatusCode)
                {
                    version = await response.Content.ReadAsAsync<APIVersion>();
                    logger.LogDebug(TAG, version.ToString());
                }
                else
                {
                    // Any non-success status is reported with the capacity failure text as its
                    // reason.
                    reason = Strings.ERROR_AUTH_CAPACITY_FAILURE;
                    await HandleError(response);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
                // HttpClient wraps transport failures, so the WebException with the status and the
                // raw response is taken from InnerException.
                if (ex.InnerException is WebException webEx)
                {
                    reason = webEx.Message;
                    if (webEx.Status == WebExceptionStatus.ProtocolError)
                    {
                        HttpWebResponse response = webEx.Response as HttpWebResponse;
                        // A 407 from the proxy opens a login dialog that shows the proxy's status
                        // description as the realm and its Proxy-Authenticate header in the
                        // message.
                        if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            string realm = response.StatusDescription;
                            string authType = response.Headers[HttpResponseHeader.ProxyAuthenticate];
                            string message = string.Format(Strings.proxyMessage, response.ResponseUri, authType);
                            using (AuthForm form = new AuthForm(realm, message))
                            {
                                if (owner == null)
                                {
                                    result = form.ShowDialog(window);
                                }
                                else
                                {
                                    owner.Invoke(new MethodInvoker(() =>
                                    {
                                        owner.Show();
                                        result = form.ShowDialog(owner);
                                    }));
                                }
                                if (result == DialogResult.OK)
                                {
                                    // Credentials are saved under appProxy; the remember flag is
                                    // passed through to ProxyUtil with them.
                                    ProxyUtil.SaveCredentials(credentialCache, appProxy, form.Username, form.Password, form.RememberCreds);
                                }
                                else
                                {
                                    logger.LogError(TAG, "Proxy authentication cancelled.");
                                }
                            }
                        }
                    }
                    else if (webEx.Status == WebExceptionStatus.SecureChannelFailure)
                    {
                        // A failed secure channel in Manual certificate mode is answered by
                        // switching to Automatic and asking the caller to retry; if Automatic
                        // already failed, the caller is told to abort.
                        if (options == ClientCertificateOption.Manual)
                        {
                            options = ClientCertificateOption.Automatic;
                            result = DialogResult.Retry;
                        }
                        else
                        {
                            result = DialogResult.Abort;
                        }
                    }
                }
            }

            // result is returned even when no dialog ran during this call, so it holds whatever
            // outcome was stored last.
            return Tuple.Create(version, result, clientHandler.UseProxy, appProxy, reason);
        }

        /// <summary>
        /// Reads one agent's configuration from a path built from the base API path and the agent
        /// name; it returns null on a failed status or any exception.
        /// </summary>
        public async Task<Agent> GetAgent(string agentName)
        {
            logger.LogInfo(TAG, "GetAgent(" + agentName + ") ...");
            Agent agent = null;
            string uri = "/__api__/config/agents/" + agentName;
            try
            {
                HttpResponseMessage response = await client.GetAsync(uri);
                if (response.IsSuccessStatusCode)
                {
                    agent = await response.Content.ReadAsAsync<Agent>();
                    logger.LogDebug(TAG, agent.ToString());
                }
                else
                {
                    await HandleError(response);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return agent;
        }

        /// <summary>
        /// Reads the realm list from the base address; it returns null on failure, and an empty
        /// body gives an empty log line instead of an exception.
        /// </summary>
        public async Task<List<Realm>> GetRealms()
        {
            logger.LogInfo(TAG, "GetRealms() ...");
            List<Realm> realms = null;
            string uri = "/__api__/config/realms";
            try
            {
                HttpResponseMessage response = await client.GetAsync(uri);
                if (response.IsSuccessStatusCode)
                {
                    realms = await response.Content.ReadAsAsync<List<Realm>>();
                    logger.LogDebug(TAG, realms == null ? "" : string.Join(", ", realms));
                }
                else
                {
                    await HandleError(response);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return realms;
        }

        /// <summary>
        /// Posts the chosen realm as JSON to begin a logon; on success it stores the session URL
        /// from the Location header, which all later session calls build on.
        /// </summary>
        public async Task<Tuple<Logon, HttpStatusCode>> StartLogon(Realm realm)
        {
            logger.LogInfo(TAG, string.Format("StartLogon({0}) ...", realm));
            Logon logon = null;
            // Stays 500 only when an exception is thrown before a response arrives; otherwise it
            // takes the response status.
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            string uri = "/__api__/logon";
            try
            {
                HttpResponseMessage response = await client.PostAsJsonAsync(uri, realm);
                if (response.IsSuccessStatusCode)
                {
                    location = response.Headers.Location;
                    // A relative Location is made absolute with the scheme, host and port of the
                    // base address; for a header of /a/b and a base address with authority A,
                    // location becomes A followed by /a/b. A missing header leaves location null.
                    if (location != null && !location.IsAbsoluteUri)
                    {
                        location = new Uri(string.Format("{0}{1}", client.BaseAddress.GetLeftPart(UriPartial.Authority), location));
                    }
                    logon = await response.Content.ReadAsAsync<Logon>();
                    logger.LogDebug(TAG, logon.ToString());
                }
                else
                {
                    await HandleError(response);
                }
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }
         
            return Tuple.Create(logon, statusCode);
        }

        /// <summary>
        /// Requests the given URI to authenticate with a client certificate and, on success, stores
        /// the session URL as StartLogon does; a failure with no response is reported as 403 or 503
        /// depending on its kind.
        /// </summary>
        public async Task<Tuple<Logon, HttpStatusCode>> ClientCertAuthentication(string requestUri, X509Certificate2 clientCert)
        {
            logger.LogInfo(TAG, "ClientCertAuthentication() ...");
            Logon logon = null;
            HttpStatusCode statusCode = HttpStatusCode.Forbidden;
            try
            {
                // In Manual mode the certificate presented on handshakes is the given one only; in
                // Automatic mode the handler picks a certificate itself and clientCert is not
                // used.
                if (clientHandler.ClientCertificateOptions == ClientCertificateOption.Manual)
                {
                    clientHandler.ClientCertificates.Clear();
                    clientHandler.ClientCertificates.Add(clientCert);
                }

                HttpResponseMessage response = await client.GetAsync(requestUri);
                if (response.IsSuccessStatusCode)
                {
                    Uri loc = response.Headers.Location;
                    if (loc != null && !loc.IsAbsoluteUri)
                    {
                        location = new Uri(string.Format("{0}{1}", client.BaseAddress.GetLeftPart(UriPartial.Authority), loc));
                    }
                    else
                    {
                        location = loc;
                    }
                    logon = await response.Content.ReadAsAsync<Logon>();
                    logger.LogDebug(TAG, logon.ToString());
                }
                else
                {
                    await HandleError(response);
                }
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
                // A transport failure other than a failed secure channel becomes 503 so the caller
                // can tell an unreachable server apart from a rejected certificate, which stays
                // 403.
                if ((ex.InnerException is WebException webEx) && (webEx.Status != WebExceptionStatus.SecureChannelFailure))
                {
                    statusCode = HttpStatusCode.ServiceUnavailable;
                }
            }

            return Tuple.Create(logon, statusCode);
        }

        /// <summary>
        /// Reads the agent information request for the session; it returns null on failure.
        /// </summary>
        public async Task<Dictionary<string, object>> GetMicroInterrogation()
        {
            logger.LogInfo(TAG, "GetMicroInterrogation() ...");
            Dictionary<string, object> mi = null;
            // Endpoint recording is now registered for the session URL's host, which can differ
            // from the base address host.
            AddIPEndPointDelegate(location);
            try
            {
                HttpResponseMessage response = await client.GetAsync(string.Format("{0}/agentinfo", location));
                if (response.IsSuccessStatusCode)
                {
                    mi = await response.Content.ReadAsAsync<Dictionary<string, object>>();
                    logger.LogDebug(TAG, JsonConvert.SerializeObject(mi));
                }
                else
                {
                    await HandleError(response);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return mi;
        }

        /// <summary>
        /// Posts the collected agent information as JSON to the same agentinfo path and returns the
        /// response status, or 500 if no response arrived.
        /// </summary>
        public async Task<HttpStatusCode> PostMicroInterrogation(Dictionary<string, object> mi)
        {
            logger.LogInfo(TAG, "PostMicroInterrogation(" + JsonConvert.SerializeObject(mi) + ") ...");
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            try
            {
                HttpResponseMessage response = await client.PostAsJsonAsync(string.Format("{0}/agentinfo", location), mi);
                if (response.IsSuccessStatusCode)
                    logger.LogInfo(TAG, "MicroInterrogation SUCCESS");
                else
                {
                    await HandleError(response);
                }
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return statusCode;
        }

        /// <summary>
        /// Sends the user's authentication reply and returns the next authenticator step together
        /// with the status.
        /// </summary>
        public async Task<Tuple<Authenticator, HttpStatusCode>> ReqAuthentication(AuthReply authReply)
        {
            logger.LogInfo(TAG, string.Format("ReqAuthentication({0}) ...", authReply));
            Authenticator authReq = null;
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            try
            {
                HttpResponseMessage response = await client.PostAsJsonAsync(string.Format("{0}/authenticate", location), authReply);
                if (response.IsSuccessStatusCode)
                {
                    authReq = await response.Content.ReadAsAsync<Authenticator>();
                    // For the OTP registration and registration success steps, the prompts are
                    // masked before the authenticator is logged, so their contents stay out of the
                    // log.
                    switch (authReq.title)
                    {
                        case I18NConstants.IDS_AUTHENTICATION_TITLE_OTP_REGISTER:
                        case I18NConstants.IDS_AUTHENTICATION_TITLE_OTP_REG_SUCC:
                            authReq.MaskPrompts();
                            break;
                    }
                    logger.LogDebug(TAG, authReq.ToString());
                }
                else
                {
                    await HandleError(response);
                }
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return Tuple.Create(authReq, statusCode);
        }

        /// <summary>
        /// Reads the interrogation request for the session; it returns null on failure.
        /// </summary>
        public async Task<Interrogation> GetInterrogation()
        {
            logger.LogInfo(TAG, "GetInterrogation() ...");
            Interrogation interrogation = null;
            try
            {
                HttpResponseMessage response = await client.GetAsync(string.Format("{0}/interrogation", location));
                if (response.IsSuccessStatusCode)
                {
                    interrogation = await response.Content.ReadAsAsync<Interrogation>();
                    logger.LogDebug(TAG, interrogation.ToString());
                }
                else
                {
                    await HandleError(response);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return interrogation;
        }

        /// <summary>
        /// Posts the interrogation answers and returns the result with the status; a transport
        /// failure is reported as 503 and any other exception as 500.
        /// </summary>
        public async Task<Tuple<InterrogationResult, HttpStatusCode>> PostInterrogation(InterrogationResponse siResponse)
        {
            logger.LogInfo(TAG, "PostInterrogation() ...");
            InterrogationResult siResult = null;
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            try
            {
                HttpResponseMessage response = await client.PostAsJsonAsync(string.Format("{0}/interrogation", location), siResponse);
                if (response.IsSuccessStatusCode)
                {
                    siResult = await response.Content.ReadAsAsync<InterrogationResult>();
                    logger.LogDebug(TAG, siResult.ToString());
                }
                else
                {
                    await HandleError(response);
                }
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
                if (ex.InnerException is WebException)
                {
                    statusCode = HttpStatusCode.ServiceUnavailable;
                }
            }

            return Tuple.Create(siResult, statusCode);
        }

        /// <summary>
        /// Sends the device registration result with PATCH to the interrogation path; the JSON body
        /// is built by hand with UTF-8 and an application/json content type.
        /// </summary>
        public async Task<HttpStatusCode> RegisterDeviceResult(RegisterDeviceResult result)
        {
            logger.LogInfo(TAG, string.Format("RegisterDeviceResult({0}) ...", result));
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            try
            {
                HttpContent hc = new StringContent(JsonConvert.SerializeObject(result), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PatchAsync(string.Format("{0}/interrogation", location), hc);
                if (response.IsSuccessStatusCode)
                    logger.LogInfo(TAG, "RegisterDevice SUCCESS");
                else
                {
                    await HandleError(response);
                }
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return statusCode;
        }

        /// <summary>
        /// Polls the session state; the status defaults to 403 for a non-transport exception and
        /// becomes 503 when the server cannot be reached, so the caller can tell a lost session
        /// from a lost network.
        /// </summary>
        public async Task<Tuple<ConnectionState, HttpStatusCode>> GetConnectionState()
        {
            logger.LogInfo(TAG, "GetConnectionState() ...");
            ConnectionState connectionState = null;
            HttpStatusCode statusCode = HttpStatusCode.Forbidden;
            try
            {
                HttpResponseMessage response = await client.GetAsync(string.Format("{0}/state", location));
                if (response.IsSuccessStatusCode)
                {
                    connectionState = await response.Content.ReadAsAsync<ConnectionState>();
                    logger.LogDebug(TAG, connectionState.ToString());
                }
                else
                {
                    await HandleError(response);
                }
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
                if (ex.InnerException is WebException)
                {
                    statusCode = HttpStatusCode.ServiceUnavailable;
                }
            }

            return Tuple.Create(connectionState, statusCode);
        }

        /// <summary>
        /// Posts the raw certificate request bytes as an octet stream, with type passed as the
        /// format query value, and returns the response body bytes unchanged, or null on failure.
        /// </summary>
        public async Task<byte[]> EnrollDevice(byte[] certificateRequest, string type)
        {
            logger.LogInfo(TAG, "EnrollDevice() ...");
            byte[] certificate = null;
            try
            {
                var content = new ByteArrayContent(certificateRequest);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                HttpResponseMessage response = await client.PostAsync(string.Format("{0}/enroll/device?format={1}", location, type), content);
                if (response.IsSuccessStatusCode)
                {
                    certificate = await response.Content.ReadAsByteArrayAsync();
                    logger.LogDebug(TAG, string.Format("Certificate Length:[{0}]", certificate.Length));
                }
                else
                {
                    await HandleError(response);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return certificate;
        }

        /// <summary>
        /// Reads the session's license state; a transport failure becomes 503, and any other
        /// exception before a response leaves 500.
        /// </summary>
        public async Task<Tuple<LicenseState, HttpStatusCode>> GetLicenseState()
        {
            logger.LogInfo(TAG, "GetLicenseState() ...");
            LicenseState licenseState = null;
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            try
            {
                HttpResponseMessage response = await client.GetAsync(string.Format("{0}/license", location));
                if (response.IsSuccessStatusCode)
                {
                    licenseState = await response.Content.ReadAsAsync<LicenseState>();
                    logger.LogDebug(TAG, licenseState.ToString());
                }
                else
                {
                    await HandleError(response);
                }
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
                if (ex.InnerException is WebException)
                {
                    statusCode = HttpStatusCode.ServiceUnavailable;
                }
            }

            return Tuple.Create(licenseState, statusCode);
        }

        /// <summary>
        /// Posts a license state to the license path and returns the state the server answers with,
        /// or null on failure.
        /// </summary>
        public async Task<LicenseState> ReleaseLicense(LicenseState license)
        {
            logger.LogInfo(TAG, "ReleaseLicense() ...");
            LicenseState licenseState = null;
            try
            {
                HttpResponseMessage response = await client.PostAsJsonAsync(string.Format("{0}/license", location), license);
                if (response.IsSuccessStatusCode)
                {
                    licenseState = await response.Content.ReadAsAsync<LicenseState>();
                    logger.LogDebug(TAG, licenseState.ToString());
                }
                else
                {
                    await HandleError(response);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return licenseState;
        }

        /// <summary>
        /// Reads the tunnel endpoints for the session; it returns null on failure.
        /// </summary>
        public async Task<List<TunnelConnection>> GetTunnelConnections()
        {
            logger.LogInfo(TAG, "GetTunnelConnections() ...");
            List<TunnelConnection> tunnelConnections = null;
            try
            {
                HttpResponseMessage response = await client.GetAsync(string.Format("{0}/endpoints", location));
                if (response.IsSuccessStatusCode)
                {
                    tunnelConnections = await response.Content.ReadAsAsync<List<TunnelConnection>>();
                    logger.LogDebug(TAG, tunnelConnections == null ? "" : string.Join(", ", tunnelConnections));
                }
                else
                {
                    await HandleError(response);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return tunnelConnections;
        }

        /// <summary>
        /// Reads the TOTP record for the session; it returns null on failure.
        /// </summary>
        public async Task<Totp> GetTotp()
        {
            logger.LogInfo(TAG, "GetTotp() ...");
            Totp totp = null;
            try
            {
                HttpResponseMessage response = await client.GetAsync(string.Format("{0}/totp", location));
                if (response.IsSuccessStatusCode)
                {
                    totp = await response.Content.ReadAsAsync<Totp>();
                    logger.LogDebug(TAG, totp.ToString());
                }
                else
                {
                    await HandleError(response);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return totp;
        }

        /// <summary>
        /// Posts with no body to reset TOTP and returns the new TOTP record with the status; an
        /// exception before a response leaves 403.
        /// </summary>
        public async Task<Tuple<Totp, HttpStatusCode>> ResetTotp()
        {
            logger.LogInfo(TAG, "ResetTotp() ...");
            Totp totp = null;
            HttpStatusCode statusCode = HttpStatusCode.Forbidden;
            try
            {
                HttpResponseMessage response = await client.PostAsync(string.Format("{0}/totp/reset", location), null);
                if (response.IsSuccessStatusCode)
                {
                    totp = await response.Content.ReadAsAsync<Totp>();
                    logger.LogDebug(TAG, totp.ToString());
                }
                else
                {
                    await HandleError(response);
                }
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return Tuple.Create(totp, statusCode);
        }

        /// <summary>
        /// Deletes the session's TOTP registration and returns only the status; non-success
        /// responses are not passed to HandleError, so their body is not logged.
        /// </summary>
        public async Task<HttpStatusCode> DeregisterTotp()
        {
            logger.LogInfo(TAG, "DeregisterTotp() ...");
            HttpStatusCode statusCode = HttpStatusCode.Forbidden;
            try
            {
                HttpResponseMessage response = await client.DeleteAsync(string.Format("{0}/totp", location));
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return statusCode;
        }

        /// <summary>
        /// Reads the agents list for the session, which is separate from the base configuration
        /// read by GetAgent; it returns null on failure.
        /// </summary>
        public async Task<List<Agent>> GetAgents()
        {
            logger.LogInfo(TAG, "GetAgents() ...");
            List<Agent> agents = null;
            try
            {
                HttpResponseMessage response = await client.GetAsync(string.Format("{0}/agents", location));
                if (response.IsSuccessStatusCode)
                {
                    agents = await response.Content.ReadAsAsync<List<Agent>>();
                    logger.LogDebug(TAG, agents == null ? "" : string.Join(", ", agents));
                }
                else
                {
                    await HandleError(response);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return agents;
        }

        /// <summary>
        /// Reads the port mappings for the session; it returns null on failure.
        /// </summary>
        public async Task<List<PortMapping>> GetPortMappings()
        {
            logger.LogInfo(TAG, "GetPortMappings() ...");
            List<PortMapping> portMappings = null;
            try
            {
                HttpResponseMessage response = await client.GetAsync(string.Format("{0}/portmappings", location));
                if (response.IsSuccessStatusCode)
                {
                    portMappings = await response.Content.ReadAsAsync<List<PortMapping>>();
                    logger.LogDebug(TAG, portMappings == null ? "" : string.Join(", ", portMappings));
                }
                else
                {
                    await HandleError(response);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return portMappings;
        }

        /// <summary>
        /// Posts the agent status as JSON and returns the response status, or 500 if no response
        /// arrived.
        /// </summary>
        public async Task<HttpStatusCode> UpdateStatus(AgentStatus status)
        {
            logger.LogInfo(TAG, "UpdateStatus() ...");
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            try
            {
                HttpResponseMessage response = await client.PostAsJsonAsync(string.Format("{0}/status", location), status);
                if (response.IsSuccessStatusCode)
                {
                    logger.LogInfo(TAG, "UpdateStatus SUCCESS");
                }
                else
                {
                    await HandleError(response);
                }
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return statusCode;
        }

        /// <summary>
        /// Downloads a branding file of the given type into the download folder and returns its
        /// full path with the status.
        /// </summary>
        public async Task<Tuple<string, HttpStatusCode>> GetBranding(string type)
        {
            logger.LogInfo(TAG, "GetBranding(" + type + ") ...");
            string brandingFile = null;
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            try
            {
                // ResponseHeadersRead lets the body be copied straight to disk instead of being
                // buffered in memory first.
                HttpResponseMessage response = await client.GetAsync(string.Format("{0}/branding/{1}", location, type), HttpCompletionOption.ResponseHeadersRead);
                if (response.IsSuccessStatusCode)
                {
                    var stream = await response.Content.ReadAsStreamAsync();
                    // The file name comes from Content-Disposition with quotes trimmed, and
                    // GetFileName drops any directory part so the file lands in the download
                    // folder; a response without that header throws here, which is logged and
                    // returns a null path with status 500.
                    string fileName = Path.GetFileName(response.Content.Headers.ContentDisposition.FileName.Trim('"'));
                    // Empty names and the current or parent directory names are rejected because
                    // combining them with the folder would not give a file path inside it.
                    if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
                    {
                        throw new InvalidDataException(string.Format("Invalid branding file name: {0}", fileName));
                    }
                    // An existing file with the same name is overwritten by File.Create.
                    brandingFile = Path.Combine(Util.GetDownloadFolder(), fileName);
                    using (var fileStream = File.Create(brandingFile))
                    {
                        await stream.CopyToAsync(fileStream);
                    }
                }
                else
                {
                    await HandleError(response);
                }
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return Tuple.Create(brandingFile, statusCode);
        }

        /// <summary>
        /// Downloads a path on the session host to filePath and returns the status; filePath is
        /// overwritten if it already exists.
        /// </summary>
        public async Task<HttpStatusCode> DownloadFile(string path, string filePath)
        {
            logger.LogInfo(TAG, "DownloadFile() ...");
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            try
            {
                // The path is appended to the session URL's scheme, host and port, so it must
                // begin with a slash.
                Uri loc = new Uri(location.GetLeftPart(UriPartial.Authority) + path);
                // The cookie's value is the last path segment of the session URL and is scoped to
                // the download URI, so the request carries it.
                clientHandler.CookieContainer.Add(loc, new Cookie("EXTRAWEB_ID", location.Segments.Last()));
                HttpResponseMessage response = await client.GetAsync(loc, HttpCompletionOption.ResponseHeadersRead);
                if (response.IsSuccessStatusCode)
                {
                    var stream = await response.Content.ReadAsStreamAsync();
                    using (var fileStream = File.Create(filePath))
                    {
                        await stream.CopyToAsync(fileStream);
                    }
                }
                else
                {
                    await HandleError(response);
                }
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return statusCode;
        }

        /// <summary>
        /// Ends the session with DELETE on the session URL itself and returns the server's closing
        /// record with the status; the body is read only on success.
        /// </summary>
        public async Task<Tuple<ELogon, HttpStatusCode>> EndLogon()
        {
            logger.LogInfo(TAG, "EndLogon() ...");
            ELogon eLogon = null;
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            try
            {
                // A 10-second cancellation caps logout well under the client's 120-second timeout;
                // when it fires, the cancellation is caught and logged and 500 is returned.
                CancellationTokenSource cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(10));
                HttpResponseMessage response = await client.DeleteAsync(location, cts.Token);
                if (response.IsSuccessStatusCode)
                {
                    eLogon = await response.Content.ReadAsAsync<ELogon>();
                    if (eLogon != null)
                    {
                        logger.LogDebug(TAG, eLogon.ToString());
                    }
                }
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return Tuple.Create(eLogon, statusCode);
        }

        /// <summary>
        /// Fetches text from a URL and returns it with the status; internal URLs are sent to the
        /// session host with the session cookie.
        /// </summary>
        public async Task<Tuple<string, HttpStatusCode>> GetContent(string url, bool external = true)
        {
            logger.LogInfo(TAG, "GetContent() ...");
            string data = null;
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            try
            {
                Uri localUri = new Uri(url);
                // A URL whose host is this literal address, or any URL when external is false, is
                // treated as internal.
                if (localUri.Host.Equals("2.255.255.254") || !external)
                {
                    // Only the path of the given URL is kept, so any query or fragment is dropped;
                    // for example, an input path of /p/q with ?x=1 becomes the session authority
                    // followed by /p/q.
                    localUri = new Uri(location.GetLeftPart(UriPartial.Authority) + localUri.AbsolutePath);
                    clientHandler.CookieContainer.Add(localUri, new Cookie("EXTRAWEB_ID", location.Segments.Last()));
                }
                logger.LogDebug(TAG, string.Format("Downloading from {0}", localUri));
                HttpResponseMessage response = await client.GetAsync(localUri);
                if (response.IsSuccessStatusCode)
                {
                    data = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    await HandleError(response);
                }
                statusCode = response.StatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            return Tuple.Create(data, statusCode);
        }
    }
}
