/*
 * Forwards local TCP connections to a remote service through TLS to a gateway, using an HTTP
 * CONNECT request sent inside the TLS stream. Start binds a listener on the service's local
 * address and port, writes the actually bound port back into service.local, and runs
 * AcceptConnections on a background task. AcceptConnections hands each accepted client to
 * ProcessClient on its own task. ProcessClient reaches the gateway directly or through the system
 * HTTP proxy, authenticates TLS, sends the CONNECT request and, on a success reply, joins both
 * streams with a SocketPipe. Stop clears keepListening, stops the listener and stops every pipe
 * recorded in socketPipes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using SeltaVan.Service;
using System.Windows.Forms;
using System.Linq;

namespace SeltaVan.Model
{
    class HTTPSTunnel
    {

        private static readonly string TAG = "HTTPSTunnel";

        private readonly Context context;
        private readonly string server;
        /// <summary>
        /// The 443 initializer is overwritten by the constructor's port argument.
        /// </summary>
        private readonly int port = 443;
        private readonly string teamId;
        private readonly string name;
        private readonly Service.Service service;
        private TcpListener tcpListener;
        /// <summary>
        /// The token is only passed to Task.Run, so cancelling it stops the accept task only if the
        /// task has not started yet; the running loop ends through keepListening and the stopped
        /// listener.
        /// </summary>
        private CancellationTokenSource vpnProxyTask;

        private readonly Logger logger = Logger.Instance;

        /// <summary>
        /// Checked once per accept iteration, so it cannot interrupt a blocked AcceptTcpClient;
        /// Stop also stops the listener for that.
        /// </summary>
        private bool keepListening = true;
        public bool Dynamic { get; private set; }

        public int LocalPort { get; private set; }

        public bool Active { get; private set; }

        /// <summary>
        /// Incremented and decremented by each SocketPipe as it starts and stops.
        /// </summary>
        public int Connections { get; set; }

        /// <summary>
        /// Pipes are added in ProcessClient so that Stop can close every live connection.
        /// </summary>
        private readonly List<SocketPipe> socketPipes = new List<SocketPipe>();

        public HTTPSTunnel(Context context, string server, int port, string teamId, string name, Service.Service service, bool dynamic)
        {
            this.context = context;
            this.server = server;
            this.port = port;
            this.teamId = teamId;
            this.name = name;
            this.service = service;
            this.Dynamic = dynamic;

        }

        public void Start()
        {
            // service.local.address must parse as an IP address; a port of 0 lets the OS pick a
            // free port.
            tcpListener = new TcpListener(IPAddress.Parse(service.local.address), service.local.port);
            tcpListener.Start();
            // Reading the bound endpoint back gives the real port: a configured port 0 might
            // become 51234, which is stored in LocalPort and in service.local so that
            // GetLocalServiceInfo reports it.
            LocalPort = service.local.port = ((IPEndPoint) tcpListener.LocalEndpoint).Port;
            Active = tcpListener.Server.IsBound;

            vpnProxyTask = new CancellationTokenSource();
            Task.Run(() => { AcceptConnections(); }, vpnProxyTask.Token);
        }

        public void Stop()
        {
            keepListening = false;

            if (vpnProxyTask != null)
            {
                vpnProxyTask.Cancel();
                vpnProxyTask = null;
            }

            // Stopping the listener makes a blocked AcceptTcpClient throw, which ends
            // AcceptConnections through its catch block.
            tcpListener.Stop();
            foreach (SocketPipe pipe in socketPipes)
            {
                pipe.Stop();
            }

            socketPipes.Clear();
        }

        public string GetServiceStatus()
        {
            return $"{name}^{service.local.address}:{LocalPort}^{(Active ? "ACTIVE" : "INACTIVE")}:{Connections}";
        }

        public Local GetLocalServiceInfo()
        {
            return service.local;
        }

        public Local FindMatchingLocalServiceInfo(Remote remote)
        {
            // Returns null when this tunnel's remote endpoint does not equal the given one, as
            // decided by Remote.Equals.
            return service.remote.Equals(remote) ? service.local : null;
        }

        private void AcceptConnections()
        {
            try
            {
                while (keepListening)
                {
                    logger.LogDebug(TAG, $"Waiting for connection requests on [{tcpListener.LocalEndpoint}]...");
                    TcpClient client = tcpListener.AcceptTcpClient();
                    logger.LogDebug(TAG, $"Accepted connection request from [{client.Client.RemoteEndPoint}].");

                    // Each client runs on its own task so the loop can return to AcceptTcpClient
                    // at once.
                    Task.Run(() => { ProcessClient(client); });
                }
            }
            catch (Exception e)
            {
                // This also catches the exception raised when Stop stops the listener during a
                // blocked accept.
                logger.LogError(TAG, e);
            }
            finally
            {
                tcpListener.Stop();
            }
        }

        private void ProcessClient(TcpClient client)
        {
            try
            {
                TcpClient tcpClient = context.AppState.UsingProxy ? ConnectViaHTTPProxy() : new TcpClient(server, port);
                // With leaveInnerStreamOpen set to false, disposing the SslStream also disposes
                // the gateway network stream. ValidateServerCertificate decides whether the server
                // certificate is accepted.
                SslStream sslStream = new SslStream(tcpClient.GetStream(), false, ValidateServerCertificate, null);

                try
                {
                    // The gateway host name serves as the TLS target name that the certificate is
                    // checked against.
                    sslStream.AuthenticateAsClient(server);
                }
                catch (AuthenticationException e)
                {
                    logger.LogError(TAG, e);
                    if (e.InnerException != null)
                    {
                        logger.LogError(TAG, "Inner exception: " + e.InnerException.Message);
                    }
                    logger.LogError(TAG, "Authentication failed, closing the connection.");
                    client.Close();
                    return;
                }

                string remote = service.remote.address;
                // An IPv6 literal such as fe80::1 is bracketed to [fe80::1], so the request line
                // reads "CONNECT [fe80::1]:22" and the port's colon stays unambiguous.
                if (remote.Contains(":") && !remote.StartsWith("["))
                {
                    remote = "[" + service.remote.address + "]";
                }

                // The team id goes to the gateway as the EXTRAWEB_ID cookie, and the empty line
                // after it ends the request headers.
                string message = string.Format("CONNECT {0}:{1} HTTP/1.1\r\n", remote, service.remote.port) +
                    $"User-Agent: {Util.GetAssemblyName()}/{Util.GetAppVersion()} (PritaVio {Util.GetAppName(true)}; {Environment.OSVersion.VersionString})\r\n" +
                    $"Host: {server}\r\n" +
                    "Content-Length: 0\r\n" +
                    "Connection: Keep-Alive\r\n" +
                    "Pragma: no-cache\r\n" +
                    $"Cookie: EXTRAWEB_ID={teamId}\r\n\r\n";

                if (DoTunnelHandshake(sslStream, message))
                {
                    // After a successful handshake the SslStream carries the remote service's
                    // bytes, so it is piped directly to the local client's stream.
                    SocketPipe pipe = new SocketPipe(this, client.GetStream(), sslStream);
                    socketPipes.Add(pipe);
                    // Start blocks this task until both copy directions have ended.
                    pipe.Start();
                }
                else
                {
                    logger.LogError(TAG, $"Tunneling failed for service:[{service}]");
                    client.Close();
                }
            }
            catch (Exception e)
            {
                logger.LogError(TAG, e);
                client.Close();
            }
        }

        /// <summary>
        /// Asks the system proxy for a CONNECT tunnel to the gateway through HttpWebRequest, then
        /// uses reflection on the non-public Connection, NetworkStream and Socket properties to
        /// pull out the underlying socket and wrap it in a TcpClient for TLS. If any lookup returns
        /// null or the request fails, the exception is logged and a direct connection is made
        /// instead.
        /// </summary>
        private TcpClient ConnectViaHTTPProxy()
        {

            try
            {
                var url = $"http://{server}:{port}";
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "CONNECT";
                request.Proxy = WebRequest.GetSystemWebProxy();
                request.Proxy.Credentials = ProxyUtil.GetCredentials(context.CredentialCache, context.AppState.Proxy);

                Stream connectedStream = request.GetResponse().GetResponseStream();
                var connection = connectedStream.GetType().GetProperty("Connection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connectedStream, null);
                var networkStream = connection.GetType().GetProperty("NetworkStream", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection, null);
                var socket = (Socket)networkStream.GetType().GetProperty("Socket", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(networkStream, null);
                return new TcpClient() { Client = socket };
            }
            catch (Exception e)
            {
                logger.LogError(TAG, e);
            }

            // Reached only after a failure above.
            return new TcpClient(server, port);
        }

        /// <summary>
        /// Certificates without policy errors are accepted immediately. Otherwise the errors are
        /// logged and the certificate is looked up in the context's trust store. If it is not
        /// there, a modal CertForm asks the user, and a Yes answer adds it to the store so later
        /// connections skip the prompt. This runs inside AuthenticateAsClient on the ProcessClient
        /// task.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            logger.LogError(TAG, $"SSL certificate error: {sslPolicyErrors}");
            foreach (X509ChainStatus chainStatus in chain.ChainStatus)
            {
                logger.LogError(TAG, $"Chain Error: {chainStatus.Status}, {chainStatus.StatusInformation}");
            }
            var result = this.context.TrustStore.Contains(certificate);
            if (!result)
            {
                DialogResult dialogResult = DialogResult.None;
                using (Form certForm = new CertForm(server, certificate, chain, sslPolicyErrors))
                {
                    dialogResult = certForm.ShowDialog();
                }

                result = dialogResult == DialogResult.Yes;
                if (result)
                {
                    logger.LogDebug(TAG, "Certificate accepted, adding it to local trust store");
                    X509Certificate2 certificate2 = new X509Certificate2(certificate);
                    this.context.TrustStore.Add(certificate2);
                }
            }
            else
            {
                logger.LogDebug(TAG, "Certificate found in local trust store");
            }
            
            return result;
        }

        /// <summary>
        /// Writes the request as ASCII and examines only the first read of up to 256 bytes.
        /// "HTTP/1.1 200 Connection established" or any reply containing "200 OK" in any case
        /// counts as success, while a reply such as "HTTP/1.1 407 ..." gives false.
        /// </summary>
        private bool DoTunnelHandshake(SslStream sslStream, string message)
        {
            sslStream.Write(Encoding.ASCII.GetBytes(message));
            sslStream.Flush();

            byte[] buffer = new byte[256];
            int bytes = sslStream.Read(buffer, 0, buffer.Length);
            string response = Encoding.UTF8.GetString(buffer, 0, bytes);
            logger.LogInfo(TAG,"DoTunnelHandshake() Response:[" + response + "]");

            return response.ToLower().Contains("200 connection established") ||
                response.ToLower().Contains("200 ok");
        }
    }
}
