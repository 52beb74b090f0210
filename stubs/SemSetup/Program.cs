// Stand-in for the agent's setup, SecureEndpointManager.exe (served by the gateway at /postauthI/):
//   SecureEndpointManager.exe [/passive|/quiet] [-l <log>]
// installs the agent it carries (resource TelbetroWebAgent.zip: the agent and IxvoTro built at a newer version
// by payload.sh) into %LOCALAPPDATA%\Programs\PritaVio\Secure Endpoint Manager\, registers the PritaVioWebAgent
// URL scheme for the user (HKCU\SOFTWARE\Classes\PritaVioWebAgent: "URL Protocol", shell\open\command =
// "<installed TelbetroWebAgent.exe>" "%1") and writes its log (relative to the working folder).
// Exit code 0, or 1603 (ERROR_INSTALL_FAILURE) with the reason in the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;

namespace SemSetup
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int l = Array.FindIndex(args, a => a.Equals("-l", StringComparison.OrdinalIgnoreCase) || a.Equals("/l", StringComparison.OrdinalIgnoreCase));
            string logFile = Path.GetFullPath(l >= 0 && l + 1 < args.Length ? args[l + 1] : "SecureEndpointManager.log");
            var log = new List<string> { $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} SecureEndpointManager {string.Join(" ", args)}" };
            int code = 0;
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PritaVio", "Secure Endpoint Manager");
                Directory.CreateDirectory(folder);
                using (var payload = new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("TelbetroWebAgent.zip")))
                {
                    foreach (var entry in payload.Entries)
                    {
                        if (entry.Name.Length == 0) continue;
                        string target = Path.Combine(folder, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // a new file replaces the old one, so a program that runs from here keeps its own image
                        entry.ExtractToFile(target + ".new", true);
                        File.Delete(target);
                        File.Move(target + ".new", target);
                    }
                }
                string exe = Path.Combine(folder, "TelbetroWebAgent.exe");
                log.Add($"installed {exe} {AssemblyName.GetAssemblyName(exe).Version}");

                using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Classes\PritaVioWebAgent"))
                {
                    key.SetValue("", "URL:PritaVioWebAgent Protocol");
                    key.SetValue("URL Protocol", "");
                    using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exe}\"");
                    using (var command = key.CreateSubKey(@"shell\open\command")) command.SetValue("", $"\"{exe}\" \"%1\"");
                }
                log.Add("registered PritaVioWebAgent://");
            }
            catch (Exception e)
            {
                log.Add("failed: " + e.Message);
                code = 1603;
            }
            log.Add("exit code " + code);
            File.AppendAllLines(logFile, log);
            return code;
        }
    }
}
