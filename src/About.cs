using Thirai.Services;

namespace Thirai;

/// <summary>
/// What the settings page and the opening say about Thirai, and where it looks for updates. The
/// addresses are reserved example addresses until the real ones are known.
/// </summary>
public static class About
{
    public const string Version = JellyfinClient.ClientVersion;
    public const string Copyright = "© SelveDor";

    public static readonly Uri WebsiteUrl = new("https://thirai.example.com/");
    public static readonly Uri PoweredByUrl = new("https://valvorio.example.com/");
    public static readonly Uri DeveloperUrl = new("https://selvedor.example.com/");

    /// <summary>The update feed: the newest version and its installer's address, as JSON.</summary>
    public const string UpdateFeedUrl = "https://thirai.example.com/update.json";
}
