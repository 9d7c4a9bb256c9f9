namespace Implementations
{
    /// <summary>
    /// Response from the API's usaepay/credentials stored procedure
    /// </summary>
    public class UsaEpayCredentialsResponse
    {
        /// <summary>
        /// "true" on success, "false" on failure
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Should always be "OK"
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Should always be 200
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// UsaEpayCredentials
        /// </summary>
        public UsaEpayCredentials Result { get; set; }
    }
}
