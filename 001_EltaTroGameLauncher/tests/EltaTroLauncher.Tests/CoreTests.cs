/*
 * Tests LauncherCore's local helpers: editing option.xml text, choosing the game folder, saving
 * and loading Settings under HomeDir, the server list when servers.json is absent, and PauseGate.
 * Some tests change state other tests could see (XDG_DATA_HOME, an EltaTroNew folder and
 * servers.json beside the test binaries) and put it back in finally blocks.
 */
using System.Text.Json;
using EltaTro.GameLauncher;
using Xunit;
using static LauncherCore;

/// <summary>Tests that point HomeDir elsewhere (XDG_DATA_HOME) belong in this collection, so they never run at once.</summary>
[Collection("HomeDir")]
public class CoreTests
{
    const string Xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<option>\r\n\t<fullscreen>false</fullscreen>\r\n"
        + "\t<waterReflection>true</waterReflection>\r\n\t<reflection>false</reflection>\r\n\t<bgmVolume>0.5</bgmVolume>\r\n</option>\r\n";

    [Fact]
    public void OptionXmlReadsAValueReplacesOnlyItAndAddsAMissingOne()
    {
        Assert.Equal("false", OptionValue(Xml, "reflection"));
        Assert.Null(OptionValue(Xml, "width"));
        // The whole text must match with only that value changed, so the declaration, the tabs and
        // the CRLF line endings have to survive byte for byte.
        Assert.Equal(Xml.Replace("<reflection>false<", "<reflection>true<"), SetOptionValue(Xml, "reflection", "true"));
        var added = SetOptionValue(Xml, "width", "1280");
        // A missing element is expected as a new tab-indented line placed just before the closing
        // </option>.
        Assert.Equal(Xml.Replace("\r\n</option>", "\r\n\t<width>1280</width>\r\n</option>"), added);
        Assert.Equal("1280", OptionValue(added, "width"));
    }

    [Fact]
    public void GameDirIsTheSavedFolderElseEltaTroNewBesideTheLauncherElseNull()
    {
        var saved = Directory.CreateTempSubdirectory().FullName;
        var beside = Path.Combine(AppContext.BaseDirectory, "EltaTroNew");
        Assert.Equal(saved, GameDir(saved));
        // With the saved folder gone, the EltaTroNew folder beside the test binaries is chosen;
        // once that is deleted too, the result is null.
        Directory.Delete(saved);
        Directory.CreateDirectory(beside);
        try { Assert.Equal(beside, GameDir(saved)); }
        finally { Directory.Delete(beside, true); }
        Assert.Null(GameDir(saved));
    }

    [Fact]
    public void SettingsRoundTripThroughHomeDirAndABrokenFileGivesDefaults()
    {
        var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var tmp = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", tmp);
        try
        {
            // HomeDir is read after the variable is set, so the assertion needs it to follow
            // XDG_DATA_HOME at the moment it is read.
            Assert.StartsWith(tmp, HomeDir);
            var s = new Settings { User = "tester", Server = "Asia", SpeedLimitMb = 5, Theme = "light", Animated = false, GameDir = "/g" };
            s.Save();
            // Comparing the JSON of both objects checks every serialized property without Settings
            // needing its own equality.
            Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(Settings.Load()));
            // A truncated JSON file must make Load return a default Settings rather than throw.
            File.WriteAllText(Path.Combine(HomeDir, "launcher.json"), "{\"User\":");
            Assert.Equal(JsonSerializer.Serialize(new Settings()), JsonSerializer.Serialize(Settings.Load()));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            Directory.Delete(tmp, true);
        }
    }

    [Fact]
    public void ServersWithoutServersJsonGiveOneEmptyEntry()
    {
        var f = Path.Combine(AppContext.BaseDirectory, "servers.json");
        // The file's bytes are kept and written back afterwards; when there was no file, none is
        // put back.
        var kept = File.Exists(f) ? File.ReadAllBytes(f) : null;
        File.Delete(f);
        try { Assert.Equal("", Assert.Single(Servers()).Host); }
        finally { if (kept != null) File.WriteAllBytes(f, kept); }
    }

    [Fact]
    public async Task PausedGateHoldsEveryWorkerUntilOneResume()
    {
        var gate = new PauseGate();
        gate.Pause();
        var a = gate.WaitAsync(CancellationToken.None);
        var b = gate.WaitAsync(CancellationToken.None);
        // The delay only shows that neither waiter completed within 50 ms.
        await Task.Delay(50);
        Assert.False(a.IsCompleted || b.IsCompleted);
        gate.Resume();
        // The 5-second limit makes a gate that never opens fail the test instead of hanging it.
        await Task.WhenAll(a, b).WaitAsync(TimeSpan.FromSeconds(5));
        // After Resume, a new wait is already complete.
        Assert.True(gate.WaitAsync(CancellationToken.None).IsCompleted);
    }
}
