/*
 * Manages HTTPS tunnels to one server for one team. Start opens a tunnel for each service in the
 * policy port mappings. AddDynamicPortMap reuses a matching tunnel or opens a new one, then
 * replies over a named pipe with the local endpoints as JSON. Stop closes every tunnel and empties
 * the list. IsActive and GetServiceList read that same list, and a failure to create one tunnel is
 * logged without stopping the others.
 */
using Newtonsoft.Json;
using SeltaVan.Model;
using System;
using System.Collections.Generic;
using System.Text;

/**
 * This class maintains static port mapping info imported from policy.
 */
namespace SeltaVan
{
    class OnDemandProxy : AccessAgent
    {
        private static readonly String TAG = "OnDemandProxy";
        private readonly Context context;
        private readonly String server;
        private readonly String teamId;
        private readonly List<PortMapping> portMappings;
        private readonly Logger logger = Logger.Instance;
        /// <summary>
        /// The constructor always overwrites this initial value.
        /// </summary>
        private readonly int port = 443;
        /// <summary>
        /// Holds both the policy tunnels (dynamic false) and the tunnels opened on request (dynamic
        /// true).
        /// </summary>
        private readonly List<HTTPSTunnel> tunnels = new List<HTTPSTunnel>();

        public OnDemandProxy(Context context, String server, int port, String teamId, List<PortMapping> portMappings)
        {
            this.context = context;
            this.server = server;
            this.port = port;
            this.teamId = teamId;
            this.portMappings = portMappings;
        }

        /**
         * Go thru the list of services and start the tunnels.
         */
        public void Start()
        {
            // Null mappings leave the list empty, so IsActive returns false and GetServiceList
            // returns an empty string.
            if (portMappings == null) return;

            foreach (var portMapping in portMappings)
            {
                foreach (var service in portMapping.services)  
                {
                    try
                    {
                        HTTPSTunnel tunnel = new HTTPSTunnel(context, server, port, teamId, portMapping.name, service, false);
                        // The tunnel is added before Start, so it stays in the list even if Start
                        // throws, and Stop still reaches it.
                        tunnels.Add(tunnel);
                        tunnel.Start();

                        logger.LogInfo(TAG, String.Format("PortMap:[{0}:{1}] Active:[{2}]", service.local.address, tunnel.LocalPort, tunnel.Active));
                    }
                    catch (Exception e)
                    {
                        logger.LogError(TAG, String.Format("PortMap failed for service:[{0}]", service));
                        logger.LogError(TAG, e);
                    }
                }
            }
        }

        /**
         * Go thru the list of services and stop the tunnels.
         */
        public void Stop()
        {
            foreach (HTTPSTunnel tunnel in tunnels)
            {
                tunnel.Stop();
            }
            // Clearing after stopping lets a later Start build fresh tunnels.
            tunnels.Clear();
        }

        /**
         * Returns true if any tunnel is active and has at least one connection.
         */
        public bool IsActive()
        {
            foreach (HTTPSTunnel tunnel in tunnels)
            {
                // An active tunnel with zero connections does not count.
                if (tunnel.Active && tunnel.Connections>0)
                {
                    return true;
                }
            }
            return false;
        }

        /**
         * Return what services are active in a string.
         */
        public String GetServiceList()
        {
            StringBuilder services = new StringBuilder();
            foreach (HTTPSTunnel tunnel in tunnels)
            {
                // Dynamic tunnels are left out, and each listed status ends with "]".
                if (!tunnel.Dynamic)
                {
                    services.Append(tunnel.GetServiceStatus());
                    services.Append("]");
                }
            }
            return services.ToString();
        }


        /**
         * Dynamic port maps are sent by SeltaVan when it launches a application.
         * If the port map exactly matches an existing tunnel, return the local port information via the pipe.
         * Otherwise launch a temporary tunnel and return the local port information via the pipe.
         */
        public void AddDynamicPortMap(PortMapping portMapping, String pipeName)
        {
            List<Local> localPorts = new List<Local>();
            // A null mapping or service list still sends a reply, so the listener receives "[]".
            if (portMapping != null && portMapping.services != null)
            {
                foreach (var service in portMapping.services)
                {
                    bool found = false;
                    foreach (var tunnel in tunnels)
                    {
                        // The first tunnel matching the remote endpoint wins, whether it came from
                        // policy or from an earlier dynamic request.
                        Local localServiceInfo = tunnel.FindMatchingLocalServiceInfo(service.remote);
                        if (localServiceInfo != null)
                        {
                            localPorts.Add(localServiceInfo);
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        try
                        {
                            // The true flag marks the tunnel as dynamic, which keeps it out of
                            // GetServiceList.
                            HTTPSTunnel tunnel = new HTTPSTunnel(context, server, port, teamId, portMapping.name, service, true);
                            tunnels.Add(tunnel);
                            tunnel.Start();

                            logger.LogInfo(TAG, String.Format("PortMap:[{0}:{1}] Active:[{2}]", service.local.address, tunnel.LocalPort, tunnel.Active));

                            // If creating the tunnel fails, that service gets no entry. For
                            // example, three requested services with one failure produce a JSON
                            // array of two.
                            localPorts.Add(tunnel.GetLocalServiceInfo());
                        }
                        catch (Exception e)
                        {
                            logger.LogError(TAG, String.Format("PortMap failed for service:[{0}]", service));
                            logger.LogError(TAG, e);
                        }
                    }
                }
            }

            // SendMessage is inherited from AccessAgent; the pipe reply is sent whether or not any
            // tunnel was found or created.
            SendMessage(pipeName, JsonConvert.SerializeObject(localPorts));
        }
    }
}
