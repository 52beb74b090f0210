/*
 * Declares the agent's command contract and its status record. IAppServiceListener receives
 * commands. AgentStatus carries state as a flat set of string properties that Newtonsoft.Json
 * serializes. IOnDemandTunnelListener receives AgentStatus objects. Every status value is text, so
 * ports, byte counts and session lengths are strings that senders must format and readers must
 * parse.
 */
using Newtonsoft.Json;

namespace SeltaVan
{
    /// <summary>
    /// Handles the agent service commands that match the Action values of the same names.
    /// </summary>
    public interface IAppServiceListener
    {
        void Connect();

        void Disconnect();

        void Status();

        /// <summary>
        /// PortMap is the only command that carries data: a PortMapping and a pipe name.
        /// </summary>
        void PortMap(PortMapping portMapping, string pipeName);

        void Install();
    }

    /// <summary>
    /// The agent's status: pushed to the gateway, served to the browser and sent by the tunnel
    /// client. Fields left null (legacy mode) are left out of the JSON.
    /// </summary>
    public class AgentStatus
    {
        /// <summary>
        /// No PropertyName is set, so each JSON key is the property name exactly as written, in the
        /// same case. Renaming any property below changes the key that readers of the JSON expect.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string semVersion { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string odpVersion { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string epcState { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string semPort { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string odpStatus { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string odpServiceList { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string odtConnectionStatus { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string odtClientVersion { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string odtIpAddress { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string odtRedirectionMode { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string odtConnectionName { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string odtSessionLength { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string odtBytesTransferred { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string odtConnectionErrorString { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string sessionState { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ccState { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ctInstallState { get; set; }
    }

    public interface IOnDemandTunnelListener
    {
        /// <summary>
        /// Implementers get the status object itself, not its JSON text, and any of its properties
        /// may be null.
        /// </summary>
        void NotifyOnMessage(AgentStatus response);
    }
}
