namespace ZalraVex.Interface
{
    /// <summary>
    /// Card brands as the devices name them, turned into the short codes the results carry
    /// (VS, MC, AX, DS, DC, JC).
    /// </summary>
    public static class CardTypeParser
    {
        /// <summary>
        /// A PAX terminal names the brand by a two-digit code, 01 Visa to 06 JCB.
        /// </summary>
        public static string ParseS80CardType(string cardType)
        {
            switch (cardType?.Trim())
            {
                case "01": return "VS";
                case "02": return "MC";
                case "03": return "AX";
                case "04": return "DS";
                case "05": return "DC";
                case "06": return "JC";
                default: return cardType ?? string.Empty;
            }
        }

        /// <summary>
        /// An Ingenico terminal names the brand by its issuer code (VISA, MC, AMEX, DISC, DINERS,
        /// JCB); the result is its short code.
        /// </summary>
        public static string GetCardType(string issuerCode, bool abbreviated)
        {
            switch (issuerCode?.Trim().ToUpperInvariant())
            {
                case "VISA": return "VS";
                case "MC": return "MC";
                case "AMEX": return "AX";
                case "DISC": return "DS";
                case "DINERS": return "DC";
                case "JCB": return "JC";
                default: return issuerCode ?? string.Empty;
            }
        }
    }
}
