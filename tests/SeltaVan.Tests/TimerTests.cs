using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using SeltaVan.Tests.Support;
using Xunit;

namespace SeltaVan.Tests
{
    /// <summary>
    /// The timers of a session with the gateway stand-in: licence state, inactivity, recurring
    /// endpoint checks, browser closed.
    /// </summary>
    public class TimerTests
    {
        /// <summary>
        /// The requests of a team that the gateway logged: time, method and answer, for a path
        /// after /__api__/logon/team (a regular expression).
        /// </summary>
        private static List<(TimeSpan Time, string Method, int Code)> Requests(Gateway gateway, string teamId, string path)
        {
            return Regex.Matches(gateway.Log, @"^(\d\d:\d\d:\d\d) \S+ ""(\w+) /__api__/logon/" + teamId + path + @" HTTP/1\.1"" (\d+)", RegexOptions.Multiline)
                .Cast<Match>()
                .Select(m => (TimeSpan.Parse(m.Groups[1].Value), m.Groups[2].Value, int.Parse(m.Groups[3].Value)))
                .ToList();
        }

        /// <summary>
        /// The status server's port, from the status the agent posted, so that agents running at
        /// the same time (writing one log) are told apart.
        /// </summary>
        private static string SemPort(Session session)
        {
            string port = null;
            Programs.WaitUntil(() => (port = (string)session.Gateway.State(session.TeamId, "status")["status"]["semPort"]) != null, 60, "the posted status");
            return port;
        }

        private static JObject WaitForState(string port, string epcState, int seconds)
        {
            JObject status = null;
            Programs.WaitUntil(() => (string)(status = Programs.AgentStatus(port))["epcState"] == epcState, seconds, epcState);
            return status;
        }

        private static double Seconds(TimeSpan from, TimeSpan to) => (to - from).TotalSeconds;

        /// <summary>
        /// Three agents at once, so the 300 seconds before the first licence check are waited for
        /// once. The gateway never grants a licence: an agent the browser asked (the test's status
        /// requests) tries to acquire one and disconnects; an agent with a client on a forwarded
        /// port pushes its status and goes on; a 503 is retried in 5 seconds at the GTO service.
        /// </summary>
        [Fact]
        public void LicenceStateIsCheckedFiveMinutesAfterConnect()
        {
            using (var echo = new EchoServer(IPAddress.Loopback))
            using (var gateway = new Gateway(policy =>
            {
                policy["sessionAgents"] = new JArray("OnDemand");
                policy["portMappings"] = new JArray(new JObject
                {
                    ["name"] = "echo",
                    ["services"] = new JArray(new JObject
                    {
                        ["local"] = new JObject { ["address"] = "127.0.0.1", ["port"] = 0 },
                        ["remote"] = new JObject { ["address"] = "127.0.0.1", ["port"] = echo.Port }
                    })
                });
            }))
            using (var busy = Gateway.NoAgents(policy => policy["failures"] = new JObject { ["license"] = new JArray(503) }))
            using (var asked = new Session(gateway))
            using (var proxied = new Session(gateway))
            using (var retried = new Session(busy, "--gtoservice", gateway.Server))
            {
                string askedPort = SemPort(asked), proxiedPort = SemPort(proxied), retriedPort = SemPort(retried);
                WaitForState(askedPort, "epc_completed", 60);
                WaitForState(retriedPort, "epc_completed", 60);
                var status = WaitForState(proxiedPort, "epc_completed", 60);
                int local = int.Parse(Regex.Match((string)status["odpServiceList"], @"^echo\^127\.0\.0\.1:(\d+)\^").Groups[1].Value);
                using (var client = new TcpClient("127.0.0.1", local))
                {
                    Assert.Equal("open", EchoServer.RoundTrip(client, "open"));
                    // The browser keeps asking until shortly before the check, not while an agent
                    // stops (its status server and its stop share the tunnel list); the client keeps
                    // using its connection.
                    var quiet = DateTime.Now.AddSeconds(270);
                    var deadline = DateTime.Now.AddSeconds(360);
                    while (Requests(gateway, retried.TeamId, "/status").Count == 0 || Requests(gateway, proxied.TeamId, "/license").Count == 0
                           || Requests(gateway, asked.TeamId, "/license").Count == 0)
                    {
                        Assert.True(DateTime.Now < deadline, "no licence checks within 360 seconds");
                        if (DateTime.Now < quiet)
                        {
                            foreach (var port in new[] { askedPort, proxiedPort, retriedPort }) Programs.AgentStatus(port);
                        }
                        Assert.Equal("ping", EchoServer.RoundTrip(client, "ping"));
                        Thread.Sleep(10000);
                    }
                    Thread.Sleep(5000);

                    // Browser asked: the licence check 300 s after connect, a refused acquisition, a disconnect.
                    var connected = Requests(gateway, asked.TeamId, "/portmappings").First().Time;
                    var check = Requests(gateway, asked.TeamId, "/license").Single();
                    Assert.InRange(Seconds(connected, check.Time), 299, 306);
                    Assert.Equal(200, check.Code);
                    Assert.Contains(Requests(gateway, asked.TeamId, "/status"), r => r.Code == 403 && r.Time >= check.Time);
                    Assert.Equal("epc_logoff", (string)WaitForState(askedPort, "epc_logoff", 10)["epcState"]);
                    Assert.DoesNotContain(Requests(gateway, asked.TeamId, "/?"), r => r.Method == "DELETE");

                    // A client on a forwarded port: the status is pushed (and refused), the session goes on.
                    connected = Requests(gateway, proxied.TeamId, "/portmappings").First().Time;
                    check = Requests(gateway, proxied.TeamId, "/license").Single();
                    Assert.InRange(Seconds(connected, check.Time), 299, 306);
                    Assert.Contains(Requests(gateway, proxied.TeamId, "/status"), r => r.Code == 403 && r.Time >= check.Time);
                    Assert.Equal("epc_completed", (string)Programs.AgentStatus(proxiedPort)["epcState"]);
                    Assert.Equal("pong", EchoServer.RoundTrip(client, "pong"));
                }

                // 503: the next check 5 s later, and what follows, at the GTO service.
                var refused = Requests(busy, retried.TeamId, "/license").Single();
                Assert.Equal(503, refused.Code);
                Assert.InRange(Seconds(Requests(busy, retried.TeamId, "/agents").First().Time, refused.Time), 299, 306);
                var again = Requests(gateway, retried.TeamId, "/license").Single();
                Assert.Equal(200, again.Code);
                Assert.InRange(Seconds(refused.Time, again.Time), 4, 7);
                Assert.Contains(Requests(gateway, retried.TeamId, "/status"), r => r.Code == 403 && r.Time >= again.Time);
                Assert.Equal("epc_logoff", (string)WaitForState(retriedPort, "epc_logoff", 10)["epcState"]);
            }
        }

        /// <summary>
        /// inactivityTimeout 65: checks from 5 s on, warnings in the last minute, and a disconnect
        /// with sessionState "inactive" once the display had no input for 65 s. Input sent to the
        /// display (xdotool) starts the count again.
        /// </summary>
        [Fact]
        public void InactivityOfTheDisplayEndsTheSession()
        {
            using (var gateway = Gateway.NoAgents(policy => policy["inactivityTimeout"] = 65))
            using (var session = new Session(gateway))
            {
                string port = SemPort(session);
                WaitForState(port, "epc_completed", 60);
                var connected = DateTime.Now;
                Programs.WaitUntil(() => Regex.IsMatch(session.Log, @"Session is idle for 1[5-9] seconds, notifying user"), 30, "a warning");
                Thread.Sleep(5000);
                var rnd = new Random();
                var input = Programs.Start("xdotool", "mousemove", rnd.Next(10, 600).ToString(), rnd.Next(10, 400).ToString());
                try
                {
                    Assert.True(input.WaitForExit(10000));
                    Assert.Equal(0, input.ExitCode);
                }
                finally
                {
                    Programs.Stop(input);
                }
                var moved = DateTime.Now;
                // Without that input the session would have ended 65 s after connect.
                Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, (connected.AddSeconds(72) - DateTime.Now).TotalSeconds)));
                Assert.Equal("epc_completed", (string)Programs.AgentStatus(port)["epcState"]);
                var status = WaitForState(port, "epc_logoff", 40);
                Assert.Equal("inactive", (string)status["sessionState"]);
                Assert.InRange((DateTime.Now - moved).TotalSeconds, 63, 75);
                // The idle time the agent read went back to a few seconds after the input.
                var idle = Regex.Matches(session.Log, @"Session is idle for (\d+) seconds, (notifying user|disconnecting session)")
                    .Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
                Assert.Contains(idle, s => s >= 15);
                Assert.True(idle.Last() >= 65 && idle.Last() < 70, string.Join(",", idle));
                Assert.Contains(idle.SkipWhile(s => s < 15).SkipWhile(s => s >= 15), s => s < 15);
            }
        }

        /// <summary>
        /// epcUpdateInterval 10: the checks run again as RECURRING_EPC every 10 s. A check that
        /// starts failing gets LOGOUT (terminated); 400 and 404 mean the session expired; a 503 is
        /// retried 5 s later.
        /// </summary>
        [Fact]
        public void RecurringEndpointChecks()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string marker = Path.Combine(dir, "marker.txt");
            File.WriteAllText(marker, "present");
            try
            {
                using (var fileGateway = Gateway.NoAgents(policy =>
                {
                    policy["epcUpdateInterval"] = 10;
                    policy["literals"] = new JArray(new JObject { ["id"] = "marker", ["key"] = "FILE", ["values"] = marker });
                }))
                using (var busyGateway = Gateway.NoAgents(policy =>
                {
                    policy["epcUpdateInterval"] = 10;
                    policy["failures"] = new JObject { ["RECURRING_EPC"] = new JArray(503, 404) };
                }))
                using (var badGateway = Gateway.NoAgents(policy =>
                {
                    policy["epcUpdateInterval"] = 10;
                    policy["failures"] = new JObject { ["RECURRING_EPC"] = new JArray(400) };
                }))
                using (var file = new Session(fileGateway))
                using (var busy = new Session(busyGateway))
                using (var bad = new Session(badGateway))
                {
                    string filePort = SemPort(file), busyPort = SemPort(busy), badPort = SemPort(bad);
                    Programs.WaitUntil(() => fileGateway.State(file.TeamId, "interrogation").Count() >= 3, 60, "two recurring checks");
                    File.Delete(marker);
                    var status = WaitForState(filePort, "epc_logoff", 30);
                    Assert.Equal("terminated", (string)status["sessionState"]);
                    // The timer goes on until the cleanup 40 s after the disconnect: only the first posts are looked at.
                    var posts = fileGateway.State(file.TeamId, "interrogation").Take(4).ToList();
                    Assert.Equal(new[] { "EPC", "RECURRING_EPC", "RECURRING_EPC", "RECURRING_EPC" }, posts.Select(p => (string)p["posted"]["type"]));
                    Assert.Equal(new[] { "ALLOW", "ALLOW", "ALLOW", "LOGOUT" }, posts.Select(p => (string)p["result"]["zoneCommand"]));
                    var times = Requests(fileGateway, file.TeamId, "/interrogation").Where(r => r.Method == "POST").Select(r => r.Time).Take(4).ToList();
                    for (int i = 1; i < times.Count; i++)
                    {
                        Assert.InRange(Seconds(times[i - 1], times[i]), 9, 12);
                    }

                    status = WaitForState(busyPort, "epc_logoff", 30);
                    Assert.Equal("expired", (string)status["sessionState"]);
                    var busyPosts = Requests(busyGateway, busy.TeamId, "/interrogation").Where(r => r.Method == "POST").Take(3).ToList();
                    Assert.Equal(new[] { 200, 503, 404 }, busyPosts.Select(r => r.Code));
                    Assert.InRange(Seconds(busyPosts[0].Time, busyPosts[1].Time), 9, 12);
                    Assert.InRange(Seconds(busyPosts[1].Time, busyPosts[2].Time), 4, 7);

                    status = WaitForState(badPort, "epc_logoff", 30);
                    Assert.Equal("expired", (string)status["sessionState"]);
                    Assert.Equal(new[] { 200, 400 }, Requests(badGateway, bad.TeamId, "/interrogation").Where(r => r.Method == "POST").Select(r => r.Code).Take(2));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The agent started by a browser watches that browser's process (found by the user agent's
        /// name and the page title) and ends the session with a logoff when it is closed.
        /// </summary>
        [Fact]
        public void ClosingTheBrowserEndsTheSession()
        {
            string title = "Portal " + Guid.NewGuid().ToString("N");
            var other = Programs.Start(Path.Combine(Programs.Root, "stubs", "browser", "run.sh"), "chrome", "Another page - Browser");
            var browser = Programs.Start(Path.Combine(Programs.Root, "stubs", "browser", "run.sh"), "chrome", title + " - Browser");
            try
            {
                Programs.WaitUntil(() => Programs.Output(browser).StartsWith("0x") && Programs.Output(other).StartsWith("0x"), 30, "the browser windows");
                using (var gateway = Gateway.NoAgents())
                using (var session = new Session(gateway, "--useragent", "mozilla/5.0 (x11) applewebkit/537.36 (khtml, like gecko) chrome/120.0", "--title", title))
                {
                    WaitForState(SemPort(session), "epc_completed", 60);
                    Assert.Contains($"Browser Process ID: [{browser.Id}]", session.Log);
                    Programs.Stop(browser);
                    Assert.True(session.Agent.WaitForExit(45000), "the agent did not exit");
                    Assert.Equal(0, session.Agent.ExitCode);
                    Assert.True((bool)gateway.State(session.TeamId, "logoff")["wasLoggedOn"]);
                    Assert.Equal(200, Requests(gateway, session.TeamId, "/?").Single(r => r.Method == "DELETE").Code);
                    Assert.Contains("Browser is closed", session.Log);
                }
            }
            finally
            {
                Programs.Stop(browser);
                Programs.Stop(other);
            }
        }
    }
}
