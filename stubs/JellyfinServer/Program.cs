// Stand-in for a Jellyfin server, which these machines can't have (see StandIn.cs).
// Start it with: dotnet run --project stubs/JellyfinServer -- --urls http://127.0.0.1:8096
await JellyfinServer.StandIn.Create(args).RunAsync();
