/*
 * Loads the location's configuration from the cloud and announces the location saved on disk.
 * GetConfiguration first sets ServiceLayer's static environment and custom endpoints, which every
 * ServiceLayer in the process then shares, and only then builds one to fetch the configuration.
 * TryGetLocationId only reads the saved JSON file and sends a LocationIdUpdated message on the
 * bus, so what happens next is up to whoever receives it.
 */
using System;
using System.IO;
using Implementations;
using Messaging;
using Newtonsoft.Json;

namespace DeviceManager
{
    /// <summary>
    /// The location's configuration: from the cloud, and the copy saved in DefaultConfigurationFile
    /// (which Connect writes, and which points a new install at its location).
    /// </summary>
    public class ConfigurationManager
    {
        /// <summary>
        /// One shared instance, created when the type is first used.
        /// </summary>
        public static ConfigurationManager Manager { get; } = new ConfigurationManager();

        public static class Globals
        {
            /// <summary>
            /// Built with backslashes, so this is a Windows-style path.
            /// </summary>
            public static readonly string DefaultConfigurationFile = $@"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\GalriNex\CloudHardwareService\Configuration.json";
        }

        public Configuration GetConfiguration(string lid, bool testMode, ServiceLayer.Environments? environment, string cloudCustom, string tslCustom, string vtsCustom)
        {
            // These static settings must be in place before the ServiceLayer below is created and
            // queried, and they stay set for later callers too.
            ServiceLayer.CloudEnvironment = environment;
            ServiceLayer.CustomCloudEnvironment = cloudCustom;
            ServiceLayer.CustomTSLEnvironment = tslCustom;
            ServiceLayer.CustomVTSEnvironment = vtsCustom;
            return new ServiceLayer { TestMode = testMode }.GetConfiguration(lid);
        }

        /// <summary>
        /// Announces the saved configuration's location (LocationIdUpdated), when the file names one.
        /// </summary>
        public void TryGetLocationId()
        {
            if (!File.Exists(Globals.DefaultConfigurationFile))
            {
                return;
            }

            // JSON null gives a null object, which the ?. check below turns into an early return.
            var saved = JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(Globals.DefaultConfigurationFile));
            if (string.IsNullOrWhiteSpace(saved?.LocationId))
            {
                return;
            }

            // Forwards the saved test mode, cloud environment and custom endpoints with the
            // location id.
            MessageBus.Send(new LocationIdUpdated
            {
                LocationId = saved.LocationId,
                TestMode = saved.IsTestMode,
                CloudEnvironment = saved.CloudEnvironment,
                CustomCloudEndpoint = saved.CustomCloudEndpoint,
                CustomTSLEndpoint = saved.CustomTSLEndpoint,
                CustomVTSEndpoint = saved.CustomVTSEndpoint
            });
        }
    }
}
