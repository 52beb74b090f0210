namespace SeltaVan
{
    /// <summary>
    /// Zone evaluation outcome: timers, zone details, registration state and remediation links.
    /// </summary>
    public class InterrogationResult
    {
        /// <summary>
        /// Gets or sets data privacy warning text
        /// </summary>
        public string dataPrivacyWarning { get; set; }

        /// <summary>
        /// Gets or sets the epc update interval
        /// </summary>
        public int epcUpdateInterval { get; set; }

        /// <summary>
        /// Gets or sets the epc inactivity timeout
        /// </summary>
        public int inactivityTimeout { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether ct is allowed or not
        /// </summary>
        public bool is_ct_allow { get; set; }

        /// <summary>
        /// Gets or sets a value for register device state
        /// </summary>
        public RegisterDeviceState registerDeviceState { get; set; }

        /// <summary>
        /// Gets or sets the remediation links
        /// </summary>
        public RemediationResourceLink[] remediationResourceLinks { get; set; }

        /// <summary>
        /// Gets or sets session context Id
        /// </summary>
        public int sessionContextId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the tunnel client is disabled or not
        /// </summary>
        public bool tunnelClientsDisabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether zone change happened or not
        /// </summary>
        public bool zoneChanged { get; set; }

        /// <summary>
        /// Gets or sets zone command
        /// </summary>
        public string zoneCommand { get; set; }

        /// <summary>
        /// Gets or sets zone message
        /// </summary>
        public string zoneMessage { get; set; }

        /// <summary>
        /// Gets or sets zone name
        /// </summary>
        public string zoneName { get; set; }

        /// <summary>
        /// Gets or sets zone type (secured/unsecured)
        /// </summary>
        public string zoneType { get; set; }

        /// <summary>
        /// Converts to string representation
        /// </summary>
        /// <returns>Interrogation result string</returns>
        public override string ToString()
        {
            // The null check prints empty brackets for a missing links array, because string.Join
            // throws ArgumentNullException on a null sequence. sessionContextId is not included in
            // this text. Each link is formatted by RemediationResourceLink.ToString, and a null
            // array element prints as empty text.
            return $"registerDeviceState:[{registerDeviceState}] dataPrivacyWarning:[{dataPrivacyWarning}] epcUpdateInterval:[{epcUpdateInterval}] inactivityTimeout:[{inactivityTimeout}] is_ct_allow:[{is_ct_allow}] tunnelClientsDisabled:[{tunnelClientsDisabled}] remediationResourceLinks:[{(remediationResourceLinks != null ? string.Join<RemediationResourceLink>(", ", remediationResourceLinks) : "")}] zoneChanged:[{zoneChanged}] zoneCommand:[{zoneCommand}] zoneMessage:[{zoneMessage}] zoneName:[{zoneName}] zoneType:[{zoneType}]";
        }
    }

    public class RemediationResourceLink
    {
        /// <summary>
        /// Gets or sets the url
        /// </summary>
        public string url { get; set; }

        /// <summary>
        /// Gets or sets the url name
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Gets or sets the url description
        /// </summary>
        public string description { get; set; }

        /// <summary>
        /// Converts to string representation
        /// </summary>
        /// <returns>Remediation resource link string</returns>
        public override string ToString()
        {
            // Null fields concatenate as empty text, for example "URL:[] Name:[x] Description:[]".
            return "URL:[" + url + "] Name:[" + name + "] Description:[" + description + "]";
        }
    }
}
