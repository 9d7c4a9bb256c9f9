namespace ZalraVex.Interface
{
    /// <summary>
    /// The transaction log (TSL) as a request reports to it.
    /// </summary>
    public interface ITslClass
    {
        void BeginTransaction();
        void SendData();
        void SendRecoveredTransaction();
        bool GetReport();
    }
}
