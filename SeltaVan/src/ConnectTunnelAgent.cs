/*
 * Decides whether the tunnel client needs installing by comparing the file version of its
 * installed executable with a remote version string. It then downloads the setup through
 * LogonAgent and installs it. Installed versions at or above a threshold are asked to update
 * themselves through a URI-scheme request and a named event, falling back to running setup
 * passively. Any other installed version goes straight to setup. Success always means the
 * installed version afterwards equals the remote one. IsInstallRequired must run before Install,
 * because it sets the autoUpdate flag that Install reads.
 */
using Newtonsoft.Json;
using SeltaVan.Model;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace  SeltaVan
{
    internal class ConnectTunnelAgent
    {
        private readonly Logger logger = Logger.Instance;
        private static readonly string TAG = nameof(ConnectTunnelAgent);
        /// <summary>
        /// Threshold version: installs at or above it take the self-update path.
        /// </summary>
        private static readonly string AUVersion = "12.4.2.610";
        /// <summary>
        /// Set only by IsInstallRequired when both versions are present. Its early returns leave
        /// the previous value, which starts as false.
        /// </summary>
        private bool autoUpdate;
        /// <summary>
        /// Returns null when the executable is missing or unreadable, because every exception is
        /// swallowed. ProductVersion itself may also be null.
        /// </summary>
        public string GetCurrentVersion()
        {
            string version = null;
            try
            {
                string install_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PritaVio", "Modern Connect Tunnel");
                var binaryName = Path.Combine(install_path, "SeltaVan.exe");
                version = FileVersionInfo.GetVersionInfo(binaryName).ProductVersion;
            }
            catch (Exception)
            {
            }
            return version;
        }

        public bool IsInstallRequired(string remoteVersion)
        {
            string version = GetCurrentVersion();

            logger.LogDebug(TAG, $"Installed Version: {version}, Remote Version: {remoteVersion}");

            // A blank remote version is checked first, so it blocks installation even when nothing
            // is installed.
            if (string.IsNullOrWhiteSpace(remoteVersion))
            {
                logger.LogError(TAG, $"Skip update since remote version is invalid.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(version))
            {
                logger.LogError(TAG, $"Continue with update, product is currently not installed.");
                return true;
            }

            var currentVersion = new Version(version);
            var installVersion = new Version(remoteVersion);
            var autoUpdateVersion = new Version(AUVersion);
            autoUpdate = currentVersion >= autoUpdateVersion;
            return currentVersion < installVersion;
        }

        /// <summary>
        /// To Install Connect Tunnel if required
        /// </summary>
        /// <param name="path">Remote path of Connect Tunnel client setup</param>
        public async Task<bool> Install(LogonAgent logonAgent, string path, string remoteVersion, string server = null, ConnectionState connectionState = null)
        {
            logger.LogDebug(TAG, "Installing Connect Tunnel from " + path);
            // The self-update path downloads into the plugin-updates folder; the setup path uses
            // the download folder.
            var setupFile = Path.Combine(autoUpdate ? Util.GetPluginUpdatesFolder() : Util.GetDownloadFolder(), "MCTSetup.exe");
            var status = await logonAgent.DownloadFile(path, setupFile);
            logger.LogDebug(TAG, string.Format("DownloadFile Status: {0}", status));
            // Any status other than OK stops here without running anything.
            if (status != HttpStatusCode.OK)
            {
                return false;
            }
            logger.LogDebug(TAG, $"Connect Tunnel file downloaded to {setupFile}");
            // Falls back to the host of the logon agent's current location, so InvokeInstall
            // always receives a server.
            if (string.IsNullOrWhiteSpace(server))
            {
                server = logonAgent.Location.Host;
            }

            if (autoUpdate)
            {
                // If the self-update does not leave the installed version equal to the remote one,
                // the downloaded setup is run as a fallback.
                var updateStatus = InvokeAutoUpdate(setupFile, remoteVersion);
                if (!updateStatus)
                {
                    logger.LogError(TAG, "Auto update failed, invoking setup...");
                    updateStatus = InvokeInstall(setupFile, remoteVersion, server, connectionState);
                }
                return updateStatus;
            }

            return InvokeInstall(setupFile, remoteVersion, server, connectionState);
        }

        private bool InvokeAutoUpdate(string setupFile, string remoteVersion)
        {
            logger.LogDebug(TAG, "Updating Connect Tunnel...");
            var request = new OnDemandTunnel.Request
            {
                Mode = "Console",
                Action = "Update",
            };
            // The manual-reset event is global, so another process can signal completion. The wait
            // lasts up to 120 seconds, and its result is ignored: the version check decides
            // success whether the event was signalled or timed out.
            using var waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\SeltaVan.Update");
            Task.Run(() =>
            {
                // Starting a URI string goes through the shell to the handler registered for that
                // scheme. The request is Base64-encoded JSON.
                Process.Start(
                    "ConnectTunnel://" +
                    Util.Base64Encode(JsonConvert.SerializeObject(request))
                );
            });
            waitHandle.WaitOne(TimeSpan.FromSeconds(120));
            return IsInstallFinished(remoteVersion);
        }

        private bool InvokeInstall(string setupFile, string remoteVersion, string server, ConnectionState connectionState = null)
        {
            try
            {
                logger.LogDebug(TAG, "Installing Connect Tunnel...");
                var workingFolder = Path.GetTempPath();
                var logFile = $"{Path.GetFileNameWithoutExtension(setupFile)}.log";
                // The log file name is relative, so with the working directory set to the temp
                // folder it becomes, for example, MCTSetup.log there.
                string setupArgs = $@"/passive -l {logFile}";

                // Server, realm and device settings are passed only when connection state is
                // given. Double quotes are stripped so each value stays inside its own quoted
                // argument.
                if (connectionState != null)
                {
                    setupArgs += $@" VpnServer=""{server.Replace("\"", string.Empty)}""";
                    if (!string.IsNullOrWhiteSpace(connectionState.realmName))
                        setupArgs += $@" Realm=""{connectionState.realmName.Replace("\"", string.Empty)}""";

                    if (connectionState.deviceVpn != null && connectionState.deviceVpn.enabled)
                        setupArgs += $@" DeviceVpn=1";
                }

                using var process = new Process
                {
                    StartInfo =
                    {
                        FileName = setupFile,
                        WorkingDirectory = workingFolder,
                        Arguments = setupArgs,
                        UseShellExecute = true
                    }
                };
                process.Start();
                // Blocks until setup exits. The exit code is not read; success is judged only by
                // the version check afterwards.
                process.WaitForExit();
                logger.LogDebug(TAG, $"Install succeeded, check {Path.Combine(workingFolder, logFile)} for any install related issues.");
            }
            catch (Exception exception)
            {
                // Start failures, such as a declined elevation prompt, end the install with false.
                logger.LogError(TAG, "Install failed; Reason <" + exception.Message + ">");
                return false;
            }
            return IsInstallFinished(remoteVersion);
        }

        private bool IsInstallFinished(string remoteVersion)
        {
            string version = GetCurrentVersion();

            logger.LogDebug(TAG, $"Installed Version: {version}, Remote Version: {remoteVersion}");

            if (!string.IsNullOrWhiteSpace(version))
            {
                var currentVersion = new Version(version);
                var installVersion = new Version(remoteVersion);
                return currentVersion == installVersion;
            }
            return false;
        }
    }
}
