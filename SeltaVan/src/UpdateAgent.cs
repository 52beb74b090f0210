/*
 * Decides whether a newer build should be installed and launches its installer. IsUpdateRequired
 * compares the installed version with a remote version string. Update downloads the setup file
 * through the given LogonAgent, then starts either a helper executable or the setup file itself.
 * Update returns true as soon as that process has started, not when installation finishes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SeltaVan
{
    internal class UpdateAgent
    {
        //calling class
        private static readonly string TAG = "UpdateAgent";

        //logger instance
        private readonly Logger logger = Logger.Instance;

        /// <summary>
        /// Determines whether update required
        /// </summary>
        /// <returns>true/false</returns>
        public bool IsUpdateRequired(string remoteVersion)
        {
            string installedVersion = Util.GetAppVersion();
            logger.LogDebug(TAG, "Installed Version: " + installedVersion + ", Remote Version: " + remoteVersion);
            // A blank remote version leaves nothing to compare against, so no update is done.
            if (string.IsNullOrWhiteSpace(remoteVersion))
            {
                logger.LogError(TAG, "Skip update since remote version is invalid.");
                return false;
            }

            // An unknown local version is treated as outdated, so the update goes ahead.
            if (string.IsNullOrWhiteSpace(installedVersion))
            {
                logger.LogError(TAG, "Continue with update since local version is invalid.");
                return true;
            }

            Version localVersion = new Version(installedVersion.Replace(",", "."));
            Version updatedVersion = new Version(remoteVersion.Replace(",", "."));

            return localVersion < updatedVersion;
        }

        /// <summary>
        /// Installs updated product
        /// </summary>
        /// <param name="logonAgent">Logon agent object</param>
        /// <param name="path">Path of the setup file</param>
        /// <param name="options">Options object</param>
        /// <returns>Returns true if the update was successful or false if it failed</returns>
        public async Task<bool> Update(LogonAgent logonAgent, string path, Options options)
        {
            logger.LogDebug(TAG, "Installing update from " + path);
            string filename = Path.GetFileName(path);
            // The file keeps its name from the download path but is saved in the download folder.
            string setupFile = Path.Combine(Util.GetDownloadFolder(), filename);
            HttpStatusCode result = await logonAgent.DownloadFile(path, setupFile);
            logger.LogDebug(TAG, string.Format("DownloadFile Status: {0}", result));
            // Any other status, for example NotFound, stops the update before anything is run.
            if (result != HttpStatusCode.OK)
            {
                return false;
            }

            logger.LogDebug(TAG, "Update file downloaded to " + setupFile);
            try
            {
                logger.LogDebug(TAG, "Installing update...");
                string tempDir = Path.GetTempPath();
                // The log name comes from the setup file, so "setup.msi" gives "setup.log",
                // relative to the temp working directory.
                string logFilename = Path.GetFileNameWithoutExtension(setupFile) + ".log";
                using Process p = new Process();

                var updaterTool = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxvoTro.exe"));
                if (updaterTool.Exists)
                {
                    // The helper is copied to the temp folder, overwriting any earlier copy, and
                    // run from there. It gets the quoted setup path and the options serialized to
                    // JSON and then Base64-encoded.
                    var tempBinaryPath = Path.Combine(Path.GetTempPath(), "IxvoTro.exe");
                    updaterTool.CopyTo(tempBinaryPath, true);
                    p.StartInfo.FileName = tempBinaryPath;
                    p.StartInfo.Arguments = $"\"{setupFile}\" " + Util.Base64Encode(JsonConvert.SerializeObject(options));
                }
                else
                {
                    // Without the helper, the setup file runs directly with passive-install and
                    // logging arguments.
                    p.StartInfo.FileName = setupFile;
                    p.StartInfo.Arguments = $"/passive -l {logFilename}";
                }

                p.StartInfo.WorkingDirectory = tempDir;
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Start does not wait for the process to exit, so success here means only that it
                // launched.
                p.Start();
                logger.LogDebug(TAG, $"App will auto-restart after the update, check {Path.Combine(tempDir, logFilename)} for any update related issues.");
            }
            catch (Exception e)
            {
                // Failures while copying or starting the process are logged and reported as false.
                logger.LogError(TAG, string.Format("Update failed; Reason <{0}>", e.Message));
                return false;
            }

            return true;
        }
    }
}
