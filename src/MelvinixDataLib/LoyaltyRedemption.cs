/*
 * The item codes on the invoices to the LoyaltyPlus debtor that claim back redeemed points:
 * MBRED (MyBonus) and ABRED (AgriBonus).
 */
namespace MelvinixDataLib
{
    public static class LoyaltyRedemption
    {
        /// <summary>The codes as a T-SQL list of quoted, upper-case values, for an IN (...).</summary>
        public const string SqlList = "'MBRED', 'ABRED'";
    }
}
