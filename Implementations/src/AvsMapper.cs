/*
 * Turns a single-letter address verification (AVS) response code into a fixed English explanation.
 */
namespace Implementations
{
    public static class AvsMapper
    {
        /// <summary>
        /// Matching is exact and case-sensitive, with no trimming: "Y" gives the 5-digit ZIP match
        /// text, while "y" or " Y" fall to the default.
        /// </summary>
        public static string GetAvsMessage(string avsCode)
        {
            // Null, empty or whitespace-only codes give an empty string rather than "Unmapped
            // message.", so a caller can tell no code from an unknown one.
            if (string.IsNullOrWhiteSpace(avsCode))
            {
                return string.Empty;
            }

            string result;
            // Each recognized letter maps to one sentence; codes outside the listed letters,
            // including multi-letter strings, reach the default branch.
            switch (avsCode)
            {
                case "A":
                    result = "Address matches; ZIP Code does not match.";
                    break;
                case "E":
                    result = "Error response for Merchant Category Code.";
                    break;
                case "N":
                    result = "Address and ZIP Code do not match.";
                    break;
                case "R":
                    result = "Retry, system not available.";
                    break;
                case "S":
                    result = "Service not supported by issuer.";
                    break;
                case "U":
                    result = "Address information is not available.";
                    break;
                case "W":
                    result = "9-Digit ZIP Code matches; address does not match–U.S. only.";
                    break;
                case "X":
                    result = "Exact match of address and ZIP Code–U.S. only.";
                    break;
                case "Y":
                    result = "Match of address and 5-Digit ZIP Code.";
                    break;
                case "Z":
                    result = "5-Digit ZIP Code matches; address does not match.";
                    break;
                case "G":
                    result = "Non AVS participant outside U.S.; not verified.";
                    break;
                // Codes B, C, D, I, M and P describe international results, while W and X are the
                // U.S.-only ones.
                case "B":
                    result = "Street Address matches for international transaction. Postal code not verified due to incompatible formats.(Acquirer sent both street address and postal code.)";
                    break;
                case "C":
                    result = "Street address and postal code not verified for international transactions due to incompatible formats. (Acquirer sent both street address and postal code.)";
                    break;
                // "D" and "M" return the same sentence.
                case "D":
                    result = "Street address and postal code match for international transaction.";
                    break;
                case "I":
                    result = "Address information is not verified on international transaction.";
                    break;
                case "M":
                    result = "Street address and postal code match for international transaction.";
                    break;
                case "P":
                    result = "Postal code matches for international transaction. Street address not verified due to incompatible formats. (Acquirer sent both street address and postal code.)";
                    break;
                // "O" is listed but returns the same text as the default branch.
                case "O":
                    result = "Unmapped message.";
                    break;
                case "F":
                    result = "Card Number Not On File";
                    break;
                // Any other non-blank code, such as "Q" or "AB", gives "Unmapped message.".
                default:
                    result = "Unmapped message.";
                    break;
            }

            return result;
        }
    }
}
