/*
 * Adjustment kinds; RemoteTransactionResult stores Tip's value 2 in AdjustmentTypeId.
 */
namespace Implementations
{
    public enum AdjustmentType
    {
        Void = 1,
        Tip = 2,
        Force = 3
    }
}
