// Stand-in for the PostHog client's options (see PostHogClient.cs beside this file).
using Microsoft.Extensions.Options;

namespace PostHog.Library;

public sealed class PostHogOptions : IOptions<PostHogOptions>
{
    public string? ProjectToken { get; set; }
    public Uri? HostUrl { get; set; }
    /// <summary>How many queued events trigger a write.</summary>
    public int FlushAt { get; set; } = 20;

    public PostHogOptions Value => this;
}
