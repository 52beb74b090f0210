namespace SeltaVan
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Payload for a zone's local interrogation: the dependence file settings plus the literals
    /// that SystemInterrogator evaluates one by one.
    /// </summary>
    public class Interrogation
    {
        /// <summary>
        /// Gets or sets dependence file
        /// </summary>
        public Dependence_File dependence_file { get; set; }

        /// <summary>
        /// Gets or sets zone local interrogation literals
        /// </summary>
        public List<Interrogation_Literal> zone_interrogation_list { get; set; }

        /// <summary>
        /// Converts to string representation
        /// </summary>
        /// <returns>Interrogation string</returns>
        public override string ToString()
        {
            // Literals are listed only when EPC logging is on and the list is not null. Otherwise
            // the brackets are left empty.
            var literalsString = Util.IsEpcLogging() && zone_interrogation_list != null ? string.Join(", ", zone_interrogation_list) : "";
            return $"Dependence File:[{dependence_file}] Interrogation Literals:[{literalsString}]";
        }
    }

    public class Dependence_File
    {
        /// <summary>
        /// Gets or sets the value indicating whether sem enabled
        /// </summary>
        public bool semUpdateAlways { get; set; }

        /// <summary>
        /// Gets or sets the value indicating whether notifying user for sem enabled
        /// </summary>
        public bool semNotifyUser { get; set; }

        /// <summary>
        /// Gets or sets the version for sem threshold
        /// </summary>
        public string semThresholdVersion { get; set; }

        /// <summary>
        /// Gets or sets the msi version of the advanced epc agent
        /// </summary>
        public string advanced_epc_agent { get; set; }

        /// <summary>
        /// Gets or sets the msi version of the opswat agent
        /// </summary>
        public string opswat_agent { get; set; }

        /// <summary>
        /// Converts to string representation
        /// </summary>
        /// <returns>Dependence file string</returns>
        public override string ToString()
        {
            return $"semUpdateAlways:[{semUpdateAlways}] semNotifyUser:[{semNotifyUser}] semThresholdVersion:[{semThresholdVersion}] advanced_epc_agent:[{advanced_epc_agent}] opswat_agent:[{opswat_agent}]";
        }
    }

    /// <summary>
    /// One check to evaluate. Its id is the key in InterrogationResponse.interrogation_info, so
    /// literals that share an id end up as a single entry.
    /// </summary>
    public class Interrogation_Literal
    {
        /// <summary>
        /// Gets or sets the ID of interrogation literal
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// Gets or sets the key of interrogation literal
        /// </summary>
        public string key { get; set; }

        /// <summary>
        /// Gets or sets the valies of interrogation literal
        /// </summary>
        public string values { get; set; }

        /// <summary>
        /// Converts to string representation
        /// </summary>
        /// <returns>Interrogation literal string</returns>
        public override string ToString()
        {
            // Null fields concatenate as empty text, so a missing key prints as "Key:[]".
            return "ID:[" + id + "] Key:[" + key + "] Values:[" + values + "]";
        }
    }
}
