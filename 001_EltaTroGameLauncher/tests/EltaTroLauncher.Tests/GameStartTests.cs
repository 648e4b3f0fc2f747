/*
 * Fills a temp folder step by step and expects EacFileMissing to name the first missing file as a
 * forward-slash relative path, then null once every required file exists.
 */
using Xunit;

public class GameStartTests
{
    [Fact]
    public void EacFileMissingNamesTheFirstMissingFileThenNull()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.Equal("start_protected_game.exe", LauncherCore.EacFileMissing(dir));
            File.WriteAllText(Path.Combine(dir, "start_protected_game.exe"), "");
            Directory.CreateDirectory(Path.Combine(dir, "EasyAntiCheat"));
            File.WriteAllText(Path.Combine(dir, "EasyAntiCheat", "EasyAntiCheat_EOS_Setup.exe"), "");
            Assert.Equal("EasyAntiCheat/Settings.json", LauncherCore.EacFileMissing(dir));
            File.WriteAllText(Path.Combine(dir, "EasyAntiCheat", "Settings.json"), "{}");
            Assert.Null(LauncherCore.EacFileMissing(dir));
        }
        finally { Directory.Delete(dir, true); }
    }
}
