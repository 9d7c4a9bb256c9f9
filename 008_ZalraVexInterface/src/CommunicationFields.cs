namespace ZalraVex.Interface
{
    /// <summary>
    /// Where a request reports to and as whom. The integrator is kept private: TSLClass sends
    /// every public member.
    /// </summary>
    public class CommunicationFields
    {
        private readonly IEasyIntegrator _easyIntegrator;

        public CommunicationFields(IEasyIntegrator easyIntegrator)
        {
            _easyIntegrator = easyIntegrator;
        }

        public eReportingEndpoint ReportingEndpoint { get; set; }

        public string UserName { get; set; }

        public bool TranslogTest { get; set; }

        public bool InTestMode { get; set; }
    }
}
