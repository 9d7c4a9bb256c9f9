namespace LogGrabConfigLib
{
    /// <summary>
    /// Serialized to and from JSON by property name, so renaming a property breaks existing files.
    /// </summary>
    public class LogConfig
    {
        /// <summary>
        /// Location Identification
        /// </summary>
        public string LocationId { get; set; }

        /// <summary>
        /// MAC Address of Computer to send
        /// </summary>
        public string ComputerId { get; set; }

        public bool IsTestMode { get; set; }
    }
}
