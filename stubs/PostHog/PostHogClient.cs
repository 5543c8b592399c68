// Stand-in for the PostHog analytics client, which the registry does not serve: only what
// AnalyticsService calls. It sends nothing over the network; queued events are appended as JSON
// lines to posthog-events.jsonl in the system temp folder.
using System.Text.Json;
using Microsoft.Extensions.Options;
using PostHog.Library;

namespace PostHog;

public sealed class PostHogClient : IAsyncDisposable
{
    private readonly PostHogOptions _options;
    private readonly List<Dictionary<string, object?>> _queue = new();

    public PostHogClient(IOptions<PostHogOptions> options) => _options = options.Value;

    public static string EventsPath => Path.Combine(Path.GetTempPath(), "posthog-events.jsonl");

    public void Capture(string distinctId, string eventName, Dictionary<string, object>? properties = null) =>
        Enqueue(distinctId, eventName, properties ?? new Dictionary<string, object>());

    /// <summary>Links the earlier id to the new one, as a $create_alias event.</summary>
    public Task AliasAsync(string previousId, string newId)
    {
        Enqueue(previousId, "$create_alias", new Dictionary<string, object> { ["alias"] = newId });
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        lock (_queue) Flush();
        return ValueTask.CompletedTask;
    }

    private void Enqueue(string distinctId, string eventName, Dictionary<string, object> properties)
    {
        lock (_queue)
        {
            _queue.Add(new Dictionary<string, object?>
            {
                ["event"] = eventName,
                ["distinct_id"] = distinctId,
                ["properties"] = new Dictionary<string, object>(properties),
                ["timestamp"] = DateTimeOffset.UtcNow.ToString("O"),
            });
            if (_queue.Count >= Math.Max(1, _options.FlushAt)) Flush();
        }
    }

    private void Flush()
    {
        if (_queue.Count == 0) return;
        File.AppendAllLines(EventsPath, _queue.Select(e => JsonSerializer.Serialize(e)));
        _queue.Clear();
    }
}
