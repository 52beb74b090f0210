using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace SeltaVan.Tests.Support
{
    /// <summary>
    /// The gateway stand-in on a free port, with stubs/gateway/policy.json changed as a test needs
    /// and a state folder of its own.
    /// </summary>
    public sealed class Gateway : IDisposable
    {
        private static bool trusted;
        private readonly Process process;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "gateway-" + Guid.NewGuid().ToString("N"));
        public readonly JObject Policy;
        public readonly int Port = Programs.FreePort();

        public string Server => $"127.0.0.1:{Port}";

        public Gateway(Action<JObject> edit = null)
        {
            string script = Path.Combine(Programs.Root, "stubs", "gateway", "gateway.py");
            if (!trusted)
            {
                var trust = Programs.Start("python3", script, "--trust");
                trust.WaitForExit();
                trusted = true;
            }
            Directory.CreateDirectory(Folder);
            Policy = JObject.Parse(File.ReadAllText(Path.Combine(Programs.Root, "stubs", "gateway", "policy.json")));
            foreach (var file in ((JObject)Policy["files"]).Properties().ToList())
            {
                file.Value = Path.Combine(Programs.Root, "stubs", "gateway", (string)file.Value);
            }
            edit?.Invoke(Policy);
            WritePolicy();
            process = Programs.Start("python3", script, "--port", Port.ToString(), "--policy", Path.Combine(Folder, "policy.json"), "--state", Path.Combine(Folder, "state"));
            Programs.WaitUntil(() => { using (new TcpClient("127.0.0.1", Port)) return true; }, 20, "the gateway");
        }

        /// <summary>
        /// The gateway reads its policy on every request, so a change takes effect at once.
        /// </summary>
        public void WritePolicy()
        {
            File.WriteAllText(Path.Combine(Folder, "policy.json"), Policy.ToString());
        }

        /// <summary>
        /// What the agent posted, as the gateway keeps it, or null.
        /// </summary>
        public JToken State(string teamId, string name)
        {
            string file = Path.Combine(Folder, "state", teamId, name + ".json");
            return File.Exists(file) ? JToken.Parse(File.ReadAllText(file)) : null;
        }

        public string Log => Programs.Output(process);

        public void Dispose()
        {
            Programs.Stop(process);
            Directory.Delete(Folder, true);
        }
    }
}
