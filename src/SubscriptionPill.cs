/*
 * Models the signed-in user's subscription and decides locally whether access is still open. A
 * status string from storage is parsed into SubscriptionStatus and an end-time string into a
 * DateTimeOffset. SubscriptionGate then adds a grace period chosen by status, and
 * SubscriptionSummary turns the result into a badge label.
 */
namespace CalneLio;

public sealed record TaldaDexUser(string Uid, string Email);

public static class SubscriptionStatusExtensions {
    public static string Raw(this SubscriptionStatus status) => status switch {
        SubscriptionStatus.Trialing => "trialing",
        SubscriptionStatus.Active => "active",
        SubscriptionStatus.PastDue => "past_due",
        SubscriptionStatus.Canceled => "canceled",
        SubscriptionStatus.Incomplete => "incomplete",
        _ => "unknown",
    };

    /// <summary>
    /// Matching is exact; anything else, including different casing, becomes Unknown.
    /// </summary>
    public static SubscriptionStatus ParseStatus(this string raw) => raw switch {
        "trialing" => SubscriptionStatus.Trialing,
        "active" => SubscriptionStatus.Active,
        "past_due" => SubscriptionStatus.PastDue,
        "canceled" => SubscriptionStatus.Canceled,
        "incomplete" => SubscriptionStatus.Incomplete,
        _ => SubscriptionStatus.Unknown,
    };
}

/// <summary>Desktop subscription view model — status + access-ends + plan badge.</summary>
public sealed record SubscriptionSummary(SubscriptionStatus Status, string AccessEndsAt) {
    public DateTimeOffset? AccessEndsAtDate => SubscriptionGate.ParseAccessEndsAt(AccessEndsAt);
    public bool IsAllowed => SubscriptionGate.AccessAllowed(AccessEndsAtDate, Status);

    /// <summary>
    /// Rounds the remaining time up and clamps it at zero. Example: 2.1 days left gives 3, and an
    /// end already passed gives 0. Returns null when the end time is missing or unparseable.
    /// </summary>
    public int? DaysRemaining {
        get {
            if (AccessEndsAtDate is not { } end) return null;
            var days = (end - DateTimeOffset.Now).TotalDays;
            return Math.Max(0, (int)Math.Ceiling(days));
        }
    }

    /// <summary>
    /// An unparseable end time makes IsAllowed true and DaysRemaining null, so a trial shows plain
    /// "Trial".
    /// </summary>
    public string PillLabel => Status switch {
        SubscriptionStatus.Active => "Pro",
        SubscriptionStatus.Trialing => IsAllowed
            ? DaysRemaining is { } d ? $"Trial · {d}d" : "Trial"
            : "Trial ended",
        SubscriptionStatus.PastDue => IsAllowed ? "Past due" : "Inactive",
        SubscriptionStatus.Canceled => IsAllowed ? "Ending" : "Inactive",
        _ => IsAllowed ? "Active" : "Inactive",
    };
}

public static class SubscriptionGate {
    public static readonly TimeSpan GraceInterval = TimeSpan.FromHours(24);

    public static readonly TimeSpan PaidGraceInterval = TimeSpan.FromDays(14);
    public static bool IsPaid(SubscriptionStatus status) =>
        status is SubscriptionStatus.Active or SubscriptionStatus.Trialing;

    /// <summary>
    /// Active and Trialing get 14 days past the end time; every other status gets 24 hours.
    /// </summary>
    public static TimeSpan Grace(SubscriptionStatus status) =>
        IsPaid(status) ? PaidGraceInterval : GraceInterval;

    public static bool AccessAllowed(DateTimeOffset? accessEndsAt,
                                     DateTimeOffset? now = null) {
        // Fail open: unverifiable → allow (server is the real gate).
        if (accessEndsAt is not { } end) return true;
        return (now ?? DateTimeOffset.Now)
            < end + GraceInterval;
    }

    /// <summary>
    /// Example: Canceled with its end one hour ago is still inside the 24-hour grace, so it is
    /// allowed and labelled "Ending".
    /// </summary>
    public static bool AccessAllowed(DateTimeOffset? accessEndsAt,
                                     SubscriptionStatus status,
                                     DateTimeOffset? now = null) {
        if (accessEndsAt is not { } end) return true;
        return (now ?? DateTimeOffset.Now)
            < end + Grace(status);
    }

    public static DateTimeOffset? ParseAccessEndsAt(string? value) {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (DateTimeOffset.TryParse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var parsed)) {
            return parsed;
        }
        // Retries only when the first parse fails, on the text with its first dotted digit run
        // removed.
        var stripped = StripFractionalSeconds(value);
        if (stripped is not null &&
            DateTimeOffset.TryParse(
                stripped,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out parsed)) {
            return parsed;
        }
        return null;
    }

    /// <summary>
    /// Drops an ISO-8601-style fractional-seconds group (<c>.&lt;digits&gt;</c>, up through any
    /// trailing <c>Z</c>/offset) while preserving its timezone, so <see cref="DateTimeOffset.TryParse"/>
    /// can retry without truncating a signed numeric offset like <c>-06:00</c>.
    /// </summary>
    private static string? StripFractionalSeconds(string value) {
        // The first '.' in the string is taken as the fraction start; with no dot, null skips the
        // retry.
        var dot = value.IndexOf('.');
        if (dot < 0) return null;
        var cursor = dot + 1;
        while (cursor < value.Length && char.IsDigit(value[cursor])) cursor++;
        return value[..dot] + value[cursor..];
    }
}
