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

        void PortMap(PortMapping portMapping, string pipeName);

        void Install();
    }

    public interface IOnDemandTunnelListener
    {
        void NotifyOnMessage(AgentStatus response);
    }
}
