/*
 * Keeps a signed record of the user's subscription access on disk and runs a headless refresh of
 * it. EntitlementRefreshRunner takes a cross-process lock and asks EntitlementRefreshState whether
 * a refresh is due. It then restores the cloud session, pulls the subscription and hands it to
 * EntitlementLease.Write, which also records the refresh as successful. The lease and the
 * refresh-state file both live under SettingsStore.AppDataDir, and each is replaced by writing a
 * unique temp file and moving it into place. LocalBackendConfig picks the cloud function URLs and
 * switches to a loopback emulator when a config file beside the app names one.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneLio;

/// <summary>
/// Entitlement cache that survives a restart while offline.
/// What is written to disk is a versioned, HMAC-checked envelope holding only the uid, the
/// status and two timestamps — never the raw summary and never the token.
/// </summary>
public static class EntitlementLease
{
    // The key ships with the client, so the HMAC only catches corrupted or half-written files.
    private static readonly byte[] HmacKey =
        Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");

    public static string LeasePath => Path.Combine(SettingsStore.AppDataDir, "entitlement.lease");

    /// <summary>
    /// Accepts the lease only if the envelope is version 1 with HS256 and the hex signature decodes
    /// to 32 bytes matching an HMAC-SHA256 of the payload text. The decoded payload must also name
    /// a uid and a status and carry a positive sync time. Any exception, such as a missing file,
    /// bad hex or a wrongly typed field, yields false.
    /// </summary>
    public static bool IsStructurallyValid()
    {
        try
        {
            var envelope = JsonNode.Parse(File.ReadAllText(LeasePath)) as JsonObject;
            if (envelope?["v"]?.GetValue<int>() != 1 || envelope["alg"]?.GetValue<string>() != "HS256")
            {
                return false;
            }

            var payload = envelope["payload"]?.GetValue<string>() ?? "";
            // An absent sig becomes an empty array, which fails the length test below instead of
            // throwing.
            var signature = Convert.FromHexString(envelope["sig"]?.GetValue<string>() ?? "");
            if (payload.Length == 0 || signature.Length != 32)
            {
                return false;
            }

            using var hmac = new HMACSHA256(HmacKey);
            // The MAC covers the ASCII bytes of the hex text itself, not the decoded JSON,
            // matching how Write signs it; FixedTimeEquals compares every byte rather than
            // stopping at the first difference.
            if (!CryptographicOperations.FixedTimeEquals(
                    hmac.ComputeHash(Encoding.ASCII.GetBytes(payload)), signature))
            {
                return false;
            }

            // A lease that checks out but carries no uid, status or timestamp is rejected.
            var data = JsonNode.Parse(Convert.FromHexString(payload)) as JsonObject;
            return !string.IsNullOrWhiteSpace(data?["uid"]?.GetValue<string>())
                && !string.IsNullOrWhiteSpace(data?["status"]?.GetValue<string>())
                && data?["syncedAtUnix"]?.GetValue<long>() > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Does the cached entitlement still grant access at <paramref name="now"/>? An open access
    /// end keeps access, otherwise access lasts until the period end plus the status grace.
    /// </summary>
    public static bool CurrentlyGrantsAccess(DateTimeOffset now)
    {
        // Only the payload is read here; ShouldSkip calls IsStructurallyValid before calling this.
        try
        {
            var envelope = JsonNode.Parse(File.ReadAllText(LeasePath)) as JsonObject;
            var data = JsonNode.Parse(Convert.FromHexString(
                envelope?["payload"]?.GetValue<string>() ?? "")) as JsonObject;
            if (data is null)
            {
                return false;
            }

            // A lease from the future is not granted: it suggests a clock that was moved (or a
            // crafted one), and neither should mint entitlement. Permitted slack is 48 hours.
            var synced = data["syncedAtUnix"]?.GetValue<long>() ?? 0;
            if (synced <= 0 || DateTimeOffset.FromUnixTimeSeconds(synced) > now + TimeSpan.FromHours(48))
            {
                return false;
            }

            var endsAt = data["accessEndsAtUnix"]?.GetValue<long>() ?? 0;
            // Write stores 0 when the subscription has no access end date, so 0 here means
            // open-ended access.
            if (endsAt == 0)
            {
                return true;
            }

            var status = SubscriptionStatusExtensions.ParseStatus(data["status"]?.GetValue<string>());
            // Example: if the period ends at T and Grace returns three days, access lasts until T
            // plus three days; the test is strict, so at exactly that instant it is gone.
            return now < DateTimeOffset.FromUnixTimeSeconds(endsAt) + SubscriptionGate.Grace(status);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Encodes the payload as lowercase hex of the UTF-8 JSON and signs the ASCII of that hex, in
    /// the form IsStructurallyValid checks. It then replaces the lease file under a cross-process
    /// lock and throws IOException if the lock can't be had within 10 seconds.
    /// </summary>
    public static void Write(string uid, SubscriptionSummary subscription)
    {
        var data = new JsonObject
        {
            ["uid"] = uid,
            ["status"] = subscription.Status.Raw(),
            ["accessEndsAtUnix"] = subscription.AccessEndsAtDate?.ToUnixTimeSeconds() ?? 0,
            ["syncedAtUnix"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };

        var payload = Convert.ToHexString(Encoding.UTF8.GetBytes(data.ToJsonString())).ToLowerInvariant();
        using var hmac = new HMACSHA256(HmacKey);
        var signature = Convert.ToHexString(hmac.ComputeHash(Encoding.ASCII.GetBytes(payload))).ToLowerInvariant();
        var envelope = new JsonObject
        {
            ["v"] = 1,
            ["alg"] = "HS256",
            ["payload"] = payload,
            ["sig"] = signature,
        };

        // The Local prefix scopes this named semaphore to the current session, so writers in
        // separate processes of that session take turns.
        using var writeLock = new Semaphore(1, 1, @"Local\TaldaDexEntitlementLeaseWrite");
        if (!writeLock.WaitOne(TimeSpan.FromSeconds(10)))
        {
            throw new IOException("Timed out waiting to write the TaldaDex entitlement lease.");
        }
        try
        {
            Directory.CreateDirectory(SettingsStore.AppDataDir);
            // A unique temp name per write: two concurrent writers must not share one
            // path, or one file's contents could be moved over the live lease.
            var tempPath = LeasePath + $".{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(tempPath, envelope.ToJsonString());
                File.Move(tempPath, LeasePath, overwrite: true);
            }
            finally
            {
                // After a successful move the temp path no longer exists, and File.Delete ignores
                // a missing file; this only removes leftovers of a failed write or move, and its
                // own errors are swallowed.
                try { File.Delete(tempPath); } catch { }
            }
            // The runner's success path relies on this call to record the "refreshed" outcome,
            // since it does not go through Finish; ShouldSkip measures freshness from this
            // timestamp.
            EntitlementRefreshState.RecordSuccessQuiet(DateTimeOffset.UtcNow);
        }
        finally
        {
            writeLock.Release();
        }
    }
}

/// <summary>
/// Stores the last attempt, last success and outcome as JSON to throttle headless refreshes; each
/// write goes through WriteQuiet, so recording state never throws.
/// </summary>
internal sealed class EntitlementRefreshState
{
    private static readonly TimeSpan SuccessInterval = TimeSpan.FromHours(24);
    private static readonly TimeSpan FailureBackoff = TimeSpan.FromMinutes(15);

    public DateTimeOffset? LastAttemptAt { get; set; }
    public DateTimeOffset? LastSuccessAt { get; set; }
    public string? LastOutcome { get; set; }

    private static string StatePath =>
        Path.Combine(SettingsStore.AppDataDir, "entitlement-refresh-state.json");

    /// <summary>
    /// Skips as "fresh" when a valid lease exists and the last success is under 24 hours old, or
    /// under 15 minutes old if the lease no longer grants access. Example: a success 10 hours ago
    /// with a granting lease is fresh, while the same with a lapsed lease is past 15 minutes and
    /// falls through to the backoff test.
    /// </summary>
    public static bool ShouldSkip(DateTimeOffset now, out string reason)
    {
        var state = Read();
        if (state?.LastSuccessAt is { } success && EntitlementLease.IsStructurallyValid())
        {
            var interval = EntitlementLease.CurrentlyGrantsAccess(now)
                ? SuccessInterval
                : FailureBackoff;
            if (now - success < interval)
            {
                reason = "fresh";
                return true;
            }
        }

        // An "in-progress" outcome counts here too, so a run that stopped midway holds off other
        // runs for 15 minutes after it began.
        if (state?.LastAttemptAt is { } last
            && !string.Equals(state.LastOutcome, "refreshed", StringComparison.Ordinal)
            && now - last < FailureBackoff)
        {
            reason = "backoff";
            return true;
        }

        reason = "due";
        return false;
    }

    /// <summary>
    /// Keeps the earlier success time; the "in-progress" outcome is later replaced by Finish or by
    /// the success record that Write makes.
    /// </summary>
    public static void RecordAttempt(DateTimeOffset now)
    {
        WriteQuiet(new EntitlementRefreshState
        {
            LastAttemptAt = now,
            LastSuccessAt = Read()?.LastSuccessAt,
            LastOutcome = "in-progress",
        });
    }

    /// <summary>
    /// Keeps LastSuccessAt, so a failed or signed-out run leaves the freshness window where it was.
    /// </summary>
    public static void RecordOutcomeQuiet(string outcome, DateTimeOffset now)
    {
        var state = Read() ?? new EntitlementRefreshState();
        state.LastAttemptAt = now;
        state.LastOutcome = outcome;
        WriteQuiet(state);
    }

    public static void RecordSuccessQuiet(DateTimeOffset now)
    {
        var state = Read() ?? new EntitlementRefreshState();
        state.LastAttemptAt = now;
        state.LastSuccessAt = now;
        state.LastOutcome = "refreshed";
        WriteQuiet(state);
    }

    /// <summary>
    /// A missing, unreadable or malformed state file reads as null, which callers treat as no
    /// earlier attempt.
    /// </summary>
    private static EntitlementRefreshState? Read()
    {
        try
        {
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<EntitlementRefreshState>(File.ReadAllText(StatePath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces the file through a unique temp path; every error is swallowed, so recording state
    /// can't fail a refresh.
    /// </summary>
    private static void WriteQuiet(EntitlementRefreshState state)
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.AppDataDir);
            var temp = StatePath + $".{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(state));
                File.Move(temp, StatePath, overwrite: true);
            }
            finally
            {
                try { File.Delete(temp); } catch { }
            }
        }
        catch
        {
        }
    }
}

/// <summary>
/// Exit codes of the headless <c>--refresh-entitlement</c> run.
/// </summary>
public enum EntitlementRefreshExitCode
{
    Success = 0,
    /// <summary>
    /// Members without a value count on from the one before, so Skipped is 1 and MissingEntitlement
    /// is 5; RunAsync returns them as ints.
    /// </summary>
    Skipped,
    SignedOut,
    AuthenticationFailure,
    TransientFailure,
    MissingEntitlement
}

/// <summary>
/// Headless refresh of the entitlement lease. Errors are only logged, never shown.
/// </summary>
public static class EntitlementRefreshRunner
{
    private static string LogPath =>
        Path.Combine(SettingsStore.AppDataDir, "entitlement-refresh.log");

    /// <summary>
    /// Goes through the lock, the throttle check, RecordAttempt, session restore, a subscription
    /// pull with at most one trial attempt, and then the lease write. Skips are only logged,
    /// success is logged and recorded by Write, and every other result goes through Finish so the
    /// state file records it.
    /// </summary>
    public static async Task<int> RunAsync()
    {
        // Semaphore rather than Mutex because the release comes after awaits, maybe on another
        // thread, and a semaphore has no owning thread; WaitOne(0) doesn't wait, so a concurrent
        // run returns Skipped at once.
        using var refreshLock = new Semaphore(1, 1, @"Local\TaldaDexEntitlementRefresh");
        if (!refreshLock.WaitOne(0))
        {
            Log("skipped-busy");
            return (int)EntitlementRefreshExitCode.Skipped;
        }
        try
        {
            var now = DateTimeOffset.UtcNow;
            if (EntitlementRefreshState.ShouldSkip(now, out var skipReason))
            {
                Log("skipped-" + skipReason);
                return (int)EntitlementRefreshExitCode.Skipped;
            }
            EntitlementRefreshState.RecordAttempt(now);

            var cloud = new CloudSyncService();
            var user = await cloud.RestoreSessionAsync();
            if (user is null)
            {
                // A rejected refresh credential is an authentication failure; otherwise there
                // is simply no session.
                return Finish(cloud.LastRestoreRejectedCredentials
                    ? EntitlementRefreshExitCode.AuthenticationFailure
                    : EntitlementRefreshExitCode.SignedOut, cloud.LastRestoreRejectedCredentials
                    ? "authentication-failure" : "signed-out");
            }
            // A session can come back while the restore still reports a transient failure; that
            // case stops here instead of pulling settings.
            if (cloud.LastRestoreHadTransientFailure)
            {
                return Finish(EntitlementRefreshExitCode.TransientFailure, "transient-failure");
            }

            try
            {
                var cloudSettings = await cloud.PullCloudSettingsAsync();
                // A missing or Unknown subscription gets one EnsureTrialAsync call and a second
                // pull before it is reported as missing.
                if (cloudSettings.Subscription is null || cloudSettings.Subscription.Status == SubscriptionStatus.Unknown)
                {
                    await cloud.EnsureTrialAsync();
                    cloudSettings = await cloud.PullCloudSettingsAsync();
                }
                var subscription = cloudSettings.Subscription;
                if (subscription is null || subscription.Status == SubscriptionStatus.Unknown)
                {
                    return Finish(EntitlementRefreshExitCode.MissingEntitlement, "missing-entitlement");
                }

                EntitlementLease.Write(user.Uid, subscription);
                try
                {
                    var installId = TelemetryCredential.InstallId();
                    if (TelemetryCredential.NeedsRefresh(user.Uid, installId))
                    {
                        var token = await cloud.ProvisionTelemetryTokenAsync(installId);
                        TelemetryCredential.Write(token);
                    }
                }
                catch (Exception te)
                {
                    // Never let it fail the entitlement refresh that just succeeded.
                    Log("telemetry-token-warning:" + te.Message);
                }
                Log("refreshed");
                return (int)EntitlementRefreshExitCode.Success;
            }
            catch (CloudSyncException ex) when (ex.IsDefinitiveAuthenticationFailure)
            {
                // A confirmed revoked/invalid refresh credential ends the session — it must not
                // keep a permissive cached entitlement usable indefinitely.
                cloud.SignOut();
                return Finish(EntitlementRefreshExitCode.AuthenticationFailure, "authentication-failure");
            }
            catch (Exception ex) when (IsTransient(ex))
            {
                // CloudSyncException also matches IsTransient, so the definitive-authentication
                // clause above has to come first to catch it.
                return Finish(EntitlementRefreshExitCode.TransientFailure, "transient-failure");
            }
        }
        catch (Exception)
        {
            // Anything not matched above, including exceptions raised before the inner try, is
            // still reported as a transient failure.
            return Finish(EntitlementRefreshExitCode.TransientFailure, "transient-failure");
        }
        finally
        {
            // Runs on every path once the lock is held, skips included.
            refreshLock.Release();
        }
    }

    private static bool IsTransient(Exception ex) =>
        ex is HttpRequestException
            or TaskCanceledException
            or TimeoutException
            or IOException
            or CloudSyncException;

    /// <summary>
    /// Records the outcome with a fresh timestamp before logging, so LastAttemptAt becomes the
    /// finish time rather than the start time.
    /// </summary>
    private static int Finish(EntitlementRefreshExitCode code, string outcome)
    {
        EntitlementRefreshState.RecordOutcomeQuiet(outcome, DateTimeOffset.UtcNow);
        Log(outcome);
        return (int)code;
    }

    private static void Log(string outcome)
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.AppDataDir);
            // Each line is a round-trip ISO 8601 UTC timestamp and the outcome; logging errors are
            // swallowed.
            File.AppendAllText(LogPath, $"{DateTimeOffset.UtcNow:O} {outcome}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}

/// <summary>
/// Reads an optional local-backend.json from the app directory or its parent that points the
/// cloud functions at a local emulator. Without it the hosted functions are used.
/// </summary>
public static class LocalBackendConfig
{
    public const string FileName = "local-backend.json";

    public static string CheckoutFunctionUrl =>
        Api("createCheckoutSession") ?? "https://app-backend.example/api/createCheckoutSession";
    public static string PortalFunctionUrl =>
        Api("createPortalSession") ?? "https://app-backend.example/api/createPortalSession";
    public static string EnsureTrialFunctionUrl =>
        Api("ensureTrial") ?? "https://app-backend.example/api/ensureTrial";
    public static string TelemetryTokenFunctionUrl =>
        Api("telemetryToken") ?? "https://app-backend.example/api/telemetryToken";

    /// <summary>
    /// The leading slash makes the relative part replace any path in the base URL, so only its
    /// scheme, host and port carry over.
    /// </summary>
    private static string? Api(string function)
    {
        var baseUrl = BaseUrl.Value;
        return baseUrl is null ? null : new Uri(baseUrl, "/api/" + function).ToString();
    }

    /// <summary>
    /// Lazy reads the file once per process on first use, so later edits to it are not seen.
    /// </summary>
    private static readonly Lazy<Uri?> BaseUrl = new(ReadBaseUrl);

    /// <summary>
    /// Accepts only <c>{ "backendBaseUrl" : "&lt;loopback URL&gt;" }</c> with an absolute
    /// http loopback URL. Anything else means there is none.
    /// </summary>
    private static Uri? ReadBaseUrl()
    {
        // Trimming the trailing separator makes GetDirectoryName return the parent instead of the
        // directory itself; at a root it returns null, which the loop skips.
        var studio = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        foreach (var installDirectory in new[] { studio, Path.GetDirectoryName(studio) })
        {
            if (installDirectory is null)
            {
                continue;
            }

            var path = Path.Combine(installDirectory, FileName);
            if (!File.Exists(path))
            {
                continue;
            }

            // The first directory holding the file decides: an invalid file there returns null
            // without looking in the parent.
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                if (!document.RootElement.TryGetProperty("backendBaseUrl", out var configuredUrl))
                {
                    return null;
                }

                var value = configuredUrl.GetString()?.Trim();
                if (string.IsNullOrEmpty(value)
                    || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
                {
                    return null;
                }

                // The emulator serves plain HTTP on loopback.
                return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback ? uri : null;
            }
            catch (Exception)
            {
                // A malformed, empty or unreadable file means there is none.
                return null;
            }
        }

        // Neither directory has the file, so the hosted function URLs are used.
        return null;
    }
}
