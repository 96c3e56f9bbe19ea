using System.Text.Json;
using RapidEE.Helpers;

namespace RapidEE.Services;

/// <summary>
/// Reads the update feed, a JSON document such as
/// {"version":"2.1.0","url":"https://…","notes":"…"}, and compares its version with the running one.
/// </summary>
public sealed class UpdateService
{
    public const string DefaultFeedUrl = Branding.WebsiteUrl + "/update.json";

    private static readonly HttpClient SharedClient = new();

    private static readonly JsonSerializerOptions FeedOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _httpClient;
    private readonly string _feedUrl;

    public UpdateService(HttpClient? httpClient = null, string? feedUrl = null)
    {
        _httpClient = httpClient ?? SharedClient;
        _feedUrl = feedUrl ?? DefaultFeedUrl;
    }

    public sealed record UpdateInfo(string LatestVersion, string ReleaseUrl, string ReleaseNotes, bool IsNewVersionAvailable);

    /// <summary>
    /// A short reason for the last failed check; cleared by a successful one.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Returns null on any failure: no connection, an error status, or a feed without a readable
    /// version.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(string currentVersion, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _httpClient.GetAsync(_feedUrl, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LastError = FormattableString.Invariant($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                return null;
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var feed = JsonSerializer.Deserialize<Feed>(json, FeedOptions);
            if (feed?.Version is null || !Version.TryParse(feed.Version, out var latest))
            {
                LastError = "The update feed has no valid version.";
                return null;
            }
            if (!Version.TryParse(currentVersion, out var current))
            {
                LastError = $"The current version '{currentVersion}' is not valid.";
                return null;
            }

            LastError = null;
            return new UpdateInfo(feed.Version, feed.Url ?? string.Empty, feed.Notes ?? string.Empty,
                Normalize(latest) > Normalize(current));
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Missing parts count as 0, so "2.1" equals "2.1.0".
    /// </summary>
    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    private sealed class Feed
    {
        public string? Version { get; set; }
        public string? Url { get; set; }
        public string? Notes { get; set; }
    }
}
