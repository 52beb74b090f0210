// Stand-in for the pieces of Windows that Mono lacks, as a program sees them: Harmony patches applied
// inside the program's AppDomain (command line, user SID, message pipes, ACLs and well-known accounts,
// COM activation, the certificate callback of WebRequestHandler, ShellExecute, Program Files, the
// main window of a process, LPTSTR "Auto" strings). Named mutexes and events are in NamedObjects.cs, WMI in Wmi.cs.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using HarmonyLib;
using Microsoft.Win32;

namespace WinHost
{
    internal static class Patches
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        private static readonly Harmony harmony = new Harmony("WinHost");
        private static string[] commandLine;

        public static void Apply(string exe, string[] args)
        {
            // GetCommandLineArgs is a runtime call here (not patchable): give the runtime the command line
            commandLine = new[] { exe }.Concat(args).ToArray();
            mono_runtime_set_main_args(commandLine.Length, commandLine);
            Patch(AccessTools.PropertyGetter(typeof(WindowsIdentity), "User"), nameof(User));
            Patch(typeof(NTAccount).GetMethod("Translate"), nameof(Translate));

            foreach (var ctor in typeof(NamedPipeServerStream).GetConstructors(All)
                .Where(c => c.GetParameters().Any(p => p.Name == "transmissionMode")))
                Patch(ctor, nameof(ByteMode));
            Patch(AccessTools.PropertySetter(typeof(PipeStream), "ReadMode"), nameof(ByteReadMode));

            NamedObjects.Apply(harmony);

            foreach (var t in new[] { typeof(Directory), typeof(DirectoryInfo), typeof(File), typeof(FileInfo) })
                foreach (var m in t.GetMethods(All))
                {
                    if (m.Name == "GetAccessControl")
                        Patch(m, m.IsStatic ? nameof(GetAcl) : nameof(GetInfoAcl));
                    else if (m.Name == "SetAccessControl")
                        Patch(m, m.IsStatic ? nameof(SetAcl) : nameof(SetInfoAcl));
                }

            Wmi.Apply(harmony);

            foreach (var m in typeof(Type).GetMethods(All).Where(m => m.Name == "GetTypeFromCLSID")
                .Concat(new[] { typeof(Marshal).GetMethod("GetTypeFromCLSID") }))
                Patch(m, nameof(TypeFromClsid));
            foreach (var m in typeof(Activator).GetMethods(All)
                .Where(m => m.Name == "CreateInstance" && m.GetParameters().FirstOrDefault()?.ParameterType == typeof(Type)))
                Patch(m, nameof(CreateComInstance));

            // the handler that WebRequestHandler wraps (System.Net.Http.WebRequest has its own copy)
            var monoHandler = typeof(WebRequestHandler).GetField("handler", All)?.FieldType;
            Patch(monoHandler?.GetMethod("CreateWebRequest", All), postfix: nameof(CertificateCallback));

            Patch(typeof(Process).GetMethod("Start", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null),
                nameof(ProcessStart), nameof(ProcessStarted));
            Patch(AccessTools.PropertyGetter(typeof(Process), "MainWindowTitle"), nameof(MainWindowTitle));
            Patch(AccessTools.PropertyGetter(typeof(Process), "ProcessName"), postfix: nameof(ProcessName));
            Patch(AccessTools.PropertyGetter(typeof(Process), "MainWindowHandle"), nameof(MainWindowHandle));
            AppDomain.CurrentDomain.AssemblyLoad += (s, e) => { if (e.LoadedAssembly.GetName().Name == "System.Windows.Forms") PatchForms(e.LoadedAssembly); };
            var forms = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "System.Windows.Forms");
            if (forms != null) PatchForms(forms);

            foreach (var m in typeof(Environment).GetMethods().Where(m => m.Name == "GetFolderPath"))
                Patch(m, postfix: nameof(FolderPath));

            foreach (var m in typeof(Marshal).GetMethods().Where(m => m.Name == "PtrToStringAuto"))
                Patch(m, nameof(PtrToStringAuto));

            foreach (var c in typeof(System.Drawing.Font).GetConstructors().Where(c => c.GetParameters().FirstOrDefault()?.ParameterType == typeof(System.Drawing.FontFamily)))
                Patch(c, nameof(FontOfFamily));
        }

        // ---- fonts: libgdiplus cannot draw a family of a PrivateFontCollection; the family of that name can ----
        private static void FontOfFamily(ref System.Drawing.FontFamily family)
        {
            try { family = new System.Drawing.FontFamily(family.Name); } catch (ArgumentException) { }
        }

        // ---- MessageBox: native on Windows, it leaves the thread's SynchronizationContext as it was ----
        private static void KeepContext(out System.Threading.SynchronizationContext __state) => __state = System.Threading.SynchronizationContext.Current;
        private static void RestoreContext(System.Threading.SynchronizationContext __state) => System.Threading.SynchronizationContext.SetSynchronizationContext(__state);

        private static void Patch(MethodBase method, string prefix = null, string postfix = null)
        {
            try
            {
                if (method == null) throw new MissingMethodException("not found");
                harmony.Patch(method,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(Patches).GetMethod(prefix, All)),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(Patches).GetMethod(postfix, All)));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"WinHost: cannot patch {method?.DeclaringType}.{method?.Name}: {e.Message}");
            }
        }

        // ---- command line: the program's path, then its arguments ----
        [DllImport("__Internal")]
        private static extern int mono_runtime_set_main_args(int argc, string[] argv);

        // ---- the user's SID: S-1-5-21-a-b-c-uid, a, b, c from the machine id ----
        private static SecurityIdentifier userSid;

        [DllImport("libc")]
        private static extern uint getuid();

        public static SecurityIdentifier UserSid
        {
            get
            {
                if (userSid != null) return userSid;
                var id = new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }.Where(File.Exists)
                    .Select(f => File.ReadAllText(f).Trim()).FirstOrDefault(s => s.Length >= 24);
                var bytes = id != null
                    ? Enumerable.Range(0, 12).Select(i => Convert.ToByte(id.Substring(i * 2, 2), 16)).ToArray()
                    : System.Security.Cryptography.SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                var sub = Enumerable.Range(0, 3).Select(i => BitConverter.ToUInt32(bytes, i * 4));
                // Unlike Windows, which takes the SID from the account database, the SID here is
                // built from the first 12 bytes of the machine id (or a SHA-1 of the machine name)
                // and the Unix uid.
                return userSid = new SecurityIdentifier($"S-1-5-21-{string.Join("-", sub)}-{getuid()}");
            }
        }

        private static bool User(ref SecurityIdentifier __result)
        {
            __result = UserSid;
            return false;
        }

        /// <summary>Well-known Windows accounts, and the user, map to their SIDs.</summary>
        private static bool Translate(NTAccount __instance, Type targetType, ref IdentityReference __result)
        {
            if (targetType != typeof(SecurityIdentifier)) return true;
            var name = __instance.Value.Substring(__instance.Value.LastIndexOf('\\') + 1).ToUpperInvariant();
            string sid;
            // Only these well-known names and the current user's name are mapped here; any other
            // account, and any target type other than SecurityIdentifier, goes on to Mono's
            // Translate.
            switch (name)
            {
                case "LOCAL SERVICE": case "LOCALSERVICE": sid = "S-1-5-19"; break;
                case "NETWORK SERVICE": case "NETWORKSERVICE": sid = "S-1-5-20"; break;
                case "SYSTEM": case "LOCAL SYSTEM": case "LOCALSYSTEM": sid = "S-1-5-18"; break;
                case "ADMINISTRATORS": sid = "S-1-5-32-544"; break;
                case "USERS": sid = "S-1-5-32-545"; break;
                case "EVERYONE": sid = "S-1-1-0"; break;
                case "AUTHENTICATED USERS": sid = "S-1-5-11"; break;
                default:
                    if (name != Environment.UserName.ToUpperInvariant()) return true;
                    sid = UserSid.Value;
                    break;
            }
            __result = new SecurityIdentifier(sid);
            return false;
        }

        // ---- pipes: message mode is byte mode here ----
        private static void ByteMode(ref PipeTransmissionMode transmissionMode) => transmissionMode = PipeTransmissionMode.Byte;
        /// <summary>
        /// Both patches force byte mode, so a pipe asked for in message mode keeps no message
        /// boundaries, unlike a Windows message pipe.
        /// </summary>
        private static void ByteReadMode(ref PipeTransmissionMode value) => value = PipeTransmissionMode.Byte;

        // ---- ACLs: read as a descriptor owned by the user, written back accepted ----
        private static object Acl(MethodBase method, string path)
        {
            var isDir = method.DeclaringType == typeof(Directory) || method.DeclaringType == typeof(DirectoryInfo);
            if (isDir ? !Directory.Exists(path) : !File.Exists(path))
                throw isDir ? new DirectoryNotFoundException($"Could not find a part of the path '{path}'.")
                            : (Exception)new FileNotFoundException($"Could not find file '{path}'.", path);
            // The descriptor has the user as its owner and no access rules, unlike Windows, which
            // returns the file's real ACL.
            FileSystemSecurity security = isDir ? new DirectorySecurity() : (FileSystemSecurity)new FileSecurity();
            security.SetOwner(UserSid);
            return security;
        }

        private static bool GetAcl(MethodBase __originalMethod, object[] __args, ref object __result)
        {
            __result = Acl(__originalMethod, (string)__args[0]);
            return false;
        }

        private static bool GetInfoAcl(MethodBase __originalMethod, FileSystemInfo __instance, ref object __result)
        {
            __result = Acl(__originalMethod, __instance.FullName);
            return false;
        }

        private static bool SetAcl(object[] __args)
        {
            var path = (string)__args[0];
            if (!File.Exists(path) && !Directory.Exists(path)) throw new FileNotFoundException($"Could not find file '{path}'.", path);
            // The new ACL is dropped and nothing is written to the file, unlike Windows, which
            // applies it.
            return false;
        }

        private static bool SetInfoAcl(FileSystemInfo __instance)
        {
            if (!__instance.Exists) throw new FileNotFoundException($"Could not find file '{__instance.FullName}'.", __instance.FullName);
            return false;
        }

        // ---- COM: a class is created only when one is registered for its CLSID ----
        private static readonly ConcurrentDictionary<Guid, Type> comTypes = new ConcurrentDictionary<Guid, Type>();
        private static ModuleBuilder comModule;

        private static bool TypeFromClsid(object[] __args, ref Type __result)
        {
            __result = comTypes.GetOrAdd((Guid)__args[0], clsid => RegisteredClass(clsid) ?? UnregisteredClass(clsid));
            return false;
        }

        /// <summary>The class registered as .NET COM classes register (InprocServer32: Assembly, Class, CodeBase).</summary>
        private static Type RegisteredClass(Guid clsid)
        {
            // Only .NET classes registered with a Class value are found; a native in-process or
            // local COM server that Windows would start is not loaded, and its CLSID is treated as
            // unregistered.
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (var key = Shell.OpenKey(root, $@"SOFTWARE\Classes\CLSID\{clsid.ToString("B").ToUpperInvariant()}\InprocServer32"))
                {
                    if (!(key?.GetValue("Class") is string cls)) continue;
                    var codeBase = key.GetValue("CodeBase") as string;
                    var path = codeBase != null ? new Uri(codeBase).LocalPath : null;
                    var asm = path != null && File.Exists(path) ? Assembly.LoadFrom(path) : Assembly.Load((string)key.GetValue("Assembly"));
                    return asm.GetType(cls, true);
                }
            }
            return null;
        }

        /// <summary>What Windows gives for an unknown CLSID: a COM object type carrying the GUID.</summary>
        private static Type UnregisteredClass(Guid clsid)
        {
            lock (comTypes)
            {
                comModule = comModule ?? AppDomain.CurrentDomain
                    .DefineDynamicAssembly(new AssemblyName("WinHost.ComClasses"), AssemblyBuilderAccess.Run)
                    .DefineDynamicModule("WinHost.ComClasses");
                var tb = comModule.DefineType("System.__ComObject" + clsid.ToString("N"), TypeAttributes.Public | TypeAttributes.Class);
                tb.SetCustomAttribute(new CustomAttributeBuilder(typeof(GuidAttribute).GetConstructor(new[] { typeof(string) }), new object[] { clsid.ToString() }));
                return tb.CreateType();
            }
        }

        private static void CreateComInstance(object[] __args)
        {
            if (__args[0] is Type t && comModule != null && t.Module == comModule)
                throw new COMException($"Retrieving the COM class factory for component with CLSID {t.GUID.ToString("B").ToUpperInvariant()} failed due to the following error: " +
                    "80040154 Class not registered (Exception from HRESULT: 0x80040154 (REGDB_E_CLASSNOTREG)).", unchecked((int)0x80040154));
        }

        // ---- WebRequestHandler: its certificate callback checks the requests it makes ----
        private static void CertificateCallback(object __instance, HttpWebRequest __result)
        {
            var callback = Traverse.Create(__instance).Field("serverCertificateValidationCallback").GetValue<RemoteCertificateValidationCallback>();
            if (callback != null && __result != null && __result.ServerCertificateValidationCallback == null)
                __result.ServerCertificateValidationCallback = callback;
        }

        // ---- ShellExecute / CreateProcess ----
        private static void ProcessStart(Process __instance, out object[] __state)
        {
            __state = null;
            var si = __instance.StartInfo;
            var run = Shell.Resolve(si.FileName, si.Arguments, si.WorkingDirectory, si.UseShellExecute);
            if (run == null) return;
            __state = new object[] { si.FileName, si.Arguments, si.UseShellExecute };
            si.FileName = run.Item1;
            si.Arguments = run.Item2;
            si.UseShellExecute = false;
        }

        /// <summary>A program run by this host is named after its own file (Mono names it after mono-sgen).</summary>
        private static void ProcessName(Process __instance, ref string __result)
        {
            try
            {
                var argv = File.ReadAllText($"/proc/{__instance.Id}/cmdline").Split('\0');
                int host = Array.FindIndex(argv, a => Path.GetFileName(a) == Path.GetFileName(Shell.HostExe));
                if (host > 0 && host + 1 < argv.Length && !argv[host + 1].StartsWith("--"))
                    __result = Path.GetFileNameWithoutExtension(argv[host + 1]);
            }
            catch (Exception) { }
        }

        private static void ProcessStarted(Process __instance, object[] __state)
        {
            if (__state == null) return;
            __instance.StartInfo.FileName = (string)__state[0];
            __instance.StartInfo.Arguments = (string)__state[1];
            __instance.StartInfo.UseShellExecute = (bool)__state[2];
        }

        // ---- the main window of a process: its X11 top-level window ----
        [DllImport("winhost")]
        private static extern long winhost_main_window(int pid, byte[] title, int cap);

        private static long MainWindow(Process process, out string title)
        {
            var buf = new byte[1024];
            long window = 0;
            try { window = winhost_main_window(process.Id, buf, buf.Length); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            // STRING titles are Latin-1 by the X rules, but many programs (Mono too) put UTF-8 there
            var n = Math.Max(0, Array.IndexOf(buf, (byte)0));
            try { title = new UTF8Encoding(false, true).GetString(buf, 0, n); }
            catch (ArgumentException) { title = Encoding.GetEncoding("iso-8859-1").GetString(buf, 0, n); }
            return window;
        }

        [DllImport("winhost")]
        private static extern int winhost_tag_window(long window, int pid);

        private static Type formType;
        private static readonly int pid = Process.GetCurrentProcess().Id;

        /// <summary>Top-level forms get the process id on their X11 window, so other processes find them.</summary>
        private static void PatchForms(Assembly forms)
        {
            formType = forms.GetType("System.Windows.Forms.Form");
            Patch(forms.GetType("System.Windows.Forms.Control").GetMethod("CreateHandle", All), postfix: nameof(FormCreated));
            foreach (var m in forms.GetType("System.Windows.Forms.MessageBox").GetMethods().Where(m => m.Name == "Show"))
                Patch(m, nameof(KeepContext), nameof(RestoreContext));
        }

        private static void FormCreated(object __instance)
        {
            if (!formType.IsInstanceOfType(__instance) || !Traverse.Create(__instance).Property<bool>("TopLevel").Value) return;
            try { winhost_tag_window(Traverse.Create(__instance).Property<IntPtr>("Handle").Value.ToInt64(), pid); }
            catch (DllNotFoundException) { }
        }

        private static bool MainWindowTitle(Process __instance, ref string __result)
        {
            MainWindow(__instance, out __result);
            return false;
        }

        private static bool MainWindowHandle(Process __instance, ref IntPtr __result)
        {
            __result = new IntPtr(MainWindow(__instance, out _));
            return false;
        }

        // ---- Program Files: folders of the host's ----
        private static void FolderPath(object[] __args, ref string __result)
        {
            var folder = (Environment.SpecialFolder)__args[0];
            if (folder != Environment.SpecialFolder.ProgramFiles && folder != Environment.SpecialFolder.ProgramFilesX86) return;
            var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(data)) data = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/tmp", ".local", "share");
            // Unlike Windows, which gives the system's Program Files folders, each user gets
            // folders under the XDG data directory, created here if missing.
            __result = Path.Combine(data, "WinHost", folder == Environment.SpecialFolder.ProgramFiles ? "Program Files" : "Program Files (x86)");
            Directory.CreateDirectory(__result);
        }

        // ---- "Auto" strings are UTF-16 on Windows: so for the program's own code ----
        private static bool PtrToStringAuto(object[] __args, ref string __result)
        {
            // Windows reads Auto strings as UTF-16 for every caller; here only calls from the
            // program's own assemblies do, and calls from the framework keep Mono's reading.
            if (!CalledByProgram()) return true;
            var ptr = (IntPtr)__args[0];
            __result = __args.Length > 1 ? Marshal.PtrToStringUni(ptr, (int)__args[1]) : Marshal.PtrToStringUni(ptr);
            return false;
        }

        private static bool CalledByProgram()
        {
            foreach (var frame in new StackTrace(2, false).GetFrames() ?? new StackFrame[0])
            {
                var asm = frame.GetMethod()?.DeclaringType?.Assembly;
                if (asm == null || asm.IsDynamic || asm == typeof(object).Assembly || asm == typeof(Patches).Assembly || asm == typeof(Harmony).Assembly)
                    continue;
                return !asm.GlobalAssemblyCache;
            }
            return false;
        }
    }
}
