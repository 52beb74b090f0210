/*
 * Runs command-line actions without a window, as the ApplicationContext for the message loop. The
 * constructor starts AppService with itself as listener, then dispatches on the requested action.
 * Connect validates its options and starts a session on a background task, leaving the loop
 * running. The log actions ask AppService to do the work, wait up to five seconds on a named
 * event, then end the process. The remaining public methods pass work to AvVpnServiceManager,
 * mostly on thread-pool tasks.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using SeltaVan.Properties;
using System.Threading.Tasks;

namespace SeltaVan
{
    internal class ConsoleAgent : ApplicationContext, IAppServiceListener
    {
        private static readonly string TAG = nameof(ConsoleAgent);
        private readonly Context context;
        private readonly AppService appService;
        private readonly AvVpnServiceManager avVpnServiceManager;
        private readonly Logger logger = Logger.Instance;

        public ConsoleAgent(Context context)
        {
            this.context = context;
            // AppService is created and initialised before Run, so it is ready before any action
            // starts.
            appService = new AppService(context, this);
            appService.Init();
            avVpnServiceManager = AvVpnServiceManager.Instance;
            // Runs inside the constructor, before Application.Run starts the message loop. Connect
            // therefore returns quickly, because the session starts on a task.
            Run();
        }

        private void Run()
        {
            var options = context.AppState.Options;
            if (options.Action == Action.Connect)
            {
                Connect();
            }
            else if (options.Action == Action.SetLogLevel)
            {
                SetLogLevel(options.LogLevel);
            }
            else if (options.Action == Action.ClearLogs)
            {
                ClearLogs();
            }
            else if (options.Action == Action.ExportLogs)
            {
                ExportLogs(options.LogFile);
            }
            else
            {
                ShowErrorMessage("Invalid action");
            }
        }

        public void Connect()
        {
            // Both values are required; if either is blank, ShowErrorMessage ends the process with
            // ERROR_BAD_CONFIGURATION.
            if (string.IsNullOrWhiteSpace(context.AppState.Options.Server) || string.IsNullOrWhiteSpace(context.AppState.Options.TeamId))
            {
                ShowErrorMessage("Server and TeamId are required in order to connect.");
                return;
            }
            context.AppState.Status = Strings.avStatusConnecting;
            Task.Run(async () =>
            {
                await avVpnServiceManager.StartSession();
            });
        }

        public void Disconnect()
        {
            context.AppState.Status = Strings.avStatusDisconnecting;
            avVpnServiceManager.StopSession(false);
        }

        public void Status()
        {
            avVpnServiceManager.RequestStats();
        }

        public void PortMap(PortMapping portMapping, string pipeName)
        {
            Task.Run(() => {
                avVpnServiceManager.AddDynamicPortMap(portMapping, pipeName);
            });
        }

        public void Install()
        {
            Task.Run(async () =>
            {
                await avVpnServiceManager.InstallConnectTunnel();
            });
        }

        private void SetLogLevel(LogLevel logLevel)
        {
            // The process ends after at most 5000 ms whether or not the event is signalled. The
            // same pattern appears in ClearLogs and ExportLogs.
            var logWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, @"SeltaVan.Logs");
            Task.Run(() => {
                if (appService != null)
                {
                    appService.SetLogLevel(logLevel);
                }
            });

            logWaitHandle.WaitOne(5000);
            Environment.Exit(0);
        }

        private void ClearLogs()
        {
            var logWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, @"SeltaVan.Logs");
            Task.Run(() => {
                if (appService != null)
                {
                    appService.ClearLogs();
                }
            });

            logWaitHandle.WaitOne(5000);
            Environment.Exit(0);
        }

        private void ExportLogs(string logFile)
        {
            var logWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, @"SeltaVan.Logs");
            Task.Run(() => {
                if (appService != null)
                {
                    appService.ExportLogs(logFile);
                }
            });

            logWaitHandle.WaitOne(5000);
            Environment.Exit(0);
        }

        /// <summary>
        /// No window exists in console mode, so this request is only logged.
        /// </summary>
        public void ShowWindow()
        {
            logger.LogError(TAG, "Invalid action");
        }

        /// <summary>
        /// Ends the process, so any statement after a call to this method is never reached.
        /// </summary>
        private void ShowErrorMessage(string mesg)
        {
            logger.LogError(TAG, mesg);
            Console.WriteLine(mesg);
            Environment.Exit(Constants.ERROR_BAD_CONFIGURATION);
        }
    }
}
