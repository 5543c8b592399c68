/*
 * Checks that access lasts for a status-specific grace period past the end time, that the pill
 * label depends on status and time left, and how end-time strings parse.
 */
using Xunit;

namespace CalneLio.Tests;

public class SubscriptionTests
{
    static readonly DateTimeOffset End = new(2030, 6, 1, 0, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(SubscriptionStatus.Active, 14 * 24)]
    [InlineData(SubscriptionStatus.Trialing, 14 * 24)]
    [InlineData(SubscriptionStatus.PastDue, 24)]
    [InlineData(SubscriptionStatus.Canceled, 24)]
    [InlineData(SubscriptionStatus.Unknown, 24)]
    public void AccessLastsForTheStatusGraceAfterTheEnd(SubscriptionStatus status, int graceHours)
    {
        // Active grace is 14 * 24 = 336 hours: one second before End + 336h is allowed, and
        // exactly End + 336h is denied, so the boundary is exclusive.
        Assert.True(SubscriptionGate.AccessAllowed(End, status, End.AddHours(graceHours).AddSeconds(-1)));
        Assert.False(SubscriptionGate.AccessAllowed(End, status, End.AddHours(graceHours)));
        // With no end time, access is allowed even five years later.
        Assert.True(SubscriptionGate.AccessAllowed(null, status, End.AddYears(5)));
    }

    /// <summary>
    /// Sets the end to now plus the offset in round-trip "O" format; a null offset passes null.
    /// </summary>
    static string Pill(SubscriptionStatus status, TimeSpan? fromNow) =>
        new SubscriptionSummary(status, fromNow is { } offset ? DateTimeOffset.UtcNow.Add(offset).ToString("O") : null!).PillLabel;

    [Fact]
    public void PillLabelFollowsStatusAndAccess()
    {
        Assert.Equal("Pro", Pill(SubscriptionStatus.Active, TimeSpan.FromDays(-60)));
        // Here 2.5 days left shows as "3d", so partial days round up.
        Assert.Equal("Trial · 3d", Pill(SubscriptionStatus.Trialing, TimeSpan.FromDays(2.5)));
        Assert.Equal("Trial", Pill(SubscriptionStatus.Trialing, null));
        Assert.Equal("Trial ended", Pill(SubscriptionStatus.Trialing, TimeSpan.FromDays(-15)));
        // Two hours past the end is still inside PastDue's 24-hour grace, while two days past
        // reads "Inactive".
        Assert.Equal("Past due", Pill(SubscriptionStatus.PastDue, TimeSpan.FromHours(-2)));
        Assert.Equal("Inactive", Pill(SubscriptionStatus.PastDue, TimeSpan.FromDays(-2)));
        Assert.Equal("Ending", Pill(SubscriptionStatus.Canceled, TimeSpan.FromDays(5)));
        Assert.Equal("Inactive", Pill(SubscriptionStatus.Canceled, TimeSpan.FromDays(-2)));
        Assert.Equal("Active", Pill(SubscriptionStatus.Incomplete, TimeSpan.FromDays(5)));
    }

    [Fact]
    public void AccessEndsAtParsesLongFractionsAndOffsets()
    {
        var longFraction = SubscriptionGate.ParseAccessEndsAt("2024-01-01T10:00:00.1234567890-06:00");
        Assert.Equal(TimeSpan.FromHours(-6), longFraction!.Value.Offset);
        // The ticks under a whole second are dropped before comparing; 10:00 at -06:00 is 16:00
        // UTC.
        Assert.Equal(new DateTime(2024, 1, 1, 16, 0, 0), longFraction.Value.UtcDateTime.AddTicks(-longFraction.Value.Ticks % TimeSpan.TicksPerSecond));

        var offset = SubscriptionGate.ParseAccessEndsAt("2024-03-05T08:00:00+02:00");
        Assert.Equal(new DateTimeOffset(2024, 3, 5, 6, 0, 0, TimeSpan.Zero), offset);

        // Blank and free-form text both give null instead of throwing.
        Assert.Null(SubscriptionGate.ParseAccessEndsAt(" "));
        Assert.Null(SubscriptionGate.ParseAccessEndsAt("next tuesday"));
    }
}
