namespace Implementations
{
    using System;
    using HardwareLibrary;
    using ZalraVex.Interface;

    /// <summary>
    /// The message that travels through the hub between a POS and the controller, both ways:
    /// Action names what it is (Transaction, Echo, Result, Question, ...).
    /// </summary>
    public class RemoteTransactionRequest
    {
        public string Action { get; set; }

        public bool TestMode { get; set; }

        public Guid TransactionId { get; set; }

        public string UniqueTransId { get; set; }

        public string Message { get; set; }

        public Transaction Data { get; set; }

        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        public ResultsFields ResultFields { get; set; }

        public ICloseBatchFields CloseBatchFields { get; set; }

        public FormFields FormFields { get; set; }
    }
}
