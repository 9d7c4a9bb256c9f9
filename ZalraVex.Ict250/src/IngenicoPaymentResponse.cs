/*
 * An iCT250 payment reply as DeviceManagerService reads it: the terminal's fields (TotalAmount in
 * cents, TransactionDate MMddyy, TransactionTime HHmmss) with the device and transaction identity.
 */
using System;
using GalaSoft.MvvmLight.Messaging;

namespace ZalraVex.Ict250
{
    public class IngenicoPaymentResponse : MessageBase
    {
        public string From { get; set; }
        public Guid DeviceId { get; set; }
        public string DeviceName { get; set; }
        public Guid TransactionId { get; set; }
        public string UniqueTransId { get; set; }
        public string SerialNumber { get; set; }
        public string CardIssuerCode { get; set; }
        public string CardAccount { get; set; }
        public string TotalAmount { get; set; }
        public string ApprovalCode { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
        public string InvoiceNumber { get; set; }
        public string MerchantId { get; set; }
        public string Receipt { get; set; }
        public string BatchNumber { get; set; }
        public string TransactionDate { get; set; }
        public string TransactionTime { get; set; }
    }
}
