/*
 * Answers a requested set of client capabilities. Each key of the dictionary given to the
 * constructor is looked up in a fixed table of client facts. When it is found, the key and its
 * answer go into a new result dictionary. Only the keys are read, never the values. Unknown keys
 * are dropped, so the result holds a subset of the requested keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SeltaVan
{
    public class MicroInterrogator
    {
        /// <summary>
        /// Holds the caller's dictionary itself; Run reads only its keys.
        /// </summary>
        private readonly Dictionary<string, object> micro_interrogation_list;

        public MicroInterrogator(Dictionary<string, object> mi)
        {
            this.micro_interrogation_list = mi;
        }

        /// <summary>
        /// deviceMode only affects the "nonInteractiveClient" answer.
        /// </summary>
        public Dictionary<string, object> Run(bool deviceMode)
        {
            Dictionary<string, object> minterrogation = new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> pair in this.micro_interrogation_list)
            {
                object obj = null;
                // Answers mix booleans and strings. Other platforms are always false and "win" is
                // always true.
                switch (pair.Key)
                {
                    case "android":
                        obj = false;
                        break;
                    case "arm64":
                        obj = Util.IsArm64();
                        break;
                    case "captchaCapable":
                        // Only the EXTRAWEB client type reports CAPTCHA support, while
                        // "modernTunnelClient" below is true only for CT.
                        obj = Util.GetClientType() == ClientType.EXTRAWEB;
                        break;
                    case "chromeos":
                        obj = false;
                        break;
                    case "dynamicExclusions":
                        obj = true;
                        break;
                    case "ios":
                        obj = false;
                        break;
                    case "linux":
                        obj = false;
                        break;
                    case "mac":
                        obj = false;
                        break;
                    case "mobileConnect":
                        obj = false;
                        break;
                    case "modernTunnelClient":
                        obj = Util.GetClientType() == ClientType.CT;
                        break;
                    case "nonInteractiveClient":
                        obj = deviceMode;
                        break;
                    case "osxlion":
                        obj = false;
                        break;
                    case "pda":
                        obj = false;
                        break;
                    case "platform":
                        obj = "Windows";
                        break;
                    case "qrcodeCapable":
                        obj = true;
                        break;
                    case "userAgent":
                        obj = "PritaVio " + Util.GetAppName(false);
                        break;
                    case "userLocale":
                        // Yields a two-letter code, for example "en" for en-US.
                        obj = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                        break;
                    case "win":
                        obj = true;
                        break;
                    case "x64":
                        // An ARM64 machine with a 64-bit OS gets false here, so "arm64" and "x64"
                        // are never both true.
                        obj = (!Util.IsArm64() && Environment.Is64BitOperatingSystem);
                        break;
                }
                // Every case sets a non-null value, so only keys without a case are skipped.
                if (obj != null)
                {
                    // Source keys are unique, so Add cannot hit a duplicate.
                    minterrogation.Add(pair.Key, obj);
                }
            }
            return minterrogation;
        }
    }
}
