/*
 * Request object for auto-close batch settings, carrying only a location id.
 */
namespace Implementations
{
    public class AutoCloseBatchSettingsRequest
    {
        public string LocationId { get; set; }
    }
}
