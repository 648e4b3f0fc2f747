using EltaTro.GameLauncher;

public static partial class LauncherCore
{
    public static Task<bool> PingAsync(ServerEntry server) => throw new NotImplementedException();
    public static Task<(string? ticket, string? error, Profile? profile)> LoginAsync(ServerEntry server, string user, string pass, string? localVersion) => throw new NotImplementedException();
    public static Task<News> NewsAsync(ServerEntry server, CancellationToken ct) => throw new NotImplementedException();
    public static Task<PcVersion?> PcVersionAsync(ServerEntry server, CancellationToken ct) => throw new NotImplementedException();
    public static Task<List<PatchFile>> ManifestAsync(ServerEntry server, CancellationToken ct, string? version) => throw new NotImplementedException();
}
