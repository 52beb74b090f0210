using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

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

        private readonly string[] certificate = new string[0];   // --cert/--key of a certificate of its own
        private readonly bool ownTrusted;

        /// <param name="certificateFor">null: the stand-in's certificate, which Mono trusts. Else a certificate
        /// of the gateway's own, made for this host name (and 127.0.0.1): Mono trusts it while the gateway
        /// runs when trust is set, else not at all.</param>
        public Gateway(Action<JObject> edit = null, string certificateFor = null, bool trust = true)
        {
            string script = Path.Combine(Programs.Root, "stubs", "gateway", "gateway.py");
            if (!trusted)
            {
                var trustIt = Programs.Start("python3", script, "--trust");
                trustIt.WaitForExit();
                trusted = true;
            }
            Directory.CreateDirectory(Folder);
            if (certificateFor != null)
            {
                certificate = new[] { "--cert", Path.Combine(Folder, "cert.pem"), "--key", Path.Combine(Folder, "key.pem") };
                // a subject of its own: Mono's store files certificates by subject
                Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-keyout", certificate[3], "-out", certificate[1],
                    "-subj", $"/CN={certificateFor}/O=Test gateway {Guid.NewGuid():N}", "-addext", $"subjectAltName=DNS:{certificateFor},IP:127.0.0.1,DNS:127.0.0.1",
                    "-addext", "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign", "-addext", "extendedKeyUsage=serverAuth");
                if (ownTrusted = trust)
                {
                    Run(new[] { "python3", script, "--trust" }.Concat(certificate).ToArray());
                }
            }
            Policy = JObject.Parse(File.ReadAllText(Path.Combine(Programs.Root, "stubs", "gateway", "policy.json")));
            foreach (var file in ((JObject)Policy["files"]).Properties().ToList())
            {
                file.Value = Path.Combine(Programs.Root, "stubs", "gateway", (string)file.Value);
            }
            edit?.Invoke(Policy);
            WritePolicy();
            process = Programs.Start("python3", new[] { script, "--port", Port.ToString(), "--policy", Path.Combine(Folder, "policy.json"), "--state", Path.Combine(Folder, "state") }.Concat(certificate).ToArray());
            Programs.WaitUntil(() => { using (new TcpClient("127.0.0.1", Port)) return true; }, 20, "the gateway");
        }

        /// <summary>
        /// A gateway whose sessions start no access agents.
        /// </summary>
        public static Gateway NoAgents(Action<JObject> edit = null)
        {
            return new Gateway(policy =>
            {
                policy["sessionAgents"] = new JArray();
                edit?.Invoke(policy);
            });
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

        private static void Run(params string[] command)
        {
            var run = Programs.Start(command[0], command.Skip(1).ToArray());
            Assert.True(run.WaitForExit(60000), command[0] + " did not exit");
            run.WaitForExit();
            Assert.True(run.ExitCode == 0, Programs.Output(run));
        }

        public void Dispose()
        {
            Programs.Stop(process);
            if (ownTrusted)
            {
                Run(new[] { "python3", Path.Combine(Programs.Root, "stubs", "gateway", "gateway.py"), "--untrust" }.Concat(certificate).ToArray());
            }
            Directory.Delete(Folder, true);
        }
    }
}
