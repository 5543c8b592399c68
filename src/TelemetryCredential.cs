/*
 * Keeps a per-install identifier and a cached telemetry token as files under the app data folder.
 * InstallId is created once and then reused, NeedsRefresh decides from the cached file whether a
 * new token must be fetched, Write replaces that file and Clear removes it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneLio;

/// <summary>Telemetry-token response.</summary>
public sealed record TelemetryTokenResponse(string Token,string Uid,string InstallId,string Platform,string Kind,DateTimeOffset ExpiresAt);

/// <summary>Stable install id and atomically replaced telemetry-token cache.</summary>
public static class TelemetryCredential
{
    private const string Platform="windows"; private static readonly TimeSpan RefreshSkew=TimeSpan.FromDays(30);
    private static readonly JsonSerializerOptions JsonOptions=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase};
    public static string DirectoryPath=>Path.Combine(SettingsStore.AppDataDir,"Telemetry");
    public static string InstallIdPath=>Path.Combine(DirectoryPath,"install-id.txt");
    public static string TokenPath=>Path.Combine(DirectoryPath,"telemetry-token.json");
    /// <summary>
    /// A blank or unreadable id file yields a fresh GUID; if saving it fails, the new id is still
    /// returned but not stored.
    /// </summary>
    public static string InstallId(){try{if(File.Exists(InstallIdPath)){var s=File.ReadAllText(InstallIdPath).Trim();if(s.Length>0)return s;}}catch{}var id=Guid.NewGuid().ToString();try{Directory.CreateDirectory(DirectoryPath);File.WriteAllText(InstallIdPath,id);}catch{}return id;}
    /// <summary>
    /// A missing file, a parse error, a schema other than 1, a uid, install id or platform
    /// mismatch, an empty token, or expiry within 30 days all force a refresh; for example, a token
    /// expiring in 29 days is refreshed now.
    /// </summary>
    public static bool NeedsRefresh(string uid,string installId){try{if(!File.Exists(TokenPath))return true;var json=File.ReadAllText(TokenPath);var cached=JsonSerializer.Deserialize<TokenFile>(json,JsonOptions);return cached==null||cached.SchemaVersion!=1||cached.Uid!=uid||cached.InstallId!=installId||cached.Platform!=Platform||string.IsNullOrWhiteSpace(cached.TelemetryToken)||cached.ExpiresAt<=DateTimeOffset.UtcNow.Add(RefreshSkew);}catch{return true;}}
    /// <summary>
    /// Writes to a uniquely named temp file and then moves it over the target, so readers see
    /// either the old or the new file whole; the finally deletes any temp left behind by a failed
    /// write or move.
    /// </summary>
    public static void Write(TelemetryTokenResponse response){var cached=new TokenFile{Uid=response.Uid,InstallId=response.InstallId,Platform=response.Platform,TelemetryToken=response.Token,ExpiresAt=response.ExpiresAt};Directory.CreateDirectory(DirectoryPath);var tmp=TokenPath+$".{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";try{File.WriteAllText(tmp,JsonSerializer.Serialize(cached,JsonOptions));File.Move(tmp,TokenPath,overwrite:true);}finally{try{File.Delete(tmp);}catch{}}}
    public static void Clear(){try{File.Delete(TokenPath);}catch{}}
    private sealed class TokenFile{public int SchemaVersion{get;set;}=1;public string Uid{get;set;}="";public string InstallId{get;set;}="";public string Platform{get;set;}="";public string TelemetryToken{get;set;}="";public DateTimeOffset ExpiresAt{get;set;}}
}
