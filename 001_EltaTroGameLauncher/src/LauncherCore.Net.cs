using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using EltaTro.GameLauncher;

// The update server's requests (DESIGN.md). The JSON extensions of HttpClient read and write
// camelCase names and read them case-insensitively.
public static partial class LauncherCore
{
    static readonly HttpClient Http = new();

    sealed record LoginReply(string? Ticket, string? Error, ProfileReply? Profile);

    sealed record ProfileReply(long Cash, bool Gm, List<CharacterCard> Chars);

    /// <summary>True when the login server's port takes a connection within a few seconds; false for an unusable address.</summary>
    public static async Task<bool> PingAsync(ServerEntry server)
    {
        using var tcp = new TcpClient();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { await tcp.ConnectAsync(server.Host, server.Port, cts.Token); return true; }
        catch (Exception e) when (e is SocketException or OperationCanceledException or ArgumentException) { return false; }
    }

    /// <summary>A ticket and profile, or the server's own error text, else the unreachable message.</summary>
    public static async Task<(string? ticket, string? error, Profile? profile)> LoginAsync(ServerEntry server, string user, string pass, string? localVersion)
    {
        LoginReply? r;
        try
        {
            using var res = await Http.PostAsJsonAsync($"http://{server.Host}:{server.Port}/login", new { user, pass, version = localVersion });
            r = await res.Content.ReadFromJsonAsync<LoginReply>();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            return (null, Loc.T("ต่อเซิร์ฟเวอร์ไม่ได้"), null);
        }
        if (r?.Ticket == null) return (null, string.IsNullOrEmpty(r?.Error) ? Loc.T("ต่อเซิร์ฟเวอร์ไม่ได้") : r.Error, null);
        return (r.Ticket, null, r.Profile == null ? null : new Profile(r.Profile.Cash, r.Profile.Chars, r.Profile.Gm));
    }

    /// <summary>The server's news; an empty News when it does not answer.</summary>
    public static async Task<News> NewsAsync(ServerEntry server, CancellationToken ct)
    {
        try
        {
            if (await Http.GetFromJsonAsync<News>($"http://{server.Host}:{server.PatchPort}/news.json", ct) is { } n) return n;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException) { }
        return new News(null, new(), null, null, null);
    }

    /// <summary>The current game version; null when the server keeps no versions.</summary>
    public static Task<PcVersion?> PcVersionAsync(ServerEntry server, CancellationToken ct) =>
        GetOrNullAsync<PcVersion>(server, "/pc/version.json", ct);

    /// <summary>The file list of a version (null: the current one).</summary>
    public static async Task<List<PatchFile>> ManifestAsync(ServerEntry server, CancellationToken ct, string? version) =>
        await GetOrNullAsync<List<PatchFile>>(server, version == null ? "/pc/manifest.json" : $"/pc/{version}/manifest.json", ct)
        ?? throw new PatchVersionGoneException();

    // 404 gives null; any other failure throws.
    static async Task<T?> GetOrNullAsync<T>(ServerEntry server, string path, CancellationToken ct)
    {
        using var res = await Http.GetAsync($"http://{server.Host}:{server.PatchPort}{path}", ct);
        if (res.StatusCode == HttpStatusCode.NotFound) return default;
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync<T>(ct);
    }
}
