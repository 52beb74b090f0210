using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SeltaVan.Tests.Support
{
    /// <summary>
    /// An agent started with --action connect against a gateway stand-in, for one team id.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public readonly string TeamId = Guid.NewGuid().ToString("N");
        public readonly Gateway Gateway;
        public readonly Process Agent;
        private readonly long logStart = Programs.LogLength();

        public Session(Gateway gateway, params string[] options)
        {
            Gateway = gateway;
            var args = new System.Collections.Generic.List<string> { "--action", "connect", "--server", gateway.Server, "--teamid", TeamId };
            args.AddRange(options);
            Agent = Programs.StartAgent(args.ToArray());
        }

        /// <summary>
        /// The port of the agent's status server, from its log.
        /// </summary>
        public string SemPort
        {
            get
            {
                string port = null;
                Programs.WaitUntil(() => (port = Regex.Match(Log, @"WebAgent listening on port \[(\d+)\]").Groups[1].Value) != "", 30, "the status server");
                return port;
            }
        }

        public string Log => Programs.LogSince(logStart);

        public JObject Status(string path = "") => Programs.AgentStatus(SemPort, path);

        public JObject WaitForStatus(Func<JObject, bool> condition, int seconds = 60)
        {
            JObject status = null;
            Programs.WaitUntil(() => condition(status = Status()), seconds, "the agent's status");
            return status;
        }

        public void Dispose()
        {
            Programs.Stop(Agent);
        }
    }
}
