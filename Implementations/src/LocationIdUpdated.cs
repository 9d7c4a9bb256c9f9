/*
 * MVVM Light message announcing a location id change with its test-mode flag, cloud environment
 * and custom endpoints.
 */
namespace Implementations
{
    using GalaSoft.MvvmLight.Messaging;
    using static ServiceLayer;

    public class LocationIdUpdated : MessageBase
    {
        public string LocationId { get; set; }
        public bool TestMode { get; set; }
        public bool NewLid { get; set; }
        public Environments? CloudEnvironment { get; set; }
        public string CustomCloudEndpoint { get; set; }
        public string CustomTSLEndpoint { get; set; }
        public string CustomVTSEndpoint { get; set; }

        /// <summary>
        /// Renders every property as "Name : value" pairs on one line; null strings and a null
        /// CloudEnvironment print as nothing, giving for example "CloudEnvironment : , ".
        /// </summary>
        public override string ToString()
        {
            return $"LocationId : {LocationId}, TestMode : {TestMode}, NewLid: {NewLid}, " 
            + $"CloudEnvironment : {CloudEnvironment}, CustomCloudEndpoint : {CustomCloudEndpoint}, " 
            + $"CustomTSLEndpoint : {CustomTSLEndpoint}, CustomVTSEndpoint : {CustomVTSEndpoint}";
        }
    }
}
