using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace SeltaVan.Model
{

    public class OnDemandTunnel : AccessAgent
    {

        private static readonly string TAG = "OnDemandTunnel";

        /// <summary>
        /// Both names contain the Windows user name, so each user gets distinct pipe names.
        /// </summary>
        private static readonly string CT_PIPE_NAME = $"SeltaVan-{Environment.UserName}";
        private static readonly string PIPE_NAME = $"TelbetroOnDemand-{Environment.UserName}";

        private readonly Context context;
        private readonly string server;
        /// <summary>
        /// The 443 initializer is overwritten by the constructor's port argument.
        /// </summary>
        private readonly int port = 443;
        private readonly string teamId;
        private readonly IOnDemandTunnelListener odListener;

        private readonly Logger logger = Logger.Instance;

        private Callback callback;

        public OnDemandTunnel(Context context, string server, int port, string teamId, IOnDemandTunnelListener odListener)
        {
            this.context = context;
            this.server = server;
            this.port = port;
            this.teamId = teamId;
            this.odListener = odListener;

            // The reply listener starts in the constructor, so it is already waiting before Start
            // or any request is sent.
            callback = new Callback(odListener);
            callback.Init();
        }

        public void Start()
        {
            // ServerCertificate is the Base64 of the first trust-store certificate's raw bytes, or
            // null (and then omitted from the JSON) when the store is empty.
            var request = new Request()
            {
                Mode = "OnDemand",
                Action = "Connect",
                Name = "PritaVio OnDemand VPN Connection",
                Server = $"{server}:{port}",
                TeamId = teamId,
                ServerCertificate = context.TrustStore.Count > 0 ? Convert.ToBase64String(context.TrustStore[0].RawData) : null,
                PipeName = PIPE_NAME
            };
            Task.Run(() => {
                // Process.Start passes the URL to the handler registered for the ConnectTunnel
                // scheme; it runs on a task so the caller is not blocked.
                Process.Start($"ConnectTunnel://{Util.Base64Encode(JsonConvert.SerializeObject(request))}");
            });
        }

        public void Stop()
        {
            // Unset properties are omitted, so the JSON is
            // {"Mode":"OnDemand","Action":"Disconnect","PipeName":"TelbetroOnDemand-<user>"}
            // before Base64 encoding.
            var request = new Request()
            {
                Mode = "OnDemand",
                Action = "Disconnect",
                PipeName = PIPE_NAME
            };
            Task.Run(() => {
                SendMessage(CT_PIPE_NAME, Util.Base64Encode(JsonConvert.SerializeObject(request)));
            });
        }

        public void RequestStats()
        {
            var request = new Request()
            {
                Mode = "OnDemand",
                Action = "Status",
                PipeName = PIPE_NAME
            };
            Task.Run(() => {
                SendMessage(CT_PIPE_NAME, Util.Base64Encode(JsonConvert.SerializeObject(request)));
            });
        }

        public class Callback
        {

            private static readonly string TAG = "OnDemandTunnel#Callback";

            private readonly IOnDemandTunnelListener odListener;

            private readonly Logger logger = Logger.Instance;

            public Callback(IOnDemandTunnelListener odListener)
            {
                this.odListener = odListener;
            }

            public void Init()
            {
                Task.Run(() => { StartListener(); });
            }

            private void StartListener()
            {
                // This loop never returns and occupies the task started by Init for the life of
                // the process.
                while (true)
                {
                    ProcessNextClient();
                }
            }

            private void ProcessNextClient()
            {
                try
                {
                    // A new server instance is created for each connection, with up to 10
                    // instances of the pipe allowed at once; after a client connects it is handled
                    // on its own task and the loop creates the next instance.
                    NamedPipeServerStream pipeStream = new NamedPipeServerStream(PIPE_NAME, PipeDirection.InOut, 10, PipeTransmissionMode.Message);
                    pipeStream.WaitForConnection();

                    Task.Run(() => { ProcessClient(pipeStream); });
                }
                catch (Exception e)
                {
                    logger.LogError(TAG, e);
                }
            }

            private void ProcessClient(NamedPipeServerStream pipeStream)
            {
                StreamReader streamReader = new StreamReader(pipeStream);
                string line;
                StringBuilder builder = new StringBuilder();
                // Reads until the client closes its end, joining the lines without their line
                // breaks.
                while ((line = streamReader.ReadLine()) != null)
                {
                    builder.Append(line);
                }

                pipeStream.Disconnect();
                pipeStream.Dispose();

                string message = builder.ToString();
                logger.LogInfo(TAG, "Read Message: [" + message + "]");
                var agentStatus = JsonConvert.DeserializeObject<AgentStatus>(message);

                // The listener is notified on the pipe-handling task, not on the caller's thread.
                odListener.NotifyOnMessage(agentStatus);
            }
        }

        public class Request
        {
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Mode { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Action { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Name { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Server { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string TeamId { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string ServerCertificate { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string PipeName { get; set; }
        }
    }
}
