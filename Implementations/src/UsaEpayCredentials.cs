namespace Implementations
{
    /// <summary>
    /// Payload returned from the API upon a successful api/usaepay/credentials request
    /// </summary>
    public class UsaEpayCredentials
    {
        /// <summary>
        /// Used to authenticate the UsaEpay service.  The sourceKey and pin comprise the credentials.
        /// </summary>
        /// <example>YOUR_SOURCE_KEY</example>
        public string SourceKey { get; set; }

        /// <summary>
        /// Used to authenticate the UsaEpay service.  The sourceKey and pin comprise the credentials.
        /// </summary>
        /// <example>1234</example>
        public string Pin { get; set; }
    }
}
