/*
 * The per-request state that callers and devices share: groups of fields for the request, its
 * results, configuration, reports, close batch and forms, plus helpers, logging and the device in
 * use.
 */
using System.Xml;

namespace ZalraVex.Interface
{
    /// <summary>
    /// One request's state: its fields, its device and the services the libraries call on it.
    /// </summary>
    public interface IEasyIntegrator
    {
        ILog Log { get; }
        string Version { get; }
        /// <summary>
        /// StaticMethods.BuildParamsDocument can supply this; blank text gives an empty Params
        /// root.
        /// </summary>
        XmlDocument DocParams { get; set; }
        CommunicationFields CommunicationFields { get; set; }
        ConfigFields ConfigFields { get; set; }
        ReportsFields ReportsFields { get; set; }
        ITransFields TransFields { get; set; }
        IResultsFields ResultsFields { get; set; }
        IFSATransFields FsaTransFields { get; set; }
        ICloseBatchFields CloseBatchFields { get; set; }
        IFormFields FormFields { get; set; }
        IUtilities Utilities { get; set; }
        IsnDevice SerialNumberDeviceInfo { get; set; }
        /// <summary>
        /// Typed as IEmv, so only the controller's device calls are reachable through it.
        /// </summary>
        IEmv TheDevice { get; set; }
        string Swipe { get; set; }
        string GetLocationId(bool logMissing);
        string GetComputerId(string locationId);
    }
}
