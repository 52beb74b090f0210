// Stand-in for the Windows shell (ShellExecute) and CreateProcess' program search: turns what a
// program asks to start into what runs here. URL protocols and file types run the command registered
// under SOFTWARE\Classes (HKCU, then HKLM); a managed .exe runs under this host; msiexec is the
// msiexec stand-in.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WinHost
{
    /// <summary>
    /// Unlike the Windows shell, %* becomes empty and %2 and later stay as they are, so the PARAMS
    /// passed to Start never reach a registered command; only the target replaces %1 and %L.
    /// </summary>
    public static class Shell
    {
        public static string HostExe => typeof(Shell).Assembly.Location;
        public static string MonoExe => Environment.GetEnvironmentVariable("WINHOST_MONO") ?? ReadLink("/proc/self/exe") ?? "mono";

        private static readonly Regex UrlScheme = new Regex(@"^([A-Za-z][A-Za-z0-9+.\-]+):");

        /// <summary>ShellExecute without waiting: starts FILE with PARAMS in DIR.</summary>
        public static void Start(string file, string parameters, string dir)
        {
            if (string.IsNullOrEmpty(file)) throw new Win32Exception(2);
            var psi = new ProcessStartInfo(file, parameters ?? "") { UseShellExecute = true, WorkingDirectory = dir ?? "" };
            var run = Resolve(psi.FileName, psi.Arguments, psi.WorkingDirectory, true);
            if (run != null)
            {
                psi.FileName = run.Item1;
                psi.Arguments = run.Item2;
                psi.UseShellExecute = false;
            }
            Process.Start(psi)?.Dispose();
        }

        /// <summary>
        /// What Windows would run for this request, as (program, arguments) to start here; null
        /// when it is left as asked. Throws Win32Exception as Windows does when nothing can run.
        /// </summary>
        public static Tuple<string, string> Resolve(string fileName, string arguments, string workingDirectory, bool shell)
        {
            var file = (fileName ?? "").Trim().Trim('"');
            arguments = arguments ?? "";
            var url = UrlScheme.Match(file);
            if (shell && url.Success && !File.Exists(file))
            {
                var command = ClassCommand(url.Groups[1].Value) ?? throw new Win32Exception(1155); // ERROR_NO_ASSOCIATION
                return FromCommand(command, file, workingDirectory);
            }
            var name = Path.GetFileName(file);
            if ((name.Equals("msiexec", StringComparison.OrdinalIgnoreCase) || name.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase))
                && !File.Exists(file))
            {
                return Managed(Msiexec() ?? throw new Win32Exception(2), arguments);
            }
            var path = Find(file, workingDirectory, shell);
            if (path == null) return null;
            if (IsManaged(path)) return Managed(path, arguments);
            var ext = Path.GetExtension(path);
            if (shell && ext.Length > 1 && !Directory.Exists(path))
            {
                var progId = ClassValue(ext, "");
                var command = (progId != null ? ClassCommand(progId) : null) ?? ClassCommand(ext);
                if (command != null) return FromCommand(command, path, workingDirectory);
            }
            return null;
        }

        private static Tuple<string, string> Managed(string exe, string arguments) =>
            Tuple.Create(MonoExe, $"{Quote(HostExe)} {Quote(exe)} {arguments}".TrimEnd());

        /// <summary>Runs a registered command line: %1/%L is the target, the first token the program.</summary>
        private static Tuple<string, string> FromCommand(string command, string target, string workingDirectory)
        {
            command = Environment.ExpandEnvironmentVariables(command)
                .Replace("%1", target).Replace("%L", target).Replace("%l", target).Replace("%*", "");
            command = command.TrimStart();
            string program, rest;
            if (command.StartsWith("\""))
            {
                var end = command.IndexOf('"', 1);
                program = end < 0 ? command.Substring(1) : command.Substring(1, end - 1);
                rest = end < 0 ? "" : command.Substring(end + 1).Trim();
            }
            else
            {
                var sp = command.IndexOf(' ');
                program = sp < 0 ? command : command.Substring(0, sp);
                rest = sp < 0 ? "" : command.Substring(sp + 1).Trim();
            }
            return Resolve(program, rest, workingDirectory, false) ?? Tuple.Create(program, rest);
        }

        /// <summary>The program file as CreateProcess/ShellExecute would find it, or null.</summary>
        private static string Find(string file, string workingDirectory, bool shell)
        {
            if (file.Length == 0) return null;
            var names = Path.HasExtension(file) ? new[] { file } : new[] { file, file + ".exe" };
            if (Path.IsPathRooted(file)) return names.FirstOrDefault(File.Exists);
            // Unlike CreateProcess, this search never looks in the Windows system directory or the
            // Windows directory. It looks in the working directory (shell starts only), then the
            // application base, then the current directory, and then PATH for bare names.
            var dirs = new[] { shell ? workingDirectory : null, AppDomain.CurrentDomain.BaseDirectory, Environment.CurrentDirectory };
            if (file.IndexOfAny(new[] { '/', '\\' }) < 0)
                dirs = dirs.Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)).ToArray();
            return dirs.Where(d => !string.IsNullOrEmpty(d))
                .SelectMany(d => names.Select(n => Path.Combine(d, n)))
                .FirstOrDefault(File.Exists);
        }

        private static bool IsManaged(string path)
        {
            if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            try { AssemblyName.GetAssemblyName(path); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>The msiexec stand-in: stubs/msiexec/msiexec.exe (or its build output), beside stubs/host.</summary>
        private static string Msiexec()
        {
            var env = Environment.GetEnvironmentVariable("WINHOST_MSIEXEC");
            if (!string.IsNullOrEmpty(env)) return File.Exists(env) ? env : null;
            for (var dir = new DirectoryInfo(Path.GetDirectoryName(HostExe)); dir != null; dir = dir.Parent)
            {
                var stubs = Path.Combine(dir.FullName, "msiexec");
                if (!Directory.Exists(Path.Combine(dir.FullName, "host")) || !Directory.Exists(stubs)) continue;
                return new[] { "msiexec.exe", "bin/Debug/net48/msiexec.exe", "bin/Release/net48/msiexec.exe" }
                    .Select(p => Path.Combine(stubs, p)).FirstOrDefault(File.Exists);
            }
            return null;
        }

        private static string ClassCommand(string cls) => ClassValue(cls + @"\shell\open\command", "");

        private static string ClassValue(string subKey, string value)
        {
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (var key = OpenKey(root, @"SOFTWARE\Classes\" + subKey))
                {
                    if (key?.GetValue(value) is string s && s.Length > 0) return s;
                }
            }
            return null;
        }

        /// <summary>Opens a registry key by path, ignoring case as the Windows registry does.</summary>
        public static RegistryKey OpenKey(RegistryKey root, string path)
        {
            RegistryKey key = root;
            foreach (var part in path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var next = key.OpenSubKey(part)
                    ?? key.GetSubKeyNames().Where(n => string.Equals(n, part, StringComparison.OrdinalIgnoreCase))
                        .Select(n => key.OpenSubKey(n)).FirstOrDefault();
                if (key != root) key.Dispose();
                if (next == null) return null;
                key = next;
            }
            return key;
        }

        public static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        [DllImport("libc", SetLastError = true)]
        private static extern long readlink(string path, byte[] buf, long size);

        private static string ReadLink(string path)
        {
            var buf = new byte[4096];
            var n = readlink(path, buf, buf.Length);
            return n > 0 ? Encoding.UTF8.GetString(buf, 0, (int)n) : null;
        }
    }
}
