// Stand-in for the Windows host: starts a managed program of this project as Windows would (its own
// AppDomain with the program's folder and .exe.config, Windows' behaviour patched in), and opens
// URLs or files the way the Windows shell does (--open URL, --shellexec FILE PARAMS DIR).
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WinHost
{
    public static class Program
    {
        public static int Main(string[] argv)
        {
            if (argv.Length == 0 || argv[0] == "--help")
            {
                Console.Error.WriteLine("usage: WinHost.exe PROGRAM.exe [args...] | --open URL | --shellexec FILE [PARAMS] [DIR]");
                return 87;
            }
            Environment.SetEnvironmentVariable("WINHOST_EXE", Shell.HostExe);
            Environment.SetEnvironmentVariable("WINHOST_MONO", Shell.MonoExe);
            if (argv[0] == "--open" || argv[0] == "--shellexec")
            {
                try
                {
                    Shell.Start(argv.ElementAtOrDefault(1), argv.ElementAtOrDefault(2), argv.ElementAtOrDefault(3));
                    return 0;
                }
                catch (Win32Exception e)
                {
                    Console.Error.WriteLine($"{argv.ElementAtOrDefault(1)}: {e.Message}");
                    return e.NativeErrorCode;
                }
            }

            var exe = Path.GetFullPath(argv[0]);
            if (!File.Exists(exe))
            {
                Console.Error.WriteLine($"{exe}: {new Win32Exception(2).Message}");
                return 2;
            }
            var args = argv.Skip(1).ToArray();
            var setup = new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(exe),
                ConfigurationFile = exe + ".config",
            };
            var domain = AppDomain.CreateDomain(Path.GetFileName(exe), null, setup);
            var patcher = (Patcher)domain.CreateInstanceFromAndUnwrap(typeof(Patcher).Assembly.Location, typeof(Patcher).FullName);
            patcher.Install(exe, args);
            return domain.ExecuteAssembly(exe, args);
        }
    }

    /// <summary>Made inside the program's AppDomain: applies the patches there.</summary>
    public class Patcher : MarshalByRefObject
    {
        public void Install(string exe, string[] args)
        {
            var dir = Path.GetDirectoryName(typeof(Patcher).Assembly.Location);
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var path = Path.Combine(dir, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
            Apply(exe, args);
        }

        private static void Apply(string exe, string[] args) => Patches.Apply(exe, args);
    }
}
