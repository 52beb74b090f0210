using System;
using System.Diagnostics;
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
    /// The dialogs that a session shows (untrusted certificate, proxy sign-in, device authorization,
    /// required update), answered as a user would with xdotool on the test's display, and where each
    /// answer takes the session.
    /// </summary>
    public class DialogTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UntrustedCertificateIsAskedOnceYesGoesOnAlsoForTunnelsNoEndsTheSession(bool yes)
        {
            using (var echo = new EchoServer(IPAddress.Loopback))
            using (var gateway = new Gateway(policy =>
            {
                policy["sessionAgents"] = new JArray("OnDemand");
                policy["portMappings"] = JArray.FromObject(new[] { new { name = "echo", services = new[] { new
                {
                    local = new { address = "127.0.0.1", port = 0 }, remote = new { address = "127.0.0.1", port = echo.Port }
                } } } });
            }, certificateFor: "localhost", trust: false))
            using (var session = new Session(gateway))
            {
                Screen.WaitFor("^Security Warning$");
                Screen.WaitFor($"^The certificate of {gateway.Server} is not trusted");
                string details = Screen.Name(Screen.WaitFor("^Subject: "));
                foreach (var part in new[] { "CN=localhost", "Issuer: ", "Valid from ", "Errors: RemoteCertificateChainErrors", "UntrustedRoot" })
                {
                    Assert.Contains(part, details);
                }
                // the viewer (CryptUI on Windows) shows nothing here; the question stays
                Screen.Click("^View Certificate$");
                Thread.Sleep(1000);
                Screen.WaitFor("^Security Warning$", 1);
                Screen.Click(yes ? "^&Yes$" : "^&No$");
                if (yes)
                {
                    var status = session.WaitForStatus(s => (string)s["epcState"] == "epc_completed");
                    int port = int.Parse(Regex.Match((string)status["odpServiceList"], @"^echo\^127\.0\.0\.1:(\d+)\^").Groups[1].Value);
                    // the tunnel's own TLS connection meets the same certificate: no second question
                    using (var client = new TcpClient("127.0.0.1", port))
                    {
                        Assert.Equal("ping", EchoServer.RoundTrip(client, "ping"));
                    }
                    Assert.Contains("CONNECT 127.0.0.1:" + echo.Port, gateway.Log);
                    Assert.Empty(Screen.Windows("^Security Warning$"));
                }
                else
                {
                    session.WaitForStatus(s => (string)s["epcState"] == "epc_logoff", 30);
                    Assert.DoesNotContain("/__api__/", gateway.Log);
                }
            }
        }

        [Fact]
        public void ProxySignInRefusesEmptyFieldsOkSavesAndPassesCancelEndsTheTry()
        {
            const string user = "alice", password = "s3cret pass", realm = "Office proxy";
            int proxyPort = Programs.FreePort();
            var proxy = Programs.Start("python3", Path.Combine(Programs.Root, "stubs", "proxy", "proxy.py"),
                "--port", proxyPort.ToString(), "--user", user, "--password", password, "--realm", realm);
            string httpProxy = Environment.GetEnvironmentVariable("http_proxy");
            ForgetProxyCredentials();
            try
            {
                Programs.WaitUntil(() => { using (new TcpClient("127.0.0.1", proxyPort)) return true; }, 20, "the proxy");
                // Mono reads the system proxy from http_proxy and goes direct to loopback names, so the agent
                // names the gateway gateway.localhost (the proxy stand-in resolves it to loopback)
                Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + proxyPort);
                using (var gateway = new Gateway(policy => policy["sessionAgents"] = new JArray(), certificateFor: "gateway.localhost"))
                {
                    string server = "gateway.localhost:" + gateway.Port;
                    using (var session = new Session(gateway, "--server", server))
                    {
                        string form = SignInForm(realm);
                        Screen.Click("^Cancel$");
                        session.WaitForStatus(s => (string)s["epcState"] == "epc_logoff", 30);
                        Assert.Empty(Screen.Windows("^" + Screen.Name(form) + "$"));
                    }
                    Assert.DoesNotContain("/__api__/", gateway.Log);
                    using (var session = new Session(gateway, "--server", server))
                    {
                        string form = SignInForm(realm);
                        // OK (Enter) with a field empty keeps the dialog and puts the caret in that field
                        Screen.Click("^OK$");
                        Thread.Sleep(1000);
                        Screen.Type(form, user);
                        Screen.Key(form, "Return");
                        Thread.Sleep(1000);
                        Assert.NotEmpty(Screen.Windows("^" + Screen.Name(form) + "$"));
                        Screen.Type(form, password);
                        Screen.Key(form, "Return");
                        // the next probe carries the credentials through the proxy
                        session.WaitForStatus(s => (string)s["epcState"] == "epc_completed");
                        Assert.Contains($"CONNECT {server} for {user}", Programs.Output(proxy));
                        Assert.Contains("GET /__api__/Version", gateway.Log);
                        // "Remember my credentials" is ticked by default: the credential store has them
                        using (var stored = new CredentialManagement.Credential { Target = "127.0.0.1" })
                        {
                            Assert.True(stored.Load());
                            Assert.Equal(user, stored.Username);
                            Assert.Equal(password, stored.Password);
                        }
                    }
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("http_proxy", httpProxy);
                Programs.Stop(proxy);
                ForgetProxyCredentials();
            }
        }

        /// <summary>
        /// AuthForm: its title is the 407's reason phrase, which Mono gives as the standard text for a
        /// CONNECT; the realm is in its message.
        /// </summary>
        private static string SignInForm(string realm)
        {
            string form = Screen.WaitFor($"^({realm}|Proxy Authentication Required)$");
            Assert.Contains($"realm=\"{realm}\"", Screen.Name(Screen.WaitFor("^The proxy server http://127.0.0.1:")));
            Screen.WaitFor("^&Remember my credentials$");
            return form;
        }

        private static void ForgetProxyCredentials()
        {
            using (var stored = new CredentialManagement.Credential { Target = "127.0.0.1" })
            {
                stored.Delete();
            }
        }

        [Theory]
        [InlineData(2, true)]    // PDA_MUST_REGISTER, Accept
        [InlineData(3, false)]   // PDA_RE_REGISTER, Decline
        public void DeviceAuthorizationAcceptConnectsDeclineStops(int registerDeviceState, bool accept)
        {
            const string warning = "This device's name and serial number are recorded to authorize it for remote access.";
            using (var gateway = Gateway.NoAgents(policy =>
            {
                policy["registerDeviceState"] = registerDeviceState;
                policy["dataPrivacyWarning"] = warning;
            }))
            using (var session = new Session(gateway))
            {
                Screen.WaitFor("^Device Authorization$");
                Screen.WaitFor("^" + warning.Substring(0, 20));
                // re-registering adds the balloon that says why, with the info icon of the icon font
                Assert.True(Screen.Windows("^This device was authorized before").Any() == (registerDeviceState == 3),
                    "the balloon is " + (registerDeviceState == 3 ? "missing" : "shown"));
                Screen.Click(accept ? "^&Accept$" : "^&Decline$");
                session.WaitForStatus(s => (string)s["epcState"] == (accept ? "epc_completed" : "epc_logoff"));
                var answers = gateway.State(session.TeamId, "registerDevice");
                Assert.Equal(new[] { accept }, answers.Select(a => (bool)a["registerDeviceResult"]));
                Assert.Equal(accept, gateway.Log.Contains($"GET /__api__/logon/{session.TeamId}/state"));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RequiredUpdateOkGoesOnToTheUpdateCancelStops(bool ok)
        {
            using (var gateway = Gateway.NoAgents(policy =>
            {
                policy["agents"]["SEM"]["windows"] = "2.0.0.0";
                policy["dependence_file"] = JObject.FromObject(new { semNotifyUser = true, semUpdateAlways = false, semThresholdVersion = "2.0.0.0" });
                // the setup is not served, so that nothing gets installed: the update itself is UpdateTests'
                policy["files"]["/postauthI/SecureEndpointManager.exe"] = "/nonexistent/SecureEndpointManager.exe";
            }))
            using (var session = new Session(gateway))
            {
                Screen.WaitFor("^Secure Endpoint Manager Update$");
                Screen.Click(ok ? "^OK$" : "^Cancel$");
                if (ok)
                {
                    Programs.WaitUntil(() => gateway.Log.Contains("GET /postauthI/SecureEndpointManager.exe"), 30, "the update's download");
                }
                else
                {
                    session.WaitForStatus(s => (string)s["epcState"] == "epc_logoff", 30);
                    Assert.DoesNotContain("/postauthI/", gateway.Log);
                    Assert.DoesNotContain($"POST /__api__/logon/{session.TeamId}/interrogation", gateway.Log);
                }
            }
        }

        /// <summary>
        /// The windows of the test's display (Windows Forms names each control's X window by its text),
        /// found by a regular expression and used with xdotool.
        /// </summary>
        private static class Screen
        {
            private static string Xdo(params string[] args)
            {
                using (var xdotool = Programs.Start("xdotool", args))
                {
                    Assert.True(xdotool.WaitForExit(20000), "xdotool did not exit");
                    xdotool.WaitForExit();
                    // without a window manager xdotool warns about the input focus on every key
                    return string.Join("\n", Programs.Output(xdotool).Split('\n').Select(l => l.TrimEnd('\r'))
                        .Where(l => !l.StartsWith("XGetInputFocus returned"))).Trim();
                }
            }

            public static string[] Windows(string name)
            {
                return Xdo("search", "--onlyvisible", "--name", name).Split('\n').Where(l => l.Length > 0 && l.All(char.IsDigit)).ToArray();
            }

            public static string WaitFor(string name, int seconds = 60)
            {
                string window = null;
                Programs.WaitUntil(() => (window = Windows(name).FirstOrDefault()) != null, seconds, "a window named " + name);
                return window;
            }

            public static string Name(string window) => Xdo("getwindowname", window);

            public static void Click(string name)
            {
                string button = WaitFor(name);
                Thread.Sleep(500);     // a dialog is placed once it is shown
                Xdo("mousemove", "--window", button, "5", "5", "click", "1");
            }

            public static void Type(string window, string text) => Xdo("type", "--window", window, text);

            public static void Key(string window, string key) => Xdo("key", "--window", window, key);
        }
    }
}
