/*
 * Serves as the process entry point. It parses the command line and answers help or version
 * requests on the parent console. Otherwise it derives an instance ID from the account's domain
 * SID and the team ID, and uses a named mutex so only one process per ID runs. A second process
 * forwards its options to the running one and exits. The first process repairs and upgrades user
 * settings, builds the shared Context, starts logging and logs machine details. It then runs
 * either the preferences window or the console agent until its message loop ends.
 */
using CredentialManagement;
using System;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Application = System.Windows.Forms.Application;
using ConfigurationManager = System.Configuration.ConfigurationManager;
using ConfigurationUserLevel = System.Configuration.ConfigurationUserLevel;
using File = System.IO.File;
using Path = System.IO.Path;
using SeltaVan.Properties;
using System.Configuration;
using System.Security.Principal;

namespace SeltaVan
{
    internal static class ConnectApplication
    {
        private static readonly string TAG = nameof(ConnectApplication);
        /// <summary>
        /// Stays null until InitLogging runs, so any logging before that call would throw a
        /// NullReferenceException.
        /// </summary>
        private static Logger logger = null;

        [STAThread]
        private static void Main(string[] args)
        {
            var parser = new CommandLineParser();
            // Environment.GetCommandLineArgs includes the executable path as its first element,
            // unlike the args parameter, so the parser receives the full array.
            var options = parser.ParseArguments(Environment.GetCommandLineArgs());

            if (options.Help)
            {
                // Attaching to the parent process's console (-1) lets this windowed executable
                // print help text into the terminal that launched it.
                NativeMethods.AttachConsole(-1);
                parser.ShowHelp();
                return;
            }

            if (options.Version)
            {
                NativeMethods.AttachConsole(-1);
                parser.ShowVersion();
                return;
            }

            // Uses the account's domain SID rather than the full user SID, so the ID changes with
            // domain or team. For example, the same team ID under two different domains yields two
            // different mutex names.
            var appId = Util.GetHash($"{WindowsIdentity.GetCurrent().User.AccountDomainSid}-{options.TeamId}");
            var mutex = new Mutex(initiallyOwned: true, name: "{7EE7BA42-21E2-4976-A9B2-C31340EC93C1-" + appId + "}");
            // A zero timeout returns at once; false means another process holding the same
            // appId-based name already owns the mutex.
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {
                // Relies on enum order: only actions numerically greater than Connect are
                // forwarded, so a repeated Connect or lower action just exits.
                if (options.Action > Action.Connect)
                {
                    // The options travel as Base64-encoded JSON, addressed by appId to the
                    // instance that owns the mutex.
                    AppService.PostMessage(
                        appId,
                        Util.Base64Encode(JsonConvert.SerializeObject(options))
                    );
                }
                return;
            }
            try
            {
                // Opening the per-user configuration forces it to be parsed. A corrupt file raises
                // ConfigurationErrorsException, whose Filename is deleted so the reload starts
                // from default settings instead of failing on every start.
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationErrorsException ex)
            {
                File.Delete(ex.Filename);
                Settings.Default.Reload();
            }
            // When the flag is set, Upgrade pulls values from the previous settings. Clearing the
            // flag and saving keeps this from repeating on the next start.
            if (Settings.Default.UpgradeRequired)
            {
                Settings.Default.Upgrade();
                Settings.Default.UpgradeRequired = false;
                Settings.Default.Save();
            }

            // The same Options object is placed in both AppState and AppRequest, so changes
            // through either reference are seen by both.
            var context = new Context();
            context.AppState.Options = options;
            context.AppState.AppID = appId;
            context.AppState.AppRequest.Options = options;

            // Must come before PrintAppInfo and every other logger use, because it assigns the
            // static logger.
            InitLogging(options);
            // A failure while gathering machine details, such as a WMI or registry error, is
            // logged as a warning and start-up continues.
            try
            {
                PrintAppInfo();
                PrintDeviceInfo();
            }
            catch (Exception e)
            {
                logger.LogWarn(TAG, $"{Util.GetAppTitle()} has identified an issue on your machine and may not work properly. Please fix the issue before connecting to VPN.");
                logger.LogFatal(TAG, e);
            }
            logger.LogInfo(TAG, options.ToString());
            // The handlers are registered after logging starts because they write through the
            // logger.
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            try
            {
                // Failures registering the URI scheme or setting TLS options are only logged, and
                // start-up continues.
                Util.RegisterUriScheme();
                Util.SetTlsCompatibility();
            }
            catch (Exception ex)
            {
                logger.LogError(TAG, ex);
            }

            // The manager receives the context before either UI path starts, since ConsoleAgent
            // begins work in its constructor.
            AvVpnServiceManager.Instance.SetAppContext(context);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only the UI action opens a window; every other action runs the formless console
            // agent attached to the parent console.
            if (options.Action == Action.UI)
            {
                Application.Run(new PreferencesForm());
            }
            else
            {
                NativeMethods.AttachConsole(-1);
                Application.Run(new ConsoleAgent(context));
            }
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// A positive log level from the command line is written to user settings and saved, so it
        /// persists. Zero or below leaves the stored setting as it is. The logger's threshold is
        /// then taken from Util.GetLogLevel.
        /// </summary>
        private static void InitLogging(Options options)
        {
            logger = Logger.Instance;
            if (options.LogLevel > 0)
            {
                Settings.Default.LogLevel = (byte)options.LogLevel;
                Settings.Default.Save();
            }
            logger.RequiredLogLevel = Util.GetLogLevel();
        }

        public static void PrintAppInfo()
        {
            logger.LogInfo(TAG, "================ PritaVio SMA " + Util.GetAppTitle() + " ================");
            logger.LogInfo(TAG, "App Version:     [" + Util.GetAppVersion() + "]");
        }

        /// <summary>
        /// Prints runtime environment to debug log
        /// </summary>
        public static void PrintDeviceInfo()
        {
            logger.LogInfo(TAG, "================ Device Information ===================================");
            // Each WMI result instance is logged; on a typical machine Win32_ComputerSystem
            // returns one.
            using (ManagementObjectSearcher deviceInfoSearcher = new ManagementObjectSearcher("Select * From Win32_ComputerSystem"))
            {
                foreach (ManagementObject queryObj in deviceInfoSearcher.Get())
                {
                    logger.LogInfo(TAG, $"Manufacturer:    [{queryObj["Manufacturer"]}]");
                    logger.LogInfo(TAG, $"Model:           [{queryObj["Model"]}]");
                }
            }

            // Reads the first processor's key only; a missing key yields null and the processor
            // line is skipped.
            using (var key = Registry.LocalMachine.OpenSubKey(@"Hardware\Description\System\CentralProcessor\0",
                       RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (key != null)
                {
                    logger.LogInfo(TAG, $"Processor:       [{key.GetValue("ProcessorNameString")}]");
                }
            }

            using (ManagementObjectSearcher biosSearcher = new ManagementObjectSearcher("Select * From Win32_BIOS"))
            {
                foreach (ManagementObject queryObj in biosSearcher.Get())
                {
                    // BIOSVersion is a string array. With two or more entries the first two are
                    // joined with " - ", otherwise only the first is logged. A null value makes
                    // the cast throw into Main's warning handler.
                    if (((String[])queryObj["BIOSVersion"]).Length > 1)
                    {
                        logger.LogInfo(TAG, "BIOS Version:    [" + ((String[])queryObj["BIOSVersion"])[0] + " - " + ((String[])queryObj["BIOSVersion"])[1] + "]");
                    }
                    else
                    {
                        logger.LogInfo(TAG, "BIOS Version:    [" + ((String[])queryObj["BIOSVersion"])[0] + "]");
                    }
                }
            }
            using (ManagementObjectSearcher osInfoSearcher = new ManagementObjectSearcher("Select * From Win32_OperatingSystem"))
            {
                foreach (ManagementObject queryObj in osInfoSearcher.Get())
                {
                    logger.LogInfo(TAG, $"OS Name:         [{ queryObj["Caption"]}]");
                    logger.LogInfo(TAG, $"OS Version:      [{queryObj["Version"]} {queryObj["CSDVersion"]} Build {queryObj["BuildNumber"]}]");
                    logger.LogInfo(TAG, $"OS Architecture: [{queryObj["OSArchitecture"]}]");
                    logger.LogInfo(TAG, $"OS Language:     [{queryObj["OSLanguage"]}]");
                    // WMI reports both memory figures in kilobytes, hence the unit in the text.
                    logger.LogInfo(TAG, $"Total Memory:    [{queryObj["TotalVisibleMemorySize"]} kilobytes]");
                    logger.LogInfo(TAG, $"Free Memory:     [{queryObj["FreePhysicalMemory"]} kilobytes]");
                }
            }
        }
        /// <summary>
        /// Subscribing here replaces WinForms' default exception dialog for UI-thread exceptions
        /// with logging.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            logger.LogError(TAG, "Uncaught UI Thread Exception:");
            logger.LogFatal(TAG, e.Exception);
        }
        /// <summary>
        /// Logs only; this event cannot stop the process from terminating. ExceptionObject may not
        /// be an Exception, in which case the cast gives null.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            logger.LogError(TAG, "Uncaught non-UI Thread Exception:");
            logger.LogFatal(TAG, e.ExceptionObject as Exception);
        }
    }

}
