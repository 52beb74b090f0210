/*
 * Checks TCP forwarding through the stub gateway: mappings from the policy, port maps requested at
 * run time by a second agent instance, and the closing of those ports at disconnect. Helpers build
 * the policy's portMappings JSON and read local ports out of odpServiceList, where each entry
 * reads name^address:port^STATE:n and ends with ]. Each test sends text to echo servers through
 * the forwarded ports and checks the echo, the status fields and the gateway's CONNECT lines.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SeltaVan.Tests.Support;
using Xunit;

namespace SeltaVan.Tests
{
    /// <summary>
    /// Ports forwarded through the gateway: the policy's mappings, dynamic port maps asked for by a
    /// second instance, and their end at disconnect.
    /// </summary>
    public class PortForwardingTests
    {
        /// <summary>
        /// One forwarding from a local endpoint to a remote one; a local port of 0 leaves the
        /// choice to the agent, and the chosen port then shows in the status list.
        /// </summary>
        private static JObject Service(string local, int localPort, string remote, int remotePort)
        {
            return new JObject
            {
                ["local"] = new JObject { ["address"] = local, ["port"] = localPort },
                ["remote"] = new JObject { ["address"] = remote, ["port"] = remotePort }
            };
        }

        private static Gateway WithMappings(params JObject[] mappings)
        {
            // Policy with the OnDemand session agent and the given mappings; the status list keeps
            // their order.
            return new Gateway(policy =>
            {
                policy["sessionAgents"] = new JArray("OnDemand");
                policy["portMappings"] = new JArray(mappings);
            });
        }

        private static JObject Mapping(string name, params JObject[] services)
        {
            return new JObject { ["name"] = name, ["services"] = new JArray(services) };
        }

        private static int LocalPort(string serviceList, string name)
        {
            return int.Parse(Regex.Match(serviceList, Regex.Escape(name) + @"\^[^:]+:(\d+)\^").Groups[1].Value);
        }

        [Fact]
        public void PolicyMappingsForwardBytesThroughTheGateway()
        {
            using (var echo = new EchoServer(IPAddress.Loopback))
            using (var echo6 = new EchoServer(IPAddress.IPv6Loopback))
            using (var gateway = WithMappings(
                Mapping("echo", Service("127.0.0.1", 0, "127.0.0.1", echo.Port)),
                Mapping("broken", Service("no-such-address", 0, "127.0.0.1", echo.Port)),
                Mapping("echo6", Service("127.0.0.1", 0, "::1", echo6.Port))))
            using (var session = new Session(gateway))
            {
                var status = session.WaitForStatus(s => (string)s["epcState"] == "epc_completed");
                Assert.Equal("1", (string)status["odpStatus"]);
                string list = (string)status["odpServiceList"];
                // The service that cannot start stays listed, inactive; the others start.
                Assert.Matches(@"^echo\^127\.0\.0\.1:\d+\^ACTIVE:0\]broken\^no-such-address:0\^INACTIVE:0\]echo6\^127\.0\.0\.1:\d+\^ACTIVE:0\]$", list);
                // The broken entry keeps port 0 because no listener was opened for it, and its
                // failure is logged.
                Assert.Contains("PortMap failed for service", session.Log);
                using (var client = new TcpClient("127.0.0.1", LocalPort(list, "echo")))
                {
                    Assert.Equal("ping", EchoServer.RoundTrip(client, "ping"));
                    // Status is read inside the using block, so the connection is still open and
                    // the entry's count reads 1.
                    Assert.Contains("echo^127.0.0.1:" + LocalPort(list, "echo") + "^ACTIVE:1]", (string)session.Status()["odpServiceList"]);
                }
                // After the connection closes, the count does not drop back to 0 at once, so this
                // waits up to 20 seconds.
                session.WaitForStatus(s => ((string)s["odpServiceList"]).StartsWith("echo^127.0.0.1:" + LocalPort(list, "echo") + "^ACTIVE:0]"), 20);
                using (var client = new TcpClient("127.0.0.1", LocalPort(list, "echo6")))
                {
                    Assert.Equal("over IPv6", EchoServer.RoundTrip(client, "over IPv6"));
                }
                // An IPv4 listener forwards to an IPv6 remote, and the gateway receives that
                // address in brackets.
                Assert.Contains("CONNECT [::1]:" + echo6.Port, gateway.Log);
            }
        }

        /// <summary>
        /// Asks the running agent for a port map the way an application does: a second instance
        /// opened with a PritaVioSEM link, the answer read on the pipe it names.
        /// </summary>
        private static string RequestPortMap(string teamId, PortMapping mapping)
        {
            // A new pipe name for each request keeps one request's answer apart from another's.
            string pipeName = "portmap-" + Guid.NewGuid().ToString("N");
            using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In))
            {
                // The pipe exists before the instance starts, so the instance can connect at once;
                // the reader task waits for it and reads until the instance closes its end.
                var answer = Task.Run(() =>
                {
                    pipe.WaitForConnection();
                    return new StreamReader(pipe).ReadToEnd();
                });
                var options = new Options { Action = Action.PortMap, TeamId = teamId, PortMapping = mapping, PipeName = pipeName };
                // The options travel in the link as Base64 of their JSON: TeamId picks the session
                // and PipeName says where the answer goes.
                using (var open = Programs.StartOnHost("--open", "PritaVioSEM://" + Util.Base64Encode(JsonConvert.SerializeObject(options))))
                {
                    // The answer is read as a JSON array of local endpoints; if none arrives, the
                    // test fails after 60 seconds instead of hanging.
                    Assert.True(answer.Wait(60000), "no answer on the pipe");
                    return answer.Result;
                }
            }
        }

        private static PortMapping Dynamic(string remote, int port)
        {
            return new PortMapping
            {
                name = "app",
                services = new System.Collections.Generic.List<SeltaVan.Service.Service>
                {
                    new SeltaVan.Service.Service { local = new Local { address = "127.0.0.1", port = 0 }, remote = new Remote { address = remote, port = port } }
                }
            };
        }

        [Fact]
        public void DynamicPortMapReusesOrOpensATunnel()
        {
            using (var echo = new EchoServer(IPAddress.Loopback))
            using (var other = new EchoServer(IPAddress.Loopback))
            using (var gateway = WithMappings(Mapping("echo", Service("127.0.0.1", 0, "127.0.0.1", echo.Port))))
            using (var session = new Session(gateway))
            {
                var status = session.WaitForStatus(s => (string)s["epcState"] == "epc_completed");
                int policyPort = LocalPort((string)status["odpServiceList"], "echo");

                // A remote that a policy mapping already serves gets that mapping's local port
                // back instead of a new listener.
                var reused = JsonConvert.DeserializeObject<Local[]>(RequestPortMap(session.TeamId, Dynamic("127.0.0.1", echo.Port)));
                Assert.Equal(policyPort, reused.Single().port);

                // A new remote opens a listener on another port, and bytes pass through it like
                // any forwarded port.
                var opened = JsonConvert.DeserializeObject<Local[]>(RequestPortMap(session.TeamId, Dynamic("127.0.0.1", other.Port))).Single();
                Assert.NotEqual(policyPort, opened.port);
                using (var client = new TcpClient(opened.address, opened.port))
                {
                    Assert.Equal("dynamic", EchoServer.RoundTrip(client, "dynamic"));
                }
                // Dynamic tunnels are not listed for the browser.
                Assert.DoesNotContain(":" + opened.port + "^", (string)session.Status()["odpServiceList"]);

                // A null mapping yields an empty array.
                Assert.Equal("[]", RequestPortMap(session.TeamId, null));

                // The disconnect comes from a second instance aimed at the session; afterwards the
                // policy port and the dynamic port both refuse connections.
                Programs.RunAgent("--action", "disconnect", "--teamid", session.TeamId);
                session.WaitForStatus(s => (string)s["epcState"] == "epc_logoff", 30);
                Assert.Equal("0", (string)session.Status()["odpStatus"]);
                foreach (int port in new[] { policyPort, opened.port })
                {
                    Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
                }
            }
        }

        [Fact]
        public void InactiveProxyAnswersWithStubs()
        {
            using (var gateway = Gateway.NoAgents())
            using (var session = new Session(gateway))
            {
                session.WaitForStatus(s => (string)s["epcState"] == "epc_completed");
                // With Gateway.NoAgents, the answer gives back the requested remote address and
                // port unchanged as the endpoint.
                var stubs = JsonConvert.DeserializeObject<Local[]>(RequestPortMap(session.TeamId, Dynamic("10.1.2.3", 3389)));
                Assert.Equal("10.1.2.3", stubs.Single().address);
                Assert.Equal(3389, stubs.Single().port);
            }
        }
    }
}
