using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SeltaVan.Tests.Support;
using Xunit;

namespace SeltaVan.Tests
{
    /// <summary>
    /// A session with the gateway stand-in: connect, endpoint checks, status to the browser,
    /// disconnect, an unreachable gateway.
    /// </summary>
    public class SessionTests
    {
        [Fact]
        public void ConnectReachesConnected()
        {
            using (var gateway = Gateway.NoAgents())
            using (var session = new Session(gateway))
            {
                var status = session.WaitForStatus(s => (string)s["epcState"] == "epc_completed");
                Assert.Equal(session.SemPort, (string)status["semPort"]);
                Assert.Equal("1.0.0.0", (string)status["semVersion"]);
                Assert.True((bool)gateway.State(session.TeamId, "agentinfo")["answers"]["win"]);
                var posted = gateway.State(session.TeamId, "interrogation").Last;
                Assert.Equal("EPC", (string)posted["posted"]["type"]);
                Assert.Equal("ALLOW", (string)posted["result"]["zoneCommand"]);
                Assert.Contains("/__api__/logon/" + session.TeamId + "/state", gateway.Log);
                Assert.Contains("/__api__/logon/" + session.TeamId + "/agents", gateway.Log);
            }
        }

        [Fact]
        public void EndpointChecksOfEachLiteralType()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "policy-1.txt"), "abc");
            var literals = new JArray(
                Literal("file", "FILE", Path.Combine(dir, "policy-*.txt") + ",<=,3,,,,,a9993e364706816aba3e25717850c26c9cd0d89d"),
                Literal("dir", "DIRECTORY", dir),
                Literal("registry", "REGISTRY", @"HKEY_CURRENT_USER\SOFTWARE\Classes\PritaVioSEM,URL Protocol"),
                Literal("os", "OSVERSION", ">=,1"),
                Literal("process", "PROCESS", "/bin/sleep.exe"),
                Literal("domain", "MACHINEDOMAIN", "*"),
                Literal("cert", "CERTIFICATE", "false,false," + Convert.ToBase64String(new System.Security.Cryptography.X509Certificates.X500DistinguishedName("CN=No Such Issuer").RawData) + ","),
                Literal("equipment", "EQUIPMENTID", ""),
                Literal("intune", "INTUNE", ""),
                Literal("unknown", "NOSUCHTYPE", "x"));
            var sleep = Programs.Start("sleep", "120");
            try
            {
                using (var gateway = Gateway.NoAgents(policy => policy["literals"] = literals))
                using (var session = new Session(gateway))
                {
                    Programs.WaitUntil(() => gateway.State(session.TeamId, "interrogation") != null, 60, "the posted checks");
                    var request = gateway.State(session.TeamId, "interrogation").Last["posted"];
                    var info = request["interrogation_info"];
                    foreach (var id in new[] { "file", "dir", "registry", "os", "process", "equipment" })
                    {
                        Assert.True((bool)info[id]["result"], id);
                    }
                    foreach (var id in new[] { "cert", "unknown" })
                    {
                        Assert.False((bool)info[id]["result"], id);
                    }
                    Assert.NotNull(info["domain"]);
                    Assert.NotNull(info["intune"]);
                    Assert.NotEmpty(Util.Base64Decode((string)info["equipment"]["value"][0]));
                    var client = request["client_info"];
                    Assert.Equal("EXTRAWEB", (string)client["client_type"]);
                    Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), (string)client["userHomeDirectory"]);
                    Assert.Contains((string)client["user"], new[] { "administrator", "standard" });
                    // One literal failed, so the gateway denies the session.
                    var status = session.WaitForStatus(s => (string)s["epcState"] == "epc_logoff");
                    Assert.Equal("denied", (string)status["sessionState"]);
                }
            }
            finally
            {
                Programs.Stop(sleep);
            }
        }

        private static JObject Literal(string id, string key, string values)
        {
            return new JObject { ["id"] = id, ["key"] = key, ["values"] = values };
        }

        [Theory]
        [InlineData("LOGOUT", "denied")]
        [InlineData("REMEDIATE", null)]
        public void ZoneCommandIsObeyed(string command, string sessionState)
        {
            using (var gateway = Gateway.NoAgents(policy => policy["zone"]["forceCommand"] = command))
            using (var session = new Session(gateway))
            {
                var status = session.WaitForStatus(s => (string)s["epcState"] == "epc_logoff");
                Assert.Equal(sessionState, (string)status["sessionState"]);
                Assert.Equal("0", (string)status["semPort"]);
                Assert.DoesNotContain("/agents", gateway.Log);
            }
        }

        [Fact]
        public void StatusServerAnswersTheBrowser()
        {
            using (var gateway = Gateway.NoAgents())
            using (var session = new Session(gateway))
            {
                session.WaitForStatus(s => (string)s["epcState"] == "epc_completed");
                string url = $"http://127.0.0.1:{session.SemPort}/";
                var options = (HttpWebResponse)Send(url, "OPTIONS");
                Assert.Equal(HttpStatusCode.NoContent, options.StatusCode);
                Assert.Equal("https://" + gateway.Server, options.Headers["Access-Control-Allow-Origin"]);
                Assert.Equal("GET, OPTIONS", options.Headers["Access-Control-Allow-Methods"]);
                Assert.Equal("true", options.Headers["Access-Control-Allow-Private-Network"]);
                Assert.Equal(HttpStatusCode.MethodNotAllowed, ((HttpWebResponse)Send(url, "PUT")).StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)Send(url + "favicon.ico", "GET")).StatusCode);
                // a request that fails while it is served leaves the server serving the next one
                using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", int.Parse(session.SemPort)) { ReceiveTimeout = 10000 })
                {
                    var post = System.Text.Encoding.ASCII.GetBytes("POST / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                    client.GetStream().Write(post, 0, post.Length);
                    client.GetStream().ReadByte();
                }
                var get = (HttpWebResponse)Send(url, "GET");
                Assert.Equal("https://" + gateway.Server, get.Headers["Access-Control-Allow-Origin"]);
                Assert.Equal("application/json", get.ContentType);
            }
        }

        private static WebResponse Send(string url, string method, string origin = null)
        {
            var request = WebRequest.CreateHttp(url);
            request.Method = method;
            if (origin != null)
            {
                request.Headers["Origin"] = origin;
            }
            if (method == "PUT")
            {
                request.ContentLength = 0;
            }
            try
            {
                return request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                return e.Response;
            }
        }

        [Fact]
        public void ConnectAndDisconnectFromTheGatewaysPageOnly()
        {
            using (var gateway = Gateway.NoAgents())
            using (var session = new Session(gateway))
            {
                session.WaitForStatus(s => (string)s["epcState"] == "epc_completed");
                string page = "https://" + gateway.Server;
                string disconnect = Util.Base64Encode(JsonConvert.SerializeObject(new Options { Action = Action.Disconnect, TeamId = session.TeamId }));
                // another site's page, or a request that names no page, is refused
                foreach (var origin in new[] { "https://example.com", null })
                {
                    Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)Send($"http://127.0.0.1:{session.SemPort}/{disconnect}", "GET", origin)).StatusCode);
                }
                // Connect starts the session again, with a status server on a new port
                string connect = Util.Base64Encode(JsonConvert.SerializeObject(new Options { Action = Action.Connect, TeamId = session.TeamId }));
                Assert.Equal(HttpStatusCode.NoContent, ((HttpWebResponse)Send($"http://127.0.0.1:{session.SemPort}/{connect}", "GET", page)).StatusCode);
                string port = null;
                Programs.WaitUntil(() => (port = Regex.Matches(session.Log, @"WebAgent listening on port \[(\d+)\]").Cast<Match>().Last().Groups[1].Value) != session.SemPort, 30, "the new session");
                Programs.WaitUntil(() => (string)Programs.AgentStatus(port)["epcState"] == "epc_completed", 60, "the new session's status");
                var response = (HttpWebResponse)Send($"http://127.0.0.1:{port}/{disconnect}", "GET", page);
                Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
                Programs.WaitUntil(() => (string)Programs.AgentStatus(port)["epcState"] == "epc_logoff", 30, "the disconnect");
            }
        }

        [Fact]
        public void DisconnectFromASecondInstanceEndsTheSession()
        {
            using (var gateway = Gateway.NoAgents())
            using (var session = new Session(gateway))
            {
                session.WaitForStatus(s => (string)s["epcState"] == "epc_completed");
                var (code, _) = Programs.RunAgent("--action", "disconnect", "--teamid", session.TeamId);
                Assert.Equal(0, code);
                session.WaitForStatus(s => (string)s["epcState"] == "epc_logoff", 30);
                // After its delay the agent pushes its last status and exits.
                Assert.True(session.Agent.WaitForExit(90000));
                Assert.Equal(0, session.Agent.ExitCode);
                Assert.Equal("epc_logoff", (string)gateway.State(session.TeamId, "status")["status"]["epcState"]);
            }
        }

        [Fact]
        public void UnreachableGatewaySuspendsAndRetries()
        {
            var gateway = Gateway.NoAgents();
            gateway.Dispose();
            using (var session = new Session(gateway))
            {
                Programs.WaitUntil(() => Regex.Matches(session.Log, "reconnecting session in 5 seconds").Count >= 2, 30, "two retries");
                Assert.True(Regex.Matches(session.Log, @"GetAPIVersion\(\)").Count >= 2);
            }
        }
    }
}
