using System.Diagnostics;
using EltaTro.GameLauncher;

public static partial class LauncherCore
{
    public static string? EacFileMissing(string dir) => throw new NotImplementedException();
    public static bool EacServiceInstalled() => throw new NotImplementedException();
    public static string? InstallEac(string dir) => throw new NotImplementedException();
    public static Process? StartGame(string dir, string user, string ticket, Settings settings) => throw new NotImplementedException();
    public static Task<bool> WaitForGame(Process boot) => throw new NotImplementedException();
}
