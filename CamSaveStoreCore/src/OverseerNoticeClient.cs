/*
 * Downloads a JSON notice feed, turns each valid entry into a Banner, and picks the
 * highest-priority notice that matches the caller's tier and app version and that has not expired
 * or been dismissed. CurrentAsync gets its feed from GetFeedAsync. GetFeedAsync runs one refresh
 * at a time and reuses the in-memory or on-disk cache while it is fresh; otherwise it fetches and
 * decodes the feed again. Dismissed ids are loaded lazily into a set guarded by a lock. Both files
 * are written through a temporary file that is then moved into place. Version bounds are compared
 * with a semantic-versioning parser.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CamSaveStore.Core;

/// <summary>
/// Fetches and caches the public Overseer notice feed, plus the local list of dismissed ids.
/// </summary>
internal sealed class OverseerNoticeClient
{
    /// <summary>
    /// Serves both as the freshness window for a cached feed and as the retry delay returned when
    /// no feed is available.
    /// </summary>
    private static readonly TimeSpan CacheAge = TimeSpan.FromHours(12);

    /// <summary>
    /// Shared client, used only when no client was passed to the constructor.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    private readonly string platform;
    private readonly string version;
    private readonly HttpClient? http;
    private readonly TimeProvider? timeProvider;
    /// <summary>
    /// Lets one GetFeedAsync run at a time, so concurrent callers do not fetch twice or race on the
    /// cache field.
    /// </summary>
    private readonly SemaphoreSlim refresh = new(1);
    /// <summary>
    /// Guards the dismissed set, which both CurrentAsync and Dismiss read and change.
    /// </summary>
    private readonly object dismissLock = new();
    private readonly string cachePath;
    private readonly string dismissPath;

    /// <summary>
    /// Stays null until GetFeedAsync first reads the disk file or fetches the feed.
    /// </summary>
    private Cache? cache;
    private HashSet<string>? dismissed;

    public OverseerNoticeClient(string platform, string version, string directory,
                                HttpClient? http = null, TimeProvider? clock = null)
    {
        this.platform = platform;
        this.version = version;
        this.http = http;
        timeProvider = clock;
        cachePath = Path.Combine(directory, "overseer-notice-feed.json");
        dismissPath = Path.Combine(directory, "dismissedNoticeIds.json");
    }

    /// <summary>
    /// Redirects are not followed, so a redirect reply is a non-200 status and gets no feed. A body
    /// larger than 256 KiB makes the buffered read throw HttpRequestException, which GetFeedAsync
    /// turns into null.
    /// </summary>
    internal static HttpClient CreateHttpClient()
    {
        var client = new HttpClient(new HttpClientHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false
        })
        {
            Timeout = TimeSpan.FromSeconds(4),
            MaxResponseContentBufferSize = 256 * 1024
        };
        return client;
    }

    /// <summary>
    /// Uses the injected TimeProvider when one was given, otherwise the system clock.
    /// </summary>
    private DateTimeOffset Now => (timeProvider ?? TimeProvider.System).GetUtcNow();

    public async Task<NoticeResponse> CurrentAsync(bool isPro)
    {
        var currentCache = await GetFeedAsync();
        var now = Now;
        // With no usable feed, no notice is shown and the caller is told to retry one window
        // later. For example, at 10:00 the retry time is 22:00.
        if (currentCache is null || !IsFresh(currentCache, now))
        {
            return new NoticeResponse(null, now + CacheAge);
        }

        Banner? best = null;
        var refreshAt = currentCache.FetchedAt + CacheAge;
        lock (dismissLock)
        {
            var hidden = Dismissed();
            // Null when the app's own version string is not semver. Then only notices with no min
            // or max bound can match.
            var current = NoticeVersion.Parse(version);
            foreach (var item in currentCache.Notices)
            {
                if (hidden.Contains(item.Id) || item.ExpiresAt <= now)
                {
                    continue;
                }

                // A missing or malformed audience is deliberately non-disclosing.
                if (item.Tier != "all" && item.Tier != (isPro ? "pro" : "free"))
                {
                    continue;
                }

                if (!MatchesVersion(current, item.MinVersion, item.MaxVersion))
                {
                    continue;
                }

                // The comparison is strict, so when priorities tie the earlier notice in the feed
                // wins.
                if (best is null || item.Priority > best.Priority)
                {
                    best = item;
                }
            }
        }

        // An earlier expiry brings the refresh forward. For example, if the feed was fetched at
        // 08:00 the refresh would be 20:00, but a chosen notice expiring at 15:00 moves it to
        // 15:00.
        if (best?.ExpiresAt is { } expiry && expiry < refreshAt)
        {
            refreshAt = expiry;
        }

        return new NoticeResponse(best, refreshAt);
    }

    public void Dismiss(string id)
    {
        lock (dismissLock)
        {
            var values = Dismissed();
            // Add returns false for an id that is already present, so the file is only rewritten
            // on a change. If the write fails, the id is still dismissed in memory.
            if (values.Add(id))
            {
                Write(dismissPath, values);
            }
        }
    }

    private HashSet<string> Dismissed()
    {
        // A missing or unreadable file yields an empty set. The file is read only once per
        // instance.
        return dismissed ??= Read<HashSet<string>>(dismissPath) ?? new HashSet<string>(StringComparer.Ordinal);
    }

    private async Task<Cache?> GetFeedAsync()
    {
        // The semaphore is held across the network call, so a second caller waits and then finds
        // the fresh cache.
        await refresh.WaitAsync();
        try
        {
            // The disk is read only while the field is null. A stale entry stays in memory and is
            // checked again on each call.
            cache ??= Read<Cache>(cachePath);
            var now = Now;
            if (cache is not null && IsFresh(cache, now))
            {
                return cache;
            }

            var path = "https://notices.example/api/notices.php?app=camsave" +
                       "&platform=" + Uri.EscapeDataString(platform) +
                       "&ver=" + Uri.EscapeDataString(version);
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.Accept.ParseAdd("application/json");
            using var response = await (http ?? Http).SendAsync(request);
            // Failures store nothing and leave the stale cache in place, so the next call tries to
            // fetch again.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }

            var body = await response.Content.ReadAsByteArrayAsync();
            using var document = JsonDocument.Parse(body);
            var notices = DecodeFeed(document.RootElement);
            if (notices is null)
            {
                return null;
            }

            // The fetch time is taken after the download, and it starts the window that IsFresh
            // checks.
            cache = new Cache(platform, version, Now, notices);
            Write(cachePath, cache);
            return cache;
        }
        catch (Exception exception) when (exception is HttpRequestException
                                                or OperationCanceledException
                                                or JsonException)
        {
            return null;
        }
        finally
        {
            refresh.Release();
        }
    }

    /// <summary>
    /// A cache saved by another platform or version is stale, so a changed app version fetches
    /// again. A FetchedAt later than now, as after a clock change, is also stale. Fetched at 08:00,
    /// the cache is fresh until just before 20:00.
    /// </summary>
    private bool IsFresh(Cache cache, DateTimeOffset now)
    {
        return cache.Platform == platform &&
               cache.Version == version &&
               cache.Notices is not null &&
               now >= cache.FetchedAt &&
               now - cache.FetchedAt < CacheAge;
    }

    /// <summary>
    /// Rejects the whole feed unless "ok" is true and "notices" is an array. After that, bad
    /// entries are skipped one by one, and an empty list is still a valid feed.
    /// </summary>
    private static List<Banner>? DecodeFeed(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("ok", out var ok) ||
            ok.ValueKind != JsonValueKind.True ||
            !root.TryGetProperty("notices", out var notices) ||
            notices.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var result = new List<Banner>();
        foreach (var item in notices.EnumerateArray())
        {
            WireNotice? wire;
            try
            {
                // A type mismatch, such as a string priority, throws and skips only that entry.
                wire = item.Deserialize<WireNotice>();
            }
            catch (JsonException)
            {
                continue;
            }

            // An entry is kept only if it has a non-blank id of at most 256 characters, a
            // non-blank title, a priority, a known tier and action, and an expiry TryExpiry
            // accepts.
            if (wire is null ||
                string.IsNullOrWhiteSpace(wire.Id) ||
                wire.Id.Length > 256 ||
                string.IsNullOrWhiteSpace(wire.Title) ||
                wire.Priority is null ||
                wire.Tier is not ("all" or "free" or "pro") ||
                wire.Action is not ("open_pro" or "info" or "url") ||
                !TryExpiry(wire.ExpiresAt, out var expiry))
            {
                continue;
            }

            // "info" notices carry no URL. An "open_pro" notice with a URL that is not allowed
            // keeps a null URL, while a "url" notice without an allowed URL is dropped.
            var url = wire.Action == "info" ? null : AllowedUrl(wire.CtaUrl);
            if (wire.Action == "url" && url is null)
            {
                continue;
            }

            result.Add(new Banner(
                wire.Id,
                wire.Title,
                wire.Body,
                wire.CtaLabel,
                url,
                wire.Action,
                wire.Tier,
                wire.MinVersion,
                wire.MaxVersion,
                wire.Priority.Value,
                expiry));
        }

        return result;
    }

    /// <summary>
    /// A missing, null or empty value counts as valid with no expiry. A string must end in Z or a
    /// +hh:mm or -hh:mm offset, such as one ending in +02:00. A value with no offset is rejected so
    /// it is not read in the machine's local zone.
    /// </summary>
    private static bool TryExpiry(JsonElement value, out DateTimeOffset? expiry)
    {
        expiry = null;
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return true;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var text = value.GetString()!;
        if (text.Length == 0)
        {
            return true;
        }

        var explicitOffset = text.EndsWith('Z') ||
                             (text.Length >= 6 &&
                              text[^6] is '+' or '-' &&
                              text[^3] == ':');
        if (!explicitOffset || !value.TryGetDateTimeOffset(out var parsed))
        {
            return false;
        }

        expiry = parsed;
        return true;
    }

    /// <summary>
    /// Accepts only absolute https URLs on notices.example at port 443 with no user info, and
    /// returns the normalised form.
    /// </summary>
    internal static string? AllowedUrl(string? text)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.Host != "notices.example" ||
            uri.Port != 443 ||
            uri.UserInfo.Length != 0)
        {
            return null;
        }

        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Both bounds are inclusive, and a bound that will not parse excludes the notice. For example,
    /// min 1.2.0 and max 2.0.0 with current 2.0.0-beta.1: the core 2 is above 1 for the minimum.
    /// For the maximum the cores are equal and the prerelease sorts lower, so the notice matches.
    /// </summary>
    private static bool MatchesVersion(NoticeVersion? current, string? min, string? max)
    {
        if (!string.IsNullOrEmpty(min))
        {
            var minimum = NoticeVersion.Parse(min);
            if (current is null || minimum is null || current.CompareTo(minimum) < 0)
            {
                return false;
            }
        }

        if (!string.IsNullOrEmpty(max))
        {
            var maximum = NoticeVersion.Parse(max);
            return current is not null && maximum is not null && current.CompareTo(maximum) <= 0;
        }

        return true;
    }

    /// <summary>
    /// A missing file raises FileNotFoundException, an IOException, and so yields default.
    /// </summary>
    private static T? Read<T>(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path));
        }
        catch (Exception exception) when (exception is IOException
                                               or UnauthorizedAccessException
                                               or JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// The unique temporary name keeps concurrent writers apart. Moving over the target replaces it
    /// whole, so readers never see a half-written file. Failures are swallowed, and the temporary
    /// file is removed.
    /// </summary>
    private static void Write<T>(string path, T value)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            try
            {
                File.Delete(temporary);
            }
            catch (Exception cleanupException) when (cleanupException is IOException
                                                          or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Platform and Version are stored so IsFresh can reject a cache written under other settings.
    /// </summary>
    private sealed record Cache(
        string Platform,
        string Version,
        DateTimeOffset FetchedAt,
        List<Banner> Notices);

    /// <summary>
    /// RefreshAt tells the caller when to call CurrentAsync again.
    /// </summary>
    internal sealed record NoticeResponse(Banner? Notice, DateTimeOffset RefreshAt);

    internal sealed record Banner(
        string Id,
        string Title,
        string Body,
        string CtaLabel,
        string? Url,
        string Action,
        string Tier,
        string? MinVersion,
        string? MaxVersion,
        int Priority,
        DateTimeOffset? ExpiresAt);

    /// <summary>
    /// ExpiresAt stays a raw JsonElement so TryExpiry can check the exact string before parsing it.
    /// </summary>
    private sealed record WireNotice(
        [property: JsonPropertyName("id")]
        string? Id,
        [property: JsonPropertyName("title")]
        string Title,
        [property: JsonPropertyName("body")]
        string Body,
        [property: JsonPropertyName("cta_label")]
        string CtaLabel,
        [property: JsonPropertyName("cta_url")]
        string? CtaUrl,
        [property: JsonPropertyName("action")]
        string Action,
        [property: JsonPropertyName("tier")]
        string? Tier,
        [property: JsonPropertyName("min_ver")]
        string? MinVersion,
        [property: JsonPropertyName("max_ver")]
        string? MaxVersion,
        [property: JsonPropertyName("priority")]
        int? Priority,
        [property: JsonPropertyName("expires_at")]
        JsonElement ExpiresAt);

    private sealed record NoticeVersion(string[] Core, string[] Prerelease)
    {
        /// <summary>
        /// Semantic-versioning grammar with no leading zeros in core numbers. Build metadata is
        /// matched but not kept, so it never affects ordering.
        /// </summary>
        private static readonly Regex Pattern = new(
            @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)" +
            @"(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?" +
            @"(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z");

        public static NoticeVersion? Parse(string text)
        {
            var match = Pattern.Match(text);
            if (!match.Success)
            {
                return null;
            }

            var prerelease = match.Groups[4].Success
                ? match.Groups[4].Value.Split('.')
                : Array.Empty<string>();
            // Numeric prerelease identifiers with a leading zero, such as the 01 in 1.0.0-01, are
            // rejected.
            if (prerelease.Any(id => id.Length > 1 && id[0] == '0' && IsNumeric(id)))
            {
                return null;
            }

            return new NoticeVersion(
                [match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value],
                prerelease);
        }

        /// <summary>
        /// Core parts compare as numbers: 10 beats 9 because it is longer. A release ranks above
        /// any prerelease of the same core: with none against some,
        /// other.Prerelease.Length.CompareTo(0) gives 1.
        /// </summary>
        public int CompareTo(NoticeVersion other)
        {
            foreach (var (left, right) in Core.Zip(other.Core))
            {
                var compared = CompareNumbers(left, right);
                if (compared != 0)
                {
                    return compared;
                }
            }

            if (Prerelease.Length == 0 || other.Prerelease.Length == 0)
            {
                return other.Prerelease.Length.CompareTo(Prerelease.Length);
            }

            foreach (var (left, right) in Prerelease.Zip(other.Prerelease))
            {
                var leftNumeric = IsNumeric(left);
                var rightNumeric = IsNumeric(right);
                // Numeric identifiers rank below alphanumeric ones, and alphanumeric ones compare
                // ordinally.
                var compared = leftNumeric && rightNumeric
                    ? CompareNumbers(left, right)
                    : leftNumeric != rightNumeric
                        ? leftNumeric ? -1 : 1
                        : string.CompareOrdinal(left, right);
                if (compared != 0)
                {
                    return compared;
                }
            }

            // When one prerelease list is a prefix of the other, the longer wins, so 1.0.0-alpha
            // is below 1.0.0-alpha.1.
            return Prerelease.Length.CompareTo(other.Prerelease.Length);
        }

        private static bool IsNumeric(string value)
        {
            return value.All(char.IsAsciiDigit);
        }

        /// <summary>
        /// Comparing by length first is correct only because Parse rejects leading zeros.
        /// Equal-length digit strings then compare ordinally, like numbers.
        /// </summary>
        private static int CompareNumbers(string left, string right)
        {
            return left.Length == right.Length
                ? string.CompareOrdinal(left, right)
                : left.Length.CompareTo(right.Length);
        }
    }
}
