namespace SeltaVan
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Built by SystemInterrogator.Run. interrogation_info stays null when the zone has no literal
    /// list.
    /// </summary>
    public class InterrogationResponse
    {
        /// <summary>
        /// Gets or sets the type <seealso cref="EvaluationRequestType"/>
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// Gets or sets client information
        /// </summary>
        public Client_Info client_info { get; set; }

        /// <summary>
        /// Gets or sets all the interrogation info
        /// </summary>
        public Dictionary<string, Interrogation_Info> interrogation_info { get; set; }
    }

    public class Client_Info
    {
        /// <summary>
        /// This has no NullValueHandling attribute, so it is written to the JSON even when null.
        /// </summary>
        public string client_type { get; set; }

        /// <summary>
        /// The null identifiers that follow are left out of the serialized JSON rather than written
        /// as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string equipmentID { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DEVICE_MACAddress { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DEVICE_SerialNumber { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DEVICE_UDID { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string userHomeDirectory { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string systemDirectory { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string user { get; set; }
    }

    public class Interrogation_Info
    {
        /// <summary>
        /// Gets or sets the value indicating whether the interrogation successful or not
        /// </summary>
        public bool result { get; set; }
        /// <summary>
        /// Omitted from the JSON when null, so an entry can carry only the result flag.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> value { get; set; }
    }
}
