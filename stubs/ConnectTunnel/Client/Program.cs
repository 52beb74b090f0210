// Stand-in for the Connect Tunnel VPN client (SeltaVan.exe). Started through the ConnectTunnel URL
// scheme as ConnectTunnel://<Base64(JSON(request))>. Connect: keeps a TLS session with the gateway
// (request Server; the certificate in ServerCertificate is trusted) and answers with the agent's
// status fields (AgentStatus JSON) on the pipe named in PipeName. Then serves Base64(JSON(request))
// messages on the pipe SeltaVan-<user>: Status answers, Disconnect closes, answers and exits.
// Update runs the setup the agent downloaded to its plugin updates folder and signals
// Global\SeltaVan.Update. Log: <LocalAppData>/PritaVio/TelbetroVpn/Logs/ConnectTunnel.log.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ConnectTunnel
{
    public static class Client
    {
        private static readonly string Pipe = "SeltaVan-" + Environment.UserName;
        private static readonly string Version = typeof(Client).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
        private static readonly string PluginFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PritaVio", "TelbetroVpn");
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly ManualResetEvent Done = new ManualResetEvent(false);
        private static readonly object Sync = new object();
        private static Dictionary<string, string> request;
        private static string host, error, address, replyPipe;
        private static byte[] pinned;
        private static TcpClient tcp;
        private static SslStream ssl;
        private static DateTime since;
        private static long bytes;

        public static int Main(string[] args)
        {
            try
            {
                string arg = (args.FirstOrDefault() ?? "").Trim('"');
                int scheme = arg.IndexOf("://", StringComparison.Ordinal);
                request = Parse(scheme >= 0 ? arg.Substring(scheme + 3).TrimEnd('/') : arg);
                Log("request " + Json.Serialize(request.Where(kv => kv.Key != "ServerCertificate").ToDictionary(kv => kv.Key, kv => kv.Value)));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("usage: SeltaVan.exe ConnectTunnel://<Base64(JSON(request))>  (" + e.Message + ")");
                return 87;
            }
            string action = Get(request, "Action");
            if (action == "Update") return Update();
            if (action != "Connect")
            {
                Log("nothing to do for " + action);
                return 87;
            }
            // One client per user: a running one hands over its pipe (a Disconnect without reply pipe).
            if (Send(Pipe, new Dictionary<string, string> { ["Mode"] = "OnDemand", ["Action"] = "Disconnect" }, 300)) Thread.Sleep(1000);
            new Thread(Serve) { IsBackground = true }.Start();
            replyPipe = Get(request, "PipeName");
            string certificate = Get(request, "ServerCertificate");
            pinned = string.IsNullOrEmpty(certificate) ? null : Convert.FromBase64String(certificate);
            Open(Get(request, "Server"));
            Answer(replyPipe);
            if (ssl == null) return 1;
            new Thread(Keep) { IsBackground = true }.Start();
            Done.WaitOne();
            return 0;
        }

        // ---- the session with the gateway: TLS, a request for the session's state as a heartbeat ----
        private static void Open(string server)
        {
            try
            {
                int colon = server?.LastIndexOf(':') ?? -1;
                bool bare = colon < 0 || server.EndsWith("]");
                host = (bare ? server : server.Substring(0, colon))?.Trim('[', ']');
                int port = bare ? 443 : int.Parse(server.Substring(colon + 1));
                // Only a TLS session to the gateway is opened, with heartbeats over it; no tunnel
                // adapter or routes are set up, as a VPN client would.
                lock (Sync)
                {
                    tcp = new TcpClient(host, port);
                    ssl = new SslStream(tcp.GetStream(), false, Trust);
                    ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, false);
                    address = ((IPEndPoint)tcp.Client.LocalEndPoint).Address.ToString();
                    since = DateTime.Now;
                    bytes = 0;
                    error = null;
                    Heartbeat();
                }
                Log($"connected to {server} from {address}");
            }
            catch (Exception e)
            {
                Fail($"cannot connect to {server}: {e.GetBaseException().Message.Split('\n')[0]}");
            }
        }

        private static bool Trust(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) =>
            errors == SslPolicyErrors.None || (pinned != null && certificate != null && certificate.GetRawCertData().SequenceEqual(pinned));

        private static void Heartbeat()
        {
            string team = Get(request, "TeamId");
            var ask = Encoding.ASCII.GetBytes($"GET /__api__/logon/{team}/state HTTP/1.1\r\nHost: {host}\r\nCookie: EXTRAWEB_ID={team}\r\nConnection: keep-alive\r\n\r\n");
            ssl.Write(ask);
            ssl.Flush();
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = ssl.ReadByte();
                if (b < 0) throw new IOException("the gateway closed the connection");
                head.Append((char)b);
            }
            string length = head.ToString().Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
            int body = length == null ? 0 : int.Parse(length.Substring(15).Trim());
            for (int read = 0, n; read < body; read += n)
            {
                n = ssl.Read(new byte[body - read], 0, body - read);
                if (n <= 0) throw new IOException("the gateway closed the connection");
            }
            string status = head.ToString().Split(' ').ElementAtOrDefault(1);
            bytes += ask.Length + head.Length + body;
            if (status != "200") throw new IOException("the gateway answered " + head.ToString().Split('\r')[0]);
        }

        /// <summary>Watches the connection each second and sends a heartbeat each minute; a lost session is reported and ends the client.</summary>
        private static void Keep()
        {
            for (int n = 1; ; n++)
            {
                Thread.Sleep(1000);
                lock (Sync)
                {
                    if (ssl == null) break;
                    try
                    {
                        if (tcp.Client.Poll(0, SelectMode.SelectRead) && tcp.Client.Available == 0) throw new IOException("the gateway closed the connection");
                        if (n % 60 == 0) Heartbeat();
                    }
                    catch (Exception e)
                    {
                        Fail(e.Message);
                    }
                }
            }
            if (error == null) return;     // closed by Disconnect, which answers and ends the client
            Answer(replyPipe);
            Done.Set();
        }

        private static void Fail(string why)
        {
            lock (Sync)
            {
                error = why;
                Close();
            }
            Log(why);
        }

        private static void Close()
        {
            lock (Sync)
            {
                ssl?.Dispose();
                tcp?.Close();
                ssl = null;
                tcp = null;
            }
        }

        // ---- pipes ----
        private static void Serve()
        {
            while (true)
            {
                try
                {
                    Dictionary<string, string> message;
                    using (var server = new NamedPipeServerStream(Pipe, PipeDirection.InOut, 10, PipeTransmissionMode.Byte))
                    {
                        server.WaitForConnection();
                        message = Parse(new StreamReader(server).ReadToEnd());
                    }
                    Log("message " + Json.Serialize(message));
                    string action = Get(message, "Action");
                    if (action == "Status")
                    {
                        lock (Sync)
                        {
                            try { if (ssl != null) Heartbeat(); }
                            catch (Exception e) { Fail(e.Message); }
                        }
                        Answer(Get(message, "PipeName"));
                    }
                    else if (action == "Disconnect")
                    {
                        Close();
                        Log("disconnected");
                        Answer(Get(message, "PipeName"));
                        Done.Set();
                        return;
                    }
                }
                catch (ThreadAbortException)
                {
                    return;     // the program ends
                }
                catch (Exception e)
                {
                    Log("pipe: " + e.Message);
                    Thread.Sleep(200);
                }
            }
        }

        private static void Answer(string pipe)
        {
            if (string.IsNullOrEmpty(pipe)) return;
            var status = new Dictionary<string, string>();
            lock (Sync)
            {
                bool up = ssl != null;
                status["odtConnectionStatus"] = up ? "1" : "0";
                status["odtConnectionName"] = Get(request, "Name");
                status["odtClientVersion"] = Version;
                // The address reported is the local end of the TLS socket, not an address the
                // gateway assigns for a tunnel.
                status["odtIpAddress"] = up ? address : null;
                status["odtSessionLength"] = up ? ((int)(DateTime.Now - since).TotalSeconds).ToString() : null;
                // The byte count covers only the heartbeat requests and replies, since this stub
                // carries no tunneled traffic.
                status["odtBytesTransferred"] = bytes.ToString();
                status["odtRedirectionMode"] = "split";
                status["odtConnectionErrorString"] = up ? null : error;
            }
            string json = Json.Serialize(status.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value));
            Log($"answer on {pipe}: {json}");
            if (!Send(pipe, json, 5000)) Log("no one listens on " + pipe);
        }

        /// <summary>Writes the message and closes, as the agent does (the reader reads to the end).</summary>
        private static bool Send(string pipe, object message, int timeout)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out))
                {
                    client.Connect(timeout);
                    string text = message as string ?? Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(message)));
                    var data = Encoding.UTF8.GetBytes(text);
                    client.Write(data, 0, data.Length);
                    client.Flush();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // ---- Update: run the downloaded setup silently, then signal the agent ----
        private static int Update()
        {
            string setup = Path.Combine(PluginFolder, "Updates", "MCTSetup.exe");
            int code = 2;
            try
            {
                var info = new ProcessStartInfo(setup, "/passive -l MCTSetup.log") { UseShellExecute = true, WorkingDirectory = Path.GetTempPath() };
                using (var process = Process.Start(info))
                {
                    process.WaitForExit();
                    code = process.ExitCode;
                }
                Log($"update: {setup} exited with {code}");
            }
            catch (Exception e)
            {
                Log($"update: cannot run {setup}: {e.Message}");
            }
            new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\SeltaVan.Update").Set();
            return code;
        }

        // ---- helpers ----
        private static Dictionary<string, string> Parse(string base64) =>
            Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(base64.Trim())))
                .ToDictionary(kv => kv.Key, kv => kv.Value?.ToString());

        private static string Get(Dictionary<string, string> d, string key) => d.TryGetValue(key, out var v) ? v : null;

        private static void Log(string text)
        {
            try
            {
                string folder = Path.Combine(PluginFolder, "Logs");
                Directory.CreateDirectory(folder);
                lock (Json) File.AppendAllText(Path.Combine(folder, "ConnectTunnel.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Process.GetCurrentProcess().Id}] {text}{Environment.NewLine}");
            }
            catch (Exception)
            {
            }
        }
    }
}
