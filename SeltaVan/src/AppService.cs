/*
 * Serves a local named pipe, named PIPE_NAME plus "-" plus the current AppID, that carries
 * commands for the application. Init starts an endless loop on a background task. Each pass
 * creates a fresh pipe instance, waits for a client and hands the connection to its own task, so
 * the loop can wait for the next client. That task reads the whole message, base64-decodes it into
 * JSON Options and stores them in the shared AppState.AppRequest. It then dispatches on Action to
 * the listener or to the local log handlers. PostMessage is the sending side for the same pipe
 * name.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace SeltaVan
{
    class AppService
    {
        private readonly Context context;
        private readonly IAppServiceListener appListener;
        private readonly Logger logger = Logger.Instance;

        private static readonly string TAG = "AppService";
        private static readonly string PIPE_NAME = "BrinoRio";

        public AppService(Context context, IAppServiceListener appListener)
        {
            this.context = context;
            this.appListener = appListener;
        }

        public void Init()
        {
            Task.Run(() =>
            {
                this.StartListener();
            });
        }

        private void StartListener()
        {
            // Never exits; exceptions from creating or waiting on a pipe are caught inside
            // ProcessNextClient, so the loop just retries.
            while (true)
            {
                this.ProcessNextClient();
            }
        }

        private void ProcessNextClient()
        {
            try
            {
                // Allows up to 10 server instances of this name at once. AppID is read on every
                // pass, so the pipe name follows its current value. If creation throws, for
                // example when all instances are in use, the error is logged and the loop
                // immediately tries again.
                NamedPipeServerStream pipeStream = new NamedPipeServerStream(PIPE_NAME + "-" + this.context.AppState.AppID, PipeDirection.InOut, 10, PipeTransmissionMode.Message);
                pipeStream.WaitForConnection();

                // Exceptions thrown while handling the client happen on this task, outside the
                // catch below.
                Task.Run(() =>
                {
                    ProcessClient(pipeStream);
                });
            }
            catch (Exception e)
            {
                logger.LogError(TAG, e);
            }
        }

        private void ProcessClient(NamedPipeServerStream pipeStream)
        {
            StreamReader sr = new StreamReader(pipeStream);
            string line;
            StringBuilder sb = new StringBuilder();
            // Reads until the client closes its end, so one connection carries exactly one
            // message. Line breaks are dropped, so a wrapped base64 payload is rejoined into one
            // string.
            while ((line = sr.ReadLine()) != null)
            {
                sb.Append(line);
            }

            // The pipe is closed before decoding, so the client is released even if parsing later
            // throws.
            pipeStream.Disconnect();
            pipeStream.Dispose();

            String message = sb.ToString();
            logger.LogInfo(TAG, "Read Message: [" + message + "]");

            Options options = JsonConvert.DeserializeObject<Options>(Util.Base64Decode(message));
            logger.LogInfo(TAG, options.ToString());

            // Stored before dispatch so listener methods can read the request options from shared
            // state. An unrecognised Action is stored but triggers nothing.
            this.context.AppState.AppRequest.Options = options;

            if (options.Action == Action.Connect)
            {
                this.appListener.Connect();
            }
            else if (options.Action == Action.Disconnect)
            {
                this.appListener.Disconnect();
            }
            else if (options.Action == Action.Status)
            {
                this.appListener.Status();
            }
            else if (options.Action == Action.PortMap)
            {
                this.appListener.PortMap(options.PortMapping, options.PipeName);
            }
            else if (options.Action == Action.Install)
            {
                this.appListener.Install();
            }
            else if (options.Action == Action.SetLogLevel)
            {
                this.SetLogLevel(options.LogLevel);
            }
            else if (options.Action == Action.ClearLogs)
            {
                this.ClearLogs();
            }
            else if (options.Action == Action.ExportLogs)
            {
                this.ExportLogs(options.LogFile);
            }
        }

        /// <summary>
        /// Clamps the level into the Info..Debug range of the enum order and saves it as a byte
        /// setting. The logger then reloads the level through Util.GetLogLevel, which keeps the
        /// logger and the saved setting in step.
        /// </summary>
        public void SetLogLevel(LogLevel logLevel)
        {
            if (logLevel < LogLevel.Info)
            {
                logLevel = LogLevel.Info;
            }
            else if (logLevel > LogLevel.Debug)
            {
                logLevel = LogLevel.Debug;
            }
            Properties.Settings.Default.LogLevel = (byte)logLevel;
            Properties.Settings.Default.Save();
            this.logger.RequiredLogLevel = Util.GetLogLevel();
        }

        public void ClearLogs()
        {
            Logger.Instance.Clear();

            // Re-printed after clearing so the fresh log still starts with app and device details.
            ConnectApplication.PrintAppInfo();
            ConnectApplication.PrintDeviceInfo();

            Util.ClearAdvancedEpcLogs();
        }

        /// <summary>
        /// The target resolves in several steps. A blank path goes to the temp folder under a
        /// timestamped name, "SecureEndpointManager-yyyyMMdd_at_HHmmss.zip". For a given path, its
        /// directory is created. A name without a .zip ending is replaced by the timestamped name
        /// in that same directory, so "C:\out\logs.txt" becomes
        /// "C:\out\SecureEndpointManager-…zip". Any exception falls back to the temp folder.
        /// </summary>
        public void ExportLogs(String logFile)
        {
            if (String.IsNullOrWhiteSpace(logFile))
            {
                logFile = Path.Combine(Path.GetTempPath(), String.Format("SecureEndpointManager-{0:yyyyMMdd'_at_'HHmmss}.zip", DateTime.Now));
            }
            else
            {
                try
                {
                    FileInfo testFile = new FileInfo(logFile);
                    Directory.CreateDirectory(testFile.DirectoryName);
                    if (!testFile.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        logFile = Path.Combine(testFile.DirectoryName, String.Format("SecureEndpointManager-{0:yyyyMMdd'_at_'HHmmss}.zip", DateTime.Now));
                    }
                }
                catch (Exception)
                {
                    logFile = Path.Combine(Path.GetTempPath(), String.Format("SecureEndpointManager-{0:yyyyMMdd'_at_'HHmmss}.zip", DateTime.Now));
                }
            }

            // These run before LogExport is built from the log folder and the target file.
            Util.GetAdvancedEpcLogs();
            Util.GetCrashDump(false);

            LogExport logExport = new LogExport(Util.GetLogFolder(), logFile);
            logExport.Update();
        }

        /// <summary>
        /// Waits up to 5000 ms for a listening server; connect or write failures are swallowed.
        /// Disposing the client stream at the end of the using block closes the pipe, which ends
        /// the server's ReadLine loop.
        /// </summary>
        public static void PostMessage(String appID, String message)
        {
            using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", PIPE_NAME + "-" + appID, PipeDirection.Out))
            {
                try
                {
                    pipeClient.Connect(5000);
                    StreamWriter sw = new StreamWriter(pipeClient);
                    sw.Write(message);
                    sw.Flush();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }
    }
}
