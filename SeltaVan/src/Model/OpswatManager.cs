/*
 * Evaluates device posture checks through a COM object created from a fixed CLSID. Init creates
 * the object lazily on the first evaluation and uses AdvancedEpcAgent's version to decide whether
 * the two V4 checks are allowed. EvaluateOpswat parses the literal's key into a LiteralType and
 * dispatches to the matching check. UnInit ends the COM session and resets the state, so the next
 * evaluation initializes again.
 */
using System;
using System.Runtime.InteropServices;

using epcwrapperLib;

namespace SeltaVan.Model
{
    public class OpswatManager
    {

        private static readonly string TAG = "OpswatManager";

        /// <summary>
        /// Minimum agent version that enables the AM4 and PFW4 checks.
        /// </summary>
        private static readonly string V4Version = "17.09.04.09";

        private OpswatWrapper opswatWrapper;
        private bool inited = false;
        private bool initedV4 = false;

        private readonly bool epcLogging;
        private readonly Logger logger = Logger.Instance;

        public OpswatManager(bool epcLogging)
        {
            this.epcLogging = epcLogging;
        }

        /// <summary>
        /// Repeated calls do nothing once initialized. If COM creation fails, the method returns
        /// false and tries again on the next call.
        /// </summary>
        private bool Init()
        {
            if (!inited)
            {
                try
                {
                    var uid = new Guid("6F254038-67F0-4388-973B-91CE0EBF3B24");
                    opswatWrapper = (OpswatWrapper)Activator.CreateInstance(Marshal.GetTypeFromCLSID(uid));
                    EpcLogDebug("OpswatWrapper Inited");
                    // inited is set before the version lookup, so a COMException from
                    // AdvancedEpcAgent leaves the wrapper usable with initedV4 still false.
                    inited = true;

                    AdvancedEpcAgent advancedEpcAgent = new AdvancedEpcAgent();
                    string version = advancedEpcAgent.GetCurrentVersion();
                    if (Version.TryParse(version, out Version v1))
                    {
                        Version v2 = new Version(V4Version);
                        initedV4 = v1 >= v2;
                    }
                }
                catch (COMException e)
                {
                    logger.LogError(TAG, $"OpswatWrapper Init Error<{e.ErrorCode:X}>");
                }
            }

            EpcLogDebug($"inited[{inited}]");
            return inited;
        }

        public void UnInit()
        {
            if (inited)
            {
                try
                {
                    // The state is reset below even if this call throws.
                    opswatWrapper.EvaluateOPSWATEND();
                }
                catch (COMException e)
                {
                    logger.LogError(TAG, e);
                }
                opswatWrapper = null;
                inited = false;
                EpcLogDebug("OpswatWrapper DeInited");
            }
        }

        private void EpcLogDebug(string msg)
        {
            if (epcLogging)
            {
                logger.LogDebug(TAG, msg);
            }
        }

        private bool EvaluateOpswatAv(Interrogation_Literal literal)
        {
            // Because of short-circuiting, a failed Init skips the check and yields false.
            return Init() && opswatWrapper.EvaluateOPSWATAV(literal.values);
        }

        private bool EvaluateOpswatPfw(Interrogation_Literal literal)
        {
            return Init() && opswatWrapper.EvaluateOPSWATPFW(literal.values);
        }

        private bool EvaluateOpswatAs(Interrogation_Literal literal)
        {
            return Init() && opswatWrapper.EvaluateOPSWATAS(literal.values);
        }

        private bool EvaluateOpswatAm4(Interrogation_Literal literal)
        {
            return Init() && initedV4 && opswatWrapper.EvaluateOPSWATAM4(literal.values);
        }

        private bool EvaluateOpswatPfw4(Interrogation_Literal literal)
        {
            return Init() && initedV4 && opswatWrapper.EvaluateOPSWATPFW4(literal.values);
        }

        public Interrogation_Info EvaluateOpswat(Interrogation_Literal literal)
        {
            Interrogation_Info outInfo = new Interrogation_Info();
            // Parsing ignores case, so "opswatav" matches OPSWATAV. IsDefined rejects numeric keys
            // such as "99" that parse to undefined values. An unmatched key leaves result at the
            // new Interrogation_Info's default.
            if (Enum.TryParse(literal.key, true, out LiteralType type) && Enum.IsDefined(typeof(LiteralType), type))
            {
                switch (type)
                {
                    case LiteralType.OPSWATAV:
                        outInfo.result = EvaluateOpswatAv(literal);
                        break;
                    case LiteralType.OPSWATPFW:
                        outInfo.result = EvaluateOpswatPfw(literal);
                        break;
                    case LiteralType.OPSWATAS:
                        outInfo.result = EvaluateOpswatAs(literal);
                        break;
                    case LiteralType.OPSWATAM4:
                        outInfo.result = EvaluateOpswatAm4(literal);
                        break;
                    case LiteralType.OPSWATPFW4:
                        outInfo.result = EvaluateOpswatPfw4(literal);
                        break;
                    // Defined LiteralType values other than these five are only logged.
                    default:
                        logger.LogInfo(TAG, "Unhandled OESIS-LT[" + literal.key + "]");
                        break;
                }
            }
            EpcLogDebug($"found[{outInfo.result}]");

            return outInfo;
        }
    }
}
