// Stand-in for the Connect Tunnel client's installer (MCTSetup*.exe):
//   MCTSetup.exe /passive -l <log> [VpnServer="..."] [Realm="..."] [DeviceVpn=1]
// puts the client it carries (resource SeltaVan.exe) into <ProgramFiles>/PritaVio/Modern Connect
// Tunnel/, records VpnServer/Realm/DeviceVpn there (ConnectTunnel.ini; kept when none is given),
// takes the agent's branding package if there is one, registers the ConnectTunnel URL scheme for the
// user (HKCU\SOFTWARE\Classes\ConnectTunnel) and writes its log (relative to the working folder).
// Exit code 0, or 1603 (ERROR_INSTALL_FAILURE) with the reason in the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ConnectTunnel
{
    public static class Setup
    {
        public static int Main(string[] args)
        {
            int l = Array.FindIndex(args, a => a.Equals("-l", StringComparison.OrdinalIgnoreCase) || a.Equals("/l", StringComparison.OrdinalIgnoreCase));
            string logFile = Path.GetFullPath(l >= 0 && l + 1 < args.Length ? args[l + 1] : "MCTSetup.log");
            var log = new List<string> { $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} MCTSetup {string.Join(" ", args)}" };
            int code = 0;
            try
            {
                var settings = args.Where(a => a.Contains("=")).Select(a => a.Split(new[] { '=' }, 2))
                    .Where(kv => new[] { "VpnServer", "Realm", "DeviceVpn" }.Contains(kv[0], StringComparer.OrdinalIgnoreCase))
                    .Select(kv => kv[0] + "=" + kv[1].Trim('"')).ToList();
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (string.IsNullOrEmpty(programFiles)) throw new InvalidOperationException("no Program Files folder");
                string folder = Path.Combine(programFiles, "PritaVio", "Modern Connect Tunnel");
                string exe = Path.Combine(folder, "SeltaVan.exe");
                Directory.CreateDirectory(folder);

                // A new file replaces the old one, so a client that runs keeps its own image.
                using (var resource = typeof(Setup).Assembly.GetManifestResourceStream("SeltaVan.exe"))
                using (var file = File.Create(exe + ".new"))
                    resource.CopyTo(file);
                File.Delete(exe);
                File.Move(exe + ".new", exe);
                log.Add("installed " + exe);

                if (settings.Count > 0)
                {
                    File.WriteAllLines(Path.Combine(folder, "ConnectTunnel.ini"), settings);
                    log.Add("settings " + string.Join(" ", settings));
                }

                string branding = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PritaVio", "TelbetroWebAgent", "Branding", "CustomBranding.zip");
                if (File.Exists(branding))
                {
                    Directory.CreateDirectory(Path.Combine(folder, "Branding"));
                    File.Copy(branding, Path.Combine(folder, "Branding", "CustomBranding.zip"), true);
                    log.Add("branding from " + branding);
                }

                using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Classes\ConnectTunnel"))
                {
                    key.SetValue("", "URL:ConnectTunnel Protocol");
                    key.SetValue("URL Protocol", "");
                    using (var command = key.CreateSubKey(@"shell\open\command"))
                        command.SetValue("", $"\"{exe}\" \"%1\"");
                }
                log.Add("registered the ConnectTunnel scheme");
            }
            catch (Exception e)
            {
                log.Add("failed: " + e.Message);
                code = 1603;
            }
            log.Add("exit code " + code);
            try { File.AppendAllLines(logFile, log); } catch (Exception) { }
            return code;
        }
    }
}
