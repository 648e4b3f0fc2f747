using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using EltaTro.GameLauncher;
using Microsoft.Win32;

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

    /// <summary>launcher.json, the crash log and the launcher log: %LOCALAPPDATA%\EltaTro</summary>
    public static string HomeDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EltaTro");

    public static string Version => typeof(LauncherCore).Assembly.GetName().Version!.ToString(3);

#if DEBUG
    public static bool Dev => true;
#else
    public static bool Dev => false;
#endif

    /// <summary>--updated &lt;pid&gt;: the old launcher that waits for ReportStarted</summary>
    public static int? UpdatedFromPid { get; set; }

    /// <summary>The whole download's limit; 0 = no limit</summary>
    public static long LimitBytesPerSecond { get; set; }

    private static readonly object LogLock = new();

    /// <summary>
    /// Called from the unhandled-exception handlers, so a failure to write is dropped rather than
    /// thrown again.
    /// </summary>
    public static void CrashLog(string where, Exception? e) =>
        Append("rcxth_crash.log", $"{where} · launcher {Version}{Environment.NewLine}{e}{Environment.NewLine}");

    /// <summary>One timestamped line in launcher.log</summary>
    internal static void Log(string line) => Append("launcher.log", line);

    private static void Append(string file, string text)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(HomeDir);
                File.AppendAllText(Path.Combine(HomeDir, file),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>
    /// Removes the *.old files that the self-update left beside the launcher. One still held by the
    /// old launcher stays until a later start.
    /// </summary>
    public static void DeleteOldSelf()
    {
        foreach (var f in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.old"))
            try { File.Delete(f); } catch { }
    }

    /// <summary>Tells the old launcher (StartNewSelfAsync) that this one is up.</summary>
    public static void ReportStarted()
    {
        if (UpdatedFromPid is not int pid) return;
        using var started = new EventWaitHandle(false, EventResetMode.ManualReset, "EltaTroLauncher_Started_" + pid);
        started.Set();
    }

    /// <summary>
    /// servers.json beside the launcher. A missing, broken or empty file gives one empty entry, so
    /// the window still opens and shows the server as unreachable.
    /// </summary>
    public static List<ServerEntry> Servers()
    {
        try
        {
            var list = JsonSerializer.Deserialize<List<ServerEntry>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "servers.json")), JsonSerializerOptions.Web);
            if (list is { Count: > 0 }) return list;
        }
        catch { }
        return [new ServerEntry()];
    }

    /// <summary>The saved folder when it exists, else EltaTroNew beside the launcher, else null.</summary>
    public static string? GameDir(string saved)
    {
        if (Directory.Exists(saved)) return saved;
        var beside = Path.Combine(AppContext.BaseDirectory, "EltaTroNew");
        return Directory.Exists(beside) ? beside : null;
    }

    /// <summary>null, or the message to show (e.g. a folder under Program Files).</summary>
    public static string? CheckGameDirWritable(string dir)
    {
        try
        {
            var probe = Path.Combine(dir, ".launcher_write_test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Loc.T("โฟลเดอร์เกมเขียนไฟล์ไม่ได้");
        }
    }

    public static long FolderSize(string dir) =>
        new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true }).Sum(f => f.Length);

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>The current user's Run key: value "EltaTroLauncher" = the launcher exe, quoted</summary>
    public static bool RunAtStartup
    {
        get { using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue("EltaTroLauncher") != null; }
        set
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) k.SetValue("EltaTroLauncher", $"\"{Environment.ProcessPath}\"");
            else k.DeleteValue("EltaTroLauncher", false);
        }
    }

    /// <summary>The game's own process, the one OnClose kills</summary>
    public static bool GameAlreadyRunning()
    {
        var found = Process.GetProcessesByName("EltaTro_build");
        foreach (var p in found) p.Dispose();
        return found.Length > 0;
    }

    private static Regex OptionRx(string name) =>
        new($"<{Regex.Escape(name)}>([^<]*)</{Regex.Escape(name)}>");

    /// <summary>The text of &lt;name&gt;…&lt;/name&gt; in option.xml, or null</summary>
    public static string? OptionValue(string xml, string name) =>
        OptionRx(name).Match(xml) is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>
    /// Replaces that one value and keeps every other byte of the file. A missing setting is added
    /// as the last child, with the same break and indent as the first one.
    /// </summary>
    public static string SetOptionValue(string xml, string name, string value)
    {
        var m = OptionRx(name).Match(xml);
        if (m.Success)
            return xml[..m.Groups[1].Index] + value + xml[(m.Groups[1].Index + m.Groups[1].Length)..];
        var end = Regex.Match(xml, @"\s*</option>");
        if (!end.Success) throw new InvalidDataException("option.xml has no </option>");
        var indent = Regex.Match(xml, @"<option\b[^>]*>(\s*)").Groups[1].Value;
        return xml.Insert(end.Index, $"{indent}<{name}>{value}</{name}>");
    }

    /// <summary>A link from news.json's links, null when missing or empty</summary>
    public static string? Link(News news, string key) =>
        news.Links?.GetValueOrDefault(key) is { Length: > 0 } url ? url : null;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>The primary screen in pixels (SM_CXSCREEN, SM_CYSCREEN)</summary>
    public static (int w, int h) ScreenSize() => (GetSystemMetrics(0), GetSystemMetrics(1));
}
