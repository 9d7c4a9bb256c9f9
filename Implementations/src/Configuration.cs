/*
 * Configuration for one location: its identifiers, mode flags, cloud endpoint choices and the list
 * of devices, with a helper that picks the default device.
 */
namespace Implementations
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Script.Serialization;

    using static ServiceLayer;

    public class Configuration
    {
        /// <summary>
        /// The constructor starts Devices as an empty list, though the setter can still assign
        /// null.
        /// </summary>
        public Configuration()
        {
            this.Devices = new List<Device>();
        }

        public List<Device> Devices { get; set; }

        public string LocationId { get; set; }

        public int LocationKey { get; set; }

        public Guid Id { get; set; }

        public string ControllerName { get; set; }

        public bool IsTestMode { get; set; }

        public bool IsActive { get; set; }

        public string CreatedOn { get; set; }

        public bool Level2Enabled { get; set; }

        public Environments? CloudEnvironment { get; set; }

        public string CustomCloudEndpoint { get; set; }
        
        public string CustomTSLEndpoint { get; set; }
        
        public string CustomVTSEndpoint { get; set; }
        
        public bool TransactionRecoveryEnabled { get; set; }

        /// <summary>
        /// ScriptIgnore keeps this computed value out of JavaScriptSerializer output; it returns
        /// the first device flagged IsDefault, or null when Devices is null or no device is
        /// flagged.
        /// </summary>
        [ScriptIgnore]
        public Device DefaultDevice
        {
            get
            {
                return this.Devices != null ? this.Devices.FirstOrDefault(d => d.IsDefault) : null;
            }
        }
    }
}
