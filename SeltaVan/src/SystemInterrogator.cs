namespace SeltaVan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Principal;
    using System.Management;
    using System.Threading;

    /// <summary>
    /// For local endpoint interrogation of a specified zone
    /// </summary>
    public class SystemInterrogator
    {
        //calling class
        private static readonly string TAG = "SystemInterrogator";

        //logger instance
        private readonly Logger logger = Logger.Instance;

        /// <summary>
        /// For local endpoint interrogation of the zone specified
        /// </summary>
        private readonly Interrogation interrogation;

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemInterrogator"/> class.
        /// </summary>
        /// <param name="interrogation">Interrogation object</param>
        public SystemInterrogator(Interrogation interrogation)
        {
            this.interrogation = interrogation;
        }

        /// <summary>
        /// Runs the local endpoint interrogation of the zone
        /// </summary>
        /// <returns>Interrogation response with client info and evaluation results</returns>
        public InterrogationResponse Run(bool isRecur, CancellationToken cancellationToken)
        {
            // Client info is filled in before the literal check, so even a zone without literals
            // reports device identity. type is the enum member's name: RECURRING_EPC for recurring
            // runs, otherwise EPC. user is the lower-cased privilege name, such as
            // "administrator".
            InterrogationResponse response = new InterrogationResponse()
            {
                type = isRecur ? nameof(EvaluationRequestType.RECURRING_EPC) : nameof(EvaluationRequestType.EPC),
                client_info = new Client_Info()
                {
                    client_type = Util.GetClientType().ToString(),
                    equipmentID = Util.GetDeviceID(),
                    DEVICE_SerialNumber = Util.GetSerialNumber(),
                    DEVICE_UDID = Util.GetAzureADDeviceID(),
                    userHomeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    systemDirectory = Environment.SystemDirectory,
                    user = (IsAdministrator() ? UserPrivilege.Administrator : UserPrivilege.Standard).ToString().ToLower()
                }
            };

            // With no literal list, EvaluateBegin and EvaluateEnd never run and interrogation_info
            // stays null.
            if (interrogation.zone_interrogation_list == null)
            {
                return response;
            }

            logger.LogDebug(TAG, string.Format("Si count[{0}]", interrogation.zone_interrogation_list.Count));
            Evaluator evaluator = new Evaluator(Util.IsEpcLogging());
            evaluator.EvaluateBegin();

            response.interrogation_info = new Dictionary<string, Interrogation_Info>();
            foreach (Interrogation_Literal literal in interrogation.zone_interrogation_list)
            {
                // Cancellation is only checked between literals. Results gathered so far are still
                // returned, and EvaluateEnd still runs.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                Interrogation_Info evaluation;
                // For duplicate ids, a later literal is evaluated only if the earlier result
                // failed, and then it replaces that result. Once an id succeeds, later literals
                // with that id are skipped. A null id throws here.
                if (!response.interrogation_info.TryGetValue(literal.id, out evaluation) || evaluation.result == false) {
                    evaluation = evaluator.Evaluate(literal);
                    if (response.interrogation_info.ContainsKey(literal.id))
                    {
                        response.interrogation_info[literal.id] = evaluation;
                    }
                    else
                    {
                        response.interrogation_info.Add(literal.id, evaluation);
                    }
                }
            }
            evaluator.EvaluateEnd();

            return response;
        }

        /// <summary>
        /// Determines whether the current agent is running with admin privileges
        /// </summary>
        /// <returns>True, if the agent is running with admin privileges else false</returns>
        private bool IsAdministrator()
        {
            // This checks the process token, so an administrator account running without elevation
            // can report false.
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
