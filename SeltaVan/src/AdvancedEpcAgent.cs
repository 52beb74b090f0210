/*
 * Reads the installed version of a product identified by a fixed uninstall GUID, decides whether a
 * remote version should be installed, and installs it by downloading an MSI and running msiexec.
 * The version lookup only happens when one of two wrapper files exists; otherwise the product
 * counts as not installed. Install downloads first and stops unless the download returns OK. Only
 * then does it run a silent msiexec uninstall of the GUID, followed by an install of the
 * downloaded file.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace SeltaVan
{
    class AdvancedEpcAgent
    {
        private readonly Logger logger = Logger.Instance;
        private static readonly string TAG = "AdvancedEpcAgent";
        private static readonly string GUID = "{743D18E2-1B67-4AA9-9E74-B392505A3565}";

        public string GetCurrentVersion()
        {
            String currentVersion = null;
            // When neither wrapper file exists, the registry is not read and null is returned,
            // which IsInstallRequired treats as "not installed".
            if (File.Exists(Util.GetEscmaWrapperFilePath()) || File.Exists(Util.GetOpswatWrapperFilePath()))
            {
                currentVersion = GetVersionFromRegistry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + GUID);
                if (string.IsNullOrWhiteSpace(currentVersion))
                {
                    // Falls back to the Wow6432Node copy of the uninstall key when the native key
                    // has no usable DisplayVersion.
                    currentVersion = GetVersionFromRegistry(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + GUID);
                }
            }
            return currentVersion;
        }

        private String GetVersionFromRegistry(String registryKey)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey))
            {
                if (key != null)
                {
                    // Returns null when the value is absent; the cast throws if DisplayVersion is
                    // stored as a non-string registry type.
                    return (String)key.GetValue("DisplayVersion", null);
                }
            }
            return null;
        }

        /// <summary>
        /// A blank remote version means false, and a missing local version means true. Otherwise
        /// any difference, downgrades included, means true. Because Version compares component
        /// counts, "1.2" against "1.2.0" gives Build -1 versus 0, so they are unequal and the
        /// result is true. An unparsable string makes the Version constructor throw to the caller.
        /// </summary>
        public bool IsInstallRequired(String remoteVersion)
        {
            String installedVersion = this.GetCurrentVersion();
            logger.LogDebug(TAG, "Installed Version: " + installedVersion + ", Remote Version: " + remoteVersion);
            if (string.IsNullOrWhiteSpace(remoteVersion))
            {
                logger.LogError(TAG, "Skip update since remote version is invalid.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(installedVersion))
            {
                logger.LogError(TAG, "Continue with update, product is currently not installed.");
                return true;
            }

            Version currentVersion = new Version(installedVersion);
            Version updatedVersion = new Version(remoteVersion);

            return currentVersion != updatedVersion;
        }

        public async Task Install(LogonAgent logonAgent, String path)
        {
            logger.LogDebug(TAG, "Installing Advanced EPC from " + path);
            String downloadedFileName = Path.GetFileName(path);
            // Only the exact, case-sensitive name opswat_epc.msi is stored in the Opswat folder;
            // every other name goes to the download folder.
            String storePath = downloadedFileName.Equals("opswat_epc.msi") ? Util.GetOpswatFolder() : Util.GetDownloadFolder();

            String epcMsiFile = Path.Combine(storePath, downloadedFileName);
            HttpStatusCode httpStatus = await logonAgent.DownloadFile(path, epcMsiFile);
            logger.LogDebug(TAG, String.Format("DownloadFile Status: {0}", httpStatus));

            // The existing client is uninstalled only once the new package is here.
            if (httpStatus != HttpStatusCode.OK)
            {
                return;
            }

            logger.LogDebug(TAG, "Advanced EPC file downloaded to " + epcMsiFile);

            try
            {
                logger.LogDebug(TAG, "Uninstalling existing client...");

                // Silent uninstall by product GUID. WaitForExit blocks the calling thread until
                // msiexec ends. The exit code is not read, so the log line below means only that
                // the process started and exited.
                Process uninstallProcess = new Process()
                {
                    StartInfo =
                    {
                        FileName = "msiexec",
                        WorkingDirectory = Path.GetTempPath(),
                        Arguments = "/x " + GUID + " /qn"
                    }
                };

                uninstallProcess.Start();
                uninstallProcess.WaitForExit();
                logger.LogDebug(TAG, "Uninstall succeeded.");
            }
            catch (Exception e)
            {
                logger.LogError(TAG, "Uninstall failed; Reason <" + e.Message + ">");
            }

            // Runs even when the uninstall step threw, since that failure is only logged. The path
            // is quoted so folders with spaces reach msiexec as one argument, and /qb shows basic
            // progress UI.
            try
            {
                logger.LogDebug(TAG, "Installing new client...");
                Process installProcess = new Process()
                {
                    StartInfo =
                    {
                        FileName = "msiexec",
                        WorkingDirectory = Path.GetTempPath(),
                        Arguments = "/i \"" + epcMsiFile + "\" /qb",
                    }
                };

                installProcess.Start();
                installProcess.WaitForExit();
                logger.LogDebug(TAG, "Install succeeded.");
            }
            catch (Exception e)
            {
                logger.LogError(TAG, "Install failed; Reason <" + e.Message + ">");
            }
        }
    }
}
