using System.Text.Json.Serialization;

namespace Thirai.Models;

public enum ViewerMode { Simple, Easy, Full }

public enum SubtitleChoice { Video, Off, On }

public enum ExitOption { Button, NoButton, Locked }

/// <summary>
/// Settings kept on this television between starts.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Made once for a fresh settings file; after that the saved value is read back, so each
    /// television keeps the same id across starts.
    /// </summary>
    public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Stored by name rather than number, so the saved file stays readable if the enum members are
    /// reordered.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ViewerMode Mode { get; set; }
    public string EasyAccent { get; set; } = "Gold";
    public string FullAccent { get; set; } = "Lime";
    public int EasyZoomPercent { get; set; } = 85;
    public int FullZoomPercent { get; set; } = 68;
    public string SimpleTheme { get; set; } = "Bright";
    public int SimpleZoomPercent { get; set; } = 100;
    public string EasyBackground { get; set; } = "Graphite";
    public string FullBackground { get; set; } = "Chocolate";

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SubtitleChoice Subtitles { get; set; }
    /// <summary>The language looked for among a video's subtitle tracks; null for none.</summary>
    public string SubtitleLanguage { get; set; }
    /// <summary>Simple mode: one subtitle button instead of one per language.</summary>
    public bool SimpleSubtitleButton { get; set; }

    /// <summary>Screen hours for the person sitting in the chair right now.</summary>
    public bool ScreenTimeEnabled { get; set; }
    /// <summary>Zero, as a fresh settings file has it, means no daily limit.</summary>
    public int DailyLimitMinutes { get; set; }
    /// <summary>Empty means no window at that end of the day; otherwise "HH:mm".</summary>
    public string AllowedFrom { get; set; }
    public string AllowedUntil { get; set; }

    /// <summary>What happens on the start screen when fullscreen hides the window's own buttons.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExitOption Exit { get; set; } = ExitOption.Button;

    /// <summary>
    /// The single rule for where a locked exit is possible; EffectiveExit and the header's exit
    /// button both go through it.
    /// </summary>
    public static bool CanLock(ViewerMode mode) => mode != ViewerMode.Full;

    /// <summary>Exit as it actually behaves: Full mode cannot be locked, so a locked exit
    /// falls back to the button there.</summary>
    [JsonIgnore]
    public ExitOption EffectiveExit => Exit == ExitOption.Locked && !CanLock(Mode) ? ExitOption.Button : Exit;

    /// <summary>
    /// Left out of the file while false, so a settings file only carries it once it has been turned
    /// on.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool KioskMode { get; set; }

    /// <summary>
    /// These default to true, so a settings file written before one of them existed loads with that
    /// feature on.
    /// </summary>
    public bool Fullscreen { get; set; } = true;
    public bool ShowOpening { get; set; } = true;
    public bool OpeningSound { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;
    public bool FinishCurrentVideo { get; set; } = true;
    public bool FullscreenWhileWatching { get; set; } = true;
    public bool RememberProgress { get; set; } = true;
    public bool AutoPlayNextEpisode { get; set; } = true;
    public bool ShowContinueWatching { get; set; } = true;
    public bool ShowFavorites { get; set; } = true;

    public string ServerUrl { get; set; }
    public string? ServerName { get; set; }
    public string UserId { get; set; }
    public string? UserName { get; set; }
    /// <summary>The name to greet this person by on screen.</summary>
    public string? GreetingName { get; set; }
    /// <summary>
    /// IsLinked needs this, ServerUrl and UserId all non-empty; clearing any one of them leaves the
    /// television unlinked.
    /// </summary>
    public string? ProtectedToken { get; set; }
    /// <summary>
    /// HasPin needs both the hash and the salt; one without the other counts as no PIN.
    /// </summary>
    public string? PinHash { get; set; }
    public string? PinSalt { get; set; }
    /// <summary>"Not now" on the update prompt: the version that may wait, and until when.</summary>
    public string? UpdateNotNowVersion { get; set; }
    public DateTime? UpdateNotNowUntil { get; set; }

    /// <summary>Starting view in full mode: "" for the home screen, otherwise pinned to a library.</summary>
    public string? StartLibraryId { get; set; }
    public string? StartLibraryName { get; set; }
    public List<string> HiddenLibraryIds { get; set; } = [];

    /// <summary>The person at this television: a photograph, and the people to call for help.</summary>
    public List<HelpContact> HelpContacts { get; set; } = [];
    public string? ViewerPhoto { get; set; }

    [JsonIgnore] public bool HasPin => !string.IsNullOrEmpty(PinHash) && !string.IsNullOrEmpty(PinSalt);
    [JsonIgnore] public bool IsLinked => !string.IsNullOrEmpty(ServerUrl) && !string.IsNullOrEmpty(UserId) && !string.IsNullOrEmpty(ProtectedToken);

    /// <summary>
    /// Easy and Full each keep a background; every other mode uses SimpleTheme in its place.
    /// </summary>
    public string BackgroundFor(ViewerMode mode) => mode switch
    {
        ViewerMode.Easy => EasyBackground,
        ViewerMode.Full => FullBackground,
        _ => SimpleTheme,
    };

    /// <summary>
    /// Only Full has its own accent; Simple shares Easy's.
    /// </summary>
    public string AccentFor(ViewerMode mode) => mode == ViewerMode.Full ? FullAccent : EasyAccent;
}

/// <summary>One of the people the television's help button can call: a name, a number, and a
/// picture of them.</summary>
public sealed class HelpContact
{
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Photo { get; set; }
}

public sealed class PublicSystemInfo
{
    public string? ServerName { get; set; }
    public string? Version { get; set; }
    public string? Id { get; set; }
}

public sealed class UserPolicy
{
    public bool IsAdministrator { get; set; }
    public bool IsDisabled { get; set; }
    public bool IsHidden { get; set; }
}

public sealed class UserDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool HasPassword { get; set; }
    public UserPolicy? Policy { get; set; }

    public bool IsAdmin => Policy?.IsAdministrator ?? false;

    public override string ToString() => IsAdmin ? Name + "   (administrator)" : Name;
}

public sealed class AuthenticationResult
{
    public UserDto? User { get; set; }
    public string? AccessToken { get; set; }
}

public sealed class QuickConnectResult
{
    public bool Authenticated { get; set; }
    public string? Secret { get; set; }
    public string? Code { get; set; }
}

public sealed class ItemsResult
{
    public int TotalRecordCount { get; set; }
    public List<BaseItemDto> Items { get; set; } = [];
}

public sealed class UserItemData
{
    public long PlaybackPositionTicks { get; set; }
    public double? PlayedPercentage { get; set; }
    public bool Played { get; set; }
    public bool IsFavorite { get; set; }
    public int? UnplayedItemCount { get; set; }
}

/// <summary>
/// What Jellyfin writes about a library: the programmes, the genres, the ratings. Only the
/// fields this television shows are kept.
/// </summary>
public sealed class BaseItemDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Type { get; set; }
    public string? CollectionType { get; set; }
    public bool IsFolder { get; set; }
    public string? MediaType { get; set; }

    public string? SeriesId { get; set; }
    public string? SeriesName { get; set; }
    public string? SeasonId { get; set; }
    public int? IndexNumber { get; set; }
    public int? ParentIndexNumber { get; set; }

    public long? RunTimeTicks { get; set; }
    public string? Overview { get; set; }
    public int? ProductionYear { get; set; }
    public string? OfficialRating { get; set; }
    public float? CommunityRating { get; set; }
    public List<string>? Genres { get; set; }

    public double? PrimaryImageAspectRatio { get; set; }
    public Dictionary<string, string>? ImageTags { get; set; }
    public List<string>? BackdropImageTags { get; set; }
    public string? ParentBackdropItemId { get; set; }
    public List<string>? ParentBackdropImageTags { get; set; }
    public string? SeriesPrimaryImageTag { get; set; }

    public UserItemData? UserData { get; set; }

    public bool IsEpisode => Type == "Episode";
    public bool IsSeries => Type == "Series";
    public bool IsSeason => Type == "Season";

    /// <summary>
    /// A fraction 0..1. PlayedPercentage wins over ticks when present: 40 becomes 0.4. Otherwise
    /// position over runtime, say 3000 of 12000 ticks gives 0.25. No user data, or no runtime above
    /// zero, gives 0, so there is never a divide by zero.
    /// </summary>
    public double Progress
    {
        get
        {
            if (UserData == null) return 0;
            if (UserData.PlayedPercentage is { } pct) return pct / 100.0;
            if (RunTimeTicks is > 0) return (double)UserData.PlaybackPositionTicks / RunTimeTicks.Value;
            return 0;
        }
    }
}
