// Stand-in for the Windows credential store as the CredentialManagement package exposes it: the
// members that ProxyUtil calls. Each target is one file in the user's local application data; the
// password is protected for the current user with ProtectedData, as the Windows store does.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CredentialManagement
{
    /// <summary>
    /// Only Generic is defined in this stub, while the package's CredentialType also has the domain
    /// credential types.
    /// </summary>
    public enum CredentialType
    {
        Generic = 1
    }

    public enum PersistanceType
    {
        Session = 1,
        LocalComputer = 2,
        Enterprise = 3
    }

    public class Credential : IDisposable
    {
        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public CredentialType Type { get; set; } = CredentialType.Generic;
        public PersistanceType PersistanceType { get; set; } = PersistanceType.Session;

        private string FilePath
        {
            get
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CredentialStore");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, Convert.ToBase64String(Encoding.UTF8.GetBytes(Target ?? "")).Replace('/', '_') + ".cred");
            }
        }

        public bool Load()
        {
            if (!File.Exists(FilePath))
            {
                return false;
            }
            var lines = File.ReadAllLines(FilePath);
            Type = (CredentialType)int.Parse(lines[0]);
            PersistanceType = (PersistanceType)int.Parse(lines[1]);
            Username = lines[2];
            Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(lines[3]), null, DataProtectionScope.CurrentUser));
            return true;
        }

        /// <summary>
        /// Save always returns true here, and a failure throws, whereas the package returns false
        /// when the Windows credential write fails.
        /// </summary>
        public bool Save()
        {
            var secret = ProtectedData.Protect(Encoding.UTF8.GetBytes(Password ?? ""), null, DataProtectionScope.CurrentUser);
            File.WriteAllLines(FilePath, new[] { ((int)Type).ToString(), ((int)PersistanceType).ToString(), Username ?? "", Convert.ToBase64String(secret) });
            return true;
        }

        public bool Delete()
        {
            if (!File.Exists(FilePath))
            {
                return false;
            }
            File.Delete(FilePath);
            return true;
        }

        public void Dispose()
        {
            Password = null;
        }
    }
}
