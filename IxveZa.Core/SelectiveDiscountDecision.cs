/*
 * Maps a boolean capability flag to applying a discount selectively or only at order level.
 */
namespace IxveZa.Core
{
    public static class SelectiveDiscountDecision
    {
        public static SelectiveDiscountApplication Decide(bool canApplySelectively)
        {
            return canApplySelectively
                ? SelectiveDiscountApplication.ApplySelectively
                : SelectiveDiscountApplication.OrderLevelOnly;
        }
    }
}
