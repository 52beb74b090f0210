/*
 * Exercises the agent's self-update through IxvoTro, IxvoTro run directly, the OPSWAT
 * endpoint-check wrapper install with its literal checks, and the cache cleaner, each started as a
 * user would start it against a Gateway with an edited policy. Host state the tests change is put
 * back around them: InstalledAgent restores the install folder and two URL-scheme commands,
 * Msiexec removes the OPSWAT product, and a HostProcesses snapshot taken before a test lets
 * KillNew end only processes that appeared during it. Log files are read from the length they had
 * before the test, so lines from earlier runs cannot satisfy an assertion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SeltaVan.Tests.Support;
using Xunit;

namespace SeltaVan.Tests
{
    /// <summary>
    /// Self-update through IxvoTro, IxvoTro on its own, advanced EPC / OPSWAT install and checks, the
    /// cache cleaner: each as a user starts it, against the gateway stand-in serving the stand-ins.
    /// </summary>
    public class UpdateTests
    {
        private const string NewVersion = "1.0.1.0"; // what the SEM setup stand-in installs (stubs/SemSetup/payload.sh)
        /// <summary>
        /// Product code used both to remove the product with msiexec and to find its Uninstall
        /// registry key, whose DisplayVersion the tests read.
        /// </summary>
        private const string OpswatProduct = "{743D18E2-1B67-4AA9-9E74-B392505A3565}";
        private static readonly string InstallFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PritaVio", "Secure Endpoint Manager");
        /// <summary>
        /// IxvoTro's log sits in the same folder as the agent's log file.
        /// </summary>
        private static readonly string IxvoTroLog = Path.Combine(Path.GetDirectoryName(Programs.LogFile), "IxvoTro.log");
        private static readonly string IxvoTroExe = Path.Combine(Programs.Root, "SeltaVan", "bin", "Debug", "net48", "IxvoTro.exe");
        private static readonly string SetupExe = Path.Combine(Programs.Root, "stubs", "SemSetup", "bin", "Debug", "net48", "SecureEndpointManager.exe");

        [Fact]
        public void SelfUpdateRelaunchesTheNewAgentWithTheSameOptions()
        {
            string team = Guid.NewGuid().ToString("N");
            // Snapshot of processes already running from the install folder, so KillNew later ends
            // only what this test started, such as the relaunched agent.
            var before = HostProcesses(InstallFolder);
            // Built before anything runs so it records the install folder and the scheme commands
            // as they were; it is disposed after the gateway.
            using (new InstalledAgent())
            using (var gateway = new Gateway(p => p["dependence_file"] = JObject.FromObject(new { semThresholdVersion = NewVersion, semUpdateAlways = false, semNotifyUser = false })))
            {
                try
                {
                    using (var agent = Programs.StartAgent("--action", "connect", "--server", gateway.Server, "--teamid", team))
                    {
                        // The first agent ends by itself with code 0 to hand over to IxvoTro; the
                        // test never stops it.
                        Assert.True(agent.WaitForExit(60000), "the agent did not exit for its update");
                        Assert.Equal(0, agent.ExitCode);
                    }
                    // the agent that IxvoTro relaunched logs on with the same team, reports its version
                    // and goes on to the session's agents without updating again
                    Programs.WaitUntil(() => (string)gateway.State(team, "status")["status"]["semVersion"] == NewVersion, 60, "the new agent's status");
                    Programs.WaitUntil(() => gateway.Log.Contains($"GET /__api__/logon/{team}/agents"), 30, "the new agent's session");
                    // Exactly one download of the setup: the relaunched agent, already at
                    // NewVersion, does not fetch it again.
                    Assert.Single(gateway.Log.Split('\n'), l => l.Contains("GET /postauthI/SecureEndpointManager.exe"));
                    // The PritaVioWebAgent scheme must now launch the agent from the install
                    // folder, with its path quoted.
                    Assert.Contains("\"" + Path.Combine(InstallFolder, "TelbetroWebAgent.exe") + "\"", SchemeCommand("PritaVioWebAgent"));
                }
                finally
                {
                    // The relaunched agent is not a child of the test, so it is found and killed
                    // through the process snapshot.
                    KillNew(before, InstallFolder);
                }
            }
        }

        [Fact]
        public void IxvoTroInstallsAndLaunchesOrSaysWhatIsMissing()
        {
            // Options asking only for the version, as base64 of their JSON; the relaunched agent
            // prints its version on IxvoTro's console.
            string options = Util.Base64Encode(JsonConvert.SerializeObject(new Options { Version = true }));
            using (new InstalledAgent())
            {
                // Log length before this test, so only lines written from here on are checked.
                long offset = File.Exists(IxvoTroLog) ? new FileInfo(IxvoTroLog).Length : 0;
                using (var ixvotro = Programs.StartOnHost(IxvoTroExe, SetupExe, options))
                {
                    // the relaunched agent is the installed one, and prints its version on IxvoTro's console
                    Programs.WaitUntil(() => Programs.Output(ixvotro).Contains("Secure Endpoint Manager " + NewVersion), 60, "the new agent's version");
                }
                // Run with only the options, which is expected to log a missing setup file.
                RunIxvoTro(options);
                // Run with only the setup, which is expected to update and then log missing launch
                // arguments.
                RunIxvoTro(SetupExe);
                string log = ReadFrom(IxvoTroLog, offset);
                int at = 0;
                foreach (var line in new[] { "Update succeeded", "Launching Secure Endpoint Manager...", "Missing setup file!", "Update succeeded", "Missing launch arguments!" })
                {
                    at = log.IndexOf(line, at);
                    Assert.True(at >= 0, $"no \"{line}\" where expected in {log}");
                    at += line.Length;
                }
            }
        }

        [Fact]
        public void AdvancedEpcInstallsTheWrapperAndRunsTheOpswatLiterals()
        {
            string team = Guid.NewGuid().ToString("N");
            // Removing the product first means the DisplayVersion checked below comes from the
            // agent's own install.
            Msiexec("/x", OpswatProduct, "/qn");
            Process agent = null;
            // A sleep process kept alive so the literals that name sleep find it running.
            using (var running = Programs.Start("sleep", "300"))
            using (var gateway = new Gateway(p =>
            {
                p["agents"]["OPSWAT"] = new JObject { ["windows"] = "17.09.04.09" };
                // The path the agent downloads the wrapper installer from.
                p["dependence_file"] = JObject.FromObject(new { opswat_agent = "/postauthEPC/opswat_epc.msi" });
                p["literals"] = JArray.FromObject(new[]
                {
                    new { id = "hostname", key = "FILE", values = "/etc/hostname" },
                    new { id = "av", key = "OPSWATAV", values = "NoSuchAntivirus;sleep" },
                    new { id = "as", key = "OPSWATAS", values = "NoSuchAntispyware" },
                    new { id = "am4", key = "OPSWATAM4", values = "sleep" },
                    new { id = "pfw4", key = "OPSWATPFW4", values = "sh" },
                });
            }))
            {
                try
                {
                    agent = Programs.StartAgent("--action", "connect", "--server", gateway.Server, "--teamid", team);
                    // An interrogation posted to the gateway marks the end of the endpoint check.
                    Programs.WaitUntil(() => gateway.State(team, "interrogation") != null, 60, "the endpoint check");
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + OpswatProduct))
                    {
                        // key is null when the product is not installed, so the ?. turns that into
                        // a failed equality instead of an exception.
                        Assert.Equal("17.09.04.09", (string)key?.GetValue("DisplayVersion"));
                    }
                    Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valtevio", "opswat", "epcwrapper.exe")));
                    // Last is the most recent interrogation the gateway holds for the team.
                    var posted = gateway.State(team, "interrogation").Last;
                    var results = ((JObject)posted["posted"]["interrogation_info"]).Properties().ToDictionary(p => p.Name, p => (bool)p.Value["result"]);
                    // Expected per literal: the hostname file exists, av passes though only sleep
                    // of its two names is running, the lone unknown antispyware fails, and the
                    // sleep and sh processes satisfy am4 and pfw4.
                    Assert.Equal(new Dictionary<string, bool> { ["hostname"] = true, ["av"] = true, ["as"] = false, ["am4"] = true, ["pfw4"] = true }, results);
                }
                finally
                {
                    // The sleep process and agent are stopped before the product is removed again,
                    // so the next test starts without it.
                    Programs.Stop(running);
                    Programs.Stop(agent);
                    Msiexec("/x", OpswatProduct, "/qn");
                }
            }
        }

        [Fact]
        public void AWrapperUpdateThatCannotBeDownloadedLeavesTheInstalledWrapper()
        {
            string team = Guid.NewGuid().ToString("N");
            Msiexec("/i", Path.Combine(Programs.Root, "stubs", "epcwrapper", "bin", "opswat_epc.msi"), "/qn");
            Process agent = null;
            using (var gateway = new Gateway(p =>
            {
                // The policy asks for a newer wrapper than the installed one, from the path below.
                p["agents"]["OPSWAT"] = new JObject { ["windows"] = "17.09.04.10" };
                p["dependence_file"] = JObject.FromObject(new { opswat_agent = "/postauthEPC/missing/opswat_epc.msi" });
                p["literals"] = JArray.FromObject(new[] { new { id = "av", key = "OPSWATAV", values = "sleep" } });
            }))
            {
                try
                {
                    agent = Programs.StartAgent("--action", "connect", "--server", gateway.Server, "--teamid", team);
                    Programs.WaitUntil(() => gateway.State(team, "interrogation") != null, 60, "the endpoint check");
                    // The agent did try the download; the installed version must stay unchanged
                    // after it.
                    Assert.Contains("GET /postauthEPC/missing/opswat_epc.msi", gateway.Log);
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + OpswatProduct))
                    {
                        Assert.Equal("17.09.04.09", (string)key?.GetValue("DisplayVersion"));
                    }
                }
                finally
                {
                    Programs.Stop(agent);
                    Msiexec("/x", OpswatProduct, "/qn");
                }
            }
        }

        [Fact]
        public void CacheCleanerRunsForTheSessionAndCleansWhenItIsStopped()
        {
            string team = Guid.NewGuid().ToString("N");
            // A unique folder under the temp path, holding a nested file the cleaner is expected
            // to remove.
            string cache = Path.Combine(Path.GetTempPath(), "cache-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(cache, "sub"));
            File.WriteAllText(Path.Combine(cache, "sub", "page.html"), "cached");
            string ini = cache + ".ini";
            // The cc.ini the gateway serves names the cache folder as the one to clean.
            File.WriteAllText(ini, "[CacheCleaner]\nFolder=" + cache + "\n");
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CacheCleaner");
            // Remembers whether the cleaner folder existed, so cleanup deletes it only if this
            // test created it.
            bool installed = Directory.Exists(folder);
            string cleanerLog = Path.Combine(folder, "CacheCleaner.log");
            // Start of this test's lines in the cleaner log, or 0 when the log does not exist yet.
            long offset = File.Exists(cleanerLog) ? new FileInfo(cleanerLog).Length : 0;
            var before = HostProcesses(folder);
            Process agent = null;
            using (var gateway = new Gateway(p =>
            {
                // ACCAgent as the session's agent, with versions set to null.
                p["sessionAgents"] = new JArray(new JObject { ["agentName"] = "ACCAgent", ["versions"] = null });
                // Serves the local ini file at this gateway path.
                p["files"]["/postauthACC/cc.ini"] = ini;
            }))
            {
                try
                {
                    agent = Programs.StartAgent("--action", "connect", "--server", gateway.Server, "--teamid", team);
                    Programs.WaitUntil(() => gateway.State(team, "status") != null, 60, "the agent's status");
                    string semPort = (string)gateway.State(team, "status")["status"]["semPort"];
                    Programs.WaitUntil(() => (string)Programs.AgentStatus(semPort)["ccState"] == "cc_activated", 60, "the cache cleaner");
                    // the cleaner runs for the session once its guard holds on to it
                    Programs.WaitUntil(() => ReadFrom(cleanerLog, offset).Contains("session started"), 30, "the cleaner's session");
                    // The cleaner runs from the CommonApplicationData folder outside the test's
                    // children, so it is looked for among host processes.
                    Assert.Contains(HostProcesses(folder).Values, c => c.Contains("/CacheCleaner.exe"));
                    // Nothing is cleaned while the session lasts.
                    Assert.True(File.Exists(Path.Combine(cache, "sub", "page.html")));
                    // The disconnect is sent as base64 JSON options in the path of a request to
                    // the agent's local port, carrying the gateway's origin as Origin header.
                    string disconnect = Util.Base64Encode(JsonConvert.SerializeObject(new Options { Action = Action.Disconnect, TeamId = team }));
                    using (var client = new WebClient())
                    {
                        client.Headers["Origin"] = "https://" + gateway.Server;
                        client.DownloadString($"http://127.0.0.1:{semPort}/{disconnect}");
                    }
                    // the session's end stops the cleaner, and what cc.ini names is cleaned
                    Programs.WaitUntil(() => Directory.Exists(cache) && !Directory.EnumerateFileSystemEntries(cache).Any(), 30, "the cleaning");
                    Assert.DoesNotContain(HostProcesses(folder).Values, c => c.Contains("/CacheCleaner.exe"));
                }
                finally
                {
                    Programs.Stop(agent);
                    KillNew(before, folder);
                    // Removes the cache folder and ini this test created, whatever the cleaner
                    // did.
                    Directory.Delete(cache, true);
                    File.Delete(ini);
                    if (!installed && Directory.Exists(folder)) Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>
        /// Runs IxvoTro on the host with args after its path and fails the test unless it exits
        /// within 60 seconds.
        /// </summary>
        private static void RunIxvoTro(params string[] args)
        {
            using (var ixvotro = Programs.StartOnHost(new[] { IxvoTroExe }.Concat(args).ToArray()))
            {
                Assert.True(ixvotro.WaitForExit(60000), "IxvoTro did not exit");
            }
        }

        /// <summary>
        /// Runs the msiexec.exe built under stubs/msiexec on the host and fails the test unless it
        /// exits within 60 seconds.
        /// </summary>
        private static void Msiexec(params string[] args)
        {
            using (var msiexec = Programs.StartOnHost(new[] { Path.Combine(Programs.Root, "stubs", "msiexec", "bin", "Debug", "net48", "msiexec.exe") }.Concat(args).ToArray()))
            {
                Assert.True(msiexec.WaitForExit(60000), "msiexec did not exit");
            }
        }

        private static string ReadFrom(string file, long offset)
        {
            // Sharing read, write and delete lets the log be read while the program writing it
            // still holds it open.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // The offset is clamped to the current length: with offset 500 and a 200-byte
                // file, reading starts at byte 200 and returns an empty string.
                stream.Seek(Math.Min(offset, stream.Length), SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private static string SchemeCommand(string scheme)
        {
            // Null when the scheme's command key does not exist, which InstalledAgent takes as a
            // scheme to delete on Dispose.
            return (string)Registry.GetValue($@"HKEY_CURRENT_USER\SOFTWARE\Classes\{scheme}\shell\open\command", "", null);
        }

        /// <summary>
        /// The programs from a folder that run on the Windows host stand-in (pid, command line): what
        /// a test starts beyond its own children (a relaunched agent, the cache cleaner).
        /// </summary>
        private static Dictionary<int, string> HostProcesses(string program)
        {
            // Keys are process ids and values their command lines, keyed on the numeric entries
            // under /proc.
            var found = new Dictionary<int, string>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (int.TryParse(Path.GetFileName(dir), out int pid))
                    {
                        // cmdline separates arguments with NUL; turning them into spaces lets
                        // "WinHost.exe " plus the folder match as one string.
                        string cmdline = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ');
                        if (cmdline.Contains("WinHost.exe " + program)) found[pid] = cmdline;
                    }
                }
                catch (Exception)
                {
                }
            }
            return found;
        }

        /// <summary>
        /// Kills every process from the folder whose pid was not in before; one that has already
        /// exited makes the kill throw, which is ignored.
        /// </summary>
        private static void KillNew(Dictionary<int, string> before, string program)
        {
            foreach (var p in HostProcesses(program).Where(p => !before.ContainsKey(p.Key)))
            {
                try
                {
                    using (var process = Process.GetProcessById(p.Key)) process.Kill();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Puts back what the SEM setup stand-in and the agent it installs change: the install folder
        /// and the PritaVioWebAgent and PritaVioSEM schemes.
        /// </summary>
        private sealed class InstalledAgent : IDisposable
        {
            /// <summary>
            /// Recorded at construction, before the setup runs, so Dispose deletes only folders the
            /// test created.
            /// </summary>
            private readonly string created = NewFolder(InstallFolder);
            /// <summary>
            /// The schemes' command values before the test, null for a scheme that was not
            /// registered.
            /// </summary>
            private readonly Dictionary<string, string> commands = new[] { "PritaVioWebAgent", "PritaVioSEM" }.ToDictionary(s => s, SchemeCommand);

            public void Dispose()
            {
                foreach (var scheme in commands)
                {
                    // A scheme that had no command before the test is removed entirely.
                    if (scheme.Value == null)
                    {
                        Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Classes\" + scheme.Key, false);
                        continue;
                    }
                    string root = $@"HKEY_CURRENT_USER\SOFTWARE\Classes\{scheme.Key}";
                    Registry.SetValue(root + @"\shell\open\command", "", scheme.Value);
                    // The icon is the command's quoted program path: for "\"C:\\A\\a.exe\" \"%1\""
                    // it is "\"C:\\A\\a.exe\"", through the second quote; with no quote after the
                    // first character, IndexOf gives -1 and the icon is empty.
                    Registry.SetValue(root + @"\DefaultIcon", "", scheme.Value.Substring(0, scheme.Value.IndexOf('"', 1) + 1));
                }
                if (created != null && Directory.Exists(created)) Directory.Delete(created, true);
            }

            /// <summary>The outermost folder of the path that does not exist yet, or null.</summary>
            private static string NewFolder(string path)
            {
                string outer = null;
                // Walks up until a folder exists, keeping the last missing one: if Programs exists
                // but PritaVio does not, outer ends as the PritaVio path; if path already exists
                // the loop never runs and null is returned.
                for (var dir = new DirectoryInfo(path); !dir.Exists; dir = dir.Parent) outer = dir.FullName;
                return outer;
            }
        }
    }
}
