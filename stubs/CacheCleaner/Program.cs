// Stand-in for the cache cleaner (CacheCleaner.exe, which the agent installs from CacheCleaner.zip):
//   CacheCleaner.exe "<cc.ini>"   runs for the session; when it ends, killed by the agent or after
//                                 MaxSessionMinutes, what cc.ini names is cleaned.
// A killed process cannot clean up, so the session process starts its guard, CacheCleanerGuard.exe (this
// same program under a name the agent does not stop), as "/guard <pipe> <cc.ini>"; the guard holds a pipe
// to the session process and cleans once that pipe ends. cc.ini:
//   [CacheCleaner]
//   Folder=<folder>          its contents are removed, the folder is kept (any number of these lines)
//   File=<file>              removed (any number)
//   MaxSessionMinutes=<n>    the session ends by itself after n minutes (0 or none: only when stopped)
// %VAR% are expanded (TEMP, LOCALAPPDATA, APPDATA, USERPROFILE as Windows sets them); \ or / between names.
// Log: CacheCleaner.log beside the program.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;

namespace CacheCleaner
{
    public static class Program
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 3 && args[0].Equals("/guard", StringComparison.OrdinalIgnoreCase))
                    return Guard(args[1], Settings(args[2]));
                if (args.Length == 1)
                    return Session(args[0], Settings(args[0]));
                Console.Error.WriteLine("usage: CacheCleaner.exe <cc.ini>");
                return 87;
            }
            catch (Exception e)
            {
                Log("failed: " + e.Message);
                return 1;
            }
        }

        private static int Session(string ini, ILookup<string, string> settings)
        {
            string pipe = "CacheCleaner-" + Process.GetCurrentProcess().Id;
            using (var server = new NamedPipeServerStream(pipe, PipeDirection.Out, 1))
            {
                Process.Start(new ProcessStartInfo(Path.Combine(Folder, "CacheCleanerGuard.exe"), $"/guard {pipe} \"{ini}\"") { UseShellExecute = false })?.Dispose();
                if (!server.WaitForConnectionAsync().Wait(TimeSpan.FromSeconds(30)))
                    throw new TimeoutException("the guard did not start");
                int minutes = int.TryParse(settings["MaxSessionMinutes"].LastOrDefault(), out int m) && m > 0 ? m : 0;
                Log($"session started with {ini} ({(minutes > 0 ? minutes + " minutes at most" : "until stopped")})");
                Thread.Sleep(minutes > 0 ? TimeSpan.FromMinutes(minutes) : Timeout.InfiniteTimeSpan);
                Log("session ended");
            }
            return 0;
        }

        private static int Guard(string pipe, ILookup<string, string> settings)
        {
            using (var client = new NamedPipeClientStream(".", pipe, PipeDirection.In))
            {
                client.Connect(30000);
                try
                {
                    while (client.ReadByte() >= 0) { }
                }
                catch (IOException) { }
            }
            foreach (var folder in settings["Folder"].Select(Expand).Where(Directory.Exists))
            {
                if (Path.GetPathRoot(folder) == folder) continue; // never a whole drive
                foreach (var dir in Directory.GetDirectories(folder)) Directory.Delete(dir, true);
                foreach (var file in Directory.GetFiles(folder)) File.Delete(file);
                Log("cleaned " + folder);
            }
            foreach (var file in settings["File"].Select(Expand).Where(File.Exists))
            {
                File.Delete(file);
                Log("removed " + file);
            }
            return 0;
        }

        private static ILookup<string, string> Settings(string ini)
        {
            return File.ReadAllLines(ini).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith(";") && !l.StartsWith("["))
                .Select(l => l.Split(new[] { '=' }, 2)).Where(kv => kv.Length == 2)
                .ToLookup(kv => kv[0].Trim(), kv => kv[1].Trim(), StringComparer.OrdinalIgnoreCase);
        }

        private static string Expand(string path)
        {
            var windows = new Dictionary<string, string>
            {
                ["TEMP"] = Path.GetTempPath(),
                ["LOCALAPPDATA"] = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ["APPDATA"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                ["USERPROFILE"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            };
            foreach (var v in windows.Where(v => string.IsNullOrEmpty(Environment.GetEnvironmentVariable(v.Key))))
                Environment.SetEnvironmentVariable(v.Key, v.Value.TrimEnd(Path.DirectorySeparatorChar));
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path).Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar);
        }

        private static void Log(string line)
        {
            File.AppendAllText(Path.Combine(Folder, "CacheCleaner.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Process.GetCurrentProcess().Id}] {line}{Environment.NewLine}");
        }
    }
}
