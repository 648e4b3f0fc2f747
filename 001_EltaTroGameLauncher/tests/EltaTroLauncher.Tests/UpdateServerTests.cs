/*
 * Tests LauncherCore's network calls against one UpdateServerFixture that all tests in the class
 * share, as an xunit class fixture. The server reads its folder on each request, so every test
 * first writes the files it needs under Root. The tests cover login, news, version and manifest
 * lookups, and the behaviour of ping and news when the port is closed.
 */
using System.Security.Cryptography;
using System.Text;
using EltaTro.GameLauncher;
using Xunit;

public class UpdateServerTests : IClassFixture<UpdateServerFixture>
{
    readonly UpdateServerFixture _s;

    public UpdateServerTests(UpdateServerFixture s) => _s = s;

    [Fact]
    public async Task LoginGivesTicketAndProfileOrTheServersError()
    {
        _s.Write("accounts.json", """
            [{"user":"gm1","pass":"pw","profile":{"cash":70,"gm":true,"chars":[{"name":"Arin","level":42,"money":9,"type":1}]}}]
            """);
        var (ticket, err, profile) = await LauncherCore.LoginAsync(_s.Server, "gm1", "pw", "1.0.0");
        Assert.NotNull(ticket);
        Assert.Null(err);
        // Profile fields are expected as Cash, IsGm and one CharacterCard built from name, level,
        // money and type, in that order.
        Assert.Equal((70L, true, new LauncherCore.CharacterCard("Arin", 42, 9, 1)), (profile!.Cash, profile.IsGm, profile.Chars.Single()));

        (ticket, err, profile) = await LauncherCore.LoginAsync(_s.Server, "gm1", "wrong", "1.0.0");
        // A wrong password gives no ticket and no profile, and err carries the server's message
        // unchanged.
        Assert.Equal((null, "ไอดีหรือรหัสผ่านไม่ถูกต้อง", null), (ticket, err, profile));
    }

    [Fact]
    public async Task NewsCarriesBannerItemsMaintenanceAndLinks()
    {
        _s.Write("news.json", """
            {"banner":{"tag":"อัปเดต","date":"14/12","title":"B","text":"b"},
             "items":[{"tag":"ประกาศ","date":"13/12","title":"I","text":"i"}],
             "maintenance":"06:00–10:00","maintenanceText":"ปิดปรับปรุง","links":{"discord":"https://discord.example/x"}}
            """);
        var news = await LauncherCore.NewsAsync(_s.Server, CancellationToken.None);
        Assert.Equal("B", news.Banner!.Title);
        Assert.Equal(new LauncherCore.NewsItem("ประกาศ", "13/12", "I", "i"), news.Items.Single());
        Assert.Equal(("06:00–10:00", "ปิดปรับปรุง"), (news.Maintenance, news.MaintenanceText));
        // Link looks the key up in the news links; a key that is absent gives null.
        Assert.Equal("https://discord.example/x", LauncherCore.Link(news, "discord"));
        Assert.Null(LauncherCore.Link(news, "web"));
    }

    [Fact]
    public async Task VersionAndManifestOfTheCurrentVersionAndGoneForAnother()
    {
        _s.Write("pc/version.txt", "1.0.3\n");
        _s.Write("pc/1.0.3/version.txt", "1.0.3");
        _s.Write("pc/1.0.3/DataSub/data00.0m", "table");
        var pcv = await LauncherCore.PcVersionAsync(_s.Server, CancellationToken.None);
        // The trailing newline of pc/version.txt must not reach Version.
        Assert.Equal(new LauncherCore.PcVersion("1.0.3", 2), pcv);
        var manifest = await LauncherCore.ManifestAsync(_s.Server, CancellationToken.None, pcv!.Version);
        // The manifest hash is the lower-case hex MD5 of the file's bytes, and 5 is the byte
        // length of "table".
        var md5 = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("table")));
        Assert.Contains(new LauncherCore.PatchFile("DataSub/data00.0m", 5, md5), manifest);
        Assert.Equal(2, manifest.Count);
        // Any version other than the current one throws PatchVersionGoneException instead of
        // returning an empty manifest.
        await Assert.ThrowsAsync<LauncherCore.PatchVersionGoneException>(() => LauncherCore.ManifestAsync(_s.Server, CancellationToken.None, "1.0.2"));

        File.Delete(Path.Combine(_s.Root, "pc/version.txt"));
        // With no current version file, the result is null rather than an exception.
        Assert.Null(await LauncherCore.PcVersionAsync(_s.Server, CancellationToken.None));
    }

    [Fact]
    public async Task PingAndNewsOfAClosedPort()
    {
        Assert.True(await LauncherCore.PingAsync(_s.Server));
        // FreePort releases its port again, so nothing listens on these ports.
        var closed = new ServerEntry { Host = "127.0.0.1", Port = UpdateServerFixture.FreePort(), PatchPort = UpdateServerFixture.FreePort() };
        Assert.False(await LauncherCore.PingAsync(closed));
        // A default ServerEntry also gives false rather than an exception.
        Assert.False(await LauncherCore.PingAsync(new ServerEntry()));
        var news = await LauncherCore.NewsAsync(closed, CancellationToken.None);
        // News from an unreachable server comes back empty instead of throwing.
        Assert.True(news.Banner == null && news.Items.Count == 0 && news.Maintenance == null);
    }
}
