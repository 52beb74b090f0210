using System;
using System.IO;
using System.Security.Cryptography;

namespace SeltaVan
{
    /// <summary>
    /// Keeps the gateway's custom branding package, with its MD5 checksum, in the branding folder
    /// where the tunnel client's setup finds it.
    /// </summary>
    internal class BrandingAgent
    {
        private static readonly string TAG = nameof(BrandingAgent);
        private readonly Logger logger = Logger.Instance;

        public bool IsUpdateRequired(string checksum)
        {
            string checksumFile = Path.Combine(Util.GetBrandingFolder(), Constants.BRANDING_PKG_MD5);
            // A missing checksum file counts as nothing installed. Both sides are trimmed and
            // compared ignoring case, which matches the lowercase hex that Update writes.
            string installed = File.Exists(checksumFile) ? File.ReadAllText(checksumFile).Trim() : null;
            logger.LogDebug(TAG, $"Installed Checksum: {installed}, Remote Checksum: {checksum?.Trim()}");
            // A null remote checksum equals a missing file, so no update is reported in that case.
            return !string.Equals(installed, checksum?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public void Update(string file)
        {
            try
            {
                string package = Path.Combine(Util.GetBrandingFolder(), Constants.BRANDING_PKG);
                File.Copy(file, package, true);
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(package))
                {
                    // Hashes the copy, not the source. The 16 MD5 bytes become 32 lowercase hex
                    // characters.
                    string checksum = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
                    File.WriteAllText(Path.Combine(Util.GetBrandingFolder(), Constants.BRANDING_PKG_MD5), checksum);
                }
                logger.LogDebug(TAG, $"Branding updated from {file}");
            }
            catch (Exception e)
            {
                // If the copy succeeded but the checksum write failed, the stale checksum makes
                // the next check ask for an update again.
                logger.LogError(TAG, "Branding update failed; Reason <" + e.Message + ">");
            }
        }
    }
}
