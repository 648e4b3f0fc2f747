/*
 * Runs the patch flow against a real update server process and a temp game folder. Publish lays
 * out pc/version.txt and the pc/<v>/ files. Patch chains version lookup, manifest, FilesToPatch,
 * BeginVersion, Interleave and up to eight download workers that share one run and one PauseGate.
 * It then checks that nothing is missing and removes old files. The tests assert the returned
 * counts and what the folder holds afterwards.
 */
using EltaTro.GameLauncher;
using Xunit;

/// <summary>Patching a game folder against the update server's stand-in, step by step as MainWindow.PatchAsync joins it.</summary>
public class PatchTests : IDisposable
{
    /// <summary>
    /// xunit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("game").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Makes v the server's current version with these files and its version.txt.</summary>
    static void Publish(UpdateServerFixture srv, string v, params (string path, string text)[] files)
    {
        srv.Write("pc/version.txt", v);
        srv.Write($"pc/{v}/version.txt", v);
        foreach (var (path, text) in files) srv.Write($"pc/{v}/{path}", text);
    }

    /// <summary>PatchAsync's steps; returns how many files were fetched and how many old ones removed.</summary>
    async Task<(int need, int removed)> Patch(ServerEntry s)
    {
        var pcv = await LauncherCore.PcVersionAsync(s, default);
        var manifest = await LauncherCore.ManifestAsync(s, default, pcv?.Version);
        // false picks the quick check, which SameSizeChangeIsFoundByTheFullCheckOnly shows misses
        // a same-size change of content.
        var need = LauncherCore.FilesToPatch(_dir, manifest, false, default);
        if (need.Count > 0)
        {
            // After BeginVersion, LocalVersion reads null (see the last test) until the new
            // version.txt arrives.
            LauncherCore.BeginVersion(_dir);
            var run = LauncherCore.Interleave(need);
            var gate = new PauseGate();
            // With four files, four workers start. The progress callback does nothing and the
            // error callback rethrows, so any failed file fails the test.
            await Task.WhenAll(Enumerable.Range(0, Math.Min(8, need.Count)).Select(_ =>
                LauncherCore.DownloadWorkerAsync(run, s, _dir, gate, () => { }, (e, _) => throw e, default)));
        }
        Assert.Empty(LauncherCore.FilesStillMissing(_dir, manifest, default));
        return (need.Count, LauncherCore.RemoveOldFiles(_dir, manifest));
    }

    [Fact]
    public async Task FirstPatchFetchesEveryFileAndASecondFindsNothing()
    {
        using var srv = new UpdateServerFixture();
        Publish(srv, "1.0.3", ("DataSub/data00.0m", new string('x', 300_000)), ("DataSub/data01.0m", "y"), ("EltaTro_build.exe", "exe"));

        // (4, 0): three published files plus version.txt are fetched, and a fresh folder has
        // nothing to remove.
        Assert.Equal((4, 0), await Patch(srv.Server));
        var manifest = await LauncherCore.ManifestAsync(srv.Server, default, "1.0.3");
        Assert.Empty(LauncherCore.FilesToPatch(_dir, manifest, true, default));
        foreach (var f in manifest)
            Assert.Equal(File.ReadAllText(Path.Combine(srv.Root, "pc/1.0.3", f.Path)), File.ReadAllText(Path.Combine(_dir, f.Path)));
        // A leftover .part file would mean a download was never moved into place.
        Assert.Empty(Directory.GetFiles(_dir, "*.part", SearchOption.AllDirectories));
        Assert.Equal("1.0.3", LauncherCore.LocalVersion(_dir));

        // A second run against the same version fetches and removes nothing.
        Assert.Equal((0, 0), await Patch(srv.Server));
    }

    [Fact]
    public async Task SameSizeChangeIsFoundByTheFullCheckOnly()
    {
        using var srv = new UpdateServerFixture();
        Publish(srv, "1.0.3", ("DataSub/data00.0m", "abc"), ("DataSub/data01.0m", "def"));
        await Patch(srv.Server);
        // "def" becomes "xyz": the same three bytes, so only the content differs.
        File.WriteAllText(Path.Combine(_dir, "DataSub/data01.0m"), "xyz");

        var manifest = await LauncherCore.ManifestAsync(srv.Server, default, "1.0.3");
        Assert.Empty(LauncherCore.FilesToPatch(_dir, manifest, false, default));
        // The full check lists the changed file and version.txt, in this order.
        Assert.Equal(["DataSub/data01.0m", "version.txt"], LauncherCore.FilesToPatch(_dir, manifest, true, default).Select(f => f.Path));
    }

    [Fact]
    public async Task NewVersionRemovesOnlyTheFileItDrops()
    {
        using var srv = new UpdateServerFixture();
        Publish(srv, "1.0.3", ("DataSub/data00.0m", "abc"), ("DataSub/old.0m", "old"));
        await Patch(srv.Server);
        // option.xml is in no manifest, so the test can check that RemoveOldFiles leaves such
        // files alone.
        File.WriteAllText(Path.Combine(_dir, "option.xml"), "<option />");

        Publish(srv, "1.0.4", ("DataSub/data00.0m", "abcd"));
        // (2, 1): data00.0m changed size and version.txt changed, and old.0m is the one file the
        // new manifest drops.
        Assert.Equal((2, 1), await Patch(srv.Server));
        Assert.False(File.Exists(Path.Combine(_dir, "DataSub/old.0m")));
        Assert.True(File.Exists(Path.Combine(_dir, "option.xml")));
        Assert.Equal("1.0.4", LauncherCore.LocalVersion(_dir));
    }

    [Fact]
    public async Task BusyServerThrowsTheFallbackServesAndABadFileIsNotPutInPlace()
    {
        // maxDownloads 0 makes this server refuse every download as busy.
        using var busy = new UpdateServerFixture(maxDownloads: 0);
        using var good = new UpdateServerFixture();
        Publish(good, "1.0.3", ("a.bin", "new"));
        var f = (await LauncherCore.ManifestAsync(good.Server, default, "1.0.3")).Single(x => x.Path == "a.bin");
        var target = Path.Combine(_dir, "a.bin");
        File.WriteAllText(target, "old");
        var run = LauncherCore.Interleave([f]);

        await Assert.ThrowsAsync<PatchBusyException>(() => LauncherCore.DownloadFileAsync(run, busy.Server, "pc/1.0.3", _dir, f, default));
        // Same busy patch port, but with a fallback URL that points at the working server.
        var withFallback = new ServerEntry { Host = "127.0.0.1", PatchPort = busy.Server.PatchPort, Fallback = $"http://127.0.0.1:{good.Server.PatchPort}/" };
        await Assert.ThrowsAsync<IOException>(() =>
            LauncherCore.DownloadFileAsync(run, withFallback, "pc/1.0.3", _dir, f with { Md5 = new string('0', 32) }, default));
        Assert.Equal("old", File.ReadAllText(target));
        Assert.False(File.Exists(target + ".part"));

        // With the real hash, the fallback download replaces the file.
        await LauncherCore.DownloadFileAsync(run, withFallback, "pc/1.0.3", _dir, f, default);
        Assert.Equal("new", File.ReadAllText(target));
    }

    [Fact]
    public void LocalVersionReadsVersionTxtUntilBeginVersion()
    {
        // The trailing CRLF is written on purpose; LocalVersion must return the version without
        // it.
        File.WriteAllText(Path.Combine(_dir, "version.txt"), "1.0.3\r\n");
        Assert.Equal("1.0.3", LauncherCore.LocalVersion(_dir));
        LauncherCore.BeginVersion(_dir);
        Assert.Null(LauncherCore.LocalVersion(_dir));
    }
}
