/*
 * Drives the agent's logging from outside: the log level set by a standalone run and by a second
 * instance aimed at a running session, log clearing, export to a zip, protocol logging switched on
 * in the registry, and the level combo box of the Preferences window. Most tests start a stub
 * gateway and a session and wait for epc_completed. They then run the agent again with an --action
 * and a --teamid, and check the resulting log text, files or archive.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SeltaVan.Tests.Support;
using Xunit;

namespace SeltaVan.Tests
{
    /// <summary>
    /// The agent's logs: log level, clearing, export, protocol logging and the Preferences window.
    /// </summary>
    public class LogTests
    {
        /// <summary>
        /// Debug is set before the session starts, so the session's log already has Debug lines
        /// from the HTTP proxy.
        /// </summary>
        [Fact]
        public void LogLevelIsKeptAndTheRunningAgentFollowsIt()
        {
            // As the only instance: it sets the level, waits and exits.
            var (code, _) = Programs.RunAgent("--action", "setloglevel", "--loglevel", "debug");
            Assert.Equal(0, code);
            using (var gateway = Gateway.NoAgents())
            using (var session = new Session(gateway))
            {
                session.WaitForStatus(s => (string)s["epcState"] == "epc_completed");
                Assert.Contains("[Debug] [HttpProxy] Received GET request", session.Log);

                // Through a second instance, clamped to Info..Debug: Error gives Info.
                Programs.RunAgent("--action", "setloglevel", "--loglevel", "error", "--teamid", session.TeamId);
                // Each try notes the log length, asks for status, and reads only what was written
                // after that point. Debug lines from before the change therefore do not count, and
                // a fresh RequestStats line can be looked for.
                Programs.WaitUntil(() =>
                {
                    long offset = Programs.LogLength();
                    session.Status();
                    string after = Programs.LogSince(offset);
                    return after.Contains("[Info] [AvVpnServiceManager] RequestStats()") && !after.Contains("[Debug]");
                }, 20, "Info lines without Debug lines");
            }
        }

        /// <summary>
        /// Folder of the advanced EPC logs under roaming application data; clearing deletes files
        /// here and export packs them.
        /// </summary>
        private static string EpcLogFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valtevio", "LogFiles");

        [Fact]
        public void ClearLogsEmptiesThemAndWritesTheAppInfoAgain()
        {
            Directory.CreateDirectory(EpcLogFolder);
            // A file placed here beforehand gives clearing something to delete, and its removal is
            // the signal that clearing has finished.
            File.WriteAllText(Path.Combine(EpcLogFolder, "epc.log"), "advanced epc");
            using (var gateway = Gateway.NoAgents())
            using (var session = new Session(gateway))
            {
                session.WaitForStatus(s => (string)s["epcState"] == "epc_completed");
                Programs.RunAgent("--action", "clearlogs", "--teamid", session.TeamId);
                Programs.WaitUntil(() => !File.Exists(Path.Combine(EpcLogFolder, "epc.log")), 20, "the advanced EPC logs to go");
                // After clearing, the log starts over: the first line begins with the year and
                // names the product, and device information follows. The GetAPIVersion line
                // written while connecting is gone.
                string log = Programs.LogSince(0);
                Assert.StartsWith(DateTime.Now.Year.ToString(), log);
                Assert.Matches(@"^[^\n]*PritaVio SMA Secure Endpoint Manager", log);
                Assert.Contains("Device Information", log);
                Assert.DoesNotContain("GetAPIVersion", log);
            }
        }

        [Fact]
        public void ExportLogsZipsTheLogFolder()
        {
            // The folder is not created here, so the export itself has to create it.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(EpcLogFolder);
            File.WriteAllText(Path.Combine(EpcLogFolder, "epc-export.log"), "advanced epc");
            string dumps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");
            Directory.CreateDirectory(dumps);
            // Of the two crash dumps, the first is made an hour older. The archive takes only the
            // newer one, and the export deletes both from the folder.
            File.WriteAllText(Path.Combine(dumps, "TelbetroWebAgent.exe.1.dmp"), "old");
            File.WriteAllText(Path.Combine(dumps, "TelbetroWebAgent.exe.2.dmp"), "new");
            File.SetLastWriteTime(Path.Combine(dumps, "TelbetroWebAgent.exe.1.dmp"), DateTime.Now.AddHours(-1));

            string zip = Path.Combine(folder, "logs.zip");
            // RunAgent returns the exit code and the output, with the code in Item1.
            Assert.Equal(0, Programs.RunAgent("--action", "exportlogs", "--logfile", zip).Item1);
            using (var archive = ZipFile.OpenRead(zip))
            {
                var names = archive.Entries.Select(e => e.Name).ToList();
                Assert.Contains("TelbetroWebAgent.log", names);
                Assert.Contains("epc-export.log", names);
                Assert.Contains("TelbetroWebAgent.exe.2.dmp", names);
                Assert.DoesNotContain("TelbetroWebAgent.exe.1.dmp", names);
                Assert.Contains("PritaVio SMA", new StreamReader(archive.GetEntry("TelbetroWebAgent.log").Open()).ReadToEnd());
            }
            Assert.Empty(Directory.GetFiles(dumps, "TelbetroWebAgent.exe.*.dmp"));

            // A name without .zip gives the default name in its folder.
            Programs.RunAgent("--action", "exportlogs", "--logfile", Path.Combine(folder, "logs"));
            // Exactly one archive with the default name pattern appears beside logs.zip from the
            // first export.
            Assert.Single(Directory.GetFiles(folder, "SecureEndpointManager-*_at_*.zip"));
        }

        [Fact]
        public void ProtocolLoggingWritesEachRequestAndResponse()
        {
            const string key = @"SOFTWARE\PritaVio\PritaVio Secure Mobile Access";
            // The switch is read from the 64-bit view of HKLM, and the finally block deletes the
            // value so later tests run without protocol logging.
            using (var settings = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(key))
            {
                settings.SetValue("EnableProtocolLogging", 1, RegistryValueKind.DWord);
            }
            try
            {
                using (var gateway = Gateway.NoAgents())
                using (var session = new Session(gateway))
                {
                    session.WaitForStatus(s => (string)s["epcState"] == "epc_completed");
                    Assert.Matches(@"\[LoggingHandler\] Request:\s+Method: GET, RequestUri: 'https://127\.0\.0\.1:\d+/__api__/Version'", session.Log);
                    // The response entry shows status 200, then one more line, then the body,
                    // where the lazy match finds the "version" field of the Version call.
                    Assert.Matches(@"\[LoggingHandler\] Response:\s+StatusCode: 200[^\n]*\n[^\n]*\n[\s\S]*?""version""", session.Log);
                }
            }
            finally
            {
                using (var settings = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(key, true))
                {
                    settings.DeleteValue("EnableProtocolLogging");
                }
            }
        }

        [Fact]
        public void PreferencesWindowSetsTheLogLevel()
        {
            using (var form = new PreferencesForm())
            {
                form.Show();
                // The combo box sits two container levels down and is the only one at that level;
                // it offers Info and Debug only.
                var logLevel = form.Controls[0].Controls[0].Controls.OfType<ComboBox>().Single();
                Assert.Equal(new object[] { LogLevel.Info, LogLevel.Debug }, logLevel.Items.Cast<object>().ToArray());
                logLevel.SelectedItem = LogLevel.Debug;
                // Choosing an item takes effect at once, with no OK: it is stored in the settings
                // as a byte and applied to the logger's required level.
                Assert.Equal((byte)LogLevel.Debug, Properties.Settings.Default.LogLevel);
                Assert.Equal((byte)LogLevel.Debug, Logger.Instance.RequiredLogLevel);
                logLevel.SelectedItem = LogLevel.Info;
                Assert.Equal((byte)LogLevel.Info, Logger.Instance.RequiredLogLevel);
            }
        }
    }
}
