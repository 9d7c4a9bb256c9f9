/*
 * Service reply wrapping a Configuration with a success flag, status text and numeric status code.
 */
namespace Implementations
{
    public class ConfigurationResponse
    {
        public bool Success { get; set; }

        public string Status { get; set; }

        public int StatusCode { get; set; }

        public Configuration Result { get; set; }
    }
}
