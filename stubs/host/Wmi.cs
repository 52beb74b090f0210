// Stand-in for WMI (System.Management): ManagementObjectSearcher answers the WQL queries of the
// Win32_ComputerSystem, Win32_BIOS, Win32_OperatingSystem and Win32_DiskDrive classes from this
// machine (/sys/class/dmi/id, /etc/os-release, /proc, /sys/block), null where it cannot tell.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace WinHost
{
    internal static class Wmi
    {
        private sealed class Rows { public List<ManagementBaseObject> Items; public int Index = -1; }
        private static readonly ConditionalWeakTable<object, object> data = new ConditionalWeakTable<object, object>();

        public static void Apply(Harmony harmony)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            void Prefix(Type type, string method, string patch)
            {
                foreach (var m in type.GetMethods(flags).Where(m => (m.Name == method || m.Name.EndsWith("." + method)) && (method != "Get" || m.GetParameters().Length == 0)))
                    harmony.Patch(m, prefix: new HarmonyMethod(typeof(Wmi).GetMethod(patch, BindingFlags.NonPublic | BindingFlags.Static)));
            }
            var coll = typeof(ManagementObjectCollection);
            var en = typeof(ManagementObjectCollection.ManagementObjectEnumerator);
            Prefix(typeof(ManagementObjectSearcher), "Get", nameof(Get));
            Prefix(coll, "GetEnumerator", nameof(GetEnumerator));
            Prefix(coll, "get_Count", nameof(Count));
            Prefix(coll, "Dispose", nameof(Skip));
            Prefix(en, "MoveNext", nameof(MoveNext));
            Prefix(en, "Reset", nameof(Reset));
            Prefix(en, "get_Current", nameof(Current));
            Prefix(en, "Dispose", nameof(Skip));
            Prefix(typeof(ManagementBaseObject), "get_Item", nameof(Property));
            Prefix(typeof(ManagementBaseObject), "GetPropertyValue", nameof(Property));
            Prefix(typeof(ManagementBaseObject), "Dispose", nameof(Skip));
            Prefix(typeof(ManagementObject), "Dispose", nameof(Skip));
            Prefix(typeof(ManagementObject), "ToString", nameof(WmiPath));
        }

        private static T Make<T>(object state)
        {
            var o = (T)FormatterServices.GetUninitializedObject(typeof(T));
            GC.SuppressFinalize(o);
            data.Add(o, state);
            return o;
        }

        private static bool Get(ManagementObjectSearcher __instance, object[] __args, ref ManagementObjectCollection __result)
        {
            if (__args.Length != 0) return true;
            var items = Query(__instance.Query.QueryString).Select(row => (ManagementBaseObject)Make<ManagementObject>(row)).ToList();
            __result = Make<ManagementObjectCollection>(items);
            return false;
        }

        private static bool GetEnumerator(object __instance, ref object __result)
        {
            if (!data.TryGetValue(__instance, out var items)) return true;
            __result = Make<ManagementObjectCollection.ManagementObjectEnumerator>(new Rows { Items = (List<ManagementBaseObject>)items });
            return false;
        }

        private static bool Count(object __instance, ref int __result)
        {
            if (!data.TryGetValue(__instance, out var items)) return true;
            __result = ((IList)items).Count;
            return false;
        }

        private static bool Skip(object __instance) => !data.TryGetValue(__instance, out _);

        private static bool MoveNext(object __instance, ref bool __result)
        {
            if (!data.TryGetValue(__instance, out var o)) return true;
            var rows = (Rows)o;
            __result = rows.Index + 1 < rows.Items.Count;
            if (__result) rows.Index++;
            return false;
        }

        private static bool Reset(object __instance)
        {
            if (!data.TryGetValue(__instance, out var o)) return true;
            ((Rows)o).Index = -1;
            return false;
        }

        private static bool Current(object __instance, ref object __result)
        {
            if (!data.TryGetValue(__instance, out var o)) return true;
            var rows = (Rows)o;
            if (rows.Index < 0 || rows.Index >= rows.Items.Count) throw new InvalidOperationException();
            __result = rows.Items[rows.Index];
            return false;
        }

        private static bool Property(object __instance, object[] __args, ref object __result)
        {
            if (!data.TryGetValue(__instance, out var o)) return true;
            var row = (Dictionary<string, object>)o;
            if (!row.TryGetValue((string)__args[0], out __result)) throw new ManagementException("Not found ");
            return false;
        }

        private static bool WmiPath(object __instance, ref string __result)
        {
            if (!data.TryGetValue(__instance, out var o)) return true;
            var row = (Dictionary<string, object>)o;
            // The path holds only the machine, namespace and class. The __PATH of a real instance
            // also names its key, for example .Name="HOST" for Win32_ComputerSystem.
            __result = $@"\\{Environment.MachineName.ToUpperInvariant()}\root\cimv2:{row["__CLASS"]}";
            return false;
        }

        // ---- WQL: SELECT props|* FROM class [WHERE prop = 'value' [AND ...]] ----
        public static IEnumerable<Dictionary<string, object>> Query(string wql)
        {
            var m = Regex.Match(wql ?? "", @"^\s*select\s+(.+?)\s+from\s+(\w+)(?:\s+where\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("Invalid query ");
            IEnumerable<Dictionary<string, object>> rows;
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                case "win32_computersystem": rows = new[] { ComputerSystem() }; break;
                case "win32_bios": rows = new[] { Bios() }; break;
                case "win32_operatingsystem": rows = new[] { OperatingSystem() }; break;
                case "win32_diskdrive": rows = DiskDrives(); break;
                // Only these four classes get answers. Real WMI serves many more, but any other
                // class throws ManagementException here.
                default: throw new ManagementException("Invalid class ");
            }
            var cls = m.Groups[2].Value;
            rows = rows.Select(r => { r["__CLASS"] = cls; return r; });
            if (m.Groups[3].Success)
            {
                // Only prop = value tests are read, and every one must hold, so OR acts as AND and
                // NOT has no effect. Tests with other operators, such as <> or LIKE, are skipped
                // and filter nothing. Values are compared as invariant strings ignoring case, not
                // as numbers. So Index = 01 finds no disk, though real WQL would match Index 1.
                foreach (Match c in Regex.Matches(m.Groups[3].Value, @"(\w+)\s*=\s*(?:'([^']*)'|""([^""]*)""|(\S+))"))
                {
                    var key = c.Groups[1].Value;
                    var value = c.Groups[2].Success ? c.Groups[2].Value : c.Groups[3].Success ? c.Groups[3].Value : c.Groups[4].Value;
                    rows = rows.Where(r => r.TryGetValue(key, out var v) && string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase));
                }
            }
            var select = m.Groups[1].Value.Trim();
            if (select == "*") return rows.ToList();
            var names = select.Split(',').Select(s => s.Trim()).ToArray();
            return rows.Select(r =>
            {
                var picked = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["__CLASS"] = r["__CLASS"] };
                foreach (var n in names)
                {
                    if (!r.ContainsKey(n)) throw new ManagementException("Invalid query ");
                    picked[n] = r[n];
                }
                return picked;
            }).ToList();
        }

        private static Dictionary<string, object> Row() => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private static string Read(string path)
        {
            try { var s = File.ReadAllText(path).Trim('\0', ' ', '\n', '\t'); return s.Length > 0 ? s : null; }
            catch (Exception) { return null; }
        }

        private static string Dmi(string name) => Read("/sys/class/dmi/id/" + name);

        /// <summary>"OEMID  - revision" from the header of the ACPI FADT, or null.</summary>
        private static string AcpiOem()
        {
            try
            {
                var header = File.ReadAllBytes("/sys/firmware/acpi/tables/FACP");
                return $"{Encoding.ASCII.GetString(header, 10, 6)} - {BitConverter.ToUInt32(header, 24):X}";
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static ulong? MemInfoKb(params string[] keys)
        {
            var lines = (Read("/proc/meminfo") ?? "").Split('\n');
            foreach (var key in keys)
            {
                var line = lines.FirstOrDefault(l => l.StartsWith(key + ":"));
                if (line != null) return ulong.Parse(Regex.Match(line, @"\d+").Value);
            }
            return null;
        }

        private static Dictionary<string, object> ComputerSystem()
        {
            var r = Row();
            var host = Environment.MachineName;
            var domain = Read("/proc/sys/kernel/domainname");
            if (domain == "(none)") domain = null;
            r["Name"] = host.Split('.')[0].ToUpperInvariant();
            r["Caption"] = r["Name"];
            r["Manufacturer"] = Dmi("sys_vendor");
            r["Model"] = Dmi("product_name");
            r["Domain"] = host.Contains(".") ? host.Substring(host.IndexOf('.') + 1) : domain ?? "WORKGROUP";
            r["PartOfDomain"] = host.Contains(".") || domain != null;
            r["TotalPhysicalMemory"] = MemInfoKb("MemTotal") * 1024;
            r["NumberOfLogicalProcessors"] = (uint)Environment.ProcessorCount;
            r["UserName"] = $@"{r["Name"]}\{Environment.UserName}";
            r["SystemType"] = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "ARM64-based PC"
                : Environment.Is64BitOperatingSystem ? "x64-based PC" : "X86-based PC";
            return r;
        }

        private static Dictionary<string, object> Bios()
        {
            var r = Row();
            string vendor = Dmi("bios_vendor"), version = Dmi("bios_version"), date = Dmi("bios_date");
            r["Manufacturer"] = vendor;
            r["SMBIOSBIOSVersion"] = version;
            r["Version"] = version == null ? null : vendor != null ? $"{vendor} - {version}" : version;
            // As on Windows: the ACPI tables' OEM id and revision first, then the SMBIOS version.
            var versions = new[] { AcpiOem(), (string)r["Version"] }.Where(v => v != null).ToArray();
            r["BIOSVersion"] = versions.Length == 0 ? null : versions;
            r["SerialNumber"] = Dmi("product_serial");
            r["ReleaseDate"] = DateTime.TryParseExact(date, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d.ToString("yyyyMMdd") + "000000.000000+000" : null;
            r["Name"] = version;
            return r;
        }

        private static Dictionary<string, object> OperatingSystem()
        {
            var r = Row();
            var os = (Read("/etc/os-release") ?? "").Split('\n').Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1].Trim('"'));
            var release = Read("/proc/sys/kernel/osrelease") ?? "";
            var rm = Regex.Match(release, @"^(\d+(?:\.\d+)*)(?:-(\d+))?");
            var lcid = CultureInfo.InstalledUICulture.LCID;
            r["Caption"] = os.TryGetValue("PRETTY_NAME", out var pretty) ? pretty : os.TryGetValue("NAME", out var n) ? n : "Linux";
            r["Version"] = rm.Success ? rm.Groups[1].Value : null;
            r["BuildNumber"] = rm.Groups[2].Success ? rm.Groups[2].Value : null;
            r["CSDVersion"] = null;
            r["OSArchitecture"] = RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "64-bit",
                Architecture.X86 => "32-bit",
                Architecture.Arm64 => "ARM 64-bit Processor",
                _ => "ARM 32-bit Processor",
            };
            r["OSLanguage"] = (uint)(lcid == CultureInfo.InvariantCulture.LCID ? 1033 : lcid);
            r["Locale"] = ((uint)r["OSLanguage"]).ToString("x4");
            r["TotalVisibleMemorySize"] = MemInfoKb("MemTotal");
            r["FreePhysicalMemory"] = MemInfoKb("MemAvailable", "MemFree");
            r["CSName"] = Environment.MachineName.Split('.')[0].ToUpperInvariant();
            r["SerialNumber"] = Read("/etc/machine-id");
            return r;
        }

        private static IEnumerable<Dictionary<string, object>> DiskDrives()
        {
            var disks = Directory.Exists("/sys/block") ? Directory.GetDirectories("/sys/block") : new string[0];
            var index = 0u;
            foreach (var dir in disks.OrderBy(d => d, StringComparer.Ordinal))
            {
                var name = System.IO.Path.GetFileName(dir);
                if (!Directory.Exists(System.IO.Path.Combine(dir, "device")) || Regex.IsMatch(name, @"^(loop|ram|zram|dm-|md|sr|nbd|fd)")) continue;
                var r = Row();
                var removable = Read(System.IO.Path.Combine(dir, "removable")) == "1";
                var model = Read(System.IO.Path.Combine(dir, "device", "model"));
                r["DeviceID"] = $@"\\.\PHYSICALDRIVE{index}";
                r["Index"] = index++;
                r["MediaType"] = removable ? "Removable Media" : "Fixed hard disk media";
                r["Model"] = model;
                r["Caption"] = model ?? name;
                r["SerialNumber"] = Read(System.IO.Path.Combine(dir, "device", "serial")) ?? Read(System.IO.Path.Combine(dir, "serial")) ?? Vpd80(dir);
                // The size is the sector count times 512, the unit /sys/block uses. Windows
                // reports Win32_DiskDrive.Size from the drive geometry (cylinders × heads ×
                // sectors × bytes per sector), which is usually a little smaller.
                r["Size"] = ulong.TryParse(Read(System.IO.Path.Combine(dir, "size")), out var sectors) ? sectors * 512 : (ulong?)null;
                yield return r;
            }
        }

        /// <summary>The unit serial number page of a SCSI/ATA disk (header of 4 bytes, then the serial).</summary>
        private static string Vpd80(string dir)
        {
            try
            {
                var b = File.ReadAllBytes(System.IO.Path.Combine(dir, "device", "vpd_pg80"));
                var s = b.Length > 4 ? System.Text.Encoding.ASCII.GetString(b, 4, b.Length - 4).Trim('\0', ' ') : "";
                return s.Length > 0 ? s : null;
            }
            catch (Exception) { return null; }
        }
    }
}
