/*
 * Settings for one device: identity, network address, signature and tip prompts, and TransArmor
 * and key fields.
 */
namespace Implementations
{
    using System;

    public class Device
    {
        public Guid Id { get; set; }

        public string DeviceType { get; set; }

        public string IpAddress { get; set; }

        public string TcpPort { get; set; }

        public string DeviceName { get; set; }

        public bool RequestSignature { get; set; }

        public bool MandatorySignature { get; set; }

        /// <summary>
        /// Configuration.DefaultDevice returns the first device in its list with this flag set.
        /// </summary>
        public bool IsDefault { get; set; }

        public bool PromptForTipOnTerminal { get; set; }

        public bool IsActive { get; set; }

        public void DoTransaction()
        {
        }

        public bool UseTransArmor { get; set; }

        public int SourceKeyId { get; set; }

        public string DeviceKey { get; set; }
    }
}
