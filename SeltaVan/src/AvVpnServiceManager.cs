/*
 * Runs one remote-access session for the whole process through a shared singleton. StartSession
 * clears leftovers, opens a local HttpProxy and probes the server, then ResumeSession,
 * NotifyOnAuthSuccess, CheckUpdates, DoInterrogation and GetConnectionState (or the
 * device-authorization dialog) lead on to StartAgents and OnConnected. Once connected, thread-pool
 * timers recheck the license, the browser process, user inactivity and recurring interrogation,
 * and any of them can call StopSession, which stops agents and schedules OnDisconnect; that later
 * runs CleanUpSession and exits the process. The mutable agentStatus object is shared with
 * context.AppState and pushed to the server through UpdateStatus. SetAppContext must run before
 * StartSession because almost every step reads context.
 */
using CredentialManagement;
using Newtonsoft.Json;
using SeltaVan.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Threading.Timer;

namespace SeltaVan
{
    /// <summary>
    /// Implements the tunnel listener so that OnDemandTunnel can report status back through
    /// NotifyOnMessage. The private constructor and static Instance keep all session state in one
    /// object, which is shared by UI calls, timer callbacks and thread-pool continuations.
    /// </summary>
    public sealed class AvVpnServiceManager : IOnDemandTunnelListener
    {
        public static AvVpnServiceManager Instance { get; } = new AvVpnServiceManager();

        private static readonly string TAG = "AvVpnServiceManager";

        private readonly Logger logger = Logger.Instance;

        /// <summary>
        /// Set by SetAppContext and read by nearly every method without a null check, so it must be
        /// assigned before any session method runs.
        /// </summary>
        private Context context;

        /// <summary>
        /// Owner window for modal dialogs, also passed to LogonAgent.Init. It stays null if
        /// SetWin32Window was never called or its lookup failed.
        /// </summary>
        private IWin32Window window;

        /// <summary>
        /// Replaced on every DoInterrogation run. StopSession cancels the latest one, which makes
        /// DoInterrogation return before it posts results.
        /// </summary>
        private CancellationTokenSource epcTask;

        /// <summary>
        /// Created lazily by ProbeVpnServer, reused by RestartSession, and disposed and nulled in
        /// CleanUpSession.
        /// </summary>
        private LogonAgent logonAgent;
        private HttpProxy httpProxy;

        /// <summary>
        /// Cancelled by StopSession so that ProbeVpnServer returns instead of resuming or falling
        /// back.
        /// </summary>
        private CancellationTokenSource applianceProbe;
        /// <summary>
        /// Created by PerformFallback for the delayed reconnect. Cancelling it during the delay
        /// skips RestartSession.
        /// </summary>
        private CancellationTokenSource tReconnectSession;

        /// <summary>
        /// Per-session objects. They are null before StartSession and again after CleanUpSession.
        /// connectionState is later handed to the tunnel installer in InstallConnectTunnel.
        /// </summary>
        private ConnectionState connectionState;
        private AgentStatus agentStatus;
        private Logon logon;
        private OnDemandProxy onDemandProxy;
        private OnDemandTunnel onDemandTunnel;
        private CacheCleanerAgent cacheCleaner;

        private Timer sessionStatusTimer;
        /// <summary>
        /// Updated by RequestStats. SessionStatusTimerCallback measures browser idleness from this
        /// value only when the server reports the session as unlicensed.
        /// </summary>
        private DateTime browserRequestTime = DateTime.MinValue; // Track the last request time from the browser
        private Process browserProcess;
        private Timer browserCheckTimer;
        /// <summary>
        /// Stamped in OnConnected. InactivityTimerCallback uses it to cap idle time, so user
        /// idleness from before the connection does not count.
        /// </summary>
        private DateTime sessionStartTime = DateTime.MinValue; // Track the start time of the session
        /// <summary>
        /// Compared in SessionStatusTimerCallback with the seconds since the last browser request.
        /// Reaching it only logs a warning.
        /// </summary>
        private int maxIdleTime = 1200; // Maximum idle time in seconds (20 minutes)
        /// <summary>
        /// Compared with the same browser-idle seconds as maxIdleTime. A session is stopped with
        /// terminate=true only once that idle value also reaches this limit.
        /// </summary>
        private int maxSessionLengthTime = 43200; // Maximum session length in seconds (12 hours)
        private int sessionStatusInterval = 300; // Default interval for session status check in seconds (book-keeping of session length)
        private int browserCheckInterval = 30; // Default interval for browser check in seconds

        /// <summary>
        /// Seconds between recurring interrogations, taken from the server's InterrogationResult.
        /// Zero means no recurring run, and ResetEpcUpdateTimer restores zero.
        /// </summary>
        private int epcUpdateInterval = 0;
        private Timer epcUpdateTimer;

        /// <summary>
        /// Seconds of user idleness allowed, taken from the server. Zero disables the inactivity
        /// timer. The first check is scheduled 60 seconds before the limit.
        /// </summary>
        private long inactivityTimeout = 0;
        private Timer inactivityTimer;

        /// <summary>
        /// Static single-slot semaphore that serializes the agent notification and disposal inside
        /// CleanUpSession.
        /// </summary>
        private static readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);

        /// <summary>
        /// When true, PerformFallback reconnects even if the requested action is not Connect.
        /// OnDisconnect clears it.
        /// </summary>
        private bool mIsReconnectMode = false;
        /// <summary>
        /// Fifth item of the API-version probe result. PerformFallback shows it as the error text
        /// when auto-reconnect is off.
        /// </summary>
        private string mFallbackReason = null;

        private AvVpnServiceManager()
        {
        }


        /// <summary>
        /// Must be called before StartSession, because InitConnectionInfo, the probe and status
        /// updates all dereference context.
        /// </summary>
        public void SetAppContext(Context context)
        {
            this.context = context;
        }

        /// <summary>
        /// Resolves the main window handle of the given process to use as the dialog owner.
        /// Non-positive ids are ignored. Lookup failures, such as an exited process, are swallowed
        /// and leave the previous window in place.
        /// </summary>
        public void SetWin32Window(int processId)
        {
            if (processId > 0)
            {
                try
                {
                    Process process = Process.GetProcessById(processId);
                    window = new Win32Window(process.MainWindowHandle);
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Tears down one session. First it resets the proxy. Then, under the semaphore, it reports
        /// to the server (EndLogon when terminating, otherwise a final UpdateStatus) and disposes
        /// the logon agent and HttpProxy. Finally, outside the lock, it clears the session fields
        /// and disposes every timer. Only a present logon triggers a server call, so a session
        /// started without TeamId sends nothing.
        /// </summary>
        private async Task CleanUpSession(bool terminate = false)
        {
            // Runs before the semaphore wait, so the proxy is reset even when the wait times out.
            ProxyRoutines.ResetProxy();
            // WaitAsync returns false after 10 seconds, and the teardown then proceeds without the
            // lock. semaphoreEntered guards Release, because releasing a slot that was never taken
            // would exceed the semaphore's maximum count of 1 and throw.
            bool semaphoreEntered = await semaphoreSlim.WaitAsync(TimeSpan.FromSeconds(10));
            try
            {
                if (logonAgent != null) 
                {
                    if (logon != null)
                    {
                        // A non-terminating cleanup pushes agentStatus instead, so the server
                        // receives the epc_logoff state and port "0" set by OnDisconnect, plus any
                        // sessionState such as "inactive" or "expired".
                        if (terminate)
                        {
                            await logonAgent.EndLogon();
                        }
                        else
                        {
                            await logonAgent.UpdateStatus(agentStatus);
                        }
                    }
                    logonAgent.Dispose();
                    logonAgent = null;
                }
                if (httpProxy != null) 
                {
                    httpProxy.Dispose();
                    httpProxy = null;
                }
            }
            catch (Exception e)
            {
                logger.LogError(TAG, e);
            }
            finally
            {
                if (semaphoreEntered)
                {
                    semaphoreSlim.Release();
                }
            }
            // Resetting these times to MinValue and nulling the session objects returns the
            // manager to its pre-StartSession state for a later StartSession call.
            sessionStartTime = DateTime.MinValue;
            browserRequestTime = DateTime.MinValue;
            connectionState = null;
            agentStatus = null;
            logon = null; 
            onDemandProxy = null; 
            onDemandTunnel = null;
            cacheCleaner = null; 
            ResetSessionStatusTimer();
            ResetBrowserCheckTimer();
            ResetEpcUpdateTimer();
            ResetInactivityTimer();
        }

        /// <summary>
        /// Restores the default 300-second period and nulls the field. The null lets OnConnected
        /// create a fresh timer for the next session. Dispose exceptions are ignored because the
        /// field is cleared in finally either way.
        /// </summary>
        private void ResetSessionStatusTimer() {
            sessionStatusInterval = 300;
            if (sessionStatusTimer != null) {
                try { sessionStatusTimer.Dispose(); } catch (Exception) {} finally { sessionStatusTimer = null; }
            }
        }

        /// <summary>
        /// Same pattern for the browser check, restoring the 30-second default.
        /// </summary>
        private void ResetBrowserCheckTimer() {
            browserCheckInterval = 30;
            if (browserCheckTimer != null) {
                try { browserCheckTimer.Dispose(); } catch (Exception) {} finally { browserCheckTimer = null; }
            }
        }

        /// <summary>
        /// Nulling the timer matters because DoInterrogation creates a recurring-interrogation
        /// timer only when this field is null.
        /// </summary>
        private void ResetEpcUpdateTimer() {
            epcUpdateInterval = 0;
            if (epcUpdateTimer != null) {
                logger.LogDebug(TAG, "Stopping RecurEPC Timer ...");
                try { epcUpdateTimer.Dispose(); } catch (Exception) {} finally { epcUpdateTimer = null; }
            }
        }

        /// <summary>
        /// Also called from InactivityTimerCallback just before StopSession, so the timer stops
        /// firing during the delayed disconnect.
        /// </summary>
        private void ResetInactivityTimer() {
            inactivityTimeout = 0;
            if (inactivityTimer != null) {
                try { inactivityTimer.Dispose(); } catch (Exception) {} finally { inactivityTimer = null; }
            }
        }

        
        /// <summary>
        /// Creates the session's AgentStatus and stores the same object reference in AppState.
        /// Later field writes such as epcState and odpStatus are therefore visible there without
        /// copying.
        /// </summary>
        private void InitConnectionInfo()
        {
            agentStatus = new AgentStatus
            {
                semVersion = Util.GetAppVersion(),
                odpVersion = Util.GetAppVersion()
            };
            context.AppState.AgentStatus = agentStatus;
        }

        /// <summary>
        /// The cleanup uses terminate=false, so a leftover logon receives a status update rather
        /// than an end-of-logon call. InitConnectionInfo must precede the agentStatus writes below,
        /// since cleanup has just nulled agentStatus.
        /// </summary>
        public async Task StartSession()
        {
            await CleanUpSession(false);
            InitConnectionInfo();
            httpProxy = new HttpProxy();
            httpProxy.Init(context);
            logger.LogInfo(TAG, string.Format("WebAgent listening on port [{0}]", httpProxy.LocalPort));
            SetVpnServiceStatus(AvVpnServiceStatus.DETECTING);
            agentStatus.epcState = "epc_started";
            // In legacy mode the port is reported as null. Otherwise it is the listener port as
            // text, for example 51234 becomes "51234".
            agentStatus.semPort = context.AppState.Options.LegacyMode ? null : string.Format("{0}", httpProxy.LocalPort);
            // Without a TeamId no Logon is built, and ResumeSession then only sets the status
            // after a successful probe. Interrogation and agent start are never reached.
            if (!string.IsNullOrWhiteSpace(context.AppState.Options.TeamId))
            {
                // The location is relative, for example TeamId "abc" gives "/__api__/logon/abc".
                // ResumeSession later prefixes it with the server host.
                logon = new Logon
                {
                    subauthenticate = true,
                    logonid = context.AppState.Options.TeamId,
                    location = $"/__api__/logon/{context.AppState.Options.TeamId}"
                };
            }
            // Runs before the probe so that browserProcess is already known when OnConnected
            // decides whether to start the browser check timer.
            DetectBrowser();
            await ProbeVpnServer(context.AppState.Options.Server, AvVpnServiceStatus.CONNECTING);
        }

        /// <summary>
        /// Reuses the existing logonAgent and logon from the failed attempt, and passes
        /// RECONNECTING for ResumeSession to publish.
        /// </summary>
        private async Task RestartSession()
        {
            SetVpnServiceStatus(AvVpnServiceStatus.DETECTING);
            await ProbeVpnServer(context.AppState.Options.Server, AvVpnServiceStatus.RECONNECTING);
        }

        /// <summary>
        /// Synchronized locks on this instance, so concurrent calls from timers and continuations
        /// run one at a time. Each call still schedules its own OnDisconnect.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StopSession(bool terminate = false)
        {
            // The probe is cancelled first so that a probe in progress returns at its cancellation
            // check instead of resuming the session.
            if (applianceProbe != null) { applianceProbe.Cancel(); }
            SetVpnServiceStatus(AvVpnServiceStatus.DISCONNECTING);
            if (epcTask != null) {  epcTask.Cancel(); }
            if (tReconnectSession != null) { tReconnectSession.Cancel(); }
            // Stopped agents are reported as "0" so the final status push shows them down. These
            // agents only exist after InitConnectionInfo, so agentStatus is set here.
            if (onDemandProxy != null)
            {
                onDemandProxy.Stop();
                agentStatus.odpStatus = "0";
                agentStatus.odpServiceList = string.Empty;
            }
            if (onDemandTunnel != null)
            {
                onDemandTunnel.Stop();
                agentStatus.odtConnectionStatus = "0";
            }
            if (cacheCleaner != null) { cacheCleaner.Stop(); }
            // OnDisconnect runs on the thread pool, so StopSession returns at once instead of
            // blocking its caller for the 40-second delay. The task is not awaited.
            Task.Run(async () =>
            {
                await OnDisconnect(terminate);
            });
        }

        /// <summary>
        /// Finds the browser process that hosts the session so BrowserCheckTimerCallback can end
        /// the session when it closes. Both UserAgent and Title must be non-blank.
        /// </summary>
        private void DetectBrowser()
        {
            logger.LogInfo(TAG, string.Format("User-Agent: [{0}]", context.AppState.Options.UserAgent));
            logger.LogInfo(TAG, string.Format("Title: [{0}]", context.AppState.Options.Title));

            if (!string.IsNullOrWhiteSpace(context.AppState.Options.UserAgent) && !string.IsNullOrWhiteSpace(context.AppState.Options.Title))
            {
                // Extract the process name from the User-Agent string
                string processName = null;
                // Contains is an ordinal, case-sensitive match, so the tokens must appear in
                // lowercase. A WebKit agent that also carries "edg/" maps to the first name,
                // otherwise to the second. "gecko/" together with "firefox/" maps to the third.
                // Anything else leaves processName null.
                if (context.AppState.Options.UserAgent.Contains("applewebkit/"))
                {
                    if (context.AppState.Options.UserAgent.Contains("edg/"))
                    {
                        processName = "msedge";
                    }
                    else
                    {
                        processName = "chrome";
                    }
                }
                else if (context.AppState.Options.UserAgent.Contains("gecko/") && context.AppState.Options.UserAgent.Contains("firefox/"))
                {
                    processName = "firefox";
                }
                if (processName != null)
                {
                    // Get the process associated with the User-Agent
                    try
                    {
                        // Picks the first process of that name whose main window title contains
                        // the page title. First throws when none matches, and the catch then
                        // leaves browserProcess at its previous value.
                        browserProcess = Process.GetProcessesByName(processName).First(p => p.MainWindowTitle.Contains(context.AppState.Options.Title));
                        logger.LogInfo(TAG, string.Format("Browser Process ID: [{0}]", browserProcess.Id));
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Asks the server for its API version up to three times. The result also records proxy use
        /// and a fallback reason in AppState. Afterwards it either resumes, disconnects, or falls
        /// back to a delayed reconnect.
        /// </summary>
        private async Task ProbeVpnServer(string hostAddress, AvVpnServiceStatus status)
        {
            APIVersion apiVersion = null;
            int attempts = 0;
            DialogResult result = DialogResult.None;
            // A new source is made on every probe, so StopSession can only cancel the most recent
            // one.
            applianceProbe = new CancellationTokenSource();
            // The agent is reused by RestartSession, so Init runs here only on the first probe
            // after a cleanup.
            if (logonAgent == null)
            {
                logonAgent = new LogonAgent();
                logonAgent.Init(null, window, hostAddress, context.TrustStore, false);
            }
            do
            {
                var probeResult = await logonAgent.GetAPIVersion(context.CredentialCache, applianceProbe.Token);
                apiVersion = probeResult.Item1;
                result = probeResult.Item2;
                context.AppState.UsingProxy = probeResult.Item3;
                context.AppState.Proxy = probeResult.Item4;
                mFallbackReason = probeResult.Item5;
                // Retry disposes the agent and reinitializes the same instance with identical
                // settings before the next attempt.
                if (result == DialogResult.Retry)
                {
                    logonAgent.Dispose();
                    logonAgent.Init(null, window, hostAddress, context.TrustStore, false);
                }
                if (apiVersion != null) { break; }
            } while (++attempts < 3 && (result == DialogResult.OK || result == DialogResult.Retry || result == DialogResult.Yes));
            
            // Checked before any result handling, so a stop requested during probing neither
            // resumes nor triggers the fallback.
            if (applianceProbe != null && applianceProbe.IsCancellationRequested)
            {
                logger.LogWarn(TAG, "Disconnect initiated or probe cancelled.");
                return;
            }
           
            if (apiVersion != null) 
            {
                await ResumeSession(status);
            }
            else if (result == DialogResult.Cancel || result == DialogResult.Abort || result == DialogResult.No)
            {
                await OnDisconnect();
            }
            else
            {
                // Automatic reconnect is used when the requested action is Connect, or when
                // reconnect mode is set inside PerformFallback.
                bool autoVpn = context.AppState.Options.Action == Action.Connect;
                await PerformFallback(autoVpn, 5000);
            }
        }

        /// <summary>
        /// Either schedules RestartSession after the given delay in SUSPENDED state, or logs an
        /// error and disconnects. The caller passes 5000, logged as 5 seconds.
        /// </summary>
        private async Task PerformFallback(bool autoVpn, int millisecondsDelay)
        {
            logger.LogDebug(TAG, "PerformFallback() ...");
            if (autoVpn || mIsReconnectMode)
            {
                logger.LogInfo(TAG, string.Format("AutoReconnect is enabled, reconnecting session in {0} seconds ...", millisecondsDelay / 1000));
                SetVpnServiceStatus(AvVpnServiceStatus.SUSPENDED);
                tReconnectSession = new CancellationTokenSource();
                CancellationToken token = tReconnectSession.Token;
                // The await covers only the outer continuation, so this method completes once
                // RestartSession has started, not when it finishes. If the token is cancelled
                // during the delay, the continuation is skipped and the awaited task ends
                // cancelled.
                await Task.Delay(millisecondsDelay, token).ContinueWith(async (t) =>
                {
                    await RestartSession();
                }, token);
            }
            else
            {
                logger.LogError(TAG, "AutoReconnect is disabled, disconnecting session ...");
                // A non-blank reason is used as the message unless it contains the given error
                // text. In that case, or when no reason is set, the generic unreachable-server
                // message with the server name is used.
                if (!string.IsNullOrWhiteSpace(mFallbackReason) && !mFallbackReason.Contains("error:00000006:lib(0):func(0)"))
                {
                    ShowErrorDialog(Strings.server_error, mFallbackReason);
                } 
                else
                {
                    ShowErrorDialog(string.Format(Strings.ERROR_UNREACHABLE, context.AppState.Options.Server));
                }
                // terminate=false keeps the process alive for 40 seconds before cleanup and exit.
                await OnDisconnect(false);
            }
        }

        /// <summary>
        /// Uses the generic error title for messages that have none of their own.
        /// </summary>
        private void ShowErrorDialog(string mesg)
        {
            ShowErrorDialog(Strings.generic_error, mesg);
        }

        /// <summary>
        /// The message is written to the log at error level; nothing else happens in this body.
        /// </summary>
        private void ShowErrorDialog(string title, string mesg)
        {
            logger.LogError(TAG, mesg);
        }

        /// <summary>
        /// Starts the post-connection watchers. The license check first fires after
        /// sessionStatusInterval (300 seconds by default) and repeats at that period. The browser
        /// check runs every 30 seconds, but only when a browser process was found.
        /// </summary>
        private void OnConnected()
        {
            SetVpnServiceStatus(AvVpnServiceStatus.CONNECTED);
            agentStatus.epcState = "epc_completed";
            sessionStartTime = DateTime.Now;
            sessionStatusTimer = new Timer(SessionStatusTimerCallback, null, TimeSpan.FromSeconds(sessionStatusInterval), TimeSpan.FromSeconds(sessionStatusInterval));
            if (browserProcess != null) { browserCheckTimer = new Timer(BrowserCheckTimerCallback, null, TimeSpan.FromSeconds(browserCheckInterval), TimeSpan.FromSeconds(browserCheckInterval)); }
            // The first inactivity check is due 60 seconds before the timeout and then repeats
            // every 60 seconds; for 900 that is after 840 seconds. A value of 60 fires
            // immediately, and values under 60 give a negative due time, which the Timer
            // constructor rejects.
            if (inactivityTimeout > 0) 
            { 
                logger.LogDebug(TAG, string.Format("Inactivity Timeout:[{0} seconds]", inactivityTimeout));
                inactivityTimer = new Timer(InactivityTimerCallback, null, TimeSpan.FromSeconds(inactivityTimeout-60), TimeSpan.FromSeconds(60));
            }
        }

        /// <summary>
        /// Called on a thread-pool timer as async void, so all exceptions are caught here. A
        /// missing license state with 503 retries in 5 seconds, and any other missing state stops
        /// the session. A licensed state needs no action. An unlicensed state either refreshes
        /// status or checks browser idleness.
        /// </summary>
        public async void SessionStatusTimerCallback(object state) {
            try
            {
                var result = await logonAgent.GetLicenseState();
                LicenseState ls = result.Item1;
                System.Net.HttpStatusCode statusCode = result.Item2;
                logger.LogDebug(TAG, string.Format("LicenseState Status: {0}", statusCode));
                if (ls == null)
                {
                    if (statusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                    {
                        logger.LogWarn(TAG, "Failed to retrieve session status, retrying in 5 seconds ...");
                        if (!string.IsNullOrWhiteSpace(context.AppState.Options.GTOService))
                        {
                            // On 503 the agent is pointed at the GTOService host, if one is
                            // configured, keeping the same logon path.
                            logonAgent.Location = new Uri(string.Format("https://{0}{1}", context.AppState.Options.GTOService, logon.location));
                        }
                        // The next check runs in 5 seconds, after which the normal period resumes.
                        sessionStatusTimer.Change(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(sessionStatusInterval));
                    }
                    else
                    {
                        logger.LogError(TAG, "Failed to retrieve session status, disconnecting session ...");
                        StopSession();
                    }
                }
                else 
                {
                    if (!ls.licensed) 
                    {
                        logger.LogError(TAG, "Session is not licensed, checking if session has expired ...");
                        // An active on-demand proxy counts as activity, so the status is pushed to
                        // renew the session without looking at browser idleness.
                        if (onDemandProxy != null && onDemandProxy.IsActive()) 
                        {
                            logger.LogDebug(TAG, "OnDemand Proxy is active, restoring session ...");
                            await logonAgent.UpdateStatus(agentStatus);
                            return;
                        }
                        // Seconds since the last browser request, with the fraction truncated.
                        // Example: last request 600 seconds ago is below 1200, so UpdateStatus is
                        // called. 2000 seconds only logs a warning. 50000 seconds also reaches
                        // 43200 and stops the session with terminate=true.
                        uint idleTime = (uint)(DateTime.Now - browserRequestTime).TotalSeconds;
                        if (idleTime >= maxIdleTime) 
                        {
                            logger.LogWarn(TAG, string.Format("Browser requests are not received for {0} seconds.", idleTime));
                            if (idleTime >= maxSessionLengthTime) { StopSession(true); } 
                        } 
                        else 
                        {
                            statusCode = await logonAgent.UpdateStatus(agentStatus);
                            // The 2xx check compares the status codes numerically, with 299 cast
                            // to HttpStatusCode as the upper bound.
                            if (statusCode >= System.Net.HttpStatusCode.OK && statusCode <= (System.Net.HttpStatusCode)299)
                            {
                                logger.LogDebug(TAG, "License acquired, continuing session ...");
                            } 
                            else 
                            {
                                logger.LogError(TAG, "Failed to acquire license, disconnecting session ...");
                                StopSession();
                            }
                        }
                    }
                }
            }
            catch (Exception e) { logger.LogError(TAG, e.Message); }
        }

        /// <summary>
        /// Ends the session when the detected browser has exited. HasExited can throw for processes
        /// that cannot be inspected, and such exceptions are swallowed so the next tick tries
        /// again.
        /// </summary>
        public void BrowserCheckTimerCallback(object state) {
            try
            {
                if (browserProcess != null && browserProcess.HasExited)
                {
                    logger.LogError(TAG, "Browser is closed, disconnecting session ...");
                    // Cleared before StopSession so that later ticks, which continue until cleanup
                    // disposes the timer, skip the check.
                    browserProcess = null;
                    StopSession(true);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Uses the system-wide input idle time, capped at the session's age. Example with timeout
        /// 900: idle 300 reschedules in 900-60-300=540 seconds, idle 870 switches to 5-second
        /// polling, and idle 905 disconnects. Capping means a session 100 seconds old with idle
        /// 5000 counts as idle 100.
        /// </summary>
        public void InactivityTimerCallback(object state) {
            uint idleTime = GetLastUserInput.GetIdleTime();
            uint sessionTime = (uint)(DateTime.Now - sessionStartTime).TotalSeconds;
            if (idleTime > sessionTime) { idleTime = sessionTime; }
            if (idleTime >= inactivityTimeout)
            {
                logger.LogError(TAG, string.Format("Session is idle for {0} seconds, disconnecting session ...", idleTime));
                // The "inactive" state reaches the server through the final UpdateStatus in the
                // non-terminating cleanup. In legacy mode it is null.
                agentStatus.sessionState = context.AppState.Options.LegacyMode ? null : "inactive";
                // The timer is disposed before stopping so that it does not fire again during the
                // 40-second disconnect delay.
                ResetInactivityTimer();
                StopSession();
                ShowErrorDialog(string.Format(Strings.EVPN_Error_Inactivity, GUIUtil.GetPlainTextTime(idleTime)));
            }
            else if (idleTime >= inactivityTimeout-60)
            {
                logger.LogWarn(TAG, string.Format("Session is idle for {0} seconds, notifying user ...", idleTime));
                // Polling every 5 seconds in the final minute means the disconnect happens within
                // about 5 seconds of crossing the timeout.
                inactivityTimer.Change(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            }
            else
            {
                logger.LogDebug(TAG, string.Format("Session is idle for {0} seconds.", idleTime));
                // Schedules the next check for when the warning window would begin, then 60-second
                // periods. The difference stays positive because this branch requires idleTime
                // below inactivityTimeout-60.
                inactivityTimer.Change(TimeSpan.FromSeconds(inactivityTimeout-60-idleTime), TimeSpan.FromSeconds(60));
            }
        }

        /// <summary>
        /// Marks the session as logged off, then after a delay (none when terminating, otherwise 40
        /// seconds) runs CleanUpSession and ends the process with exit code 0. agentStatus must
        /// exist, so InitConnectionInfo has to have run first.
        /// </summary>
        public async Task OnDisconnect(bool terminate = false)
        {
            SetVpnServiceStatus(AvVpnServiceStatus.DISCONNECTED);
            agentStatus.epcState = "epc_logoff";
            agentStatus.semPort = context.AppState.Options.LegacyMode ? null : "0";
            // Clearing reconnect mode and the fallback reason stops a pending fallback decision
            // from reusing them.
            mIsReconnectMode = false;
            mFallbackReason = null;
            await Task.Delay(TimeSpan.FromSeconds(terminate ? 0 : 40)).ContinueWith(async (t) => 
            {
                await CleanUpSession(terminate);
                Environment.Exit(0);
            });
        }

        /// <summary>
        /// Publishes the given status, points the agent at this team's logon URL on the configured
        /// server, and runs the micro-interrogation. A 2xx post continues to NotifyOnAuthSuccess.
        /// Any failure stops the session.
        /// </summary>
        private async Task ResumeSession(AvVpnServiceStatus status)
        {
            SetVpnServiceStatus(status);
            if (logon != null)
            {
                if (logon.location.StartsWith("https://"))
                {
                    var uri = new Uri(logon.location);
                    logon.location = uri.AbsolutePath;
                }
                logonAgent.Location = new Uri(string.Format("https://{0}{1}", context.AppState.Options.Server, logon.location));
                var microInterrog = await logonAgent.GetMicroInterrogation();
                if (microInterrog != null)
                {
                    MicroInterrogator microInterrogator = new MicroInterrogator(microInterrog);
                    var microResponse = microInterrogator.Run(false);
                    var microResult = await logonAgent.PostMicroInterrogation(microResponse);
                    if (microResult >= System.Net.HttpStatusCode.OK && microResult <= (System.Net.HttpStatusCode)299)
                    {
                        await NotifyOnAuthSuccess();
                    }
                    else
                    {
                        logger.LogError(TAG, "Failed to retrieve post micro-interrogation response.");
                        StopSession();
                    }
                }
                else
                {
                    logger.LogError(TAG, "Failed to retrieve micro-interrogation.");
                    StopSession();
                }
            }
        }

        /// <summary>
        /// Collects client certificates in the personal store that chain up to the given issuer. It
        /// matches certificates issued directly by the issuer with the given application policy,
        /// then recurses through the issuer's non-self-signed children in the intermediate and root
        /// stores. Example: root R issues intermediate I, which issues client certificate C. Called
        /// with R, the personal store yields nothing, the intermediate store yields I, and the
        /// recursion with I's subject yields C.
        /// </summary>
        public X509Certificate2Collection FindCertificates(StoreLocation storeLocation, X500DistinguishedName issuer)
        {
            X509Certificate2Collection certCollection = new X509Certificate2Collection();
            X509Store store = new X509Store(StoreName.My, storeLocation);
            store.Open(OpenFlags.OpenExistingOnly);
            // Both Find calls pass validOnly=true, so only certificates that pass chain validation
            // are kept. OpenExistingOnly makes Open throw when the store does not exist.
            X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByIssuerDistinguishedName, issuer.Name, true).Find(X509FindType.FindByApplicationPolicy, "1.3.6.1.5.5.7.3.2", true);
            certCollection.AddRange(certs);
            store.Close();
            logger.LogDebug(TAG, string.Format("Found {0} certificates issued by CA [{1}]", certs.Count, issuer.Name));
            store = new X509Store(StoreName.CertificateAuthority, storeLocation);
            store.Open(OpenFlags.OpenExistingOnly);
            certs = store.Certificates.Find(X509FindType.FindByIssuerDistinguishedName, issuer.Name, true);
            store.Close();
            foreach (X509Certificate2 cert in certs)
            {
                // Self-signed certificates are skipped, which keeps a root that names itself as
                // issuer from recursing into itself.
                if (!Util.IsSelfSigned(cert))
                {
                    logger.LogDebug(TAG, string.Format("Selected intermediate CA certificate [{0}{1}]", Environment.NewLine, cert));
                    certCollection.AddRange(FindCertificates(storeLocation, cert.SubjectName));
                }
            }
            store = new X509Store(StoreName.Root, storeLocation);
            store.Open(OpenFlags.OpenExistingOnly);
            certs = store.Certificates.Find(X509FindType.FindByIssuerDistinguishedName, issuer.Name, true);
            store.Close();
            foreach (X509Certificate2 cert in certs)
            {
                if (!Util.IsSelfSigned(cert))
                {
                    logger.LogDebug(TAG, string.Format("Selected trusted root CA certificate [{0}{1}]", Environment.NewLine, cert));
                    certCollection.AddRange(FindCertificates(storeLocation, cert.SubjectName));
                }
            }
            return certCollection;
        }

        /// <summary>
        /// Pushes status, fetches the interrogation, and decides how to run it. Without dependency
        /// data it interrogates directly. Otherwise it continues only when CheckUpdates returns No;
        /// a successful update has exited the process, and a declined one has already stopped the
        /// session.
        /// </summary>
        private async Task NotifyOnAuthSuccess()
        {
            await logonAgent.UpdateStatus(agentStatus);
            SetVpnServiceStatus(AvVpnServiceStatus.INITIALIZING_EPC);
            Interrogation interrogation = await logonAgent.GetInterrogation();
            if (interrogation == null)
            {
                logger.LogError(TAG, "Failed to retrieve interrogation.");
                StopSession();
            }
            else if (interrogation.dependence_file == null)
            {
                SetVpnServiceStatus(AvVpnServiceStatus.VERIFYING_EPC);
                await DoInterrogation(false, interrogation);
            }
            else if (await CheckUpdates(interrogation.dependence_file) == DialogResult.No)
            {
                // The plain interrogation is used when there is no zone literal list, when neither
                // agent path is set, or when no literal needs the advanced agent. Only otherwise
                // is the agent installed first.
                if (interrogation.zone_interrogation_list == null || ((string.IsNullOrWhiteSpace(interrogation.dependence_file.advanced_epc_agent) && string.IsNullOrWhiteSpace(interrogation.dependence_file.opswat_agent)) || !IsAdvancedEpcLiteralsConfigured(interrogation)))
                {
                    SetVpnServiceStatus(AvVpnServiceStatus.VERIFYING_EPC);
                    logger.LogInfo(TAG, "Running System Interrogation ...");
                    await DoInterrogation(false, interrogation);
                }
                else
                {
                    string agentType = null;
                    string agentPath = null;
                    // When both agent paths are set, the first one wins.
                    if (!string.IsNullOrWhiteSpace(interrogation.dependence_file.advanced_epc_agent))
                    {
                        agentType = "AdvancedEPC";
                        agentPath = interrogation.dependence_file.advanced_epc_agent;
                    }
                    else
                    {
                        agentType = "OPSWAT";
                        agentPath = interrogation.dependence_file.opswat_agent;
                    }

                    var advEpcAgent = await logonAgent.GetAgent(agentType);
                    if (advEpcAgent != null)
                    {
                        AdvancedEpcAgent advancedEpc = new AdvancedEpcAgent();
                        // The interrogation still runs after a failed agent lookup or install,
                        // because nothing below checks the outcome.
                        if (advancedEpc.IsInstallRequired(advEpcAgent.versions.windows))
                        {
                            SetVpnServiceStatus(AvVpnServiceStatus.INSTALLING_EPC);
                            logger.LogDebug(TAG, "Advanced EPC installation is required.");
                            await advancedEpc.Install(logonAgent, agentPath);
                        }
                    }

                    SetVpnServiceStatus(AvVpnServiceStatus.VERIFYING_EPC);
                    logger.LogInfo(TAG, "Running System Interrogation ...");
                    await DoInterrogation(false, interrogation);
                }
            }
        }

        /// <summary>
        /// Returns true at the first literal whose key parses, ignoring case, to a LiteralType that
        /// Zone classifies as a zone-server or device literal. Keys that do not parse are skipped,
        /// and an empty list returns false.
        /// </summary>
        private bool IsAdvancedEpcLiteralsConfigured(Interrogation interrogation)
        {
            foreach (Interrogation_Literal literal in interrogation.zone_interrogation_list)
            {
                if (Enum.TryParse(literal.key, true, out LiteralType literalKey))
                {
                    if (Zone.IsZoneServerLiteral(literalKey) || Zone.IsDeviceLiteral(literalKey)) { return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the system interrogation and posts it. isRecur separates the first run, which goes
        /// on to device registration or the connection state, from timer-driven reruns, which only
        /// refresh intervals or end the session. A null result or a LOGOUT, DENY or REMEDIATE
        /// command stops the session, and the sessionState value is null in legacy mode.
        /// </summary>
        private async Task DoInterrogation(bool isRecur, Interrogation interrogation)
        {
            // A fresh source on every run, including reruns, so StopSession cancels whichever run
            // is current.
            epcTask = new CancellationTokenSource();
            SystemInterrogator interrog = new SystemInterrogator(interrogation);
            InterrogationResponse interrogationResponse = interrog.Run(isRecur, epcTask.Token);
            // A cancelled run returns without posting, so the server does not receive partial
            // results.
            if (epcTask != null && epcTask.IsCancellationRequested) { return; }
            var result = await logonAgent.PostInterrogation(interrogationResponse);
            InterrogationResult ir = result.Item1;
            System.Net.HttpStatusCode statusCode = result.Item2;
            logger.LogDebug(TAG, string.Format("PostInterrogation Status: {0}", statusCode));
            if (ir == null)
            {
                logger.LogError(TAG, "Failed to retrieve post interrogation response.");
                if (isRecur)
                {
                    // A 503 on a rerun is retried: the agent is switched to the GTOService host if
                    // one is set, and the timer fires again in 5 seconds before returning to the
                    // normal period.
                    if (statusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                    {
                        logger.LogWarn(TAG, "Failed to retrieve post interrogation response, retrying in 5 seconds ...");
                        if (!string.IsNullOrWhiteSpace(context.AppState.Options.GTOService))
                        {
                            logonAgent.Location = new Uri(string.Format("https://{0}{1}", context.AppState.Options.GTOService, logon.location));
                        }
                        epcUpdateTimer.Change(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(epcUpdateInterval));
                    }
                    else
                    {
                        // 400 and 404 on a rerun are reported as an expired session, and any other
                        // failure as termination due to system changes.
                        if (statusCode == System.Net.HttpStatusCode.BadRequest || statusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            agentStatus.sessionState = context.AppState.Options.LegacyMode ? null : "expired";
                            ShowErrorDialog(Strings.EVPN_Error_SessionExpired);
                        }
                        else
                        {
                            agentStatus.sessionState = context.AppState.Options.LegacyMode ? null : "terminated";
                            ShowErrorDialog(Strings.ERROR_TERM_SYSCHANGES);
                        }
                        StopSession();
                    }
                }
                else
                {
                    // A failed first run is reported as denied.
                    agentStatus.sessionState = context.AppState.Options.LegacyMode ? null : "denied";
                    ShowErrorDialog(Strings.ERROR_FAILED_SYSCAPS);
                    StopSession();
                }
            }
            else
            {
                if (ir.zoneCommand.Equals("LOGOUT"))
                {
                    // LOGOUT on a rerun means terminated, and on the first run it means denied.
                    agentStatus.sessionState = context.AppState.Options.LegacyMode ? null : isRecur ? "terminated" : "denied";
                    StopSession();
                    ShowErrorDialog(isRecur ? Strings.ERROR_TERM_SYSCHANGES : Strings.ERROR_FAILED_SYSCAPS);
                }
                else if (ir.zoneCommand.Equals("DENY"))
                {
                    agentStatus.sessionState = context.AppState.Options.LegacyMode ? null : "denied";
                    StopSession();
                    ShowErrorDialog(Strings.ERROR_FAILED_SYSCAPS);
                }
                else if (ir.zoneCommand.Equals("REMEDIATE"))
                {
                    StopSession();
                }
                else
                {
                    // Reruns refresh both values as well. InactivityTimerCallback reads
                    // inactivityTimeout on every tick, so a new value takes effect without
                    // rescheduling.
                    epcUpdateInterval = ir.epcUpdateInterval;
                    inactivityTimeout = ir.inactivityTimeout;
                    if (epcUpdateInterval > 0) 
                    {
                        logger.LogDebug(TAG, string.Format("RecurEPC Interval:[{0} seconds]", epcUpdateInterval));
                        // The timer is created once per session. Later interval changes reach it
                        // only through the 503 retry, which passes the current epcUpdateInterval
                        // as the period.
                        if (epcUpdateTimer == null) { 
                            logger.LogDebug(TAG, "Starting new RecurEPC Timer ...");
                            // The timer state is the original Interrogation, so every rerun uses
                            // the same interrogation definition.
                            epcUpdateTimer = new Timer(EpcUpdateTimerCallback, interrogation, TimeSpan.FromSeconds(epcUpdateInterval), TimeSpan.FromSeconds(epcUpdateInterval)); 
                        }
                    }
                    else
                    {
                        logger.LogInfo(TAG, "REPC not enabled");
                        // A rerun that reports 0 disposes the timer from inside its own callback,
                        // which ends the recurring runs.
                        ResetEpcUpdateTimer();
                    }
                    if (!isRecur) 
                    {
                        // Both registration states show the dialog, and re-registration also sets
                        // the balloon-tip flag.
                        if (ir.registerDeviceState == RegisterDeviceState.PDA_MUST_REGISTER || ir.registerDeviceState == RegisterDeviceState.PDA_RE_REGISTER)
                        {
                            await ShowPDADialog(ir.dataPrivacyWarning, ir.registerDeviceState == RegisterDeviceState.PDA_RE_REGISTER);
                        }
                        else
                        {
                            await GetConnectionState();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// async void for the Timer callback. Exceptions are caught here so they do not end the
        /// process.
        /// </summary>
        public async void EpcUpdateTimerCallback(object state) {
            logger.LogInfo(TAG, "Running Recurring Interrogation ...");
            try
            {
                // state is the Interrogation object given to the Timer constructor in
                // DoInterrogation.
                await DoInterrogation(true, (Interrogation)state);
            }
            catch (Exception e) { logger.LogError(TAG, e.Message); }
        }

        /// <summary>
        /// Shows the device authorization form modally over the stored owner window. An OK result
        /// counts as accepted and any other result as declined. The report runs on the thread pool
        /// but is awaited inside the using block, so the form is disposed only after it finishes.
        /// </summary>
        private async Task ShowPDADialog(string dataPrivacyWarning, bool showBalloonTip)
        {
            DialogResult result;
            using (DeviceAuthorizationForm form = new DeviceAuthorizationForm(dataPrivacyWarning, showBalloonTip))
            {
                result = form.ShowDialog(window);
                await Task.Run(async () => { 
                    await NotifyOnDeviceAuthorization(result == DialogResult.OK); 
                });
            }
        }

        /// <summary>
        /// Reports the user's choice to the server without checking the reply. Acceptance continues
        /// to the connection state, and refusal stops the session.
        /// </summary>
        private async Task NotifyOnDeviceAuthorization(bool status)
        {
            logger.LogInfo(TAG, "NotifyOnDeviceAuthorization" + (status ? "Accepted" : "Declined"));
            RegisterDeviceResult result = new RegisterDeviceResult
            {
                registerDeviceResult = status
            };
            await logonAgent.RegisterDeviceResult(result);
            if (status)
            {
                await GetConnectionState();
            }
            else
            {
                logger.LogError(TAG, "Device authorization declined.");
                StopSession();
            }
        }

        /// <summary>
        /// Stores the connection state on the field, where InstallConnectTunnel later reads it. A
        /// null state stops the session and reports a capacity failure.
        /// </summary>
        private async Task GetConnectionState() {
            var result = await logonAgent.GetConnectionState();
            connectionState = result.Item1;
            System.Net.HttpStatusCode statusCode = result.Item2;
            logger.LogDebug(TAG, string.Format("ConnectionState Status: {0}", statusCode));
            if (connectionState == null)
            {
                logger.LogError(TAG, "Failed to retrieve connection state.");
                StopSession();
                ShowErrorDialog(Strings.ERROR_AUTH_CAPACITY_FAILURE);
            }
            else 
            {
                await NotifyOnConnectionState(connectionState);
            }
        }

        /// <summary>
        /// Continues the connect path into StartAgents.
        /// </summary>
        private async Task NotifyOnConnectionState(ConnectionState connectionState)
        {
            await StartAgents();
        }

        /// <summary>
        /// Returns No when there is no update information, when no update is needed, or when an
        /// update failed, so the caller goes on to interrogation. A successful update ends the
        /// process. A declined prompt stops the session and returns Cancel.
        /// </summary>
        private async Task<DialogResult> CheckUpdates(Dependence_File dependence_file)
        {
            DialogResult result = DialogResult.No;
            var semAgent = await logonAgent.GetAgent("SEM");
            if (semAgent != null)
            {
                UpdateAgent semUpdateAgent = new UpdateAgent();
                // With semUpdateAlways set, the installed version is compared with the server's
                // latest Windows version; otherwise it is compared with the threshold version.
                if (semUpdateAgent.IsUpdateRequired(dependence_file.semUpdateAlways ? semAgent.versions.windows : dependence_file.semThresholdVersion)) 
                {
                    logger.LogDebug(TAG, "Latest version of SEM available.");
                    if (dependence_file.semNotifyUser)
                    {
                        logger.LogDebug(TAG, "Update set to \"Required\", User must accept updates in order to connect.");
                        string title = string.Format(Strings.UPGRADE_MESSAGE_TITLE, Util.GetAppTitle());
                        string message = string.Format(Strings.UPGRADE_MESSAGE_SOFTWARE_UPDATE_REQUIRED, Util.GetAppTitle(), semAgent.versions.windows);
                        // The OKCancel box can only return OK or Cancel, and only OK proceeds to
                        // the update.
                        result = MessageBox.Show(message, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                    }
                    else
                    {
                        logger.LogDebug(TAG, "Update set to \"Forced\", Updates are required and user is not prompted.");
                        // Without a user prompt, Yes marks the update as forced.
                        result = DialogResult.Yes;
                    }

                    if (result == DialogResult.OK || result == DialogResult.Yes)
                    {
                        logger.LogDebug(TAG, "User accepted SEM update, proceeding with update ...");
                        SetVpnServiceStatus(AvVpnServiceStatus.UPDATING);
                        if (await semUpdateAgent.Update(logonAgent, "/postauthI/SecureEndpointManager.exe", context.AppState.Options))
                        {
                            Environment.Exit(0);
                        }
                        else
                        {
                            result = DialogResult.No;
                        }
                    }
                    else
                    {
                        logger.LogError(TAG, "User cancelled SEM update, disconnecting session ...");
                        StopSession(false);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Starts each configured access agent that matches a known name, then calls OnConnected
        /// even when no agent is configured or agentless mode is on. Unknown agent names are
        /// ignored.
        /// </summary>
        private async Task StartAgents()
        {
            // GTOService takes precedence over Server as the agents' endpoint.
            string server = !string.IsNullOrWhiteSpace(context.AppState.Options.GTOService) ? context.AppState.Options.GTOService : context.AppState.Options.Server;
            int port = 443;
            // A trailing ":port" is split off unless the whole value is bracketed. For example
            // "host:8443" gives "host" and 8443, "host" keeps 443, "[addr]" is left whole, and
            // "[addr]:8443" splits at the last colon. The text after the last colon must be
            // numeric for Convert.ToInt32.
            if (!server.StartsWith("[") || !server.EndsWith("]"))
            {
                int lastIndex = server.LastIndexOf(":");
                if (lastIndex > -1)
                {
                    port = Convert.ToInt32(server.Substring(lastIndex + 1));
                    server = server.Substring(0, lastIndex);
                }
            }
            List<Agent> agents = await logonAgent.GetAgents();
            if (agents == null || agents.Count == 0)
            {
                logger.LogInfo(TAG, "Access agents are not configured in the community.");
            }
            else if (context.AppState.Options.AgentlessMode)
            {
                logger.LogInfo(TAG, "Access agents are not activated in agentless mode.");
            }
            else
            {
                foreach (var accessAgent in agents)
                {
                    if (accessAgent.agentName.Equals("OnDemand", StringComparison.OrdinalIgnoreCase))
                    {
                        List<PortMapping> portMappings = await logonAgent.GetPortMappings();
                        agentStatus.epcState = "activating_agents";
                        // logon is non-null here, because this path is reached only through
                        // ResumeSession's logon branch.
                        onDemandProxy = new OnDemandProxy(context, server, port, logon.logonid, portMappings);
                        onDemandProxy.Start();
                        agentStatus.odpStatus = "1";
                        agentStatus.odpServiceList = onDemandProxy.GetServiceList();
                    }
                    else if (accessAgent.agentName.Equals("NGC", StringComparison.OrdinalIgnoreCase))
                    {
                        ConnectTunnelAgent ctAgent = new ConnectTunnelAgent();
                        if (ctAgent.IsInstallRequired(accessAgent.versions.windows))
                        {
                            logger.LogDebug(TAG, "Latest version of CT available.");
                            agentStatus.epcState = "installing_agents";
                            // The installer suffix is "X" on Arm64, "64" on other 64-bit systems,
                            // and empty otherwise, for example "/postauthNGC/MCTSetup64.exe".
                            string arch = Util.IsArm64() ? "X" : Environment.Is64BitOperatingSystem ? "64" : "";
                            await ctAgent.Install(logonAgent, "/postauthNGC/MCTSetup" + arch + ".exe", accessAgent.versions.windows, null, null);
                        }
                        agentStatus.epcState = "activating_agents";
                        onDemandTunnel = new OnDemandTunnel(context, server, port, logon.logonid, this);
                        onDemandTunnel.Start();
                        // Blocks this thread for up to 60 seconds on the named start event.
                        // NotifyOnMessage pulses it once the tunnel reports status 0 or 1 while
                        // epcState is "activating_agents".
                        EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, "SeltaVan.Start");
                        eventWaitHandle.WaitOne(TimeSpan.FromSeconds(60));
                    }
                    else if (accessAgent.agentName.Equals("ACCAgent", StringComparison.OrdinalIgnoreCase))
                    {
                        // When the agent list carries no version, the version text is read from a
                        // file on the configured server. Its content is used unchanged as the
                        // Windows version.
                        if (accessAgent.versions == null)
                        {
                            var result = await logonAgent.GetContent("https://" + context.AppState.Options.Server + "/postauthACC/acc.ver", false);
                            string content = result.Item1;
                            System.Net.HttpStatusCode statusCode = result.Item2;
                            logger.LogDebug(TAG, string.Format("CC Version Status: {0}", statusCode));
                            accessAgent.versions = new Versions { windows = content };
                        }
                        cacheCleaner = new CacheCleanerAgent();
                        if (cacheCleaner.IsInstallRequired(accessAgent.versions.windows)) 
                        {
                            logger.LogDebug(TAG, "Latest version of CC available.");
                            await cacheCleaner.Install(logonAgent, "/postauthACC/CacheCleaner.zip");
                        }
                        // ccState is set only when the cache cleaner reports a successful start.
                        if (await cacheCleaner.Start(logonAgent, "/postauthACC/cc.ini"))
                        {
                           agentStatus.ccState = "cc_activated";
                        }
                    }
                }
            }
            OnConnected();
            // In legacy mode the final agent state is pushed once the connection is complete.
            if (context.AppState.Options.LegacyMode)
            {
                await logonAgent.UpdateStatus(agentStatus);
            }
        }

        /// <summary>
        /// Every state transition publishes its display text to AppState.Status through this
        /// method.
        /// </summary>
        private void SetVpnServiceStatus(AvVpnServiceStatus status)
        {
            context.AppState.Status = status.ToFriendlyString();
        }

        /// <summary>
        /// Called for each browser request. It records the time for the idle check and refreshes
        /// the proxy service list. For the tunnel, the named status event is created before stats
        /// are requested, so the reply from NotifyOnMessage can release the wait of up to 5
        /// seconds.
        /// </summary>
        public void RequestStats()
        {
            logger.LogInfo(TAG, "RequestStats() ...");
            browserRequestTime = DateTime.Now; // Update the last request time
            if (onDemandProxy != null)
            {
                agentStatus.odpServiceList = onDemandProxy.GetServiceList();
            }
            if (onDemandTunnel != null)
            {
                using EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, "SeltaVan.Status");
                onDemandTunnel.RequestStats();
                eventWaitHandle.WaitOne(5000);
            }
        }

        /// <summary>
        /// A connected tunnel ("1") takes priority and answers with stub entries. An active proxy
        /// adds the mapping itself. In every other case stubs are returned.
        /// </summary>
        public void AddDynamicPortMap(PortMapping portMapping, string pipeName)
        {
            if (onDemandTunnel != null && agentStatus.odtConnectionStatus.Equals("1"))
            {
                logger.LogWarn(TAG, "OnDemand Tunnel is active, skipping portmap ...");
                SendPortMapStub(portMapping, pipeName);
            }
            else if (onDemandProxy != null && agentStatus.odpStatus.Equals("1"))
            {
                logger.LogDebug(TAG, "OnDemand Proxy is active, adding portmap ...");
                onDemandProxy.AddDynamicPortMap(portMapping, pipeName);
            }
            else
            {
                logger.LogWarn(TAG, "OnDemand Proxy is inactive, skipping portmap ...");
                SendPortMapStub(portMapping, pipeName);
            }
        }

        /// <summary>
        /// Replies on the named pipe with a JSON array holding each service's remote address and
        /// port. Two services give a two-element array, and a null mapping or a mapping with no
        /// services gives "[]".
        /// </summary>
        private void SendPortMapStub(PortMapping portMapping, string pipeName)
        {
            List<Local> stubs = new List<Local>();
            if (portMapping != null && portMapping.services != null)
            {
                foreach (var svc in portMapping.services)
                {
                    Local stub = new Local
                    {
                        address = svc.remote.address,
                        port = svc.remote.port
                    };
                    stubs.Add(stub);
                }
            }
            AccessAgent.SendMessage(pipeName, JsonConvert.SerializeObject(stubs));
        }

        /// <summary>
        /// Installs or confirms the tunnel client. ctInstallState moves from "installing" to
        /// "completed" or "failed", or is set straight to "installed" when no install is needed. In
        /// legacy mode each change is pushed to the server.
        /// </summary>
        public async Task InstallConnectTunnel()
        {
            var ctAgent = await logonAgent.GetAgent("ConnectTunnel");
            if (ctAgent != null)
            {
                ConnectTunnelAgent agent = new ConnectTunnelAgent();
                if (agent.IsInstallRequired(ctAgent.versions.windows))
                {
                    logger.LogDebug(TAG, "Latest version of CT available.");
                    agentStatus.ctInstallState = "installing";
                    if (context.AppState.Options.LegacyMode)
                    {
                        await logonAgent.UpdateStatus(agentStatus);
                    }

                    var result = await logonAgent.GetBranding("checksum");
                    System.Net.HttpStatusCode statusCode = result.Item2;
                    logger.LogDebug(TAG, string.Format("Branding Checksum Status: {0}", statusCode));
                    // Item1 of the branding result is a file path, since its checksum text is read
                    // from disk. Custom branding is downloaded only when that checksum calls for
                    // an update.
                    if (statusCode == System.Net.HttpStatusCode.OK) 
                    { 
                        BrandingAgent branding = new BrandingAgent();
                        if (branding.IsUpdateRequired(System.IO.File.ReadAllText(result.Item1)))
                        {
                            logger.LogDebug(TAG, "Branding installation is required.");
                            result = await logonAgent.GetBranding("custom");
                            statusCode = result.Item2;
                            logger.LogDebug(TAG, string.Format("Branding Custom Status: {0}", statusCode));
                            if (statusCode == System.Net.HttpStatusCode.OK) { branding.Update(result.Item1); }
                        }
                    }

                    string arch = Util.IsArm64() ? "X" : Environment.Is64BitOperatingSystem ? "64" : "";
                    // The server passed to the installer comes from the AppRequest options,
                    // together with the stored connectionState.
                    bool status = await agent.Install(logonAgent, "/postauthNGC/MCTSetup" + arch + ".exe", ctAgent.versions.windows, context.AppState.AppRequest.Options.Server, connectionState);
                    agentStatus.ctInstallState = status ? "completed" : "failed";
                    if (context.AppState.Options.LegacyMode)
                    {
                        await logonAgent.UpdateStatus(agentStatus);
                    }
                }
                else
                {
                    agentStatus.ctInstallState = "installed";
                    if (context.AppState.Options.LegacyMode)
                    {
                        await logonAgent.UpdateStatus(agentStatus);
                    }
                }
            }
        }

        /// <summary>
        /// Tunnel listener callback. It copies the tunnel's reported fields into the shared status,
        /// pulses the start event during agent activation, and pulses the status event that
        /// RequestStats may be waiting on. Set followed by Reset on a manual-reset event releases
        /// the threads already waiting without leaving it signalled.
        /// </summary>
        public void NotifyOnMessage(AgentStatus response)
        {
            if (agentStatus != null && response != null)
            {
                agentStatus.odtConnectionStatus = response.odtConnectionStatus;
                agentStatus.odtClientVersion = response.odtClientVersion;
                agentStatus.odtIpAddress = response.odtIpAddress;
                agentStatus.odtRedirectionMode = response.odtRedirectionMode;
                agentStatus.odtConnectionName = response.odtConnectionName;
                agentStatus.odtSessionLength = response.odtSessionLength;
                agentStatus.odtBytesTransferred = response.odtBytesTransferred;
                agentStatus.odtConnectionErrorString = response.odtConnectionErrorString;

                if (agentStatus.epcState.Equals("activating_agents"))
                {
                    // odtConnectionStatus must be numeric here. For example "1" or "0" releases
                    // StartAgents, while "2" leaves it waiting until its 60-second timeout.
                    int status = int.Parse(response.odtConnectionStatus);
                    if (status == 0 || status == 1)
                    {
                        if (EventWaitHandle.TryOpenExisting("SeltaVan.Start", out EventWaitHandle eventWaitHandle))
                        {
                            eventWaitHandle.Set();
                            eventWaitHandle.Reset();
                        }
                    }
                }
            }
            // TryOpenExisting returns false when no RequestStats call currently holds the named
            // event, and then nothing is signalled.
            if (EventWaitHandle.TryOpenExisting("SeltaVan.Status", out EventWaitHandle eventWaitHandle2))
            {
                eventWaitHandle2.Set();
                eventWaitHandle2.Reset();
            }
            // In legacy mode the merged status is pushed on the thread pool without waiting.
            if (context.AppState.Options.LegacyMode)
            {
                Task.Run(async () => { await logonAgent.UpdateStatus(agentStatus); });
            }
        }
    }
}
