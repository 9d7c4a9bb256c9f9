/*
 * Checks on transaction-type names, all ordinal and case-insensitive; a null name passes none.
 */
namespace ZalraVex.Interface
{
    /// <summary>
    /// Kinds of transaction type, by name.
    /// </summary>
    public static class Trans
    {
        public static bool isAddTip(string transType)
        {
            return "CreditAddTip".Equals(transType, System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool isDebit(string transType)
        {
            // Any name beginning Debit counts, e.g. DebitSale.
            return transType != null && transType.StartsWith("Debit", System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSale(string transType)
        {
            // Only these two exact names count; CreditReturn does not.
            return "CreditSale".Equals(transType, System.StringComparison.OrdinalIgnoreCase)
                   || "DebitSale".Equals(transType, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
