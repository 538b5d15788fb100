/*
 * Wraps the Jellyfin server's REST API for a single server URL, device id and optional access
 * token, which an instance keeps for its whole life. Each public call builds a path whose values
 * are escaped with Esc, then goes through GetAsync, PostAsync or SendAsync. All three funnel into
 * SendRawAsync, which adds the MediaBrowser Authorization header and turns failure statuses into
 * exceptions. Item listings are filtered through IsSupported, and the image and stream URLs are
 * built locally without any request.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Thirai.Models;

namespace Thirai.Services;

/// <summary>
/// SortQuery turns this into the sortBy and sortOrder pair for GetChildrenAsync: Name sorts
/// ascending, while Newest and Year sort descending with SortName breaking ties.
/// </summary>
public enum ItemSort { Name, Newest, Year }

/// <summary>
/// Thrown by SendRawAsync for a 401 or 403 from any call, not only a login, with a message such as
/// "Jellyfin said no (401)".
/// </summary>
public sealed class JellyfinAuthException(HttpStatusCode status) : Exception($"Jellyfin said no ({(int)status})")
{
    public HttpStatusCode Status { get; } = status;
}

///Hand-rolled Jellyfin REST client. No Jellyfin SDK dependency: the API surface we need is small.
public sealed partial class JellyfinClient
{
    public const string ClientName = "Thirai";
    public const string ClientVersion = "1.0.0";

    /// <summary>
    /// One static HttpClient is shared by every instance, including those made by WithToken, and
    /// its 15-second timeout bounds each request.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// The same options serialize request bodies and read responses, so anonymous bodies go out
    /// with their C# property names, such as Username and Pw, unchanged.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null,          //Models spell Jellyfin's PascalCase keys out explicitly
        PropertyNameCaseInsensitive = true,
    };

    ///Types Thirai has a row for. Everything else is left in Jellyfin's web client where it belongs.
    static readonly HashSet<string> ShownTypes = new()
    {
        "Movie", "Series", "Season", "Episode", "Video", "MusicVideo",
        "Folder", "CollectionFolder", "BoxSet", "UserView",
    };

    ///Collection folders that contain only things Thirai won't show (photos, music, live TV)
    static readonly HashSet<string> HiddenCollectionTypes = new()
    { "music", "books", "photos", "livetv", "playlists", "audiobooks" };

    public string BaseUrl { get; }
    public string DeviceId { get; }
    /// <summary>
    /// Null until a login succeeds; while null, the header carries no Token part and StreamUrl
    /// sends an empty ApiKey.
    /// </summary>
    public string? Token { get; }

    public JellyfinClient(string baseUrl, string deviceId, string? token = null)
    {
        BaseUrl = NormalizeUrl(baseUrl);
        DeviceId = deviceId;
        Token = token;
    }

    /// <summary>
    /// Instances never change, so attaching a token yields a new client with the same URL and
    /// device id and leaves this one as it was.
    /// </summary>
    public JellyfinClient WithToken(string token) => new(BaseUrl, DeviceId, token);

    ///People paste all kinds: "jellyfin.home", "192.168.1.10:8096", "jellyfin.home/jellyfin/".
    ///Assume http:// and Jellyfin's port 8096 when no scheme is given, and drop the trailing slash.
    public static string NormalizeUrl(string url)
    {
        url = url.Trim().TrimEnd('/');
        if (!url.Contains("://", StringComparison.Ordinal))
        {
            url = "http://" + url;
            var uri = new Uri(url);
            if (uri.IsDefaultPort) url = $"{uri.Scheme}://{uri.Host}:8096{uri.AbsolutePath.TrimEnd('/')}";
        }
        // The Uri round trip throws UriFormatException on unusable input. ToString adds "/" to a
        // bare host, and the final trim removes it, so paths appended later always start with
        // their own slash.
        return new Uri(url).ToString().TrimEnd('/');
    }

    ///The library checkboxes offer everything Jellyfin has (including Music and Photos); this hides
    ///the types Thirai never shows, so grandma isn't invited to pick a library with nothing in it.
    public static bool IsSupported(BaseItemDto item) =>
        item.Type is not null && ShownTypes.Contains(item.Type) &&
        (item.CollectionType is null || !HiddenCollectionTypes.Contains(item.CollectionType));

    /// <summary>
    /// Besides SearchAsync, this is the only call that accepts a CancellationToken.
    /// </summary>
    public Task<PublicSystemInfo> GetPublicInfoAsync(CancellationToken ct = default) =>
        GetAsync<PublicSystemInfo>("/System/Info/Public", ct);

    public Task<AuthenticationResult> AuthenticateByNameAsync(string userName, string password) =>
        PostAsync<AuthenticationResult>("/Users/AuthenticateByName", new { Username = userName, Pw = password });

    public async Task<List<UserDto>> GetUsersAsync() =>
        await GetAsync<List<UserDto>>("/Users?isDisabled=false");

    public Task<bool> IsQuickConnectEnabledAsync() => GetAsync<bool>("/QuickConnect/Enabled");

    public Task<QuickConnectResult> QuickConnectInitiateAsync() =>
        PostAsync<QuickConnectResult>("/QuickConnect/Initiate", null);

    /// <summary>
    /// Both values go into the query string, and the POST has no body.
    /// </summary>
    public Task<bool> QuickConnectAuthorizeAsync(string code, string userId) =>
        PostAsync<bool>("/QuickConnect/Authorize?code=" + Esc(code) + "&userId=" + Esc(userId), null);

    public Task<AuthenticationResult> AuthenticateWithQuickConnectAsync(string secret) =>
        PostAsync<AuthenticationResult>("/Users/AuthenticateWithQuickConnect", new { Secret = secret });

    ///Every library on the server, for the grown-up's checkboxes
    public async Task<List<BaseItemDto>> GetAllLibrariesAsync() =>
        (await GetAsync<ItemsResult>("/Library/MediaFolders?isHidden=false")).Items.Where(IsSupported).ToList();

    ///Limits the profile to the chosen libraries, leaving the rest of its policy as Jellyfin has it
    public async Task SetLibraryAccessAsync(string userId, IReadOnlyCollection<string> libraryIds)
    {
        // The whole user is read as a JsonObject rather than a model, so policy fields this code
        // knows nothing about survive the round trip.
        var policy = (await GetAsync<JsonObject>("/Users/" + Esc(userId)))["Policy"] as JsonObject;
        if (policy is null) throw new InvalidOperationException("Jellyfin didn't return the profile's permissions.");

        // Turning EnableAllFolders off is what makes the EnabledFolders list the limit. An empty
        // libraryIds leaves the profile with no libraries.
        policy["EnableAllFolders"] = false;
        policy["EnabledFolders"] = new JsonArray(libraryIds.Select(id => (JsonNode?)JsonValue.Create(id)).ToArray());
        // The full policy object is posted back, so every field not set above is sent unchanged.
        await SendAsync(HttpMethod.Post, "/Users/" + Esc(userId) + "/Policy", policy.DeepClone());
    }

    public Task LogoutAsync() => SendAsync(HttpMethod.Post, "/Sessions/Logout", null);

    public async Task<List<BaseItemDto>> GetLibrariesAsync(string userId) =>
        (await GetAsync<ItemsResult>("/UserViews?userId=" + Esc(userId))).Items.Where(IsSupported).ToList();

    /// <summary>
    /// The parentId filter is appended only when one is given, and only video is asked for.
    /// </summary>
    public async Task<List<BaseItemDto>> GetResumeAsync(string userId, int limit = 8, string? parentId = null) =>
        (await GetAsync<ItemsResult>(
            $"/UserItems/Resume?userId={Esc(userId)}&limit={limit}&mediaTypes=Video" +
            (parentId is null ? "" : "&parentId=" + Esc(parentId)) +
            "&enableUserData=true&fields=PrimaryImageAspectRatio&imageTypeLimit=1&enableImageTypes=Primary,Backdrop")).Items;

    /// <summary>
    /// Searches the whole library recursively and returns at most 24 items, sorted by name.
    /// </summary>
    public async Task<List<BaseItemDto>> GetFavoritesAsync(string userId, int limit = 24) =>
        (await GetAsync<ItemsResult>(
            "/Items?userId=" + Esc(userId) +
            "&isFavorite=true&recursive=true&includeItemTypes=Movie,Series,Episode,Video,MusicVideo&sortBy=SortName&sortOrder=Ascending" +
            $"&limit={limit}&enableUserData=true&fields=PrimaryImageAspectRatio")).Items;

    /// <summary>
    /// Filtering happens after the fetch, so fewer than the server's up to 1000 items can come
    /// back.
    /// </summary>
    public async Task<List<BaseItemDto>> GetChildrenAsync(string userId, string parentId, ItemSort sort = ItemSort.Name) =>
        (await GetAsync<ItemsResult>(
            $"/Items?userId={Esc(userId)}&parentId={Esc(parentId)}&{SortQuery(sort)}" +
            "&limit=1000&enableUserData=true&fields=PrimaryImageAspectRatio")).Items.Where(IsSupported).ToList();

    static string SortQuery(ItemSort sort) => sort switch
    {
        ItemSort.Newest => "sortBy=DateCreated,SortName&sortOrder=Descending",
        ItemSort.Year => "sortBy=ProductionYear,SortName&sortOrder=Descending",
        _ => "sortBy=SortName&sortOrder=Ascending",
    };

    public Task<BaseItemDto> GetItemAsync(string userId, string itemId) =>
        GetAsync<BaseItemDto>("/Items/" + Esc(itemId) + "?userId=" + Esc(userId));

    /// <summary>
    /// Results are capped at 60.
    /// </summary>
    public async Task<List<BaseItemDto>> SearchAsync(string userId, string term, CancellationToken ct) =>
        (await GetAsync<ItemsResult>(
            $"/Items?userId={Esc(userId)}&searchTerm={Esc(term)}&recursive=true" +
            "&includeItemTypes=Movie,Series,Episode,Video,MusicVideo&limit=60&enableUserData=true&fields=PrimaryImageAspectRatio", ct)).Items;

    /// <summary>
    /// The same path serves both directions, with POST adding the favourite and DELETE removing it;
    /// SetWatchedAsync follows the same pattern.
    /// </summary>
    public Task SetFavouriteAsync(string userId, string itemId, bool favourite) =>
        SendAsync(favourite ? HttpMethod.Post : HttpMethod.Delete,
            "/UserFavoriteItems/" + Esc(itemId) + "?userId=" + Esc(userId), null);

    public Task SetWatchedAsync(string userId, string itemId, bool watched) =>
        SendAsync(watched ? HttpMethod.Post : HttpMethod.Delete,
            "/UserPlayedItems/" + Esc(itemId) + "?userId=" + Esc(userId), null);

    public async Task<List<BaseItemDto>> GetSeasonsAsync(string userId, string seriesId) =>
        (await GetAsync<ItemsResult>($"/Shows/{Esc(seriesId)}/Seasons?userId={Esc(userId)}&enableUserData=true")).Items;

    /// <summary>
    /// With a null seasonId, episodes from every season are returned.
    /// </summary>
    public async Task<List<BaseItemDto>> GetEpisodesAsync(string userId, string seriesId, string? seasonId) =>
        (await GetAsync<ItemsResult>(
            $"/Shows/{Esc(seriesId)}/Episodes?userId={Esc(userId)}&enableUserData=true&fields=PrimaryImageAspectRatio" +
            (seasonId is null ? "" : "&seasonId=" + Esc(seasonId)))).Items;

    ///The episode after this one, or null at the end of the series
    public async Task<BaseItemDto?> GetNextEpisodeAsync(string userId, string seriesId, string episodeId)
    {
        var items = (await GetAsync<ItemsResult>(
            $"/Shows/{Esc(seriesId)}/Episodes?userId={Esc(userId)}&startItemId={Esc(episodeId)}&limit=2" +
            "&enableUserData=true")).Items;
        // startItemId makes the list begin at the current episode, so limit=2 yields it and its
        // successor. For example, [E5, E6] returns E6, while the last episode returns just [E10]
        // and so null.
        return items.Count > 1 ? items[1] : null;
    }

    /// <summary>
    /// The token travels as the ApiKey query value because a bare URL cannot carry the
    /// Authorization header. static=true requests the file as stored, and the item id doubles as
    /// the media source id.
    /// </summary>
    public string StreamUrl(string itemId) =>
        $"{BaseUrl}/Videos/{Esc(itemId)}/stream?static=true&mediaSourceId={Esc(itemId)}&deviceId={Esc(DeviceId)}&ApiKey={Esc(Token ?? "")}";

    /// <summary>
    /// The start, progress and stopped reports tie together through the same PlaySessionId.
    /// PositionTicks are 100-nanosecond units, so 90 seconds is 900,000,000.
    /// </summary>
    public Task ReportStartAsync(string itemId, long positionTicks, string playSessionId) =>
        SendAsync(HttpMethod.Post, "/Sessions/Playing", new
        {
            ItemId = itemId, MediaSourceId = itemId, PositionTicks = positionTicks, PlaySessionId = playSessionId,
            PlayMethod = "DirectPlay", CanSeek = true, IsPaused = false,
        });

    public Task ReportProgressAsync(string itemId, long positionTicks, string playSessionId, bool isPaused) =>
        SendAsync(HttpMethod.Post, "/Sessions/Playing/Progress", new
        {
            ItemId = itemId, MediaSourceId = itemId, PositionTicks = positionTicks, PlaySessionId = playSessionId,
            PlayMethod = "DirectPlay", CanSeek = true, IsPaused = isPaused, EventName = "TimeUpdate",
        });

    public Task ReportStoppedAsync(string itemId, long positionTicks, string playSessionId) =>
        SendAsync(HttpMethod.Post, "/Sessions/Playing/Stopped", new
        {
            ItemId = itemId, MediaSourceId = itemId, PositionTicks = positionTicks, PlaySessionId = playSessionId,
        });

    /// <summary>
    /// Returns null when the item has no Primary image tag.
    /// </summary>
    public string? PrimaryImage(BaseItemDto item, int maxWidth) =>
        item.ImageTags is not null && item.ImageTags.TryGetValue("Primary", out var tag)
            ? ImageUrl(item.Id, "Primary", tag, maxWidth)
            : null;

    ///The item's own backdrop, else its parent's (an episode borrows the series backdrop)
    public string? BackdropImage(BaseItemDto item, int maxWidth)
    {
        // Only the first backdrop tag is used.
        if (item.BackdropImageTags is { Count: >= 1 } tags)
            return ImageUrl(item.Id, "Backdrop", tags[0], maxWidth);
        if (item.ParentBackdropItemId is { } parentId && item.ParentBackdropImageTags is { Count: >= 1 } parentTags)
            return ImageUrl(parentId, "Backdrop", parentTags[0], maxWidth);
        return null;
    }

    /// <summary>
    /// Returns null unless both the series id and the series image tag are present.
    /// </summary>
    public string? SeriesPoster(BaseItemDto item, int maxWidth) =>
        item.SeriesId is { } seriesId && item.SeriesPrimaryImageTag is { } tag
            ? ImageUrl(seriesId, "Primary", tag, maxWidth)
            : null;

    string ImageUrl(string itemId, string type, string tag, int maxWidth) =>
        $"{BaseUrl}/Items/{Esc(itemId)}/Images/{type}?maxWidth={maxWidth}&quality=90&tag={Esc(tag)}";

    /// <summary>
    /// The response is disposed once the body is read. A JSON null body still comes back as null
    /// despite the non-null return type.
    /// </summary>
    async Task<T> GetAsync<T>(string path, CancellationToken ct = default)
    {
        using var response = await SendRawAsync(HttpMethod.Get, path, null, ct);
        return (await response.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }

    async Task<T> PostAsync<T>(string path, object? body)
    {
        using var response = await SendRawAsync(HttpMethod.Post, path, body, default);
        return (await response.Content.ReadFromJsonAsync<T>(Json, default(CancellationToken)))!;
    }

    /// <summary>
    /// The body is never read, so success means only that SendRawAsync threw nothing.
    /// </summary>
    async Task SendAsync(HttpMethod method, string path, object? body)
    {
        using var response = await SendRawAsync(method, path, body, default);
    }

    ///Sends one request; a refused login becomes JellyfinAuthException, any other failure HttpRequestException
    async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // The request is disposed when this method returns, while the returned response is owned
        // by the caller, and each caller wraps it in using.
        using var request = new HttpRequestMessage(method, BaseUrl + path);
        // The value is added without the client's header parsing.
        request.Headers.TryAddWithoutValidation("Authorization", AuthorizationHeader());
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);

        var response = await Http.SendAsync(request, ct);
        // The response is disposed before throwing because no caller ever receives it.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            response.Dispose();
            throw new JellyfinAuthException(response.StatusCode);
        }
        if (!response.IsSuccessStatusCode)
        {
            var status = response.StatusCode;
            response.Dispose();
            throw new HttpRequestException($"Jellyfin returned {(int)status} {status} for {path}", null, status);
        }
        return response;
    }

    string AuthorizationHeader()
    {
        // Produces a header such as MediaBrowser Client="Thirai", Device="DEN-PC", DeviceId="…",
        // Version="1.0.0".
        var header = $"MediaBrowser Client=\"{ClientName}\", Device=\"{DeviceName()}\", " +
                     $"DeviceId=\"{DeviceId}\", Version=\"{ClientVersion}\"";
        return Token is null ? header : header + ", Token=\"" + Token + "\"";
    }

    ///The machine name, stripped of anything that would break the quoted header
    static string DeviceName()
    {
        // Anything other than letters, digits, space, underscore, dot and hyphen is removed, so
        // "Den-PC (2)" becomes "Den-PC 2". A name left empty falls back to "Windows PC".
        var name = UnsafeChars().Replace(Environment.MachineName, "");
        return string.IsNullOrWhiteSpace(name) ? "Windows PC" : name;
    }

    /// <summary>
    /// Every id, term and token placed in a URL passes through here.
    /// </summary>
    static string Esc(string s) => Uri.EscapeDataString(s);

    [GeneratedRegex("[^A-Za-z0-9 _.-]")]
    private static partial Regex UnsafeChars();
}
