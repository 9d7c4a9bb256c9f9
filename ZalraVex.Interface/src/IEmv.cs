namespace ZalraVex.Interface
{
    /// <summary>
    /// What the controller asks of a device. A device that cannot do one of these says so in the
    /// request's ResultsFields.ResultMessage and returns false or reports a failed result.
    /// </summary>
    public interface IEmv
    {
        string DeviceName { get; }
        string UniqueTransId { get; set; }
        bool IsActive();
        bool CheckConnection();
        void Online();
        void RequestSignature();
        bool Reboot();
        bool DisplayText(string text);
        void ShowForm();
    }
}
