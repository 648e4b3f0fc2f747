/*
 * Builds three sections of the launcher's settings pages: download, account, and in-game graphics
 * and sound. It also gathers a system summary from the registry, kernel32 and the game folder. The
 * graphics section reads option.xml once to set its starting values. Every later change goes
 * through OptWrite, which reads the file again, patches the named values with SetOptionValue and
 * writes it back. OptWrite refuses to write while the game runs. RenderSizes and OptGroup both
 * work through the `_sizes` field, so SectionGraphics must create `_sizes` and add it to its panel
 * before OptGroup runs. SysInfo and SysText turn the hardware details into lines of text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using DragEventArgs = System.Windows.DragEventArgs;
using System.Runtime.InteropServices;
using WinForms = System.Windows.Forms;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfPanel = System.Windows.Controls.Panel;
using WpfImage = System.Windows.Controls.Image;
using WpfTextBox = System.Windows.Controls.TextBox;
using static LauncherCore;

namespace EltaTro.GameLauncher;

public partial class MainWindow
{
    // ------------------------------ Settings ------------------------------

    UIElement SectionDownload()
    {
        var panel = Header("การดาวน์โหลด", "ความเร็วและการอัปเดต");

        var auto = Row("อัปเดตอัตโนมัติ", "ดาวน์โหลดอัปเดตทันทีเมื่อมีเวอร์ชันใหม่", Toggle(_settings.AutoUpdate, on => { _settings.AutoUpdate = on; _settings.Save(); }));
        auto.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(auto);

        // Segment index maps to megabytes per second, and 0 means no limit. A stored 5 is found at
        // index 2, so the third segment starts selected. A stored value not in the array gives -1,
        // which Math.Max turns into 0, so "no limit" shows until the user clicks.
        var limits = new[] { 0, 10, 5, 2 };
        panel.Children.Add(Row("จำกัดความเร็วดาวน์โหลด", "", Seg(new[] { "ไม่จำกัด", "10 MB/s", "5 MB/s", "2 MB/s" },
            Math.Max(0, Array.IndexOf(limits, _settings.SpeedLimitMb)),
            i => { _settings.SpeedLimitMb = limits[i]; _settings.Save(); LauncherCore.LimitBytesPerSecond = limits[i] * 1048576L; })));

        // These placeholder rows are built with null callbacks, so changing them saves nothing.
        panel.Children.Add(Row("ดาวน์โหลดระหว่างเล่นเกม", "ยังไม่เปิดใช้งาน", Off<CheckBox>(Toggle(false, null))));
        panel.Children.Add(Row("เซิร์ฟเวอร์ดาวน์โหลด", "ตอนนี้มีเซิร์ฟเวอร์เดียว", Off<Border>(Seg(new[] { "อัตโนมัติ" }, 0, null))));
        return panel;
    }

    UIElement SectionAccount()
    {
        var panel = Header("บัญชี", string.Format(L("ข้อมูลบัญชี {0}"), "Sample Net"));

        var card = new Grid();
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        card.ColumnDefinitions.Add(new ColumnDefinition());
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The avatar shows the first letter of the user name, upper-cased with invariant rules; an
        // empty name falls back to "R".
        var avatar = new Border { Width = 48, Height = 48, CornerRadius = new(24), Child = Txt(_user.Length > 0 ? char.ToUpperInvariant(_user[0]).ToString() : "R", 18, "Bg", true, 0, false) };
        ((TextBlock)avatar.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((TextBlock)avatar.Child).VerticalAlignment = VerticalAlignment.Center;
        // A resource reference rather than a fixed brush lets the circle follow a later change of
        // the "Tx" resource.
        avatar.SetResourceReference(Border.BackgroundProperty, "Tx");
        card.Children.Add(avatar);

        var info = new StackPanel { Margin = new Thickness(16, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Text = _user, FontSize = 17, FontWeight = FontWeights.Medium });
        // With no profile loaded the cash line is empty; the number is grouped with the current
        // culture, unlike character money below.
        info.Children.Add(Txt(_profile is { } ? $"{_profile.Cash:N0} Cash" : "", 12, "Mu2", false, 0, false));
        Grid.SetColumn(info, 1);
        card.Children.Add(info);

        // Copy returns false when the clipboard throws, and that picks the failure message instead
        // of crashing.
        var copy = Btn2("คัดลอก ID", () => Say(L(Copy(_user) ? "คัดลอกแล้ว" : "คัดลอกไม่ได้")), "i-copy", false);
        Grid.SetColumn(copy, 2);
        card.Children.Add(copy);

        var box = PanelBox(card, new Thickness(20, 18, 20, 18));
        box.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(box);

        // Matches only when a profile exists and has at least one character, so no character rows
        // are added otherwise.
        if (_profile is { Chars: { Count: > 0 } chars })
        {
            foreach (var c in chars)
            {
                // The icon file name is "m" for Type 1 and "f" for anything else, plus the level
                // clamped to 1–50. Type 1 at level 73 loads m50.png, and level 0 loads level 1's
                // icon.
                var levelIcon = new WpfImage { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/Assets/Level/{(c.Type == 1 ? "m" : "f")}{Math.Clamp(c.Level, 1, 50)}.png")), Width = 36, Height = 36 };
                // Nearest-neighbour scaling keeps the small icon's pixels hard-edged at 36×36
                // instead of blurring them.
                RenderOptions.SetBitmapScalingMode(levelIcon, BitmapScalingMode.NearestNeighbor);

                var characterGrid = new Grid { Height = 56 };
                characterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                characterGrid.ColumnDefinitions.Add(new ColumnDefinition());
                characterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                characterGrid.Children.Add(levelIcon);

                var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
                namePanel.Children.Add(new TextBlock { Text = c.Name, FontSize = 14 });
                namePanel.Children.Add(Txt($"Lv.{c.Level}", 12, "Mu", false, 0, false));
                Grid.SetColumn(namePanel, 1);
                characterGrid.Children.Add(namePanel);

                var money = new TextBlock { Text = c.Money.ToString("N0", CultureInfo.InvariantCulture) + " Rain", FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(money, 2);
                characterGrid.Children.Add(money);

                // Only a bottom border is drawn, giving a divider line under each character row.
                var row = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Child = characterGrid };
                row.SetResourceReference(Border.BorderBrushProperty, "Ln");
                panel.Children.Add(row);
            }
        }

        panel.Children.Add(Row("อีเมล", "ยังไม่เปิดใช้งาน", Off<WpfButton>(Btn2("เปลี่ยนอีเมล", () => { }, null, false))));
        panel.Children.Add(Row("รหัสผ่าน", "ยังไม่เปิดใช้งาน", Off<WpfButton>(Btn2("เปลี่ยนรหัสผ่าน", () => { }, null, false))));
        panel.Children.Add(Row("ยืนยันตัวตนสองขั้นตอน", "ยังไม่เปิดใช้งาน", Off<CheckBox>(Toggle(false, null))));
        // Logout reuses the window's OnLogout handler, passing itself as sender and a fresh event
        // argument.
        panel.Children.Add(Row("ออกจากระบบ", "ออกจากระบบบนเครื่องนี้", Btn2("ออกจากระบบ", () => OnLogout(this, new RoutedEventArgs()), null, true)));
        return panel;
    }

    bool GameRunning => _gameOn;

    /// <summary>option.xml เขียนตอนปิดเกม ถ้าเขียนทับระหว่างเล่นจะหาย → ต้องเกมปิดก่อน</summary>
    void OptWrite(params (string name, string value)[] values)
    {
        // A missing path or missing file ends the write silently with no message.
        var path = OptionFile;
        if (path == null || !File.Exists(path)) return;

        if (GameRunning)
        {
            Say(L("ปิดเกมก่อน (เกมเขียน option.xml ทับตอนปิด)"));
            return;
        }
        // Any read or write failure is shown to the user instead of being thrown.
        try
        {
            var xml = File.ReadAllText(path);
            // Each pair patches the same string in order, so width and height land in a single
            // file write.
            foreach (var (name, value) in values) xml = SetOptionValue(xml, name, value);
            File.WriteAllText(path, xml);
        }
        catch (Exception e) { Say($"{L("บันทึกไม่ได้")}: {e.Message}"); }
    }

    UIElement SectionGraphics()
    {
        var panel = Header("ภาพและเสียงในเกม", "เก็บใน option.xml มีผลตอนเปิดเกมครั้งถัดไป");
        var path = OptionFile;
        // The file is read once here for starting values only; every toggle or slider reads it
        // again when it writes.
        var xml = path != null && File.Exists(path) ? File.ReadAllText(path) : null;
        if (xml is null)
        {
            // A null path means no game folder was found; an existing folder without the file
            // tells the user to start the game once.
            panel.Children.Add(Txt(path is null
                ? "ไม่เจอโฟลเดอร์เกม"
                : "ยังไม่มี option.xml เปิดเกม 1 ครั้งเพื่อสร้างค่าเริ่มต้น แล้วค่อยมาตั้งที่นี่",
                14, "Mu", false, 24, true));
            return panel;
        }

        // Only the exact text "true" counts as on; any other value or a missing key shows
        // windowed.
        var fs = OptionValue(xml, "fullscreen") == "true";
        var (sw, sh) = ScreenSize();

        // The DPI factor is shown as a percentage, so a 1.25 scale reads as 125%.
        var screen = Row("หน้าจอ", string.Format(L("จอนี้ {0}×{1} · Scale {2:0}%"), sw, sh, VisualTreeHelper.GetDpi(this).DpiScaleX * 100),
            Seg(new[] { "หน้าต่าง", "เต็มจอ" }, fs ? 1 : 0, i => OptSetFullscreen(i == 1)));
        screen.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(screen);
        var sizeCaption = Txt("ความละเอียด", 15, "Tx", false, 14, false);
        panel.Children.Add(sizeCaption);
        // `_sizes` must exist and be added to this panel before OptGroup runs, because OptGroup
        // finds the panel through `_sizes.Parent`.
        _sizes = new WrapPanel { Margin = new Thickness(0, 10, 0, 6) };
        RenderSizes();
        panel.Children.Add(_sizes);

        var soundCaption = Cap(L("เสียง"), 11, "Mu");
        soundCaption.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(soundCaption);
        (string on, string vol, string label)[] audio =
        {
            ("bgmOn", "bgmVolume", "เพลง"),
            ("effectOn", "effectVolume", "เสียงเอฟเฟกต์"),
            ("engineOn", "engineVolume", "เสียงเครื่องยนต์"),
        };
        foreach (var (on, vol, title) in audio)
        {
            // A missing or unparsable volume leaves `cur` at 0, so the slider starts at its low
            // end.
            double.TryParse(OptionValue(xml, vol), NumberStyles.Float, CultureInfo.InvariantCulture, out var cur);
            var slider = new Slider { Style = (Style)FindResource("Volume"), Value = cur, Width = 220, VerticalAlignment = VerticalAlignment.Center };
            // Writes happen on mouse release or lost capture, not on every value change, so a drag
            // does not rewrite the file at each step.
            slider.PreviewMouseUp += (_, _) => OptSetVolume(vol, slider.Value);
            slider.LostMouseCapture += (_, _) => OptSetVolume(vol, slider.Value);
            var rowContent = new StackPanel { Orientation = Orientation.Horizontal };
            rowContent.Children.Add(slider);
            var audioToggle = Toggle(OptionValue(xml, on) == "true", v => OptSet(on, v ? "true" : "false"));
            audioToggle.Margin = new Thickness(20, 0, 0, 0);
            rowContent.Children.Add(audioToggle);
            panel.Children.Add(Row(title, "", rowContent));
        }

        OptGroup("ภาพ", [("motionBlurOn", "ภาพเบลอตามความเร็ว"), ("sceneGlowOn", "แสงเรือง (Glow)"), ("reflection", "เงาสะท้อนบนตัวรถ"), ("waterReflection", "สะท้อนบนน้ำ"), ("renderSignboard", "ป้ายโฆษณาข้างถนน")]);
        OptGroup("ในเกม", [("chatBalloon", "บอลลูนแชทเหนือรถ"), ("interfaceTooltipOn", "คำอธิบายปุ่ม (tooltip)"),
            ("partyInvOn", "รับคำชวนปาร์ตี้"), ("friendAddOn", "รับคำขอเป็นเพื่อน"), ("guildInvOn", "รับคำชวนเข้าคลับ"), ("tradeAskOn", "รับคำขอแลกเปลี่ยน")]);

        panel.Children.Add(Row("คืนค่าเริ่มต้น", "ใช้แก้จอดำ / ภาพเพี้ยน เกมจะสร้างค่าใหม่ตอนเปิด",
            Btn2("คืนค่าเริ่มต้น", OnOptReset, null, true)));
        return panel;
    }

    /// <summary>
    /// Three exact sizes get names; any other size wider than 2.2:1 is called Ultrawide. 3440×1440
    /// is about 2.39, so it gets Ultrawide, while 1920×1200 at 1.6 gets no label. The leading
    /// spaces separate the label from the size text.
    /// </summary>
    static string SizeLabel((int w, int h) s) => (s.w, s.h) switch
    {
        (1920, 1080) => "  Full HD",
        (2560, 1440) => "  2K",
        (3840, 2160) => "  4K",
        _ => (double)s.w / s.h > 2.2 ? "  Ultrawide" : "",
    };

    /// <summary>
    /// Resetting deletes option.xml so the game writes fresh defaults the next time it starts.
    /// </summary>
    void OnOptReset()
    {
        var path = OptionFile;
        if (path == null || !File.Exists(path)) return;
        if (GameRunning) { Say(L("ปิดเกมก่อน")); return; }
        if (MessageBox.Show(this, L("คืนค่าตั้งค่าเกมทั้งหมดเป็นค่าเริ่มต้น?"), "BRIRITRO Launcher", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try
        {
            // The backup is copied before the delete, so a failed copy throws before the file is
            // removed. A later reset overwrites the earlier backup.
            File.Copy(path, path + ".launcher_backup", overwrite: true);
            File.Delete(path);  // เกมจะสร้างค่าเริ่มต้นตอนเปิดเอง
            // ShowSection runs only after both file steps have succeeded.
            ShowSection();
            Say(L("คืนค่าแล้ว ค่าเก่าเก็บไว้ที่ option.xml.launcher_backup"));
        }
        catch (Exception e) { Say($"{L("คืนค่าไม่ได้")}: {e.Message}"); }
    }

    /// <summary>
    /// Clipboard access can throw when another process holds the clipboard, so the copy is dropped
    /// rather than crashing the UI, and false tells the caller that nothing was copied.
    /// </summary>
    bool Copy(string text) { try { Clipboard.SetText(text); return true; } catch { return false; } }

    // ------------------------------ System info ------------------------------

    List<(string name, string value)> SysInfo()
    {
        // An empty adapter list shows "-". The game entry is the executable's last-write date in
        // yyyy-MM-dd, or "-" when the folder or file is missing.
        var (sw, sh) = ScreenSize();
        return
        [
            ("ระบบปฏิบัติการ", WindowsName()),
            ("CPU", CpuName()),
            ("การ์ดจอ", string.Join(", ", GraphicsChips()) is { Length: > 0 } g ? g : "-"),
            ("หน่วยความจำ", $"{RamGb()} GB"),
            ("Launcher / เกม", LauncherCore.Version + " / " + (GameFolder is { } gd && File.Exists(Path.Combine(gd, "EltaTro_build.exe")) ? File.GetLastWriteTime(Path.Combine(gd, "EltaTro_build.exe")).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "-")),
            ("ความละเอียดจอ", $"{sw} × {sh}"),
            ("DataSub", GameFolder is { } gf ? $"{CountTables(gf)}/20" : "-"),
        ];
    }

    string SysText()
    {
        // Each summary pair becomes one "name: value" line, and the extra lines below are appended
        // after them.
        var lines = SysInfo().Select(i => $"{i.name}: {i.value}").ToList();
        if (GameFolder is { } folder)
        {
            lines.Add($"โฟลเดอร์เกม: {folder}");
            try
            {
                // Free space uses the drive that holds the game folder; any failure here just
                // leaves the line out.
                var d = new DriveInfo(Path.GetPathRoot(folder)!);
                // Divides by 2^30 bytes per GB and shows one decimal place.
                lines.Add($"พื้นที่ว่าง: {d.AvailableFreeSpace / 1073741824.0:0.0} GB");
            }
            catch { }
        }
        lines.Add($"Scale: {VisualTreeHelper.GetDpi(this).DpiScaleX * 100:0}%");
        lines.Add($"เซิร์ฟเวอร์: {_servers[_server].Name}");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Checks 20 table files: data00, data02 through data14 (Range(2, 13)) and data16 through
    /// data21 (Range(16, 6)). Numbers are padded to two digits, which matches the "/20" shown in
    /// SysInfo.
    /// </summary>
    static int CountTables(string dir) =>
        new[] { 0 }.Concat(Enumerable.Range(2, 13)).Concat(Enumerable.Range(16, 6))
                  .Count(n => File.Exists(Path.Combine(dir, "DataSub", $"data{n:D2}.0m")));

    static string WindowsName()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // A missing or non-numeric CurrentBuild gives 0, which falls back to the runtime's own
            // OS version string.
            var build = int.TryParse(k?.GetValue("CurrentBuild") as string, out var b) ? b : 0;
            // For example, build 22631 is at least 22000 and reads as Windows 11, while build
            // 19045 reads as Windows 10.
            var os = build >= 22000 ? "Windows 11" : build > 0 ? "Windows 10" : Environment.OSVersion.VersionString;
            return os + " " + (Environment.Is64BitOperatingSystem ? "64" : "32") + "-bit";
        }
        catch { return Environment.OSVersion.VersionString; }
    }

    /// <summary>
    /// Holds the size chips; it is replaced each time the graphics section is built.
    /// </summary>
    WrapPanel? _sizes;

    /// <summary>
    /// One chip for each common size that fits the screen, and the screen's own size; the size in
    /// option.xml is chosen. Drawn again after a click, so a refused write shows the old choice.
    /// </summary>
    void RenderSizes()
    {
        // Reads the file again on every redraw, so the chips show what is actually on disk.
        var xml = File.ReadAllText(OptionFile!);
        var (sw, sh) = ScreenSize();
        (int w, int h)[] common = [(1280, 720), (1366, 768), (1600, 900), (1920, 1080), (2560, 1440), (3440, 1440), (3840, 2160)];
        (int w, int h)[] sizes = [.. common.Where(s => s.w <= sw && s.h <= sh).Append((sw, sh)).Distinct()];
        int.TryParse(OptionValue(xml, "width"), out var w);
        int.TryParse(OptionValue(xml, "height"), out var h);
        _sizes!.Children.Clear();
        // Failed parses leave 0×0, and any size not among the chips gives index -1 for the
        // selection.
        _sizes.Children.Add(Seg(sizes.Select(s => $"{s.w}×{s.h}{SizeLabel(s)}").ToArray(), Array.IndexOf(sizes, (w, h)), i =>
        {
            OptWrite(("width", sizes[i].w.ToString(CultureInfo.InvariantCulture)), ("height", sizes[i].h.ToString(CultureInfo.InvariantCulture)));
            RenderSizes();
        }));
    }

    void OptSetFullscreen(bool on) => OptWrite(("fullscreen", on ? "true" : "false"));

    void OptSetVolume(string name, double value) => OptWrite((name, value.ToString("0.##", CultureInfo.InvariantCulture)));

    void OptSet(string name, string value) => OptWrite((name, value));

    /// <summary>
    /// A heading and one switch row for each option, added to the graphics section's panel, the
    /// one that holds the size chips.
    /// </summary>
    void OptGroup(string title, (string name, string label)[] options)
    {
        // The rows are appended to the graphics panel after whatever it already holds, in the
        // order OptGroup is called.
        var panel = (WpfPanel)_sizes!.Parent;
        var xml = File.ReadAllText(OptionFile!);
        var head = Cap(L(title), 11, "Mu");
        head.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(head);
        foreach (var (name, label) in options)
            panel.Children.Add(Row(label, "", Toggle(OptionValue(xml, name) == "true", v => OptSet(name, v ? "true" : "false"))));
    }

    static string CpuName()
    {
        try
        {
            // Only the first processor's key is read; a blank or missing name shows "-".
            using var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return (k?.GetValue("ProcessorNameString") as string)?.Trim() is { Length: > 0 } name ? name : "-";
        }
        catch { return "-"; }
    }

    /// <summary>The display adapters' names from the registry's display class, each once.</summary>
    static List<string> GraphicsChips()
    {
        var chips = new List<string>();
        try
        {
            // This GUID is the Windows display-adapter device class.
            using var cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (var sub in cls?.GetSubKeyNames() ?? [])
            {
                // Only the numbered adapter keys: "Properties" is closed to users.
                if (!int.TryParse(sub, out _)) continue;
                using var k = cls!.OpenSubKey(sub);
                // Two adapters with the same driver description are listed once.
                if (k?.GetValue("DriverDesc") is string d && !chips.Contains(d)) chips.Add(d);
            }
        }
        catch { }
        // If the registry throws partway through, the adapters found so far are still returned.
        return chips;
    }

    /// <summary>
    /// Sequential layout keeps the fields in the order of the native MEMORYSTATUSEX structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    /// <summary>Installed memory in whole GB: 16 GB less what the hardware keeps still shows 16.</summary>
    static int RamGb()
    {
        // Length must hold the structure's size before the call.
        var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        // A failed call shows 0 GB. Otherwise 17,045,651,456 bytes ÷ 2^30 ≈ 15.87, which rounds to
        // 16.
        return GlobalMemoryStatusEx(ref m) ? (int)Math.Round(m.TotalPhys / 1073741824.0) : 0;
    }
}
