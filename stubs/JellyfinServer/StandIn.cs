// Stand-in for a Jellyfin server, which these machines can't have. Written from Thirai's
// JellyfinClient and ServerDiscovery alone: it serves the paths, query parameters and JSON fields
// that they send and read, for the users, libraries, series and films in data.json beside it, and
// keeps what the calls change (sign-ins, library access, favourites, watched, positions) in memory.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace JellyfinServer;

public static partial class StandIn
{
    /// <summary>The server, ready to start; <paramref name="args"/> as for dotnet run (--urls).</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Jellyfin writes its keys in PascalCase.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var app = builder.Build();
        var s = new State(JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!.AsObject());

        // One request at a time, so the state needs no locks; every path but the public ones
        // needs a live token, and a few need an administrator's.
        var gate = new SemaphoreSlim(1);
        app.Use(async (ctx, next) =>
        {
            await gate.WaitAsync();
            try
            {
                var path = ctx.Request.Path.Value ?? "";
                if (path is not ("/System/Info/Public" or "/Users/AuthenticateByName" or "/QuickConnect/Enabled"
                    or "/QuickConnect/Initiate" or "/Users/AuthenticateWithQuickConnect"))
                {
                    var token = TokenPattern().Match(ctx.Request.Headers.Authorization.ToString()).Groups[1].Value;
                    if (!s.Tokens.TryGetValue(token, out var userId)) { ctx.Response.StatusCode = 401; return; }
                    var caller = s.User(userId)!;
                    var adminOnly = path is "/Users" or "/Library/MediaFolders" or "/QuickConnect/Authorize" || path.EndsWith("/Policy");
                    if (adminOnly && caller["Policy"]?["IsAdministrator"]?.GetValue<bool>() != true) { ctx.Response.StatusCode = 403; return; }
                    (ctx.Items["token"], ctx.Items["caller"]) = (token, userId);
                }
                await next();
            }
            finally { gate.Release(); }
        });

        app.MapGet("/System/Info/Public", () => new JsonObject
        {
            ["ServerName"] = s.Data["ServerName"]?.DeepClone(), ["Version"] = s.Data["Version"]?.DeepClone(), ["Id"] = s.Data["Id"]?.DeepClone(),
        });

        // ---------------------------------------------------------------- users and sign-in
        app.MapPost("/Users/AuthenticateByName", (JsonObject body) =>
            s.Users.FirstOrDefault(u => string.Equals(Str(u, "Name"), Str(body, "Username"), StringComparison.OrdinalIgnoreCase)) is { } user
            && Str(user, "Password") == (Str(body, "Pw") ?? "")
                ? Results.Json(s.SignIn(user))
                : Results.Unauthorized());
        app.MapGet("/Users", (bool? isDisabled) => s.Users
            .Where(u => isDisabled is null || u["Policy"]?["IsDisabled"]?.GetValue<bool>() == isDisabled)
            .Select(UserDto).ToList());
        app.MapGet("/Users/{id}", (string id) => s.User(id) is { } user ? Results.Json(UserDto(user)) : Results.NotFound());
        app.MapPost("/Users/{id}/Policy", (string id, JsonObject policy) =>
        {
            if (s.User(id) is not { } user) return Results.NotFound();
            user["Policy"] = policy.DeepClone();
            return Results.NoContent();
        });
        app.MapPost("/Sessions/Logout", (HttpContext ctx) =>
        {
            s.Tokens.Remove((string)ctx.Items["token"]!);
            return Results.NoContent();
        });

        // ---------------------------------------------------------------- Quick Connect
        app.MapGet("/QuickConnect/Enabled", () => true);
        app.MapPost("/QuickConnect/Initiate", () =>
        {
            var request = new QuickConnect(Guid.NewGuid().ToString("N"), Random.Shared.Next(100000, 1000000).ToString());
            s.QuickConnects.Add(request);
            return new JsonObject { ["Authenticated"] = false, ["Secret"] = request.Secret, ["Code"] = request.Code };
        });
        app.MapPost("/QuickConnect/Authorize", (string code, string userId) =>
        {
            if (s.QuickConnects.FirstOrDefault(q => q.Code == code) is not { } request || s.User(userId) is null)
                return Results.NotFound();
            request.UserId = userId;
            return Results.Json(true);
        });
        app.MapPost("/Users/AuthenticateWithQuickConnect", (JsonObject body) =>
        {
            // Only a secret whose code an administrator authorised opens, and only once.
            if (s.QuickConnects.FirstOrDefault(q => q.Secret == Str(body, "Secret")) is not { UserId: { } userId } request)
                return Results.Unauthorized();
            s.QuickConnects.Remove(request);
            return Results.Json(s.SignIn(s.User(userId)!));
        });

        // ---------------------------------------------------------------- libraries and items
        app.MapGet("/Library/MediaFolders", (HttpContext ctx) => s.Result(s.Libraries, (string)ctx.Items["caller"]!));
        app.MapGet("/UserViews", (string userId) => s.Result(s.Libraries.Where(l => s.MaySee(userId, l)), userId));
        app.MapGet("/Items", (string userId, string? parentId, bool? recursive, bool? isFavorite, string? searchTerm,
            string? includeItemTypes, string? sortBy, string? sortOrder, int? limit) =>
        {
            // Items are not filtered by the caller's library access here, unlike Jellyfin, which
            // hides items in libraries the user may not see; so a user limited to some libraries
            // still gets every item through this path and through /Items/{id}.
            var items = parentId is null ? s.Items : recursive == true ? s.Descendants(parentId) : s.Children(parentId);
            if (isFavorite is { } favourite) items = items.Where(i => s.Get(userId, i).Favourite == favourite);
            if (!string.IsNullOrEmpty(searchTerm)) items = items.Where(i => Str(i, "Name")!.Contains(searchTerm, StringComparison.OrdinalIgnoreCase));
            if (includeItemTypes?.Split(',') is { } types) items = items.Where(i => types.Contains(Str(i, "Type")));
            return s.Result(Sort(items, (sortBy ?? "SortName").Split(','), sortOrder == "Descending").Take(limit ?? int.MaxValue), userId);
        });
        app.MapGet("/Items/{id}", (string id, string userId) =>
            s.Item(id) is { } item ? Results.Json(s.Dto(item, userId)) : Results.NotFound());
        app.MapGet("/UserItems/Resume", (string userId, int? limit, string? parentId) =>
        {
            var started = (parentId is null ? s.Items : s.Descendants(parentId))
                .Where(i => s.Get(userId, i) is { Position: > 0, Played: false });
            return s.Result(started.OrderByDescending(i => s.Get(userId, i).LastPlayed).Take(limit ?? int.MaxValue), userId);
        });
        app.MapGet("/Shows/{id}/Seasons", (string id, string userId) => s.Result(
            s.Items.Where(i => Str(i, "Type") == "Season" && Str(i, "SeriesId") == id).OrderBy(i => (int?)i["IndexNumber"]), userId));
        app.MapGet("/Shows/{id}/Episodes", (string id, string userId, string? seasonId, string? startItemId, int? limit) =>
        {
            var episodes = s.Items.Where(i => Str(i, "Type") == "Episode" && Str(i, "SeriesId") == id && (seasonId is null || Str(i, "SeasonId") == seasonId))
                .OrderBy(i => (int?)i["ParentIndexNumber"]).ThenBy(i => (int?)i["IndexNumber"])
                .SkipWhile(i => startItemId is not null && Str(i, "Id") != startItemId);
            return s.Result(episodes.Take(limit ?? int.MaxValue), userId);
        });

        // ---------------------------------------------------------------- what the viewer changes
        app.MapMethods("/UserFavoriteItems/{id}", ["POST", "DELETE"], (HttpContext ctx, string id, string userId) =>
            s.Change(userId, id, (marks, _) => marks.Favourite = ctx.Request.Method == "POST"));
        app.MapMethods("/UserPlayedItems/{id}", ["POST", "DELETE"], (HttpContext ctx, string id, string userId) =>
            s.Change(userId, id, (marks, _) => (marks.Played, marks.Position) = (ctx.Request.Method == "POST", 0)));
        foreach (var report in new[] { "/Sessions/Playing", "/Sessions/Playing/Progress", "/Sessions/Playing/Stopped" })
            app.MapPost(report, (HttpContext ctx, JsonObject body) =>
                s.Change((string)ctx.Items["caller"]!, Str(body, "ItemId") ?? "", (marks, item) => s.Played(marks, item, (long?)body["PositionTicks"] ?? 0)));

        app.Lifetime.ApplicationStarted.Register(() => AnswerDiscovery(app, s));
        return app;
    }

    /// <summary>Answers "who is JellyfinServer?" on UDP port 7359 of the address the server listens on.</summary>
    private static void AnswerDiscovery(WebApplication app, State s)
    {
        var address = app.Urls.First();
        var answer = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["Address"] = address, ["Id"] = s.Data["Id"]?.DeepClone(), ["Name"] = s.Data["ServerName"]?.DeepClone(),
        }.ToJsonString());
        UdpClient udp;
        try
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.TryParse(new Uri(address).Host, out var ip) ? ip : IPAddress.Loopback, 7359));
        }
        catch (SocketException e)
        {
            app.Logger.LogWarning("Discovery is off: {Reason}", e.Message);
            return;
        }
        // Closed as the server stops, so the port is free again at once.
        app.Lifetime.ApplicationStopping.Register(udp.Dispose);
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var request = await udp.ReceiveAsync();
                    if (Encoding.UTF8.GetString(request.Buffer).Contains("who is JellyfinServer?", StringComparison.OrdinalIgnoreCase))
                        await udp.SendAsync(answer, request.RemoteEndPoint);
                }
            }
            catch (Exception e) when (e is ObjectDisposedException or SocketException) { }
        });
    }

    private static string? Str(JsonNode? node, string key) => (string?)node?[key];

    /// <summary>A user as Jellyfin shows one: the password becomes HasPassword.</summary>
    private static JsonObject UserDto(JsonObject user)
    {
        var dto = user.DeepClone().AsObject();
        dto["HasPassword"] = Str(dto, "Password") is { Length: > 0 };
        dto.Remove("Password");
        return dto;
    }

    /// <summary>Sorted by each key in turn (SortName is the name), all ascending or all descending.</summary>
    private static IEnumerable<JsonObject> Sort(IEnumerable<JsonObject> items, string[] keys, bool descending) =>
        items.Order(Comparer<JsonObject>.Create((a, b) =>
        {
            foreach (var key in keys.Select(k => k == "SortName" ? "Name" : k))
            {
                var order = string.Compare(a[key]?.ToString(), b[key]?.ToString(), StringComparison.OrdinalIgnoreCase);
                if (order != 0) return descending ? -order : order;
            }
            return 0;
        }));

    [GeneratedRegex("Token=\"([^\"]*)\"")]
    private static partial Regex TokenPattern();

    private sealed record QuickConnect(string Secret, string Code)
    {
        public string? UserId { get; set; }
    }

    /// <summary>One user's marks on one item.</summary>
    private sealed class UserItem
    {
        public long Position;
        public bool Played, Favourite;
        public long LastPlayed;
    }

    private sealed class State(JsonObject data)
    {
        public JsonObject Data { get; } = data;
        public List<JsonObject> Users { get; } = data["Users"]!.AsArray().Select(u => u!.AsObject()).ToList();
        public List<JsonObject> Items { get; } = data["Items"]!.AsArray().Select(i => i!.AsObject()).ToList();
        public Dictionary<string, string> Tokens { get; } = [];
        public List<QuickConnect> QuickConnects { get; } = [];
        private readonly Dictionary<(string User, string Item), UserItem> _marks = [];
        private long _plays;

        public IEnumerable<JsonObject> Libraries => Items.Where(i => Str(i, "ParentId") is null);

        public JsonObject? User(string id) => Users.FirstOrDefault(u => Str(u, "Id") == id);
        public JsonObject? Item(string id) => Items.FirstOrDefault(i => Str(i, "Id") == id);

        public IEnumerable<JsonObject> Children(string parentId) => Items.Where(i => Str(i, "ParentId") == parentId);

        public IEnumerable<JsonObject> Descendants(string parentId) =>
            Children(parentId).SelectMany(i => Descendants(Str(i, "Id")!).Prepend(i));

        /// <summary>A library the user's policy lets them see: all of them, or the ones it names.</summary>
        public bool MaySee(string userId, JsonObject library) =>
            User(userId)?["Policy"] is { } policy &&
            (policy["EnableAllFolders"]?.GetValue<bool>() == true ||
             policy["EnabledFolders"]?.AsArray().Any(id => (string?)id == Str(library, "Id")) == true);

        public JsonObject SignIn(JsonObject user)
        {
            var token = Guid.NewGuid().ToString("N");
            Tokens[token] = Str(user, "Id")!;
            return new JsonObject { ["User"] = UserDto(user), ["AccessToken"] = token };
        }

        public UserItem Get(string userId, JsonObject item) =>
            _marks.GetValueOrDefault((userId, Str(item, "Id")!)) ?? new UserItem();

        public IResult Change(string userId, string itemId, Action<UserItem, JsonObject> change)
        {
            if (Item(itemId) is not { } item || User(userId) is null) return Results.NotFound();
            if (!_marks.TryGetValue((userId, itemId), out var marks)) _marks[(userId, itemId)] = marks = new UserItem();
            change(marks, item);
            return Results.Json(UserData(userId, item));
        }

        /// <summary>A reported position; from 90% of the length on, the item counts as watched.</summary>
        public void Played(UserItem marks, JsonObject item, long position)
        {
            marks.LastPlayed = ++_plays;
            // The watched mark comes at a fixed 90% here, and any smaller position is kept as is;
            // Jellyfin takes both limits from its server settings, the maximum resume percentage
            // and the minimum resume percentage, and below the minimum it saves no position.
            if ((long?)item["RunTimeTicks"] is > 0 and var length && position >= length * 0.9)
                (marks.Played, marks.Position) = (true, 0);
            else
                marks.Position = position;
        }

        public JsonObject Dto(JsonObject item, string userId)
        {
            var dto = item.DeepClone().AsObject();
            dto["UserData"] = UserData(userId, item);
            return dto;
        }

        public JsonObject Result(IEnumerable<JsonObject> items, string userId)
        {
            var list = items.Select(i => (JsonNode?)Dto(i, userId)).ToArray();
            // TotalRecordCount is the count after the limit was taken, unlike Jellyfin, where it
            // counts every match before paging.
            return new JsonObject { ["Items"] = new JsonArray(list), ["TotalRecordCount"] = list.Length };
        }

        private JsonObject UserData(string userId, JsonObject item)
        {
            var marks = Get(userId, item);
            var data = new JsonObject
            {
                ["PlaybackPositionTicks"] = marks.Position, ["Played"] = marks.Played, ["IsFavorite"] = marks.Favourite,
            };
            if (marks.Position > 0 && (long?)item["RunTimeTicks"] is > 0 and var length)
                data["PlayedPercentage"] = 100.0 * marks.Position / length;
            if (Str(item, "Type") is "Series" or "Season")
            {
                var episodes = Descendants(Str(item, "Id")!).Where(i => Str(i, "Type") == "Episode").ToList();
                var unplayed = episodes.Count(e => !Get(userId, e).Played);
                data["UnplayedItemCount"] = unplayed;
                data["Played"] = unplayed == 0;
            }
            return data;
        }
    }
}
