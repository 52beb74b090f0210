/*
 * Runs the agent against a Gateway whose policy each test edits, then checks the tunnel client's
 * install, connection, disconnect and failed download through the agent's status port and command
 * line. Every test goes through Connected, which starts the agent with a fresh team id, waits for
 * its status port and a completed endpoint check, hands gateway, team and port to the test body,
 * and stops the agent afterwards. Tests that need a fresh install delete the client folder first,
 * so the agent has to download and install the client again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SeltaVan.Tests.Support;
using Xunit;

namespace SeltaVan.Tests
{
    /// <summary>
    /// The OnDemand tunnel: the agent installs the Connect Tunnel client from the gateway, launches it
    /// and talks to it through its pipes; the Install action; Disconnect.
    /// </summary>
    public class TunnelTests
    {
        /// <summary>
        /// The folder the installed client is expected in; ConnectTunnel.ini is read from here.
        /// </summary>
        private static readonly string ClientFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinHost", "Program Files", "PritaVio", "Modern Connect Tunnel");

        [Fact]
        public void ConnectWithNgcInstallsAndStartsTheClient()
        {
            // Removing the client makes the connect download and install it instead of reusing an
            // earlier install.
            if (Directory.Exists(ClientFolder)) Directory.Delete(ClientFolder, true);
            // Naming NGC in sessionAgents puts the tunnel client into the session the agent sets
            // up.
            Connected(p => p["sessionAgents"] = new JArray("NGC"), (gateway, team, port) =>
            {
                var status = Programs.AgentStatus(port);
                Assert.Equal("1", (string)status["odtConnectionStatus"]);
                // The client's reported version must equal the one the policy lists for NGC on
                // Windows.
                Assert.Equal((string)gateway.Policy["agents"]["NGC"]["windows"], (string)status["odtClientVersion"]);
                Assert.Equal("PritaVio OnDemand VPN Connection", (string)status["odtConnectionName"]);
                Assert.Equal("127.0.0.1", (string)status["odtIpAddress"]);
                // Each browser request asks the client, whose session with the gateway moves more bytes.
                Assert.True((long)Programs.AgentStatus(port)["odtBytesTransferred"] > (long)status["odtBytesTransferred"]);
            });
        }

        [Fact]
        public void DisconnectStopsTheClient()
        {
            Connected(p => p["sessionAgents"] = new JArray("NGC"), (gateway, team, port) =>
            {
                Assert.Equal("1", (string)Programs.AgentStatus(port)["odtConnectionStatus"]);
                // Disconnect is a separate agent run that reaches the running one only through the
                // team id.
                Programs.RunAgent("--action", "disconnect", "--teamid", team);
                // The client's own answer to Disconnect carries no address.
                Programs.WaitUntil(() => Programs.AgentStatus(port) is var s && (string)s["odtConnectionStatus"] == "0" && s["odtIpAddress"] == null, 30, "the client's disconnect");
            });
        }

        [Fact]
        public void InstallActionInstallsTheClientWithTheConnectionState()
        {
            if (Directory.Exists(ClientFolder)) Directory.Delete(ClientFolder, true);
            string branding = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PritaVio", "TelbetroWebAgent", "Branding", "CustomBranding.zip.md5");
            File.Delete(branding);
            Connected(p => { }, (gateway, team, port) =>
            {
                var seen = new List<string>();
                Programs.RunAgent("--action", "install", "--teamid", team);
                // Every status read is kept, so the brief installing state can still be asserted
                // after the wait ends on completed.
                Programs.WaitUntil(() => { seen.Add((string)Programs.AgentStatus(port)["ctInstallState"]); return seen.Last() == "completed"; }, 60, "the install");
                Assert.Contains("installing", seen);
                Assert.Contains("Realm=Staff", File.ReadAllLines(Path.Combine(ClientFolder, "ConnectTunnel.ini")));
                Assert.Equal(File.ReadAllText((string)gateway.Policy["branding"]["checksum"]), File.ReadAllText(branding));
                // A second install over the client just installed is expected to end in installed
                // rather than completed.
                Programs.RunAgent("--action", "install", "--teamid", team);
                Programs.WaitUntil(() => (string)Programs.AgentStatus(port)["ctInstallState"] == "installed", 30, "installed");
            });
        }

        [Fact]
        public void FailedDownloadIsReportedAndTheSessionGoesOn()
        {
            if (Directory.Exists(ClientFolder)) Directory.Delete(ClientFolder, true);
            // Dropping every served file whose name contains MCTSetup leaves the client setup
            // undownloadable.
            Connected(p => ((JObject)p["files"]).Properties().Where(f => f.Name.Contains("MCTSetup")).ToList().ForEach(f => f.Remove()), (gateway, team, port) =>
            {
                Programs.RunAgent("--action", "install", "--teamid", team);
                Programs.WaitUntil(() => (string)Programs.AgentStatus(port)["ctInstallState"] == "failed", 60, "the failed install");
                // The failed install must not end the session: the endpoint check stays completed
                // and the gateway holds no logoff for the team.
                Assert.Equal("epc_completed", (string)Programs.AgentStatus(port)["epcState"]);
                Assert.Null(gateway.State(team, "logoff"));
            });
        }

        /// <summary>
        /// The agent connected to a gateway with the policy changed by edit; body gets the gateway,
        /// the team id and the agent's status port.
        /// </summary>
        private static void Connected(Action<JObject> edit, Action<Gateway, string, string> body)
        {
            // A new team id per call keeps each test's gateway state and agent commands apart.
            string team = Guid.NewGuid().ToString("N");
            using (var gateway = new Gateway(p =>
            {
                // Branding entries become absolute paths under stubs/gateway before edit runs, so
                // edits and the checksum comparison see full paths.
                foreach (var file in ((JObject)p["branding"]).Properties()) file.Value = Path.Combine(Programs.Root, "stubs", "gateway", (string)file.Value);
                edit(p);
            }))
            {
                var agent = Programs.StartAgent("--action", "connect", "--server", gateway.Server, "--teamid", team);
                try
                {
                    string port = null;
                    // The lambda stores the semPort the agent posted in its status into port while
                    // testing it.
                    Programs.WaitUntil(() => (port = (string)gateway.State(team, "status")["status"]["semPort"]) != null, 60, "the agent's status port");
                    Programs.WaitUntil(() => (string)Programs.AgentStatus(port)["epcState"] == "epc_completed", 90, "the connected session");
                    body(gateway, team, port);
                }
                finally
                {
                    // Runs even when the body's assertions fail, so no agent outlives the test;
                    // the gateway is disposed after this.
                    Programs.Stop(agent);
                }
            }
        }
    }
}
