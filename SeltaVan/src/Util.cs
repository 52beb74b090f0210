/*
 * Holds static helpers used across the program: registry switches, folder paths under the user
 * profile, device identification through WMI, log and crash-dump collection, encoding and hashing,
 * and per-user string protection. Each registry switch reads the 64-bit registry view and falls
 * back to a default when its key is missing. Encrypt and Decrypt derive their entropy from
 * GetDeviceID, so they only round-trip while the disk or BIOS serial it reads stays the same. Most
 * folder getters create their folder on each call, and the log helpers swallow I/O errors.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using SeltaVan.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SeltaVan
{
    class Util
    {
        /// <summary>
        /// Passed as the source label on every logger call in this class.
        /// </summary>
        private static readonly String TAG = "Util";
        private static readonly Logger logger = Logger.Instance;

        public static String GetAssemblyName()
        {
            return Assembly.GetExecutingAssembly().GetName().Name;
        }

        public static String GetAppTitle()
        {
            // Gives null, not an exception, when the assembly has no title attribute;
            // RegisterUriScheme stores this value as the scheme's display name.
            return ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute), false))?.Title;
        }

        public static String GetAppName(bool ondemand = false)
        {
            return ondemand ? "OnDemand Proxy" : Application.ProductName;
        }

        public static String GetAppVersion()
        {
            return Application.ProductVersion;
        }

        public static String GetShortAppVersion()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return string.Format("{0}.{1}{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
        }

        public static bool IsAutoSelectCertificate()
        {
            // This switch lives under CurrentUser; the other switches read LocalMachine.
            // Registry64 gives the 64-bit view even from a 32-bit process on 64-bit Windows.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                using (RegistryKey subKey = baseKey.OpenSubKey(@"SOFTWARE\PritaVio\PritaVio Secure Mobile Access"))
                {
                    if (subKey != null)
                    {
                        // Only a DWORD of exactly 1 counts as on, so 2 reads as off. The (int)
                        // cast accepts only a DWORD value.
                        return ((int)subKey.GetValue("AutoSelectCertificate", 0)) == 1;
                    }
                }
            }
            return false;
        }

        public static bool IsProtocolLogging()
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey subKey = baseKey.OpenSubKey(@"SOFTWARE\PritaVio\PritaVio Secure Mobile Access"))
                {
                    if (subKey != null)
                    {
                        return ((int)subKey.GetValue("EnableProtocolLogging", 0)) == 1;
                    }
                }
            }
            return false;
        }

        public static bool IsEpcLogging()
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey subKey = baseKey.OpenSubKey(@"SOFTWARE\PritaVio\PritaVio Secure Mobile Access"))
                {
                    if (subKey != null)
                    {
                        return ((int)subKey.GetValue("EnableEpcLogging", 1)) == 1;
                    }
                }
            }
            return true;
        }

        public static bool IsDisableProxy()
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey subKey = baseKey.OpenSubKey(@"SOFTWARE\PritaVio\PritaVio Secure Mobile Access"))
                {
                    if (subKey != null)
                    {
                        return ((int)subKey.GetValue("DisableProxy", 0)) == 1;
                    }
                }
            }
            return false;
        }

        public static bool IsDisableRevocationCheck()
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey subKey = baseKey.OpenSubKey(@"SOFTWARE\PritaVio\PritaVio Secure Mobile Access"))
                {
                    if (subKey != null)
                    {
                        return ((int)subKey.GetValue("DisableRevocationCheck", 0)) == 1;
                    }
                }
            }
            return false;
        }

        public static bool IsDisableUnsafeTLS()
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey subKey = baseKey.OpenSubKey(@"SOFTWARE\PritaVio\PritaVio Secure Mobile Access"))
                {
                    if (subKey != null)
                    {
                        return ((int)subKey.GetValue("DisableUnsafeTLS", 0)) == 1;
                    }
                }
            }
            return false;
        }

        public static bool IsArm64()
        {
            bool isArm64 = false;
            try
            {
                ushort processMachine;
                ushort nativeMachine;
                // Only nativeMachine is used: the hardware's machine code, compared with 0xaa64.
                // If the call throws, the catch below leaves the result false.
                NativeMethods.IsWow64Process2(System.Diagnostics.Process.GetCurrentProcess().Handle, out processMachine, out nativeMachine);
                isArm64 = nativeMachine == 0xaa64;
            }
            catch (Exception)
            {
            }

            return isArm64;
        }

        public static ClientType GetClientType()
        {
            // Returns the same value whatever the machine or settings.
            return ClientType.EXTRAWEB;
        }

        private static bool IsVirtual()
        {
            // Matches the model text case-insensitively, so a model containing "Virtual" or
            // "VMware" anywhere, such as "VMware7,1", counts as virtual.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select Model From Win32_ComputerSystem");
            foreach (ManagementObject item in searcher.Get())
            {
                if (item["Model"] != null)
                {
                    string model = item["Model"].ToString();
                    if (model.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0 || model.IndexOf("VMware", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static string BIOSSerialNumber()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select SerialNumber From Win32_BIOS");
            foreach (ManagementObject item in searcher.Get())
            {
                if (item["SerialNumber"] != null)
                {
                    var sn = item["SerialNumber"].ToString();
                    // Drops a hypervisor prefix: "vmware-" is 7 characters and "parallels-" is 10,
                    // so "VMware-abc" becomes "abc". Inner spaces are kept.
                    if (sn.StartsWith("vmware-", StringComparison.OrdinalIgnoreCase))
                    {
                        sn = sn.Substring(7);
                    }
                    else if (sn.StartsWith("parallels-", StringComparison.OrdinalIgnoreCase))
                    {
                        sn = sn.Substring(10);
                    }

                    // Only the first BIOS entry with a serial is used; null means none reported
                    // one.
                    return sn;
                }
            }

            return null;
        }

        private static string HDDSerialNumber()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select DeviceID, MediaType, SerialNumber From Win32_DiskDrive");
            foreach (ManagementObject item in searcher.Get())
            {
                if (item["DeviceID"] != null && item["MediaType"] != null)
                {
                    var deviceId = item["DeviceID"].ToString();
                    var mediaType = item["MediaType"].ToString();
                    // Only the disk whose DeviceID contains PHYSICALDRIVE0 and whose MediaType
                    // contains "Fixed" is considered. If that disk has no serial the scan moves on
                    // and may end with null.
                    if (deviceId.IndexOf("PHYSICALDRIVE0", StringComparison.OrdinalIgnoreCase) >= 0 && mediaType.IndexOf("Fixed", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var serialNumber = item["SerialNumber"];
                        if (serialNumber != null)
                        {
                            return serialNumber.ToString();
                        }
                    }
                }
            }

            return null;
        }

        public static string GetDeviceID()
        {
            // A virtual machine's disk serial tends to be empty or shared, so the BIOS serial is
            // used there and the first fixed disk's serial elsewhere. The result is null when
            // neither source yields one, and Trim strips padding either way.
            string deviceId = IsVirtual() ? BIOSSerialNumber() : HDDSerialNumber();
            return deviceId?.Trim();
        }

        public static string GetSerialNumber()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select SerialNumber From Win32_BIOS");
            foreach (ManagementObject item in searcher.Get())
            {
                if (item["SerialNumber"] != null)
                {
                    // Removes every space, so "AB 12 " gives "AB12". BIOSSerialNumber keeps inner
                    // spaces and strips prefixes, so the two can differ for the same BIOS.
                    return item["SerialNumber"].ToString()?.Replace(" ", string.Empty);
                }
            }

            return null;
        }

        public static string GetAzureADDeviceID()
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey subKey = baseKey.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows Advanced Threat Protection"))
                {
                    if (subKey != null)
                    {
                        // Null when the key or value is missing; the (string) cast expects a
                        // string value.
                        return (string)subKey.GetValue("AadDeviceId");
                    }
                }
            }

            return null;
        }

        public static byte GetLogLevel()
        {
            return Settings.Default.LogLevel;
        }

        private static string GetApplicationDataFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        private static string GetCrashDumpsFolder()
        {
            return Path.Combine(GetApplicationDataFolder(), "CrashDumps");
        }

        private static string GetPritaVioFolder()
        {
            return Path.Combine(GetApplicationDataFolder(), "PritaVio");
        }

        public static string GetAppFolder()
        {
            // Not created here; only the getters below that call CreateDirectory make their
            // folder, which does nothing when the folder already exists.
            return Path.Combine(GetPritaVioFolder(), GetAssemblyName());
        }

        public static string GetConfigFolder()
        {
            var configFolder = Path.Combine(GetAppFolder(), "Documents");
            Directory.CreateDirectory(configFolder);
            return configFolder;
        }

        public static string GetDownloadFolder()
        {
            var downloadsFolder = Path.Combine(GetAppFolder(), "Downloads");
            Directory.CreateDirectory(downloadsFolder);
            return downloadsFolder;
        }

        public static string GetLogFolder()
        {
            var logFolder = Path.Combine(GetAppFolder(), "Logs");
            Directory.CreateDirectory(logFolder);
            // Runs on every call and grants the LocalService account full control, inherited by
            // the files and subfolders under Logs.
            AddDirectorySecurity(logFolder, "NT AUTHORITY\\LocalService", FileSystemRights.FullControl, AccessControlType.Allow);
            return logFolder;
        }

        public static string GetBrandingFolder()
        {
            var brandingFolder = Path.Combine(GetAppFolder(), "Branding");
            Directory.CreateDirectory(brandingFolder);
            return brandingFolder;
        }

        public static string GetProxyFilePath()
        {
            return Path.Combine(GetConfigFolder(), "proxy.json");
        }

        private static string GetValtevioFolder()
        {
            // Uses the roaming application-data folder, unlike the local one used by the paths
            // above.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valtevio");
        }

        public static string GetOpswatFolder()
        {
            var opswatFolder = Path.Combine(GetValtevioFolder(), "deploy", "opswat");
            Directory.CreateDirectory(opswatFolder);
            return opswatFolder;
        }

        public static string GetOpswatWrapperFilePath()
        {
            // Only builds the path; neither the folder nor the file is checked or created.
            return Path.Combine(GetValtevioFolder(), "opswat", "epcwrapper.exe");
        }

        public static string GetEscmaWrapperFilePath()
        {
            return Path.Combine(GetApplicationDataFolder(), "Programs", "PritaVio", "Advanced End Point Control", "epcwrapper.exe");
        }

        private static void ClearLogs(string path)
        {
            // One try wraps the whole loop, so the first file that fails to delete stops the loop
            // and leaves the rest. A missing folder throws from GetFiles and is swallowed.
            // Subfolders are left alone.
            try
            {
                DirectoryInfo directory = new DirectoryInfo(path);
                FileInfo[] files = directory.GetFiles();
                foreach (FileInfo file in files)
                {
                    file.Delete();
                }
            }
            catch (Exception)
            {

            }
        }

        private static void GetLogs(string path)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(path);
                FileInfo[] files = directory.GetFiles();
                foreach (FileInfo file in files)
                {
                    // Each copy has its own try, so one locked file does not stop the others.
                    // Same-named files overwrite earlier copies in the log folder.
                    try
                    {
                        file.CopyTo(Path.Combine(GetLogFolder(), file.Name), true);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            catch (Exception)
            {

            }
        }

        public static void ClearAdvancedEpcLogs()
        {
            ClearLogs(Path.Combine(GetValtevioFolder(), "LogFiles"));
            ClearLogs(Path.Combine(GetPritaVioFolder(), "ESCMA", "Logs"));
        }

        public static void GetAdvancedEpcLogs()
        {
            // Both sources copy into one flat log folder, so a file name found in both ends up as
            // the copy from the second folder.
            GetLogs(Path.Combine(GetValtevioFolder(), "LogFiles"));
            GetLogs(Path.Combine(GetPritaVioFolder(), "ESCMA", "Logs"));
        }

        private static string GetPluginFolder()
        {
            return Path.Combine(GetPritaVioFolder(), "TelbetroVpn");
        }

        public static string GetPluginLogFolder()
        {
            return Path.Combine(GetPluginFolder(), "Logs");
        }

        public static string GetPluginUpdatesFolder()
        {
            string updatesFolder = Path.Combine(GetPluginFolder(), "Updates");
            Directory.CreateDirectory(updatesFolder);
            return updatesFolder;
        }

        public static string GetCacheCleanerFolder()
        {
            string cacheCleanerFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CacheCleaner");
            Directory.CreateDirectory(cacheCleanerFolder);
            return cacheCleanerFolder;
        }

        public static void GetCrashDump(bool deviceMode)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(GetCrashDumpsFolder());
                // Picks dumps named "<assembly>.exe.<anything>.dmp". When none exist, First()
                // throws and the catch makes the call a no-op.
                FileInfo[] fileInfos = directoryInfo.GetFiles(GetAssemblyName() + ".exe.*.dmp");
                FileInfo newestFile = fileInfos.OrderByDescending(f => f.LastWriteTime).First();
                // In device mode the copied name changes "Telbetro" to "TelbetroDevice", so dumps
                // from the two modes stay apart in the log folder.
                string fileName = deviceMode ? newestFile.Name.Replace("Telbetro", "TelbetroDevice") : newestFile.Name;

                // The newest dump is copied before any file is deleted. If the copy throws, the
                // catch skips deletion and every dump stays in place.
                newestFile.CopyTo(Path.Combine(GetLogFolder(), fileName), true);
                // Every matching dump is deleted, the newest included, so each dump is collected
                // at most once.
                foreach (var file in fileInfos)
                {
                    file.Delete();
                }
            }
            catch (Exception)
            {

            }
        }

        public static bool IsBiometricSupported()
        {
            // Always false whatever the device.
            return false;
        }

        public static string Base64Encode(string plainText)
        {
            // Uses UTF-8; null input throws here, and Base64Decode throws FormatException on text
            // that is not valid Base64.
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        public static string HexToBase64(string hex)
        {
            // Hex pairs become bytes before encoding, so "0aff" gives bytes 0x0A and 0xFF, then
            // "Cv8=".
            byte[] bytes = StringToByteArray(hex);
            return Convert.ToBase64String(bytes);
        }

        public static string GetHash(string key)
        {
            SHA256Managed sha256 = new SHA256Managed();
            // Hashes the UTF-16LE bytes, not UTF-8, so the digest differs from a UTF-8 hash of the
            // same text. Output is 64 uppercase hex characters with the dashes removed.
            byte[] hash = sha256.ComputeHash(Encoding.Unicode.GetBytes(key));
            return BitConverter.ToString(hash).Replace("-", String.Empty);
        }

        public static string Encrypt(string plainText)
        {
            // Blank input and any failure both return an empty string, so callers cannot tell them
            // apart.
            if (string.IsNullOrWhiteSpace(plainText))
            {
                return string.Empty;
            }

            try
            {
                byte[] data = Encoding.Unicode.GetBytes(plainText);
                string deviceId = GetDeviceID();
                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    // Falls back to the product name when no device serial is found. Decrypt
                    // applies the same fallback, which keeps the entropy identical on both sides.
                    deviceId = GetAppName();
                }

                SHA256Managed sha256 = new SHA256Managed();
                byte[] entropy = sha256.ComputeHash(Encoding.Unicode.GetBytes(deviceId));
                // DPAPI with CurrentUser scope plus this entropy means only the same Windows user
                // on a machine reporting the same device ID can decrypt. The protected bytes are
                // Base64-encoded for storage.
                return Convert.ToBase64String(ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception e)
            {
                logger.LogError(TAG, e.Message);
                return string.Empty;
            }
        }

        public static string Decrypt(string cipher)
        {
            if (string.IsNullOrWhiteSpace(cipher))
            {
                return string.Empty;
            }

            try
            {
                // Needs the Base64 text produced by Encrypt; the entropy steps below must match
                // Encrypt exactly.
                byte[] data = Convert.FromBase64String(cipher);
                string deviceId = GetDeviceID();
                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    deviceId = GetAppName();
                }

                SHA256Managed sha256 = new SHA256Managed();
                byte[] entropy = sha256.ComputeHash(Encoding.Unicode.GetBytes(deviceId));
                byte[] decodedData = ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
                return Encoding.Unicode.GetString(decodedData);
            }
            catch (Exception e)
            {
                logger.LogError(TAG, e.Message);
                // On any failure the input comes back unchanged, so text that was never encrypted
                // passes through as if it were plaintext.
                return cipher;
            }
        }

        public static byte[] StringToByteArray(string hex)
        {
            // Reads one byte per even index, two hex digits at a time, in either case. An odd
            // length such as "1f0" throws at index 2 when Substring asks for two characters; a
            // non-hex pair throws FormatException.
            return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }

        public static string WildcardToRegex(string pattern)
        {
            // Regex.Escape turns * into \* and ? into \?, which are then swapped for .* and . and
            // anchored, so "*.log" becomes "^.*\.log$" and must match the whole text.
            return "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        }

        public static bool IsLike(string pattern, string text, bool caseSensitive = false)
        {
            // Backslashes are doubled first, so the backslashes added by later steps are not
            // doubled again.
            pattern = pattern.Replace("\\", "\\\\");
            pattern = pattern.Replace(".", "\\.");
            pattern = pattern.Replace("?", ".");
            pattern = pattern.Replace("*", ".*?");
            pattern = pattern.Replace(" ", "\\s");
            // The pattern is not anchored and matches anywhere: "a*c" becomes "a.*?c" and matches
            // "xxabcx". Only backslash, dot, ?, * and space are rewritten, and a space becomes \s,
            // which also matches tabs.
            return new Regex(pattern, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase).IsMatch(text);
        }

        public static bool IsSelfSigned(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            // Compares the encoded subject and issuer names byte for byte; the result rests on
            // name equality alone.
            return cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData);
        }

        public static int CompareVersion(string version1, string version2)
        {
            // A null on either side counts as equal.
            if (version1 == null || version2 == null)
            {
                return 0;
            }

            var dots = new[] { "." };
            var cur = version1.Split(dots, StringSplitOptions.None);
            var to = version2.Split(dots, StringSplitOptions.None);
            // Parts are compared as numbers only up to the shorter list: "1.10" vs "1.9" gives 1,
            // and "1.2" vs "1.2.5" gives 0 because the extra part is ignored. A part that is not a
            // number, empty ones included, throws FormatException.
            for (var i = 0; i < cur.Length && i < to.Length; ++i)
            {
                var curVersion = Convert.ToInt32(cur[i]);
                var toVersion = Convert.ToInt32(to[i]);
                if (curVersion > toVersion)
                {
                    return 1;
                }
                if (curVersion < toVersion)
                {
                    return -1;
                }
            }

            return 0;
        }

        public static bool TestConnection(Uri uri)
        {
            try
            {
                System.Net.Sockets.Socket clientSocket = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                // Uri.Port supplies the scheme's default when none is given, such as 443 for
                // https.
                IAsyncResult asyncResult = clientSocket.BeginConnect(uri.Host, uri.Port, null, null);
                // Waits at most 5000 ms. Connected is checked afterwards, so a slow connect is
                // reported as failure.
                asyncResult.AsyncWaitHandle.WaitOne(5000, true);
                if (clientSocket.Connected)
                {
                    clientSocket.EndConnect(asyncResult);
                    return true;
                }
                else
                {
                    clientSocket.Close();
                }
            }
            catch (Exception e)
            {
                // Failures such as an unresolvable host are logged and end as false.
                logger.LogError(TAG, e.Message);
            }

            return false;
        }

        public static void SetTlsCompatibility()
        {
            // Only on OS major versions below 10, and it replaces the process-wide protocol set
            // with TLS 1.1 and 1.2 for all later ServicePointManager connections.
            if (Environment.OSVersion.Version.Major < 10)
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            }
        }

        /// <summary>
        /// Registers the PritaVioSEM link scheme for the current user only, so no admin rights are
        /// needed. The empty "URL Protocol" value marks the class as a link handler.
        /// </summary>
        public static void RegisterUriScheme()
        {
            // CreateSubKey opens an existing key, so running this again overwrites the same
            // values.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                using (RegistryKey subKey = baseKey.CreateSubKey(@"SOFTWARE\Classes\PritaVioSEM", true))
                {
                    if (subKey != null)
                    {
                        // Assumes the executable is named after the assembly and sits in the
                        // application base folder.
                        FileInfo file = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GetAssemblyName() + ".exe"));
                        subKey.SetValue("", GetAppTitle());
                        subKey.SetValue("URL Protocol", "");

                        using (RegistryKey key = subKey.CreateSubKey("DefaultIcon"))
                        {
                            key.SetValue("", "\"" + file.FullName + "\"");
                        }

                        using (RegistryKey key = subKey.CreateSubKey(@"shell\open\command"))
                        {
                            // The quoted "%1" hands the full link to the program as its first
                            // argument; quoting the path keeps spaces in it intact.
                            key.SetValue("", "\"" + file.FullName + "\" \"%1\"");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a rule alongside the existing ones rather than replacing them. The rule is
        /// inherited by subfolders and files, with no propagation limit. Despite its name, fileName
        /// must be a directory path.
        /// </summary>
        public static void AddDirectorySecurity(string fileName, string account, FileSystemRights rights, AccessControlType controlType)
        {
            // Create a new DirectoryInfo object.
            DirectoryInfo dInfo = new DirectoryInfo(fileName);

            // Get a DirectorySecurity object that represents the 
            // current security settings.
            DirectorySecurity dSecurity = dInfo.GetAccessControl();

            // Add the FileSystemAccessRule to the security settings. 
            dSecurity.AddAccessRule(new FileSystemAccessRule(account, rights, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, controlType));

            // Set the new access settings.
            dInfo.SetAccessControl(dSecurity);
        }

        public static void AddFileSecurity(string fileName, string account, FileSystemRights rights, AccessControlType controlType)
        {
            // A file has no children, so this rule carries no inheritance flags, unlike
            // AddDirectorySecurity.
            FileSecurity dSecurity = File.GetAccessControl(fileName);

            // Add the FileSystemAccessRule to the security settings. 
            dSecurity.AddAccessRule(new FileSystemAccessRule(account, rights, controlType));

            // Set the new access settings.
            File.SetAccessControl(fileName, dSecurity);
        }
    }
}
