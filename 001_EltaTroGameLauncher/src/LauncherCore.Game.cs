using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using EltaTro.GameLauncher;
using Microsoft.Win32;

public static partial class LauncherCore
{
    /// <summary>The first of the bootstrapper's files that is missing, by its name in the game folder; null when all are there.</summary>
    public static string? EacFileMissing(string dir) =>
        new[] { "start_protected_game.exe", "EasyAntiCheat/Settings.json", "EasyAntiCheat/EasyAntiCheat_EOS_Setup.exe" }
            .FirstOrDefault(f => !File.Exists(Path.Combine(dir, f)));

    public static bool EacServiceInstalled()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\EasyAntiCheat_EOS");
        return key != null;
    }

    /// <summary>
    /// Installs the anti-cheat service for the product named in Settings.json, elevated, and waits.
    /// Returns null, or the Thai key of what went wrong.
    /// </summary>
    public static string? InstallEac(string dir)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "EasyAntiCheat", "Settings.json")));
            string id = doc.RootElement.EnumerateObject()
                .First(p => p.Name.Equals("productid", StringComparison.OrdinalIgnoreCase)).Value.GetString()!;
            using var p = Process.Start(new ProcessStartInfo(Path.Combine(dir, "EasyAntiCheat", "EasyAntiCheat_EOS_Setup.exe"), "install " + id)
            {
                Verb = "runas",
                UseShellExecute = true,
                WorkingDirectory = Path.Combine(dir, "EasyAntiCheat")
            });
            p?.WaitForExit();
            return null;
        }
        // 1223 = ERROR_CANCELLED: the user said No to the elevation prompt.
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return "ต้องกดยอมรับหน้าต่างของ Windows เพื่อติดตั้ง Easy Anti-Cheat ถึงจะเล่นเกมได้";
        }
        catch (Exception)
        {
            return "เปิดตัวติดตั้ง Easy Anti-Cheat ไม่ได้";
        }
    }

    /// <summary>Applies the GPU and screen settings, then starts the game through its anti-cheat bootstrapper.</summary>
    public static Process? StartGame(string dir, string user, string ticket, Settings settings)
    {
        // The same shard the window picks: the saved name, else the first.
        var servers = Servers();
        var server = servers.Find(s => s.Name == settings.Server) ?? servers[0];
        string connect = server.Connect.Length > 0 ? server.Connect : $"{server.Host}:{server.Port}";

        string exe = Path.GetFullPath(Path.Combine(dir, "EltaTro_build.exe"));
        using (var gpu = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences"))
        {
            // 2 = the high-performance GPU; with the setting off the choice goes back to Windows.
            if (settings.FastGpu) gpu.SetValue(exe, "GpuPreference=2;");
            else gpu.DeleteValue(exe, false);
        }

        string option = Path.Combine(dir, "option.xml");
        if (settings.FitScreen && File.Exists(option))
        {
            string xml = File.ReadAllText(option), was = xml;
            var (w, h) = ScreenSize();
            if (int.TryParse(OptionValue(xml, "width"), out int ow) && ow > w) xml = SetOptionValue(xml, "width", w.ToString());
            if (int.TryParse(OptionValue(xml, "height"), out int oh) && oh > h) xml = SetOptionValue(xml, "height", h.ToString());
            if (xml != was) File.WriteAllText(option, xml);
        }

        var psi = new ProcessStartInfo(Path.Combine(dir, "start_protected_game.exe")) { WorkingDirectory = dir, UseShellExecute = false };
        // Arguments, passed on to the game: <host:port> <user> <ticket>
        psi.ArgumentList.Add(connect);
        psi.ArgumentList.Add(user);
        psi.ArgumentList.Add(ticket);
        return Process.Start(psi);
    }

    /// <summary>True once the game runs; false when the bootstrapper ends without it or after a minute.</summary>
    public static async Task<bool> WaitForGame(Process boot)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(60))
        {
            // Read before the check, so a game started just as the bootstrapper ends is still seen.
            bool ended = boot.HasExited;
            var games = Process.GetProcessesByName("EltaTro_build");
            foreach (var g in games) g.Dispose();
            if (games.Length > 0) return true;
            if (ended) return false;
            await Task.Delay(500);
        }
        return false;
    }
}
