namespace ZalraVex.Interface
{
    /// <summary>
    /// The location's settings that apply to a request.
    /// </summary>
    public class ConfigFields
    {
        public ConfigFields(IEasyIntegrator easyIntegrator)
        {
        }

        public string LocationId { get; set; }

        public string Processor { get; set; }

        public bool AllowPartialApprovals { get; set; }

        public bool UseLevel2 { get; set; }

        public bool UseTransactionRecovery { get; set; }
    }
}
