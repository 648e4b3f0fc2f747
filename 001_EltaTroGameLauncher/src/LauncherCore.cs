using System.Diagnostics;
using System.IO;
using EltaTro.GameLauncher;

/// <summary>
/// The launcher's work that needs no window: settings home, logs, servers, the game folder,
/// option.xml, the update server and the game start. Uses no WPF type.
/// </summary>
public static partial class LauncherCore
{
    public sealed record NewsItem(string Tag, string Date, string Title, string Text);

    public sealed record News(NewsItem? Banner, List<NewsItem> Items, string? Maintenance, string? MaintenanceText,
        Dictionary<string, string>? Links);

    public sealed record CharacterCard(string Name, int Level, long Money, int Type);

    public sealed record Profile(long Cash, List<CharacterCard> Chars, bool IsGm);

    public sealed record PatchFile(string Path, long Size, string Md5);

    public sealed record PcVersion(string Version, int Files);

    /// <summary>The server no longer keeps the version that was asked for.</summary>
    public sealed class PatchVersionGoneException : Exception { }

    public static string HomeDir => throw new NotImplementedException();
    public static string Version => throw new NotImplementedException();
    public static bool Dev => throw new NotImplementedException();
    public static int? UpdatedFromPid { get; set; }
    public static long LimitBytesPerSecond { get; set; }
    public static void CrashLog(string where, Exception? e) => throw new NotImplementedException();
    public static void DeleteOldSelf() => throw new NotImplementedException();
    public static void ReportStarted() => throw new NotImplementedException();
    public static List<ServerEntry> Servers() => throw new NotImplementedException();
    public static string? GameDir(string saved) => throw new NotImplementedException();
    public static string? CheckGameDirWritable(string dir) => throw new NotImplementedException();
    public static long FolderSize(string dir) => throw new NotImplementedException();
    public static bool RunAtStartup { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public static bool GameAlreadyRunning() => throw new NotImplementedException();
    public static string? OptionValue(string xml, string name) => throw new NotImplementedException();
    public static string SetOptionValue(string xml, string name, string value) => throw new NotImplementedException();
    public static string? Link(News news, string key) => throw new NotImplementedException();
    public static (int w, int h) ScreenSize() => throw new NotImplementedException();
}
