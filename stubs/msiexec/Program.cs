// Stand-in for msiexec (Windows Installer). A package here is a zip of package.ini and the files it installs:
//   [Product]  ProductCode={GUID}, ProductName, DisplayVersion, Publisher
//   [Files]    <file in the zip>=<target>; the target starts with a folder property: [AppDataFolder],
//              [LocalAppDataFolder], [CommonAppDataFolder], [ProgramFilesFolder] or [TempFolder]
//   [SelfReg]  <file in the zip>: its installed copy is run with /RegServer (and /UnregServer before removal)
// msiexec /i <package> [/qn|/qb|/passive] [/l*v <log>]  copies the files, runs the self-registration and writes
//   HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{ProductCode} (DisplayName, DisplayVersion,
//   Publisher, InstallDate, UninstallString, WindowsInstaller, LocalPackage = the package kept for its uninstall
//   in <LocalAppData>/WinHost/Installer); the same version again is a repair.
// msiexec /x <{ProductCode}|package> [...]  undoes that, reading the kept package.
// Exit codes as Windows Installer's: 0; 1603 install failed; 1605 product not installed; 1619 package cannot
// be opened; 1638 another version is installed; 1639 bad command line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Msiexec
{
    public static class Program
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private static StreamWriter log;

        public static int Main(string[] args)
        {
            string action = null, target = null;
            try
            {
                // Windows Installer also accepts public properties as NAME=value and options such
                // as /a, /f or /j. This stub supports none of them, so any such argument ends the
                // run with 1639 before anything is installed or removed.
                for (int i = 0; i < args.Length; i++)
                {
                    string a = "/" + args[i].TrimStart('/', '-').ToLowerInvariant();
                    if ((a == "/i" || a == "/x") && i + 1 < args.Length) { action = a; target = args[++i]; }
                    else if (a.StartsWith("/x{") || a.StartsWith("/i{")) { action = a.Substring(0, 2); target = args[i].Substring(2); }
                    else if (a.StartsWith("/l") && i + 1 < args.Length) log = File.AppendText(args[++i]);
                    else if (!a.StartsWith("/q") && a != "/passive" && a != "/norestart") return 1639; // no UI here, whatever the level
                }
                Log("msiexec " + string.Join(" ", args));
                int code = action == "/i" ? Install(target.Trim('"')) : action == "/x" ? Remove(target.Trim('"')) : 1639;
                Log("exit code " + code);
                return code;
            }
            finally
            {
                log?.Dispose();
            }
        }

        private static void Log(string line) => log?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}");

        private static int Install(string file)
        {
            Package package;
            try { package = new Package(file); }
            catch (Exception e) { Log($"cannot open {file}: {e.Message}"); return 1619; }
            using (package)
            {
                using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey + package.Code))
                {
                    if (key != null && (string)key.GetValue("DisplayVersion") != package.Version)
                    {
                        Log($"{package.Code} {key.GetValue("DisplayVersion")} is installed");
                        return 1638;
                    }
                }
                // If a step fails part way through, the stub returns 1603 but leaves in place the
                // files it has already copied and the kept package. Windows Installer would roll
                // the install back instead.
                try
                {
                    foreach (var f in package.Files)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(f.Value));
                        package.Zip.GetEntry(f.Key).ExtractToFile(f.Value, true);
                        Log("installed " + f.Value);
                    }
                    // Windows Installer caches the package under %WINDIR%\Installer with a
                    // generated name. This stub keeps it per user, named by the product code.
                    string kept = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinHost", "Installer", package.Code + ".msi");
                    Directory.CreateDirectory(Path.GetDirectoryName(kept));
                    File.Copy(file, kept, true);
                    foreach (var name in package.SelfReg)
                    {
                        // Windows Installer's self-registration loads a module and calls its
                        // DllRegisterServer. This stub runs the file as a process with /RegServer,
                        // so any nonzero exit code fails the install.
                        int code = Run(package.Files[name], "/RegServer");
                        if (code != 0) throw new Exception($"{name} /RegServer exited with {code}");
                    }
                    using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey + package.Code))
                    {
                        key.SetValue("DisplayName", package.Get("ProductName") ?? package.Code);
                        key.SetValue("DisplayVersion", package.Version);
                        key.SetValue("Publisher", package.Get("Publisher") ?? "");
                        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                        key.SetValue("UninstallString", "MsiExec.exe /X" + package.Code);
                        key.SetValue("WindowsInstaller", 1, RegistryValueKind.DWord);
                        key.SetValue("LocalPackage", kept);
                    }
                    Log($"installed {package.Code} {package.Version}");
                    return 0;
                }
                catch (Exception e)
                {
                    Log("install failed: " + e.Message);
                    return 1603;
                }
            }
        }

        private static int Remove(string target)
        {
            string code;
            try
            {
                if (target.StartsWith("{")) code = Guid.Parse(target).ToString("B").ToUpperInvariant();
                else using (var package = new Package(target)) code = package.Code;
            }
            catch (Exception e) { Log($"cannot open {target}: {e.Message}"); return 1619; }
            string kept;
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey + code))
            {
                if (key == null)
                {
                    Log(code + " is not installed");
                    return 1605;
                }
                kept = (string)key.GetValue("LocalPackage");
            }
            if (kept != null && File.Exists(kept))
            {
                using (var package = new Package(kept))
                {
                    foreach (var name in package.SelfReg)
                        Log($"{name} /UnregServer exited with {Run(package.Files[name], "/UnregServer")}");
                    foreach (var f in package.Files)
                    {
                        File.Delete(f.Value);
                        Log("removed " + f.Value);
                        // folders left empty go too, up to the folder property's own
                        for (var dir = new DirectoryInfo(Path.GetDirectoryName(f.Value)); dir.FullName != package.Roots[f.Key] && dir.Exists && !dir.EnumerateFileSystemInfos().Any(); dir = dir.Parent)
                            dir.Delete();
                    }
                }
                File.Delete(kept);
            }
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + code, false);
            Log("removed " + code);
            return 0;
        }

        private static int Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>A package: its package.ini and the zip that holds it.</summary>
        private sealed class Package : IDisposable
        {
            public readonly ZipArchive Zip;
            public readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Roots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<string> SelfReg = new List<string>();
            private readonly Dictionary<string, string> product = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public Package(string file)
            {
                Zip = ZipFile.OpenRead(file);
                var ini = Zip.GetEntry("package.ini") ?? throw new InvalidDataException("no package.ini");
                string section = null;
                using (var reader = new StreamReader(ini.Open()))
                {
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        line = line.Trim();
                        if (line.Length == 0 || line.StartsWith(";")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Trim('[', ']'); continue; }
                        var kv = line.Split(new[] { '=' }, 2).Select(s => s.Trim()).ToArray();
                        if (section == "Product" && kv.Length == 2) product[kv[0]] = kv[1];
                        else if (section == "Files" && kv.Length == 2) Files[kv[0]] = Resolve(kv[0], kv[1]);
                        else if (section == "SelfReg") SelfReg.Add(kv[0]);
                    }
                }
                Code = Guid.Parse(Get("ProductCode")).ToString("B").ToUpperInvariant();
                Version = Get("DisplayVersion") ?? throw new InvalidDataException("no DisplayVersion");
            }

            public string Code { get; }
            public string Version { get; }
            public string Get(string name) => product.TryGetValue(name, out var v) ? v : null;
            public void Dispose() => Zip.Dispose();

            private string Resolve(string name, string target)
            {
                var m = Regex.Match(target, @"^\[(\w+)\](.*)$");
                var folders = new Dictionary<string, Func<string>>
                {
                    ["AppDataFolder"] = () => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    ["LocalAppDataFolder"] = () => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    ["CommonAppDataFolder"] = () => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    ["ProgramFilesFolder"] = () => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    ["TempFolder"] = () => Path.GetTempPath(),
                };
                // Windows Installer defines many more folder properties, such as SystemFolder and
                // WindowsFolder. Any other name here makes the package fail to open, which gives
                // 1619.
                if (!m.Success || !folders.ContainsKey(m.Groups[1].Value)) throw new InvalidDataException("no folder property in " + target);
                string root = Path.GetFullPath(folders[m.Groups[1].Value]()).TrimEnd(Path.DirectorySeparatorChar);
                Roots[name] = root;
                return Path.Combine(root, m.Groups[2].Value.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
            }
        }
    }
}
