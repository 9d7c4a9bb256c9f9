namespace ZalraVex.Interface
{
    /// <summary>
    /// Where a request reports to and as whom.
    /// </summary>
    public class CommunicationFields
    {
        public CommunicationFields(IEasyIntegrator easyIntegrator)
        {
        }

        public eReportingEndpoint ReportingEndpoint { get; set; }

        public string UserName { get; set; }

        public bool TranslogTest { get; set; }

        public bool InTestMode { get; set; }
    }
}
