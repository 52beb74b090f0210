namespace SeltaVan
{
    public class RegisterDeviceResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the device registration was successfull or not
        /// </summary>
        public bool registerDeviceResult { get; set; }

        /// <summary>
        /// Converts to string representation
        /// </summary>
        /// <returns>Register Device result string</returns>
        public override string ToString()
        {
            // Prints the flag as True or False inside brackets.
            return $"registerDeviceResult:[{registerDeviceResult}]";
        }
    }
}
