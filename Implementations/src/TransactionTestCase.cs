/*
 * Produces canned device results for emulated transactions, chosen from the transaction type,
 * reference, amount and GetToken. GetResult sends a few fixed combinations to declines or to a
 * tokenless approval, then falls back to an approval with or without a token according to
 * GetToken. The two approval builders fill identical card, AVS, CVV and EMV values, differ only in
 * approval number and UniqueTransID, and both attach the Signature constant. requestSignature only
 * picks the CVM code, and declines carry an empty account, receipt and signature with zero
 * amounts.
 */
namespace Implementations
{
    public class TransactionTestCase
    {
        public string TransactionType { get; set; }
        public string UniqueTransRef { get; set; }
        public decimal AmountTotal { get; set; }
        public bool GetToken { get; set; }

        /// <summary>
        /// Sample encoded signature beginning with the MT30 prefix, so PaxDraw would draw it with
        /// the doubled X multiplier.
        /// </summary>
        public const string Signature = "MT30:MCw2NTUzNV4xOCw1NF4xOCw1MV4xOSw0OF4yMCw0NF4yMCw0MV4yMSwzOF4yMSwzNV4yMiwzMV4yMiwyOF4yMywzMV4yMywzNV4yMywzOF4yMiw0MV4yMiw0NF4yMiw0OF4yMSw1MV4yMSw1NF4yMCw1N14yMCw2MV4yMCw2NF4xOSw2N14xOCw3MF4xNiw3NF4xNSw3N14xMiw3OV44LDgyXjUsODNeNiw3OV44LDc2XjExLDczXjEzLDcwXjE2LDY3XjE5LDY0XjIyLDYyXjI0LDU4XjI4LDU2XjI0LDU4XjI0LDYyXjI4LDYwXjMwLDU3XjMyLDUzXjI5LDUwXjI4LDUzXjMxLDU0XjM0LDUyXjM3LDQ5XjM0LDUxXjMzLDU0XjM2LDU0XjM5LDUxXjQxLDQ4XjQzLDQ0XjQ0LDQxXjQ2LDM4XjQ3LDM1XjQ4LDMxXjQ5LDI4XjUwLDI1XjUxLDIyXjUxLDE4XjQ4LDE4XjQ1LDIyXjQ0LDI1XjQ0LDI4XjQzLDMxXjQzLDM1XjQyLDM4XjQyLDQxXjQxLDQ0XjQxLDQ4XjQwLDUxXjM5LDU0XjM4LDU3XjM2LDYxXjM4LDU3XjQwLDU0XjQzLDUzXjQ2LDU2XjQ3LDU5XjQ3LDYyXjQ5LDU5XjUyLDU2XjU0LDUzXjU2LDU2XjYwLDU3XjAsNjU1MzVeODAsMjdeODAsMzFeODEsMzReODEsMzdeODEsNDBeODEsNDReODEsNDdeODAsNTBeODAsNTNeNzksNTdeNzgsNjBeNzYsNjNeNzMsNjZeNzAsNjdeNjcsNjZeNjQsNjJeNjMsNTleNjYsNTZeNjksNTVeNzIsNTZeNzYsNTdeNzgsNjFeODAsNjReODIsNjdeODUsNzBeODgsNzBeOTIsNjleOTUsNjZeOTYsNjJeOTgsNTleOTksNTZeMTAwLDUzXjEwMCw0OV4xMDEsNDZeMTAxLDQzXjEwMiwzOV4xMDEsMzZeMTAwLDMzXjk2LDMxXjkzLDI4XjkwLDI3Xjg3LDI3Xjg0LDI4XjgwLDMxXjgwLDM0XjgzLDM3Xjg2LDM3Xjg5LDM3XjkyLDM3Xjk2LDM1Xjk5LDM1XjEwMiwzM14xMDUsMzJeMCw2NTUzNV4xMDksNTVeMTA2LDU3XjEwMyw1OV4xMDAsNjJeMTAwLDY2XjEwMSw2OV4xMDQsNzBeMTA4LDcwXjExMSw3MF4xMTQsNjdeMTE2LDY0XjExNSw2MV4xMTIsNTleMTA4LDU4XjExMiw2MV4xMTUsNjJeMTE4LDYxXjEyMSw2MV4xMjQsNTleMTI4LDU4XjEzMSw1Nl4xMzIsNTNeMTI4LDUyXjEyNSw1NV4xMjQsNTheMTIzLDYyXjEyNCw2NV4xMjcsNjheMTMwLDY5XjEzMyw2OV4xMzYsNjleMTQwLDY5XjE0Myw2OV4xNDYsNjleMTQ5LDY4Xn4=";
        /// <summary>
        /// The only reference GetResult treats as a known token.
        /// </summary>
        private const string DefaultToken = "AB99999991";
        /// <summary>
        /// TransactionType must not be null, since Equals is called on it. The comparisons are
        /// ordinal and case-sensitive, so "creditsale" falls through to the GetToken default.
        /// </summary>
        public EmulatorResults GetResult(bool requestSignature)
        {
            // CreditReturn never falls through. A reference equal to DefaultToken approves with a
            // token; anything else, including null or blank, declines with "Token Not Found",
            // whatever GetToken says.
            if (this.TransactionType.Equals("CreditReturn"))
            {
                if (DefaultToken.Equals(this.UniqueTransRef))
                {
                    return this.GetApprovalWithTokenResponse(requestSignature);
                }
                else
                {
                    return this.GetDeclineResponse("Token Not Found");
                }
            }
            else if (this.TransactionType.Equals("CreditSale"))
            {
                // A blank reference with exactly 18.00 approves without a token even when GetToken
                // is true. A blank reference with another amount falls through to the GetToken
                // default, and so does 18.00 with a reference that is neither blank nor
                // DefaultToken.
                if (string.IsNullOrWhiteSpace(this.UniqueTransRef) && this.AmountTotal == 18.00M)
                {
                    return this.GetApprovalWithoutTokenResponse(requestSignature);
                }
                else if (DefaultToken.Equals(this.UniqueTransRef))
                {
                    // With DefaultToken, 23.00 and 33.00 produce the two declines; any other
                    // amount, such as 20.00, falls through and approves according to GetToken.
                    if (this.AmountTotal == 23.00M)
                    {
                        return this.GetDeclineResponse("DECLINED");
                    }
                    else if (this.AmountTotal == 33.00M)
                    {
                        return this.GetDeclineResponse("Tokens Not Supported On Device");
                    }
                }
            }

            // Every other transaction type, and each unmatched CreditSale case, ends here.
            if (!this.GetToken)
            {
                return this.GetApprovalWithoutTokenResponse(requestSignature);
            }

            return this.GetApprovalWithTokenResponse(requestSignature);
        }

        private EmulatorResults GetApprovalWithTokenResponse(bool requestSignature)
        {
            // This differs from the tokenless response only in ApprovalNumberResult and in a
            // UniqueTransID that carries a second part after "|".
            EmulatorResults eResult = new EmulatorResults
            {
                AccountCardType = "VS",
                MaskedAccount = "************9016",
                AmountProcessed = this.AmountTotal,
                ApprovalNumberResult = "0001751",
                AVSResponseCode = "M",
                AVSResponseText = "Street address and postal code match for international transaction.",
                CVVResponseCode = "P",
                CVVResponseText = "Not processed.",
                ResultStatus = true,
                ResultMessage = "Approved",
                TransactionType = this.TransactionType,
                UniqueTransID = "PAX_12345678 - 1|TA_123456789016",
                AccountExpiryDate = "1020",
                AmountTipped = 0.0M,
                AID = "SOME AID",
                TVR = "SOME TVR",
                TSI = "SOME TSI",
                BillingName = "John Doe",
                Signature = Signature,
                AmountBalance = 0.0M
            };

            // The CVM code is 6 when a signature is requested; otherwise it is 5 for types
            // Trans.isDebit reports as debit and 7 for the rest. The Signature is attached in
            // every case.
            if (requestSignature)
            {
                eResult.CVMCode = 6;
            }
            else
            {
                eResult.CVMCode = ZalraVex.Interface.Trans.isDebit(this.TransactionType) ? 5 : 7;
            }

            // The readable verification text is derived from the code just chosen, so the two
            // always match.
            eResult.CardHolderVerificationMethod = ZalraVex.Interface.StaticMethods.GetFriendlyCVM(eResult.CVMCode);

            return eResult;
        }

        private EmulatorResults GetApprovalWithoutTokenResponse(bool requestSignature)
        {
            // Same values as the token response except ApprovalNumberResult and a single-part
            // UniqueTransID.
            EmulatorResults eResult = new EmulatorResults
            {
                AccountCardType = "VS",
                MaskedAccount = "************9016",
                AmountProcessed = this.AmountTotal,
                ApprovalNumberResult = "0001750",
                AVSResponseCode = "M",
                AVSResponseText = "Street address and postal code match for international transaction.",
                CVVResponseCode = "P",
                CVVResponseText = "Not processed.",
                ResultStatus = true,
                ResultMessage = "Approved",
                TransactionType = this.TransactionType,
                UniqueTransID = "12345678 - 1",
                AccountExpiryDate = "1020",
                AmountTipped = 0.0M,
                AID = "SOME AID",
                TVR = "SOME TVR",
                TSI = "SOME TSI",
                BillingName = "John Doe",
                Signature = Signature,
                AmountBalance = 0.0M
            };

            if (requestSignature)
            {
                eResult.CVMCode = 6;
            }
            else
            {
                eResult.CVMCode = ZalraVex.Interface.Trans.isDebit(this.TransactionType) ? 5 : 7;
            }

            eResult.CardHolderVerificationMethod = ZalraVex.Interface.StaticMethods.GetFriendlyCVM(eResult.CVMCode);

            return eResult;
        }

        /// <summary>
        /// A decline is ResultStatus false with the caller's message and zero amounts. Its empty
        /// Signature makes signatureToPNGAndEncode return "" without drawing. Fields not set here,
        /// such as AccountCardType and ApprovalNumberResult, keep whatever EmulatorResults defaults
        /// to.
        /// </summary>
        private EmulatorResults GetDeclineResponse(string message)
        {
            return new EmulatorResults()
            {
                AmountProcessed = 0.0M,
                ResultStatus = false,
                ResultMessage = message,
                TransactionType = this.TransactionType,
                MaskedAccount = string.Empty,
                Receipt = string.Empty,
                AmountTipped = 0.0M,
                Signature = string.Empty,
                AmountBalance = 0.0M
            };
        }
    }
}
