// Stand-in for Windows' named kernel objects that Mono keeps per process: a named Mutex holds across
// processes, as a lock file held with flock(2) (ownership per thread and recursive, as on Windows;
// the lock goes when the owning process ends). A named EventWaitHandle is a state file shared by the
// processes that have it open (a shared flock marks them; the first opener sets its initial state).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using HarmonyLib;

namespace WinHost
{
    internal static class NamedObjects
    {
        private sealed class State
        {
            public int Fd = -1;
            public Thread Owner;
            public int Count;
        }

        private static readonly Dictionary<string, State> byName = new Dictionary<string, State>();
        private static readonly ConditionalWeakTable<Mutex, State> byMutex = new ConditionalWeakTable<Mutex, State>();

        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags, int mode);
        [DllImport("libc", SetLastError = true)] private static extern int flock(int fd, int op);
        [DllImport("libc")] private static extern uint getuid();
        [DllImport("libc")] private static extern long pread(int fd, byte[] buf, long count, long offset);
        [DllImport("libc")] private static extern long pwrite(int fd, byte[] buf, long count, long offset);
        [DllImport("libc")] private static extern int close(int fd);
        private const int O_RDWR = 2, O_CREAT = 0x40, O_CLOEXEC = 0x80000, LOCK_SH = 1, LOCK_EX = 2, LOCK_NB = 4, LOCK_UN = 8;

        public static void Apply(Harmony harmony)
        {
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            foreach (var ctor in typeof(Mutex).GetConstructors(flags).Where(c => c.GetParameters().Any(p => p.Name == "name")))
            {
                var withOut = ctor.GetParameters().Any(p => p.Name == "createdNew");
                harmony.Patch(ctor, postfix: new HarmonyMethod(typeof(NamedObjects).GetMethod(withOut ? nameof(CreatedOut) : nameof(Created), flags)));
            }
            harmony.Patch(typeof(WaitHandle).GetMethod("WaitOne", flags, null, new[] { typeof(long), typeof(bool) }, null),
                prefix: new HarmonyMethod(typeof(NamedObjects).GetMethod(nameof(WaitOne), flags)));
            harmony.Patch(typeof(Mutex).GetMethod("ReleaseMutex"),
                prefix: new HarmonyMethod(typeof(NamedObjects).GetMethod(nameof(Release), flags)));

            foreach (var ctor in typeof(EventWaitHandle).GetConstructors(flags).Where(c => c.GetParameters().Any(p => p.Name == "name")))
            {
                var withOut = ctor.GetParameters().Any(p => p.Name == "createdNew");
                harmony.Patch(ctor, postfix: new HarmonyMethod(typeof(NamedObjects).GetMethod(withOut ? nameof(EventCreatedOut) : nameof(EventCreated), flags)));
            }
            foreach (var name in new[] { nameof(EventWaitHandle.Set), nameof(EventWaitHandle.Reset), nameof(EventWaitHandle.TryOpenExisting), nameof(EventWaitHandle.OpenExisting) })
                foreach (var m in typeof(EventWaitHandle).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly).Where(m => m.Name == name))
                    harmony.Patch(m, prefix: new HarmonyMethod(typeof(NamedObjects).GetMethod("Event" + name, flags)));
        }

        /// <summary>The lock file: Global\ names for every user, others per user.</summary>
        private static string LockFile(string name, string kind = "mutex")
        {
            // Names without a prefix and Local\ names are shared here by all processes of one
            // user, while Windows scopes them to a session; mutexes and events also live in
            // separate folders, so one name can be both, where Windows refuses an event whose name
            // a mutex already has.
            var global = name.StartsWith(@"Global\", StringComparison.OrdinalIgnoreCase);
            if (global || name.StartsWith(@"Local\", StringComparison.OrdinalIgnoreCase)) name = name.Substring(name.IndexOf('\\') + 1);
            var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            var dir = global ? "/tmp/WinHost-global/" + kind
                : Path.Combine(string.IsNullOrEmpty(runtime) ? $"/tmp/WinHost-{getuid()}" : Path.Combine(runtime, "WinHost"), kind);
            Directory.CreateDirectory(dir);
            var safe = new string(name.Select(c => c == '/' || c == '\\' || c == '\0' ? '_' : c).ToArray());
            return Path.Combine(dir, safe.Length > 200 ? safe.Substring(0, 200) + safe.GetHashCode().ToString("x") : safe);
        }

        private static void Created(Mutex __instance, bool initiallyOwned, string name) => Open(__instance, initiallyOwned, name);

        // createdNew tells whether this call made, and so owns, the mutex
        private static void CreatedOut(Mutex __instance, bool initiallyOwned, string name, ref bool createdNew)
        {
            var created = Open(__instance, initiallyOwned, name);
            if (created.HasValue) createdNew = created.Value;
        }

        private static bool? Open(Mutex __instance, bool initiallyOwned, string name)
        {
            if (string.IsNullOrEmpty(name) || byMutex.TryGetValue(__instance, out _)) return null;
            State state;
            lock (byName)
            {
                if (!byName.TryGetValue(name, out state))
                {
                    state = new State { Fd = open(LockFile(name), O_RDWR | O_CREAT | O_CLOEXEC, Convert.ToInt32("666", 8)) };
                    if (state.Fd < 0) return null; // no lock file: the mutex stays process-local
                    byName[name] = state;
                }
            }
            byMutex.Add(__instance, state);
            // createdNew here tells whether this process holds or just took the mutex, not whether
            // the name existed; on Windows it is true only for the call that made the named mutex,
            // and initiallyOwned is ignored when the mutex already existed, while here an existing
            // mutex that nobody holds is taken.
            if (!initiallyOwned) return state.Owner == null;
            return TryAcquire(state, 0);
        }

        private static bool TryAcquire(State state, long timeoutMs)
        {
            var deadline = timeoutMs < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (state)
            {
                while (true)
                {
                    // A thread that ends while owning the mutex keeps it here: the next waiter
                    // gets no AbandonedMutexException as on Windows, and the file lock goes only
                    // when the process ends.
                    if (state.Owner == Thread.CurrentThread) { state.Count++; return true; }
                    if (state.Owner == null && flock(state.Fd, LOCK_EX | LOCK_NB) == 0)
                    {
                        state.Owner = Thread.CurrentThread;
                        state.Count = 1;
                        return true;
                    }
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return false;
                    // Unlike a kernel wait, a release by another process is seen only at the next
                    // poll, up to 50 ms later.
                    Monitor.Wait(state, left < TimeSpan.FromMilliseconds(50) ? left : TimeSpan.FromMilliseconds(50));
                }
            }
        }

        private static bool WaitOne(WaitHandle __instance, long timeout, ref bool __result)
        {
            if (__instance is EventWaitHandle e && events.TryGetValue(e, out var ev))
            {
                __result = WaitEvent(ev, timeout);
                return false;
            }
            if (!(__instance is Mutex m) || !byMutex.TryGetValue(m, out var state)) return true;
            __result = TryAcquire(state, timeout);
            return false;
        }

        private static bool Release(Mutex __instance)
        {
            if (!byMutex.TryGetValue(__instance, out var state)) return true;
            lock (state)
            {
                if (state.Owner != Thread.CurrentThread)
                    throw new ApplicationException("Object synchronization method was called from an unsynchronized block of code.");
                if (--state.Count == 0)
                {
                    state.Owner = null;
                    flock(state.Fd, LOCK_UN);
                    Monitor.PulseAll(state);
                }
            }
            return false;
        }
    
        // ---- named events: byte 0 of the file is the state ('1' signaled), byte 1 the mode ('A' auto reset),
        // byte 2 counts Sets: a Set releases the waiters of a manual-reset event even when a Reset follows at once ----
        private sealed class Event { public int Fd; }
        private static readonly Dictionary<string, Event> eventsByName = new Dictionary<string, Event>();
        private static readonly ConditionalWeakTable<EventWaitHandle, Event> events = new ConditionalWeakTable<EventWaitHandle, Event>();

        private static void EventCreated(EventWaitHandle __instance, bool initialState, EventResetMode mode, string name) => OpenEvent(__instance, initialState, mode, name);

        private static void EventCreatedOut(EventWaitHandle __instance, bool initialState, EventResetMode mode, string name, ref bool createdNew)
        {
            var created = OpenEvent(__instance, initialState, mode, name);
            if (created.HasValue) createdNew = created.Value;
        }

        private static bool? OpenEvent(EventWaitHandle handle, bool initialState, EventResetMode mode, string name)
        {
            if (string.IsNullOrEmpty(name) || events.TryGetValue(handle, out _)) return null;
            var created = false;
            Event ev;
            lock (eventsByName)
            {
                if (!eventsByName.TryGetValue(name, out ev))
                {
                    var fd = open(LockFile(name, "event"), O_RDWR | O_CREAT | O_CLOEXEC, Convert.ToInt32("666", 8));
                    if (fd < 0) return null; // no state file: the event stays process-local
                    if (flock(fd, LOCK_EX | LOCK_NB) == 0)
                    {
                        // nobody has it open: a new event, with its initial state
                        created = true;
                        pwrite(fd, new[] { (byte)(initialState ? '1' : '0'), (byte)(mode == EventResetMode.AutoReset ? 'A' : 'M') }, 2, 0);
                    }
                    flock(fd, LOCK_SH);
                    eventsByName[name] = ev = new Event { Fd = fd };
                }
            }
            events.Add(handle, ev);
            return created;
        }

        private static byte[] ReadEvent(Event ev)
        {
            var b = new byte[3];
            pread(ev.Fd, b, 3, 0);
            return b;
        }

        private static bool WaitEvent(Event ev, long timeoutMs)
        {
            var deadline = timeoutMs < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(timeoutMs);
            int sets = -1;
            while (true)
            {
                lock (ev)
                {
                    var b = ReadEvent(ev);
                    if (sets < 0) sets = b[2];
                    if (b[0] == '1' || (b[1] == 'M' && b[2] != sets))
                    {
                        if (b[1] == 'A') pwrite(ev.Fd, new[] { (byte)'0' }, 1, 0);
                        return true;
                    }
                }
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return false;
                // Event waits poll every 20 ms rather than waking at once when another process
                // signals, as Windows does.
                Thread.Sleep(left < TimeSpan.FromMilliseconds(20) ? left : TimeSpan.FromMilliseconds(20));
            }
        }

        private static bool EventSet(EventWaitHandle __instance, ref bool __result)
        {
            if (!events.TryGetValue(__instance, out var ev)) return true;
            lock (ev)
            {
                var b = ReadEvent(ev);
                __result = pwrite(ev.Fd, new[] { (byte)'1', b[1], (byte)(b[2] + 1) }, 3, 0) == 3;
            }
            return false;
        }

        private static bool EventReset(EventWaitHandle __instance, ref bool __result)
        {
            if (!events.TryGetValue(__instance, out var ev)) return true;
            __result = pwrite(ev.Fd, new[] { (byte)'0' }, 1, 0) == 1;
            return false;
        }

        /// <summary>An event exists while some process has it open (holds the shared lock).</summary>
        private static EventWaitHandle OpenExistingEvent(string name)
        {
            lock (eventsByName)
            {
                if (!eventsByName.ContainsKey(name))
                {
                    var path = LockFile(name, "event");
                    if (!File.Exists(path)) return null;
                    var fd = open(path, O_RDWR | O_CLOEXEC, 0);
                    if (fd < 0) return null;
                    var unused = flock(fd, LOCK_EX | LOCK_NB) == 0;
                    close(fd);
                    if (unused) return null;
                }
            }
            return new EventWaitHandle(false, EventResetMode.ManualReset, name);
        }

        private static bool EventTryOpenExisting(object[] __args, ref bool __result)
        {
            var handle = OpenExistingEvent((string)__args[0]);
            __args[__args.Length - 1] = handle;
            __result = handle != null;
            return false;
        }

        private static bool EventOpenExisting(object[] __args, ref EventWaitHandle __result)
        {
            __result = OpenExistingEvent((string)__args[0])
                ?? throw new WaitHandleCannotBeOpenedException($"No handle of the given name exists.");
            return false;
        }
    }
}
