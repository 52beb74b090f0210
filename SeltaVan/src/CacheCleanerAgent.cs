using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;

namespace SeltaVan
{
    /// <summary>
    /// Installs the cache cleaner from the gateway into its folder, starts it for the session with
    /// the gateway's settings, and stops it when the session ends.
    /// </summary>
    internal class CacheCleanerAgent
    {
        private static readonly string TAG = nameof(CacheCleanerAgent);
        private static readonly string PROGRAM = "CacheCleaner";
        private static readonly string VERSION_FILE = "acc.ver";
        private readonly Logger logger = Logger.Instance;

        /// <summary>
        /// The installed version is the acc.ver file that the package brings.
        /// </summary>
        public string GetCurrentVersion()
        {
            string versionFile = Path.Combine(Util.GetCacheCleanerFolder(), VERSION_FILE);
            // A missing file yields null, which IsInstallRequired treats as not installed.
            return File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : null;
        }

        public bool IsInstallRequired(string remoteVersion)
        {
            string version = GetCurrentVersion();
            logger.LogDebug(TAG, $"Installed Version: {version}, Remote Version: {remoteVersion}");
            if (string.IsNullOrWhiteSpace(remoteVersion))
            {
                logger.LogError(TAG, "Skip update since remote version is invalid.");
                return false;
            }
            // Installs only when Util.CompareVersion reports the installed version as lower. An
            // equal or older remote version changes nothing.
            return string.IsNullOrWhiteSpace(version) || Util.CompareVersion(version, remoteVersion.Trim()) < 0;
        }

        public async Task Install(LogonAgent logonAgent, string path)
        {
            string packageFile = Path.Combine(Util.GetDownloadFolder(), Path.GetFileName(path));
            HttpStatusCode status = await logonAgent.DownloadFile(path, packageFile);
            logger.LogDebug(TAG, string.Format("DownloadFile Status: {0}", status));
            if (status != HttpStatusCode.OK)
            {
                return;
            }
            try
            {
                // The running cleaner is stopped first so its files can be overwritten.
                Stop();
                using (ZipArchive archive = ZipFile.OpenRead(packageFile))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Entries with an empty Name are folder entries and are skipped. Folders
                        // are created from the file paths instead.
                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            // Keeps the archive's folder layout under the cleaner folder.
                            string target = Path.Combine(Util.GetCacheCleanerFolder(), entry.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // Existing files are replaced. Installed files that the package no
                            // longer contains are left in place.
                            entry.ExtractToFile(target, true);
                        }
                    }
                }
                logger.LogDebug(TAG, "Install succeeded.");
            }
            catch (Exception e)
            {
                logger.LogError(TAG, "Install failed; Reason <" + e.Message + ">");
            }
        }

        /// <summary>
        /// Fetches the cleaner's settings for this session and starts the cleaner with them.
        /// </summary>
        public async Task<bool> Start(LogonAgent logonAgent, string path)
        {
            string folder = Util.GetCacheCleanerFolder();
            string program = Path.Combine(folder, PROGRAM + ".exe");
            // Checked before the download so nothing is fetched when the cleaner is absent.
            if (!File.Exists(program))
            {
                logger.LogError(TAG, "Cache cleaner is not installed.");
                return false;
            }
            // The settings are stored next to the program under the remote file's name and passed
            // quoted as the only argument.
            string settingsFile = Path.Combine(folder, Path.GetFileName(path));
            HttpStatusCode status = await logonAgent.DownloadFile(path, settingsFile);
            logger.LogDebug(TAG, string.Format("DownloadFile Status: {0}", status));
            if (status != HttpStatusCode.OK)
            {
                return false;
            }
            return ShellUtils.ShellExecuteEx(program, $"\"{settingsFile}\"", folder);
        }

        public void Stop()
        {
            // Kills every process with this name, not only ones started here. A failure on one is
            // logged and the rest are still stopped.
            foreach (Process process in Process.GetProcessesByName(PROGRAM))
            {
                try
                {
                    logger.LogDebug(TAG, $"Stopping cache cleaner [{process.Id}]");
                    process.Kill();
                }
                catch (Exception e)
                {
                    logger.LogError(TAG, e.Message);
                }
            }
        }
    }
}
