using System.Collections.Generic;

namespace SeltaVan
{
    public class Logon
    {
        public bool subauthenticate { get; set; }

        public string logonid { get; set; }

        public string location { get; set; }

        public override string ToString()
        {
            return $"subauthenticate:[{subauthenticate}] logonid:[{logonid}] location:[{location}]";
        }
    }

    /// <summary>
    /// The gateway's reply to a logoff.
    /// </summary>
    public class ELogon
    {
        public string message { get; set; }

        public override string ToString()
        {
            return $"message:[{message}]";
        }
    }

    public class Realm
    {
        public string name { get; set; }

        public override string ToString()
        {
            return $"name:[{name}]";
        }
    }

    public class AuthReply
    {
        public List<string> responses { get; set; }

        /// <summary>
        /// The responses are secrets, so only their count is shown.
        /// </summary>
        public override string ToString()
        {
            return $"responses:[{responses?.Count}]";
        }
    }

    public class Authenticator
    {
        public string title { get; set; }

        public List<string> prompts { get; set; }

        /// <summary>
        /// Replaces each prompt by asterisks of its length, so "Password:" becomes nine asterisks.
        /// A null list stays null, and a null item in it throws.
        /// </summary>
        public void MaskPrompts()
        {
            prompts = prompts?.ConvertAll(prompt => new string('*', prompt.Length));
        }

        public override string ToString()
        {
            // A null prompts list prints as "prompts:[]".
            return $"title:[{title}] prompts:[{(prompts != null ? string.Join(", ", prompts) : "")}]";
        }
    }

    public static class I18NConstants
    {
        public const string IDS_AUTHENTICATION_TITLE_OTP_REGISTER = "IDS_AUTHENTICATION_TITLE_OTP_REGISTER";
        public const string IDS_AUTHENTICATION_TITLE_OTP_REG_SUCC = "IDS_AUTHENTICATION_TITLE_OTP_REG_SUCC";
    }

    public class TunnelConnection
    {
        public string name { get; set; }

        public override string ToString()
        {
            return $"name:[{name}]";
        }
    }

    public class Totp
    {
        public string secret { get; set; }

        /// <summary>
        /// The secret is not shown.
        /// </summary>
        public override string ToString()
        {
            // A null or empty secret prints as "secret:[]" and any other as four asterisks, so not
            // even its length shows.
            return $"secret:[{(string.IsNullOrEmpty(secret) ? "" : "****")}]";
        }
    }
}
