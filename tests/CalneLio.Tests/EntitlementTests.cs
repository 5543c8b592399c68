/*
 * Tests lease reading, the refresh schedule and the telemetry token check against a fixed clock.
 * WriteLease builds the signed envelope by hand: the data JSON is hex-encoded in lower case,
 * HMAC-SHA256 is taken over that hex text, and version, algorithm, payload and signature are
 * wrapped together and written to LeasePath. Passing tamper flips one bit of the signature.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace CalneLio.Tests;

public class EntitlementTests : AppDataTest
{
    /// <summary>
    /// A fixed instant keeps every day and hour offset below exact.
    /// </summary>
    static readonly DateTimeOffset Now = new(2030, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>Writes a lease in the envelope that EntitlementLease.Write produces.</summary>
    static void WriteLease(string? uid, string status, long accessEndsAtUnix, long syncedAtUnix, bool tamper = false)
    {
        // The private key is read by reflection, so these signatures match the ones the lease code
        // checks.
        var key = (byte[])typeof(EntitlementLease).GetField("HmacKey", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var data = new JsonObject { ["uid"] = uid, ["status"] = status, ["accessEndsAtUnix"] = accessEndsAtUnix, ["syncedAtUnix"] = syncedAtUnix };
        var payload = Convert.ToHexString(Encoding.UTF8.GetBytes(data.ToJsonString())).ToLowerInvariant();
        // The signature covers the ASCII bytes of the hex payload, not the raw JSON.
        var sig = HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(payload));
        if (tamper) sig[0] ^= 1;
        // The signature is upper-case hex while the payload is lower-case; the valid cases show
        // the reader accepts both.
        var envelope = new JsonObject { ["v"] = 1, ["alg"] = "HS256", ["payload"] = payload, ["sig"] = Convert.ToHexString(sig) };
        File.WriteAllText(EntitlementLease.LeasePath, envelope.ToJsonString());
    }

    [Fact]
    public void LeaseIsValidOnlyWhenSignedAndComplete()
    {
        // With no lease file written yet, the lease is not valid.
        Assert.False(EntitlementLease.IsStructurallyValid());
        WriteLease("u1", "active", 0, Now.ToUnixTimeSeconds());
        Assert.True(EntitlementLease.IsStructurallyValid());
        WriteLease("u1", "active", 0, Now.ToUnixTimeSeconds(), tamper: true);
        Assert.False(EntitlementLease.IsStructurallyValid());
        // A blank uid fails, and so does a sync time of 0, while an access end of 0 is accepted.
        WriteLease(" ", "active", 0, Now.ToUnixTimeSeconds());
        Assert.False(EntitlementLease.IsStructurallyValid());
        WriteLease("u1", "active", 0, 0);
        Assert.False(EntitlementLease.IsStructurallyValid());
    }

    [Fact]
    public void LeaseGrantsUntilTheEndPlusTheStatusGrace()
    {
        var synced = Now.AddDays(-1).ToUnixTimeSeconds();
        // An active lease with an access end of 0 grants access.
        WriteLease("u1", "active", 0, synced);
        Assert.True(EntitlementLease.CurrentlyGrantsAccess(Now));
        // An active lease still grants 13 days after its end, but a past_due lease does not 2 days
        // after its end, so the grace depends on the status.
        WriteLease("u1", "active", Now.AddDays(-13).ToUnixTimeSeconds(), synced);
        Assert.True(EntitlementLease.CurrentlyGrantsAccess(Now));
        WriteLease("u1", "past_due", Now.AddDays(-2).ToUnixTimeSeconds(), synced);
        Assert.False(EntitlementLease.CurrentlyGrantsAccess(Now));
        // A lease synced more than 48 hours in the future is refused.
        WriteLease("u1", "active", 0, Now.AddHours(49).ToUnixTimeSeconds());
        Assert.False(EntitlementLease.CurrentlyGrantsAccess(Now));
    }

    [Fact]
    public void RefreshIsSkippedWhileFreshOrInBackoff()
    {
        Assert.False(EntitlementRefreshState.ShouldSkip(Now, out var reason));
        Assert.Equal("due", reason);

        WriteLease("u1", "active", 0, Now.ToUnixTimeSeconds());
        // A success recorded 23 hours ago counts as fresh.
        EntitlementRefreshState.RecordSuccessQuiet(Now.AddHours(-23));
        Assert.True(EntitlementRefreshState.ShouldSkip(Now, out reason));
        Assert.Equal("fresh", reason);

        // A lease that no longer grants is rechecked after 15 minutes, not 24 hours.
        WriteLease("u1", "canceled", Now.AddDays(-3).ToUnixTimeSeconds(), Now.AddDays(-1).ToUnixTimeSeconds());
        Assert.False(EntitlementRefreshState.ShouldSkip(Now, out reason));
        Assert.Equal("due", reason);

        // A transient failure 10 minutes ago puts refresh in backoff; 16 minutes after the
        // failure, the check is due again.
        EntitlementRefreshState.RecordOutcomeQuiet("transient-failure", Now.AddMinutes(-10));
        Assert.True(EntitlementRefreshState.ShouldSkip(Now, out reason));
        Assert.Equal("backoff", reason);
        Assert.False(EntitlementRefreshState.ShouldSkip(Now.AddMinutes(6), out reason));
    }

    [Fact]
    public void TelemetryTokenNeedsRefreshUnlessItMatchesAndIsFarFromExpiry()
    {
        // With no token saved, a refresh is always needed.
        Assert.True(TelemetryCredential.NeedsRefresh("u1", "i1"));
        TelemetryCredential.Write(new TelemetryTokenResponse("t", "u1", "i1", "windows", "production", DateTimeOffset.UtcNow.AddDays(60)));
        Assert.False(TelemetryCredential.NeedsRefresh("u1", "i1"));
        // A different uid or install id forces a refresh even with a token far from expiry.
        Assert.True(TelemetryCredential.NeedsRefresh("u2", "i1"));
        Assert.True(TelemetryCredential.NeedsRefresh("u1", "i2"));
        // A token with 29 days left needs a refresh, while one with 60 days left did not.
        TelemetryCredential.Write(new TelemetryTokenResponse("t", "u1", "i1", "windows", "production", DateTimeOffset.UtcNow.AddDays(29)));
        Assert.True(TelemetryCredential.NeedsRefresh("u1", "i1"));
    }
}
