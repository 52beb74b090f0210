// Stand-in for the OPSWAT wrapper, epcwrapper.exe: the COM class for CLSID 6F254038-67F0-4388-973B-91CE0EBF3B24
// that OpswatManager creates as epcwrapperLib.OpswatWrapper. Each check takes the literal's values, names
// separated by ';' or ',', and passes when one of them is present on this machine:
//   EvaluateOPSWATAV, AS, AM4 (antivirus, antispyware, antimalware): a process of that name runs (the name as
//     Process.ProcessName gives it; a trailing ".exe" is left out);
//   EvaluateOPSWATPFW, PFW4 (personal firewall): the program is installed: an absolute path that exists, or a
//     file of that name (with or without ".exe") in a folder of PATH.
//   EvaluateOPSWATEND releases what the pass gathered (the process list) and ends the pass in the log.
// Whether the v4 checks (AM4, PFW4) run at all is the agent's choice, from the installed version.
// Log: %APPDATA%\Valtevio\LogFiles\epcwrapper.log, a folder the agent collects with its own logs.
// "epcwrapper.exe /RegServer" (or /UnregServer) registers the class for the user as .NET COM classes are:
// HKCU\SOFTWARE\Classes\CLSID\{6F254038-...}\InprocServer32 with Class, Assembly, RuntimeVersion and CodeBase.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EpcWrapper
{
    public static class Program
    {
        // Names only: the class itself needs epcwrapperLib, which the agent brings, not the package.
        private const string Clsid = "{6F254038-67F0-4388-973B-91CE0EBF3B24}";
        private const string ClassName = "EpcWrapper.OpswatWrapperClass";

        public static int Main(string[] args)
        {
            string key = @"SOFTWARE\Classes\CLSID\" + Clsid;
            switch (args.FirstOrDefault()?.TrimStart('/', '-').ToLowerInvariant())
            {
                case "regserver":
                    using (var clsid = Registry.CurrentUser.CreateSubKey(key))
                    using (var server = clsid.CreateSubKey("InprocServer32"))
                    {
                        var asm = Assembly.GetExecutingAssembly();
                        clsid.SetValue("", ClassName);
                        server.SetValue("", "mscoree.dll");
                        server.SetValue("ThreadingModel", "Both");
                        server.SetValue("Class", ClassName);
                        server.SetValue("Assembly", asm.FullName);
                        server.SetValue("RuntimeVersion", asm.ImageRuntimeVersion);
                        server.SetValue("CodeBase", new Uri(asm.Location).AbsoluteUri);
                    }
                    return 0;
                case "unregserver":
                    Registry.CurrentUser.DeleteSubKeyTree(key, false);
                    return 0;
                default:
                    Console.Error.WriteLine("usage: epcwrapper.exe /RegServer | /UnregServer");
                    return 87;
            }
        }
    }

    [ComVisible(true), Guid("6F254038-67F0-4388-973B-91CE0EBF3B24"), ClassInterface(ClassInterfaceType.None)]
    public class OpswatWrapperClass : epcwrapperLib.OpswatWrapper
    {
        private string[] processes;

        public bool EvaluateOPSWATAV(string values) => Check("AV", values, Running);

        public bool EvaluateOPSWATAS(string values) => Check("AS", values, Running);

        public bool EvaluateOPSWATAM4(string values) => Check("AM4", values, Running);

        public bool EvaluateOPSWATPFW(string values) => Check("PFW", values, Installed);

        public bool EvaluateOPSWATPFW4(string values) => Check("PFW4", values, Installed);

        public void EvaluateOPSWATEND()
        {
            processes = null;
            Log("END");
        }

        private bool Check(string check, string values, Func<string, bool> present)
        {
            var names = (values ?? "").Split(';', ',').Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
            string found = names.FirstOrDefault(present);
            Log($"{check} [{values}]: {(found != null ? "found " + found : "none found")}");
            return found != null;
        }

        private bool Running(string name)
        {
            processes = processes ?? Process.GetProcesses().Select(p => { try { return p.ProcessName; } catch (Exception) { return null; } }).ToArray();
            name = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
            return processes.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        private static bool Installed(string name)
        {
            if (Path.IsPathRooted(name)) return File.Exists(name);
            return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(d => d.Length > 0)
                .Any(d => File.Exists(Path.Combine(d, name)) || File.Exists(Path.Combine(d, name + ".exe")));
        }

        private static void Log(string line)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valtevio", "LogFiles");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "epcwrapper.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
    }
}
