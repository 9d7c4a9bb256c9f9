/*
 * Turns a one-letter CVV result code into readable text, giving an empty string for a blank code.
 */
namespace Implementations
{
    /// <summary>
    /// Maps a card verification value (CVV) result code to readable text.
    /// </summary>
    public static class CvsMapper
    {
        public static string GetCvsMessage(string cvsCode)
        {
            // A null, empty or whitespace-only code counts as blank, so it never reaches the
            // fallback text below.
            if (string.IsNullOrWhiteSpace(cvsCode))
            {
                return string.Empty;
            }

            switch (cvsCode)
            {
                case "M":
                    return "Match.";
                case "N":
                    return "No match.";
                case "P":
                    return "Not processed.";
                case "S":
                    return "Should be on card, but the merchant indicated it is not.";
                case "U":
                    return "Issuer is not certified.";
                case "X":
                    return "No response from association.";
                // Matching is exact and case-sensitive, so "m" or a padded "M " ends up here.
                default:
                    return "Unmapped message.";
            }
        }
    }
}
