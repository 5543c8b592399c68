/*
 * Keeps a desktop sign-in with Firebase alive across restarts and processes, and uses it to sync
 * camera settings with a Firestore user document and to call billing, trial and telemetry
 * endpoints. A login starts with a random state kept both in memory and on disk. It completes when
 * a custom token arrives with that state, and the resulting tokens are stored encrypted for the
 * current Windows user. Every authenticated call goes through ValidSessionAsync, which refreshes
 * an expiring session under a named semaphore after rereading the disk, so concurrent processes
 * share one rotated token. HTTP replies pass through DecodeAsync, which turns failures into
 * CloudSyncException and flags those that mean the credential itself is gone.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneLio;

/// <summary>
/// A cloud call that failed. IsDefinitiveAuthenticationFailure marks a rejected credential that a
/// retry cannot fix.
/// </summary>
public sealed class CloudSyncException : Exception
{
    /// <summary>
    /// Null when the exception came from the message-only constructor, that is, from a malformed or
    /// missing field in a successful reply rather than from an HTTP error status.
    /// </summary>
    public int? StatusCode { get; }
    public bool IsDefinitiveAuthenticationFailure { get; }

    /// <summary>
    /// Used for local and response-shape errors; StatusCode stays null and
    /// IsDefinitiveAuthenticationFailure stays false, so RestoreSessionAsync treats these as
    /// transient.
    /// </summary>
    public CloudSyncException(string message) : base(message) { }

    public CloudSyncException(string message, int statusCode, bool isDefinitiveAuthenticationFailure)
        : base(message)
    {
        StatusCode = statusCode;
        IsDefinitiveAuthenticationFailure = isDefinitiveAuthenticationFailure;
    }
}

/// <summary>Exists is false when the account has no settings document yet.</summary>
public sealed record CloudSettingsResult(bool Exists, VcamControlSettings? Settings, SubscriptionSummary? Subscription);

public sealed class CloudSyncService
{
    /// <summary>
    /// One client is shared by every instance and call. A request exceeding 20 seconds surfaces as
    /// a cancellation exception, not as CloudSyncException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// The in-memory copy of the signed-in session; null means signed out in this process, whatever
    /// the session file holds.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// The login state issued by StartLogin in this process, checked first by PendingStateMatches
    /// before falling back to the pending file.
    /// </summary>
    private string? _pendingState;
    private DateTimeOffset _pendingStartedAt;
    private static string SessionPath => Path.Combine(SettingsStore.AppDataDir, "session.json");
    private static string PendingPath => Path.Combine(SettingsStore.AppDataDir, "pending-auth.json");

    /// <summary>
    /// Reflects only the in-memory session, so it stays true after a restore that kept stored
    /// credentials despite a transient refresh failure.
    /// </summary>
    public bool IsSignedIn => _session is not null;
    public bool LastRestoreRejectedCredentials { get; private set; }
    public bool LastRestoreHadTransientFailure { get; private set; }

    /// <summary>
    /// Returns null for a missing file and for any read or deserialization error alike, so callers
    /// cannot tell a corrupt file from an absent one.
    /// </summary>
    private static T? ReadJsonFile<T>(string path) where T : class
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void WriteJsonFile<T>(string path, T value)
    {
        // Creating the directory first lets the first write succeed on a fresh profile; it does
        // nothing when the directory already exists.
        Directory.CreateDirectory(SettingsStore.AppDataDir);
        File.WriteAllText(path, JsonSerializer.Serialize(value));
    }

    private static void DeleteFileQuiet(string path)
    {
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Tries the DPAPI-encrypted format first. If decryption or parsing throws, it rereads the same
    /// file as plain JSON. A readable plain file is rewritten encrypted, so the fallback runs once
    /// per file. A file unreadable both ways yields null.
    /// </summary>
    private static AuthSession? ReadSession()
    {
        try
        {
            if (!File.Exists(SessionPath))
            {
                return null;
            }

            var protectedBytes = File.ReadAllBytes(SessionPath);
            var unprotected = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<AuthSession>(unprotected);
        }
        catch
        {
            // Preserve login across the one-time plain-JSON to DPAPI migration.
            var legacy = ReadJsonFile<AuthSession>(SessionPath);
            if (legacy is not null)
            {
                WriteSession(legacy);
            }
            return legacy;
        }
    }

    private static void WriteSession(AuthSession session)
    {
        Directory.CreateDirectory(SettingsStore.AppDataDir);
        // CurrentUser scope binds the encrypted bytes to this Windows account, so the file cannot
        // be decrypted under another user.
        var protectedBytes = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(session),
            null,
            DataProtectionScope.CurrentUser);
        // Unique temp keeps the write+rename atomic if two TaldaDex processes
        // refresh at once; Semaphore refresh lock prevents duplicate refreshes.
        var tempPath = SessionPath + $".{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(tempPath, protectedBytes);
            // Overwrites the session file in one rename, so readers in other processes see either
            // the old or the new session, never a half-written file.
            File.Move(tempPath, SessionPath, true);
        }
        finally
        {
            // After a successful move the temp file no longer exists and the delete is a no-op. It
            // matters only when the write or move threw part-way.
            DeleteFileQuiet(tempPath);
        }
    }

    /// <summary>
    /// Both flags are reset on every call so callers read the outcome of this restore only. Returns
    /// the user when the stored session is fresh or refreshed. Returns null when nothing is stored
    /// or the credential is definitively rejected. On any other failure it keeps the stored user
    /// and sets LastRestoreHadTransientFailure.
    /// </summary>
    public async Task<TaldaDexUser?> RestoreSessionAsync()
    {
        LastRestoreRejectedCredentials = false;
        LastRestoreHadTransientFailure = false;

        var pending = ReadJsonFile<PendingAuthState>(PendingPath);
        // Only a stale pending login is removed; a fresh one is kept so a browser callback
        // arriving after a restart can still complete.
        if (pending is not null && !pending.IsFresh)
        {
            DeleteFileQuiet(PendingPath);
        }

        var stored = ReadSession();
        if (stored is null) return null;
        _session = stored;
        try
        {
            var session = await ValidSessionAsync();
            return new TaldaDexUser(session.Uid, session.Email);
        }
        catch (CloudSyncException ex) when (ex.IsDefinitiveAuthenticationFailure)
        {
            // Only consume local credentials after Firebase identifies a
            // non-retryable refresh failure. Network/5xx/throttling races must
            // not invalidate another process' freshly rotated session.
            LastRestoreRejectedCredentials = true;
            // Clears the in-memory session and deletes both the session and pending files, so the
            // next start shows the user signed out.
            SignOut();
            return null;
        }
        catch
        {
            // Network errors, timeouts, 5xx replies and a timed-out refresh lock all land here;
            // the session stays loaded so a later call can retry the refresh.
            LastRestoreHadTransientFailure = true;
            return new TaldaDexUser(stored.Uid, stored.Email);
        }
    }

    /// <summary>
    /// Returns the generated state so the caller can match the browser callback. A new call
    /// replaces both the in-memory and persisted state, so only the latest login attempt can
    /// complete.
    /// </summary>
    public string StartLogin(string provider)
    {
        var state = Guid.NewGuid().ToString();
        _pendingState = state;
        _pendingStartedAt = DateTimeOffset.Now;
        // Persist the login challenge so a process restart can still accept
        // the callback, and stale timed-out states cannot survive forever.
        WriteJsonFile(PendingPath, new PendingAuthState
        {
            State = state,
            Provider = provider,
            CreatedAt = DateTimeOffset.Now
        });
        // Escaping keeps a provider value containing characters such as & or = from breaking the
        // query string.
        var escapedState = Uri.EscapeDataString(state);
        var escapedProvider = Uri.EscapeDataString(provider);
        Launcher.OpenUrl($"https://auth.example/desktop-login?state={escapedState}&provider={escapedProvider}");
        return state;
    }

    /// <summary>
    /// The state check runs before any network call. Sign-in fails with a CloudSyncException if the
    /// state is not the one from a login started within 15 minutes.
    /// </summary>
    public async Task<TaldaDexUser> CompleteSignInAsync(string customToken, string state)
    {
        if (!PendingStateMatches(state))
        {
            throw new CloudSyncException(
                "Sign-in did not match a recent login attempt. Try signing in again from TaldaDex.");
        }

        // The pending state is consumed before the token exchange, so a state can be used once
        // even if the exchange below fails.
        _pendingState = null;
        DeleteFileQuiet(PendingPath);

        var url = "https://identitytoolkit.googleapis.com/v1/accounts:signInWithCustomToken?key=YOUR_FIREBASE_API_KEY";
        var json = await PostJsonAsync(url, new JsonObject
        {
            ["token"] = customToken,
            ["returnSecureToken"] = true
        }, "custom-token sign-in");

        var token = Str(json, "idToken")
            ?? throw new CloudSyncException("Firebase sign-in response omitted idToken.");
        var refresh = Str(json, "refreshToken")
            ?? throw new CloudSyncException("Firebase sign-in response omitted refreshToken.");
        // Falls back from the response's localId to the user_id claim, then to the sub claim
        // decoded from the ID token payload, and fails only when all three are absent.
        var uid = Str(json, "localId") ?? ClaimFromIdToken(token, "user_id") ?? ClaimFromIdToken(token, "sub")
            ?? throw new CloudSyncException("Firebase sign-in response omitted localId.");
        // Firebase sends expiresIn as a string such as "3600"; a missing, non-string or unparsable
        // value also gives 3600 seconds.
        var expires = double.TryParse(Str(json, "expiresIn"), out var parsedExpires)
            ? parsedExpires
            : 3600;
        var email = Str(json, "email") ?? ClaimFromIdToken(token, "email");

        var session = new AuthSession
        {
            Uid = uid,
            IdToken = token,
            RefreshToken = refresh,
            ExpiresAt = DateTimeOffset.Now.AddSeconds(expires),
            Email = email
        };
        _session = session;
        // The session is written to disk only after every required field was found, so a failed
        // sign-in leaves any previous session file in place.
        WriteSession(session);
        return new TaldaDexUser(uid, email);
    }

    /// <summary>
    /// Purely local: it forgets the session and deletes the files but makes no call to Firebase.
    /// </summary>
    public void SignOut()
    {
        _pendingState = null;
        _session = null;
        DeleteFileQuiet(PendingPath);
        DeleteFileQuiet(SessionPath);
    }

    /// <summary>
    /// Accepts the state when it matches the in-memory state, or else when it matches a fresh
    /// pending file. The file path covers a callback handled by a process restart. A missing or
    /// stale pending file is deleted and rejects any state.
    /// </summary>
    private bool PendingStateMatches(string state)
    {
        // The in-memory state expires after the same 15 minutes as the file.
        if (state == _pendingState && DateTimeOffset.Now - _pendingStartedAt < TimeSpan.FromMinutes(15))
        {
            return true;
        }

        var pending = ReadJsonFile<PendingAuthState>(PendingPath);
        if (pending is null || !pending.IsFresh)
        {
            DeleteFileQuiet(PendingPath);
            return false;
        }
        // Reached also when the in-memory state differs from the given state, so a file written by
        // another StartLogin can still match here.
        return pending.State == state;
    }

    /// <summary>
    /// Fast path: an in-memory session with over 60 seconds left is returned without locking or
    /// touching disk. Otherwise only one process at a time may refresh. Every authenticated public
    /// method depends on this order.
    /// </summary>
    private async Task<AuthSession> ValidSessionAsync()
    {
        var session = _session;
        if (session is not null && session.IsFresh)
        {
            return session;
        }

        // A Semaphore rather than a Mutex is needed because Release runs after awaits, possibly on
        // another thread, and a Semaphore has no thread ownership. The Local namespace scopes it
        // to the current logon session.
        using var refreshLock = new Semaphore(1, 1, @"Local\TaldaDexSessionRefresh");
        // WaitOne blocks, so it runs on a pool thread; after 30 seconds the call fails with a
        // non-definitive exception that callers treat as transient.
        if (!await Task.Run(() => refreshLock.WaitOne(TimeSpan.FromSeconds(30))))
        {
            throw new CloudSyncException("Timed out waiting for another TaldaDex session refresh.");
        }

        try
        {
            // Another settings window may have completed this refresh while we
            // waited. Prefer its DPAPI-protected result before using our own
            // possibly revoked in-memory refresh token.
            var latest = ReadSession();
            if (latest is not null && latest.IsFresh)
            {
                _session = latest;
                return latest;
            }

            // The token on disk wins because another process may have rotated it. The in-memory
            // token is a fallback when no session file can be read.
            var refreshToken = latest?.RefreshToken ?? _session?.RefreshToken;
            if (string.IsNullOrEmpty(refreshToken))
            {
                throw new CloudSyncException("Sign in before syncing settings.");
            }

            // Adopting the disk session before refreshing lets RefreshSessionAsync fall back to
            // its email when the new ID token carries no email claim.
            if (latest is not null) _session = latest;
            var refreshed = await RefreshSessionAsync(refreshToken);
            _session = refreshed;
            // Persisting while still holding the lock means a process that waits next finds this
            // fresh session in ReadSession and skips its own refresh.
            WriteSession(refreshed);
            return refreshed;
        }
        finally
        {
            refreshLock.Release();
        }
    }

    /// <summary>
    /// Uses the form-encoded securetoken endpoint, whose reply uses snake_case keys, unlike the
    /// JSON sign-in reply. Only this call asks DecodeAsync to classify HTTP 400 bodies as revoked
    /// credentials.
    /// </summary>
    private async Task<AuthSession> RefreshSessionAsync(string refreshToken)
    {
        var url = "https://securetoken.googleapis.com/v1/token?key=YOUR_FIREBASE_API_KEY";
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken
        });
        using var response = await Http.PostAsync(url, content);
        var json = await DecodeAsync(response, "refresh-token sign-in", classifyRefreshTokenFailure: true);
        var uid = Str(json, "user_id");
        var token = Str(json, "id_token");
        var refresh = Str(json, "refresh_token");
        if (uid is null || token is null || refresh is null)
        {
            throw new CloudSyncException("Firebase refresh response missed required fields.");
        }
        // As with sign-in, a missing or unparsable expires_in falls back to 3600 seconds; IsFresh
        // later subtracts a 60-second margin, so such a session is reused for 59 minutes.
        var expires = double.TryParse(Str(json, "expires_in"), out var parsedExpires)
            ? parsedExpires
            : 3600;
        return new AuthSession
        {
            Uid = uid,
            IdToken = token,
            RefreshToken = refresh,
            ExpiresAt = DateTimeOffset.Now.AddSeconds(expires),
            Email = ClaimFromIdToken(token, "email") ?? _session?.Email
        };
    }

    /// <summary>
    /// Exists is false both for an HTTP 404 and for a document without a fields object. Any other
    /// failure throws through DecodeAsync.
    /// </summary>
    public async Task<CloudSettingsResult> PullCloudSettingsAsync()
    {
        var session = await ValidSessionAsync();
        using var request = new HttpRequestMessage(HttpMethod.Get, DocumentUrl(session.Uid));
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + session.IdToken);
        using var response = await Http.SendAsync(request);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return new CloudSettingsResult(false, null, null);
        }
        var json = await DecodeAsync(response, "Firestore settings pull");
        if (json["fields"] is not JsonObject fields)
        {
            return new CloudSettingsResult(false, null, null);
        }
        // A document without a settings field passes null to SettingsStore.Sanitize.
        var settings = SettingsStore.Sanitize(FirestoreValueToJson(fields["settings"]));
        // updatedAt is a Firestore timestamp, which FirestoreValueToJson returns as its string
        // form; that string overrides whatever UpdatedAt the settings map carried.
        if (FirestoreValueToJson(fields["updatedAt"]) is JsonValue updatedAt &&
            updatedAt.TryGetValue<string>(out var updated))
        {
            settings.UpdatedAt = updated;
        }
        var subscription = ParseSubscription(fields["subscription"]);
        return new CloudSettingsResult(true, settings, subscription);
    }

    /// <summary>
    /// Sends one commit with two writes that Firestore applies atomically. The update mask limits
    /// the overwrite to uid and settings, so other fields in the document, such as subscription,
    /// are left as they are.
    /// </summary>
    public async Task PushCloudSettingsAsync(VcamControlSettings settings)
    {
        var session = await ValidSessionAsync();
        var document = "projects/your-firebase-project/databases/(default)/documents/users/" + session.Uid;
        var url = "https://firestore.googleapis.com/v1/projects/your-firebase-project/databases/(default)/documents:commit";
        var body = new JsonObject
        {
            ["writes"] = new JsonArray
            {
                new JsonObject
                {
                    // Without the update mask this write would replace the whole document,
                    // dropping fields not listed here.
                    ["update"] = new JsonObject
                    {
                        ["name"] = document,
                        ["fields"] = new JsonObject
                        {
                            ["uid"] = new JsonObject { ["stringValue"] = session.Uid },
                            ["settings"] = SettingsToFirestoreValue(settings)
                        }
                    },
                    ["updateMask"] = new JsonObject
                    {
                        ["fieldPaths"] = new JsonArray("uid", "settings")
                    }
                },
                new JsonObject
                {
                    ["transform"] = new JsonObject
                    {
                        ["document"] = document,
                        ["fieldTransforms"] = new JsonArray(
                            new JsonObject
                            {
                                ["fieldPath"] = "updatedAt",
                                ["setToServerValue"] = "REQUEST_TIME"
                            })
                    }
                }
            }
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + session.IdToken);
        using var response = await Http.SendAsync(request);
        await DecodeAsync(response, "Firestore settings push");
    }

    /// <summary>
    /// Returns null when the field is missing or not a map. Inside a map, a missing or non-string
    /// status or accessEndsAt becomes null before parsing.
    /// </summary>
    private static SubscriptionSummary? ParseSubscription(JsonNode? value)
    {
        if (FirestoreValueToJson(value) is not JsonObject data)
        {
            return null;
        }

        var status = data["status"] is JsonValue statusValue &&
            statusValue.TryGetValue<string>(out var parsedStatus)
            ? parsedStatus
            : null;
        var accessEnds = data["accessEndsAt"] is JsonValue accessValue &&
            accessValue.TryGetValue<string>(out var parsedAccessEnds)
            ? parsedAccessEnds
            : null;
        return new SubscriptionSummary(status.ParseStatus(), accessEnds);
    }

    /// <summary>
    /// The plan string is forwarded unchecked; BillingUrlAsync adds the ID token to the same body.
    /// </summary>
    public Task<string> CreateCheckoutUrlAsync(string plan)
    {
        return BillingUrlAsync(LocalBackendConfig.CheckoutFunctionUrl,
            new JsonObject { ["plan"] = plan });
    }

    public Task<string> CreatePortalUrlAsync()
    {
        return BillingUrlAsync(LocalBackendConfig.PortalFunctionUrl, new JsonObject());
    }

    /// <summary>Start the trial for the signed-in user.</summary>
    public async Task EnsureTrialAsync()
    {
        var session = await ValidSessionAsync();
        await PostJsonAsync(LocalBackendConfig.EnsureTrialFunctionUrl, new JsonObject
        {
            ["idToken"] = session.IdToken
        }, "ensure trial");
    }

    /// <summary>
    /// Unlike the billing calls, this request sends the ID token as a Bearer header. Every field
    /// except kind is required, and a missing one throws with its name.
    /// </summary>
    public async Task<TelemetryTokenResponse> ProvisionTelemetryTokenAsync(string installId)
    {
        var session = await ValidSessionAsync();
        var body = new JsonObject
        {
            ["installId"] = installId,
            ["platform"] = "windows",
            ["appVersion"] = UpdateService.DisplayVersion()
        };
        using var request = new HttpRequestMessage(
            HttpMethod.Post, LocalBackendConfig.TelemetryTokenFunctionUrl)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + session.IdToken);
        using var response = await Http.SendAsync(request);
        var json = await DecodeAsync(response, "telemetry token");
        var token = Str(json, "token")
            ?? throw new CloudSyncException("Telemetry token response omitted token.");
        var uid = Str(json, "uid")
            ?? throw new CloudSyncException("Telemetry token response omitted uid.");
        var returnedInstallId = Str(json, "installId")
            ?? throw new CloudSyncException("Telemetry token response omitted installId.");
        var platform = Str(json, "platform")
            ?? throw new CloudSyncException("Telemetry token response omitted platform.");
        // A reply without kind is treated as a production token.
        var kind = Str(json, "kind") ?? "production";
        var expiresAtText = Str(json, "expiresAt")
            ?? throw new CloudSyncException("Telemetry token response omitted expiresAt.");
        // RoundtripKind with the invariant culture parses an ISO 8601 timestamp without depending
        // on the user's regional settings and keeps its offset.
        if (!DateTimeOffset.TryParse(expiresAtText, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var expiresAt))
        {
            throw new CloudSyncException("Telemetry token response returned an invalid expiresAt.");
        }
        return new TelemetryTokenResponse(
            token, uid, returnedInstallId, platform, kind, expiresAt);
    }

    /// <summary>
    /// Mutates the caller's JsonObject by adding idToken, so each caller passes a new object.
    /// </summary>
    private async Task<string> BillingUrlAsync(string endpoint, JsonObject extraBody)
    {
        var session = await ValidSessionAsync();
        extraBody["idToken"] = session.IdToken;
        var json = await PostJsonAsync(endpoint, extraBody, "billing session");
        return Str(json, "url") ?? throw new CloudSyncException("Billing function omitted a url.");
    }

    private static string DocumentUrl(string uid)
    {
        return "https://firestore.googleapis.com/v1/projects/your-firebase-project/databases/(default)/documents/users/" + uid;
    }

    private static async Task<JsonObject> PostJsonAsync(string url, JsonObject body, string context)
    {
        using var response = await Http.PostAsync(url,
            new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
        return await DecodeAsync(response, context);
    }

    /// <summary>
    /// Reads the body before checking the status so the error message can quote it. Any non-success
    /// throws. An empty success body becomes an empty object, which makes every later Str lookup
    /// return null. A JSON array or scalar body throws as non-object.
    /// </summary>
    private static async Task<JsonObject> DecodeAsync(
        HttpResponseMessage response,
        string context,
        bool classifyRefreshTokenFailure = false)
    {
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var summary = FirebaseErrorSummary(text) ?? Shorten(text);
            // 401 and 403 are definitive for every caller. A 400 counts only for the refresh call
            // and only when its message names a revoked credential. For example, 400
            // "INVALID_REFRESH_TOKEN" from refresh signs the user out on restore, while a 503
            // leaves the session in place.
            var definitiveRefreshFailure =
                (int)response.StatusCode is 401 or 403 ||
                (classifyRefreshTokenFailure &&
                 response.StatusCode == System.Net.HttpStatusCode.BadRequest &&
                 IsDefinitiveRefreshTokenError(summary));
            throw new CloudSyncException(
                $"{context} failed with HTTP {(int)response.StatusCode}{(summary is null ? "." : ": " + summary)}",
                (int)response.StatusCode,
                definitiveRefreshFailure);
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            return new JsonObject();
        }
        try
        {
            var parsed = JsonNode.Parse(text) as JsonObject;
            if (parsed is null)
                throw new CloudSyncException($"{context} returned a non-object JSON response.");
            return parsed;
        }
        catch (JsonException)
        {
            throw new CloudSyncException($"{context} returned invalid JSON.");
        }
    }

    /// <summary>
    /// Firebase returns 400/invalid_grant (and similar) for a permanently
    /// revoked refresh token, while transport failures and some 5xx responses
    /// are retryable races between processes.
    /// </summary>
    private static bool IsDefinitiveRefreshTokenError(string? detail)
    {
        // Upper-casing first makes the match case-insensitive. Substring matching also catches
        // messages that append detail after the code, such as "TOKEN_EXPIRED : reason".
        if (string.IsNullOrWhiteSpace(detail)) return false;
        var upper = detail.ToUpperInvariant();
        return upper.Contains("INVALID_GRANT", StringComparison.Ordinal)
            || upper.Contains("TOKEN_EXPIRED", StringComparison.Ordinal)
            || upper.Contains("USER_DISABLED", StringComparison.Ordinal)
            || upper.Contains("INVALID_REFRESH_TOKEN", StringComparison.Ordinal)
            || upper.Contains("USER_NOT_FOUND", StringComparison.Ordinal)
            || upper.Contains("CREDENTIAL_TOO_OLD_LOGIN_AGAIN", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns error.message, else error.status, when error is an object, or the string itself when
    /// error is a string. A body that is not JSON or lacks an error key gives null, and the caller
    /// falls back to Shorten.
    /// </summary>
    private static string? FirebaseErrorSummary(string text)
    {
        try
        {
            var root = JsonNode.Parse(text) as JsonObject;
            if (root?["error"] is JsonObject error)
            {
                return Str(error, "message") ?? Str(error, "status");
            }
            if (root?["error"] is JsonValue value &&
                value.TryGetValue<string>(out var summary))
            {
                return summary;
            }
        }
        catch
        {
            // Fall back to a compact body snippet below.
        }
        return null;
    }

    private static string? Shorten(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var oneLine = text.Replace('\n', ' ');
        // Newlines become spaces so the message stays one line, and bodies over 512 characters are
        // cut to their first 512.
        return oneLine.Length > 512 ? oneLine[..512] : oneLine;
    }

    private static string? Str(JsonObject json, string key)
    {
        // Returns null for a missing key, a JSON null, and any non-string value such as a number,
        // so numeric fields must arrive as strings to be read.
        return json[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    }

    /// <summary>
    /// Reads a claim from the JWT payload without checking its signature. Any malformed token or
    /// non-string claim yields null instead of throwing.
    /// </summary>
    private static string? ClaimFromIdToken(string token, string claim)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length < 2) return null;
            // Converts base64url to standard base64 so Convert.FromBase64String accepts it.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: a 10-character payload gets (4 - 2) % 4 = 2 '=' signs,
            // and a 12-character one gets (4 - 0) % 4 = 0.
            payload += new string('=', (4 - payload.Length % 4) % 4);
            var json = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload))) as JsonObject;
            return json is null ? null : Str(json, claim);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the typed Firestore value tree that PullCloudSettingsAsync reverses through
    /// FirestoreValueToJson. Integers are sent as strings, as the Firestore REST format encodes
    /// int64, and doubles are rounded to four decimal places, so 0.123456 is stored as 0.1235.
    /// </summary>
    private static JsonObject SettingsToFirestoreValue(VcamControlSettings s)
    {
        return new JsonObject
        {
            ["mapValue"] = new JsonObject
            {
                ["fields"] = new JsonObject
                {
                    ["schemaVersion"] = new JsonObject { ["integerValue"] = s.SchemaVersion.ToString() },
                    ["source"] = new JsonObject
                    {
                        ["mapValue"] = new JsonObject
                        {
                            ["fields"] = new JsonObject
                            {
                                ["cameraId"] = s.CameraId is null
                                    ? new JsonObject { ["nullValue"] = "NULL_VALUE" }
                                    : new JsonObject { ["stringValue"] = s.CameraId }
                            }
                        }
                    },
                    ["lookPreset"] = new JsonObject { ["stringValue"] = s.LookPreset.Raw() },
                    ["filter"] = new JsonObject
                    {
                        ["mapValue"] = new JsonObject
                        {
                            ["fields"] = new JsonObject
                            {
                                ["enabled"] = new JsonObject { ["booleanValue"] = s.Filter.Enabled },
                                ["clearSkin"] = new JsonObject { ["doubleValue"] = Math.Round(s.Filter.ClearSkin, 4) },
                                ["eyeBags"] = new JsonObject { ["doubleValue"] = Math.Round(s.Filter.EyeBags, 4) },
                                ["wrinkles"] = new JsonObject { ["doubleValue"] = Math.Round(s.Filter.Wrinkles, 4) },
                                ["teeth"] = new JsonObject { ["doubleValue"] = Math.Round(s.Filter.Teeth, 4) },
                                ["eyeWhite"] = new JsonObject { ["doubleValue"] = Math.Round(s.Filter.EyeWhite, 4) },
                                ["eyeSharp"] = new JsonObject { ["doubleValue"] = Math.Round(s.Filter.EyeSharp, 4) },
                                ["gain"] = new JsonObject { ["doubleValue"] = Math.Round(s.Filter.Gain, 4) },
                                ["maskBypass"] = new JsonObject { ["booleanValue"] = s.Filter.MaskBypass },
                                ["debugMode"] = new JsonObject { ["stringValue"] = s.Filter.DebugMode },
                                ["quality"] = new JsonObject { ["stringValue"] = s.Filter.Quality.Raw() },
                                ["tone"] = new JsonObject { ["stringValue"] = s.Filter.Tone.Raw() },
                        ["perspectiveStrength"] = new JsonObject { ["doubleValue"] = Math.Round(s.Filter.PerspectiveStrength, 4) }
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Unwraps Firestore's typed value objects into plain JSON, recursing through maps. Value kinds
    /// not listed here, such as arrays, and a nullValue entry both come back as null, so those keys
    /// hold JSON null in the result.
    /// </summary>
    private static JsonNode? FirestoreValueToJson(JsonNode? value)
    {
        if (value is not JsonObject obj)
        {
            return null;
        }
        if (obj["stringValue"] is { } stringValue) return stringValue.DeepClone();
        if (obj["timestampValue"] is { } timestampValue) return timestampValue.DeepClone();
        if (obj["booleanValue"] is { } boolValue) return boolValue.DeepClone();
        if (obj["integerValue"] is { } intValue)
        {
            // Firestore sends integers as strings such as "3"; those become a JSON number 3. A
            // value that does not parse as a long is copied unchanged.
            return intValue is JsonValue intJson && intJson.TryGetValue<string>(out var text) && long.TryParse(text, out var parsed)
                ? JsonValue.Create(parsed)
                : intValue.DeepClone();
        }
        if (obj["doubleValue"] is { } numberValue) return numberValue.DeepClone();
        if (obj.ContainsKey("nullValue")) return null;
        if (obj["mapValue"] is JsonObject map && map["fields"] is JsonObject fields)
        {
            var result = new JsonObject();
            foreach (var entry in fields)
            {
                result[entry.Key] = FirestoreValueToJson(entry.Value);
            }
            return result;
        }
        return null;
    }

    private sealed class AuthSession
    {
        public string Uid { get; set; } = "";
        public string IdToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTimeOffset ExpiresAt { get; set; }
        public string? Email { get; set; }
        /// <summary>
        /// A session counts as fresh only while more than 60 seconds remain, so a token is
        /// refreshed before it can expire mid-request.
        /// </summary>
        public bool IsFresh => (ExpiresAt - DateTimeOffset.Now) > TimeSpan.FromSeconds(60);
    }

    private sealed class PendingAuthState
    {
        public string State { get; set; } = "";
        public string Provider { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        /// <summary>
        /// Both RestoreSessionAsync and PendingStateMatches use this 15-minute window, matching the
        /// in-memory check for the same state.
        /// </summary>
        public bool IsFresh => DateTimeOffset.Now - CreatedAt < TimeSpan.FromMinutes(15);
    }
}
