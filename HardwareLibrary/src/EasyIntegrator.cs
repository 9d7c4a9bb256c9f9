using System;
using System.IO;
using System.Linq;
using System.Xml;
using ZalraVex.Interface;

namespace HardwareLibrary
{
    /// <summary>
    /// One request's state: its fields, its device and the services the libraries call on it.
    /// Every integrator writes to the one shared HardwareLibrary.Log.
    /// </summary>
    public class EasyIntegrator : IEasyIntegrator
    {
        private static readonly Lazy<Log> SharedLog = new Lazy<Log>(() => new Log());

        private static string UpdaterDirectory => $@"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\GalriNex\Updater";

        public EasyIntegrator()
        {
            FsaTransFields = new FSATransFields();
            CloseBatchFields = new CloseBatchFields();
            ReportsFields = new ReportsFields();
            SerialNumberDeviceInfo = new SnDevice();
        }

        public ILog Log => SharedLog.Value;

        public string Version => typeof(EasyIntegrator).Assembly.GetName().Version.ToString();

        public XmlDocument DocParams { get; set; }

        public CommunicationFields CommunicationFields { get; set; }

        public ConfigFields ConfigFields { get; set; }

        public ReportsFields ReportsFields { get; set; }

        public ITransFields TransFields { get; set; }

        public IResultsFields ResultsFields { get; set; }

        public IFSATransFields FsaTransFields { get; set; }

        public ICloseBatchFields CloseBatchFields { get; set; }

        public IFormFields FormFields { get; set; }

        public IUtilities Utilities { get; set; }

        public IsnDevice SerialNumberDeviceInfo { get; set; }

        public IEmv TheDevice { get; set; }

        public string Swipe { get; set; }

        /// <summary>
        /// The configured location, else the one the updater keeps a computer id for.
        /// </summary>
        public string GetLocationId(bool logMissing)
        {
            if (!string.IsNullOrWhiteSpace(ConfigFields?.LocationId))
            {
                return ConfigFields.LocationId;
            }

            return Directory.Exists(UpdaterDirectory)
                ? Directory.GetDirectories(UpdaterDirectory).Where(d => File.Exists($@"{d}\Computer.txt")).Select(Path.GetFileName).FirstOrDefault()
                : null;
        }

        /// <summary>
        /// The computer id the updater keeps for the location, null when there is none.
        /// </summary>
        public string GetComputerId(string locationId)
        {
            var computerIdFile = $@"{UpdaterDirectory}\{locationId}\Computer.txt";
            return !string.IsNullOrWhiteSpace(locationId) && File.Exists(computerIdFile) ? File.ReadAllText(computerIdFile).Trim() : null;
        }
    }
}
