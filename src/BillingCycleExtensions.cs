/*
 * Maps each BillingCycle to its display strings: the lowercase raw value, the toggle label, the
 * per-month price, the billing note and an optional savings badge.
 */
namespace CalneLio;

public static class BillingCycleExtensions
{
    public static string Raw(this BillingCycle cycle) =>
        cycle == BillingCycle.Monthly ? "monthly" : "annual";

    public static string ToggleLabel(this BillingCycle cycle) =>
        cycle == BillingCycle.Monthly ? "Monthly" : "Annual";

    public static string MonthlyPrice(this BillingCycle cycle) =>
        cycle == BillingCycle.Monthly ? "$20" : "$15";

    public static string BillingNote(this BillingCycle cycle) =>
        cycle == BillingCycle.Monthly ? "Billed monthly" : "Billed annually · $180/yr";

    /// <summary>
    /// Returns null for Monthly, so only the Annual option carries a badge.
    /// </summary>
    public static string? SavingsBadge(this BillingCycle cycle) =>
        cycle == BillingCycle.Annual ? "Save 25%" : null;
}
