namespace Implementations
{
    using System;
    using ZalraVex.Interface;

    /// <summary>
    /// Remote connectivity device interface contract.  
    /// </summary>
    /// <remarks>
    /// This defines creation of the class for remote connections
    /// </remarks>
    public interface IRemoteDevice : IEmv
    {
        /// <summary>
        /// Gets or sets a unique identifier assigned by the API
        /// </summary>
        string UniqueTransId { get; set; }

        /// <summary>
        /// Gets or sets the transaction identifier
        /// </summary>
        Guid TransactionId { get; set; }

        /// <summary>
        /// Gets or sets the remote device identifier
        /// </summary>
        Guid DeviceId { get; set; }

        /// <summary>
        /// Triggers the remote call
        /// </summary>
        /// <param name="origTransDetails">Transaction details</param>
        void DoTransaction(TransactionDetails origTransDetails);
    }
}
