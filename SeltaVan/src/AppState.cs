/*
 * Holds shared application state: ID, proxy settings, status text and agent status, plus the
 * latest request options, which AppService writes.
 */
using System;

namespace SeltaVan
{
    public class AppState
    {
        public Options Options { get; set; }
        public String AppID { get; set; }
        public Boolean UsingProxy { get; set; }
        public Uri Proxy { get; set; }
        public String Status { get; set; } = Strings.avStatusDisconnected;
        public AgentStatus AgentStatus { get; set; }
        public Request AppRequest { get; set; } = new Request();

        public class Request
        {
            public Options Options { get; set; }
        }
    }
}
