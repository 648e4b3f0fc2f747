/*
 * Builds the rank page and the settings pages of the launcher window in code, and handles the
 * settings actions. BuildSettings creates a side list of radio buttons and an empty _setBody host.
 * ShowSection then fills that host with the section chosen by _setSection, rebuilding it from the
 * current _settings. Most callbacks write one field of _settings and save at once, and those whose
 * on-screen state depends on the stored value call ShowSection to redraw. The game-folder handlers
 * refuse while the game runs, validate and persist the chosen folder and may start a patch.
 * OnRepair starts a forced full patch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EltaTro.GameLauncher;

public partial class MainWindow : Window
{
    private UIElement BuildRank()
    {
        var panel = new StackPanel { Margin = new Thickness(48, 28, 48, 0) };

        var top = new Grid();
        top.Children.Add(Header("อันดับ", "อันดับจะแสดงเมื่อเซิร์ฟเวอร์เปิดระบบนี้"));
        // The period selector gets no callback, so choosing a period changes nothing yet.
        top.Children.Add(Seg(new[] { "สัปดาห์นี้", "เดือนนี้", "ทั้งหมด" }, 0, null));
        panel.Children.Add(Rise(top));

        // col is the header of column 4. It shows the name of the selected rank tab, and the tab
        // callback below updates _rankTab and col.Text in place instead of rebuilding the page.
        var col = Txt(RankTabs[_rankTab], 12, "Mu");
        col.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(Rise(TabsLine(RankTabs, _rankTab, i => { _rankTab = i; col.Text = RankTabs[i]; }, 16), 0.04));

        var head = new Grid { Height = 38, Margin = new Thickness(0, 6, 0, 0) };
        // There are six columns: rank (70), player and club (star), Lv. (90), the tab-dependent
        // value (star) and change (110). The three star columns share the remaining width equally.
        foreach (var width in new[]
                 {
                     new GridLength(70), new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star),
                     new GridLength(90), new GridLength(1, GridUnitType.Star), new GridLength(110)
                 })
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = width });

        // This local helper wraps content in a padded, vertically centred Border and places it in
        // the given column of head.
        void Cell(UIElement content, int column)
        {
            var cell = new Border { Padding = new Thickness(12, 0, 12, 0), Child = content,
                VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(cell, column);
            head.Children.Add(cell);
        }

        Cell(Txt("อันดับ", 12, "Mu"), 0);
        Cell(Txt("ผู้เล่น", 12, "Mu"), 1);
        Cell(Txt("คลับ", 12, "Mu"), 2);
        Cell(Txt("Lv.", 12, "Mu"), 3);
        Cell(col, 4);
        var change = Txt("เปลี่ยนแปลง", 12, "Mu");
        change.HorizontalAlignment = HorizontalAlignment.Right;
        Cell(change, 5);

        // A bottom-only border draws the divider under the header row. Binding the brush by
        // resource reference lets it follow a theme switch without a rebuild.
        var line = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Child = head };
        line.SetResourceReference(Border.BorderBrushProperty, "Ln");
        panel.Children.Add(Rise(line, 0.08));

        // No rank rows are ever added, so this placeholder always follows the header.
        var empty = Txt("ยังไม่มีข้อมูลอันดับจากเซิร์ฟเวอร์", 14, "Mu", false, 120);
        empty.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(Rise(empty, 0.1));
        return panel;
    }

    private UIElement BuildSettings()
    {
        var grid = new Grid();

        // The side list is 208 wide with a 32 left margin.
        var side = new StackPanel { Width = 208, HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(32, 28, 0, 0) };
        var head = Cap(L("ตั้งค่า"), 11, "Mu");
        head.Margin = new Thickness(14, 0, 14, 10);
        side.Children.Add(head);

        foreach (var (key, label) in Sections)
        {
            var rb = new RadioButton { Style = (Style)FindResource("SideItem"), Content = L(label),
                IsChecked = key == _setSection, GroupName = "Side" + _page };
            rb.Checked += (_, _) => { _setSection = key; ShowSection(); };
            side.Children.Add(rb);
        }
        grid.Children.Add(Rise(side));

        // The left margin of 272 is 32 + 208 + 32: the side list's margin and width plus a 32 gap.
        _setBody = new ContentControl
        {
            Margin = new Thickness(272, 28, 48, 0),
            Focusable = false, IsTabStop = false,
        };
        grid.Children.Add(_setBody);
        // _setBody must be assigned before this call, because ShowSection returns early while it
        // is null.
        ShowSection();
        return grid;
    }

    private void ShowSection()
    {
        if (_setBody is null) return;
        // Any key not listed, including an empty or unknown _setSection, falls back to the display
        // section.
        UIElement content = _setSection switch
        {
            "gen" => SectionGeneral(),
            "game" => SectionGame(),
            "gfx" => SectionGraphics(),
            "dl" => SectionDownload(),
            "acc" => SectionAccount(),
            _ => SectionDisplay()
        };
        // A new ScrollViewer is created on every call, so the section content is rebuilt fresh and
        // the scroll position starts at the top again.
        _setBody.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 12, 16),
            Focusable = false,
            Content = Rise(content)
        };
    }

    private UIElement SectionDisplay()
    {
        var s = Header("การแสดงผล", "ปรับหน้าตา Launcher ได้ทันที ไม่มีผลกับในเกม");

        var swatches = new StackPanel { Orientation = Orientation.Horizontal };
        (string key, string name, string bg, string t, string s1, string ln)[] all =
        {
            ("light", "Light", "#F3F4F6", "#141820", "#FFFFFF", "#D2D7DE"),
            ("slate", "Slate", "#0C0D0F", "#ECEEF1", "#131416", "#3A3E44"),
        };
        foreach (var z in all) swatches.Children.Add(Swatch(z.key, z.name, z.bg, z.t, z.s1, z.ln));
        var themeRow = Row("ธีม", "Light หรือ Slate", swatches);
        themeRow.Margin = new Thickness(0, 10, 0, 0);
        s.Children.Add(themeRow);

        s.Children.Add(Row("ภาพพื้นหลังเคลื่อนไหว", "ปิดเพื่อประหยัดพลังงานและแบตเตอรี่",
            Toggle(_settings.Animated, v => { _settings.Animated = v; _settings.Save(); })));
        s.Children.Add(Row("ภาษา", "ภาษาของ Launcher",
            Seg(new[] { "ไทย", "English" }, _settings.Language == "en" ? 1 : 0, i =>
            {
                // One assignment sets both Loc.Lang and the stored language: index 1 gives "en",
                // anything else gives "th".
                _settings.Language = (Loc.Lang = i == 1 ? "en" : "th");
                _settings.Save();
                Loc.ApplyTo(Root);
                // A tray icon that exists but is hidden is disposed and cleared; a visible one is
                // kept.
                if (_tray is not null && !_tray.Visible)
                {
                    _tray.Dispose();
                    _tray = null;
                }
                ShowServerChip();
                RefreshReady();
                Go("set", 0); // สร้างส่วนตั้งค่าใหม่ให้ข้อความภาษาใหม่
            })));
        s.Children.Add(Row("ขนาดหน้าต่าง", "ขนาดเมื่อเปิด Launcher",
            Seg(new[] { "1280×720", "1600×900" }, _settings.WindowLarge ? 1 : 0, i =>
            {
                // Index 1 sets WindowLarge, which the segment labels as 1600×900. ApplyWindowSize
                // runs only after the save.
                _settings.WindowLarge = i == 1; _settings.Save(); ApplyWindowSize();
            })));
        return s;
    }

    private Button Swatch(string key, string name, string bg, string tx, string s1, string ln)
    {
        // B parses a hex colour string through BrushConverter and casts the result to a solid
        // brush.
        SolidColorBrush B(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        var w = new Grid { Width = 120, Height = 70 };
        // The preview is a text-coloured bar at the top left, a fixed red block at the top right
        // and a surface-coloured bar with a line-coloured border along the bottom.
        w.Children.Add(new System.Windows.Shapes.Rectangle { Width = 44, Height = 6, RadiusX = 2, RadiusY = 2,
            Fill = B(tx), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, 10, 0, 0) });
        w.Children.Add(new System.Windows.Shapes.Rectangle { Width = 22, Height = 8, RadiusX = 2, RadiusY = 2,
            Fill = B("#C80A0A"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 10, 0) });
        w.Children.Add(new Border { Height = 14, CornerRadius = new CornerRadius(3), Background = B(s1),
            BorderBrush = B(ln), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(10, 0, 10, 10) });

        // on is computed once when the button is built, so the click handler calls ShowSection to
        // redraw which swatch is highlighted.
        bool on = _settings.Theme == key;
        var frame = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(2), BorderThickness = new Thickness(2),
            Child = new Border { CornerRadius = new CornerRadius(8), Background = B(bg), BorderBrush = B(ln), BorderThickness = new Thickness(1), Child = w },
        };
        // An active swatch gets a Tx ring. An inactive one uses the Bg brush, so its ring matches
        // the background.
        frame.SetResourceReference(Border.BorderBrushProperty, on ? "Tx" : "Bg");
        var cell = new StackPanel();
        cell.Children.Add(frame);
        var label = Txt(name, 12, on ? "Tx" : "Mu", on, 8);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        cell.Children.Add(label);
        var b = new Button { Style = (Style)FindResource("Link"), Content = cell, Margin = new Thickness(6, 0, 0, 0) };
        b.Click += (_, _) => { _settings.Theme = key; _settings.Save(); Theme.Apply(key); ShowSection(); };
        return b;
    }

    private UIElement SectionGeneral()
    {
        var s = Header("ทั่วไป", "การทำงานของ Launcher");
        // Startup launch is read and written through LauncherCore.RunAtStartup directly, not
        // through _settings, and nothing is saved here.
        var st = Row("เปิด Launcher พร้อม Windows", "", Toggle(LauncherCore.RunAtStartup, v => LauncherCore.RunAtStartup = v));
        st.Margin = new Thickness(0, 10, 0, 0);
        s.Children.Add(st);
        s.Children.Add(Row("เมื่อเริ่มเกม",
            _settings.OnGameStart == 1 ? "Launcher ทำงานซ่อนอยู่จนเกมปิด" : "สิ่งที่ Launcher ทำหลังเปิดเกม",
            Seg(new[] { "ย่อไปถาดระบบ", "ปิด Launcher", "ไม่ทำอะไร" },
                Math.Clamp(_settings.OnGameStart, 0, 2), i => { _settings.OnGameStart = i; _settings.Save(); ShowSection(); })));
        s.Children.Add(Row("แจ้งเตือนข่าวและกิจกรรม", "แสดงการแจ้งเตือนบน Windows ระหว่างอยู่ในถาดระบบ",
            Toggle(_settings.Notify, v => { _settings.Notify = v; _settings.Save(); })));
        s.Children.Add(Row("ส่งข้อมูลการใช้งานแบบไม่ระบุตัวตน", "ยังไม่มีการเก็บข้อมูล",
            Off(Toggle(false, null))));
        return s;
    }

    private UIElement SectionGame()
    {
        var s = Header("เกม", "ตำแหน่งติดตั้งและการตรวจไฟล์");

        // โฟลเดอร์ติดตั้ง + เปลี่ยน / เปิดใน explorer
        var pathBox = new Border { Height = 38, MinWidth = 300, MaxWidth = 420, CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1), Padding = new Thickness(12, 0, 12, 0) };
        pathBox.SetResourceReference(Border.BackgroundProperty, "S2");
        pathBox.SetResourceReference(Border.BorderBrushProperty, "Ln2");
        var pathRow = new StackPanel { Orientation = Orientation.Horizontal };
        pathRow.Children.Add(Ico("i-folder", 15, "Mu"));
        // A null GameFolder shows the "game folder not found" text in place of a path.
        var pathText = Txt(GameFolder ?? L("ไม่เจอโฟลเดอร์เกม"), 13, "Tx");
        pathText.Margin = new Thickness(8, 0, 0, 0);
        pathText.VerticalAlignment = VerticalAlignment.Center;
        pathText.MaxWidth = 370;
        pathRow.Children.Add(pathText);
        pathBox.Child = pathRow;
        var pathLine = new StackPanel { Orientation = Orientation.Horizontal };
        pathLine.Children.Add(pathBox);
        var changeBtn = Btn2("เปลี่ยน", OnChangeFolder, null, false);
        changeBtn.Margin = new Thickness(10, 0, 0, 0);
        pathLine.Children.Add(changeBtn);
        var openBtn = Btn2("เปิด", OnOpenGameDir, null, false);
        openBtn.Margin = new Thickness(10, 0, 0, 0);
        pathLine.Children.Add(openBtn);
        var pathRowUI = Row("โฟลเดอร์ติดตั้ง", "กำลังคำนวณ...", pathLine);
        pathRowUI.Margin = new Thickness(0, 10, 0, 0);
        s.Children.Add(pathRowUI);

        // คำนวน  size โฟลเดอร์เกม
        var sizeText = ((StackPanel)((Grid)pathRowUI.Child).Children[0]).Children[1] as TextBlock;
        // The subtitle TextBlock is reached through the casts on the line above, which depend on
        // the layout Row builds. GameFolder is captured into gf so the background task sees one
        // fixed path.
        var gf = GameFolder;
        if (gf is not null)
            Task.Run(() => LauncherCore.FolderSize(gf))
                .ContinueWith(t => { if (sizeText is not null) sizeText.Text = string.Format(L("ใช้พื้นที่ {0:0.0} GB"), t.Result / 1073741824.0); },
                    TaskScheduler.FromCurrentSynchronizationContext());

        s.Children.Add(Row("ตรวจซ่อมไฟล์เกม", "ตรวจและดาวน์โหลดไฟล์ที่เสียหายใหม่",
            Btn2("เริ่มตรวจซ่อม", OnRepair, "i-wrench", false)));
        s.Children.Add(Row("ตรวจไฟล์ทุกครั้งก่อนเริ่มเกม", "แนะนำให้เปิดไว้",
            Toggle(_settings.VerifyBeforePlay, v => { _settings.VerifyBeforePlay = v; _settings.Save(); })));
        s.Children.Add(Row("ให้เกมใช้การ์ดจอแยก", "บนโน้ตบุ๊กที่มีการ์ดจอ 2 ตัว",
            Toggle(_settings.FastGpu, v => { _settings.FastGpu = v; _settings.Save(); })));
        s.Children.Add(Row("ลดขนาดหน้าต่างเกมเองถ้าใหญ่เกินจอ", "",
            Toggle(_settings.FitScreen, v => { _settings.FitScreen = v; _settings.Save(); })));

        // This box only displays placeholder text at 45% opacity. It has no input and no stored
        // setting.
        var argBox = new Border { Height = 38, Width = 260, CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1), Padding = new Thickness(12, 0, 12, 0), Opacity = 0.45,
            Child = Txt("เช่น -windowed", 13, "Mu2") };
        ((TextBlock)argBox.Child).VerticalAlignment = VerticalAlignment.Center;
        argBox.SetResourceReference(Border.BackgroundProperty, "S2");
        argBox.SetResourceReference(Border.BorderBrushProperty, "Ln2");
        s.Children.Add(Row("พารามิเตอร์เพิ่มเติม", "ยังไม่เปิดใช้งาน",
            argBox));

        s.Children.Add(Row("ถอนการติดตั้งเกม", "ยังไม่เปิดใช้งาน ลบโฟลเดอร์เกมเองได้",
            Off(Btn2("ถอนการติดตั้ง", () => { }, null, true))));
        return s;
    }

    private void OnChangeFolder()
    {
        // Changing the folder is refused while the game is running.
        if (_gameOn) { Say(L("ปิดเกมก่อน")); return; }
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = L("โฟลเดอร์ติดตั้ง"),
            InitialDirectory = GameFolder ?? ""
        };
        // ShowDialog returns a nullable bool, so both false and null, a cancelled dialog, stop
        // here.
        if (dlg.ShowDialog(this) != true) return;
        // A folder counts as valid only if it contains EltaTro_build.exe, and it must also pass
        // the writability check. A non-null result is the message to show the user.
        if (!File.Exists(Path.Combine(dlg.FolderName, "EltaTro_build.exe")))
        { Say(L("โฟลเดอร์นี้ไม่มีตัวเกม")); return; }
        var deny = LauncherCore.CheckGameDirWritable(dlg.FolderName);
        if (deny is not null) { Say(deny); return; }

        // The new folder is saved to settings and copied into _dir and the BarFolder text.
        // ShowSection then rebuilds the section, so the path and its size are recomputed.
        _settings.GameDir = dlg.FolderName;
        _settings.Save();
        _dir = dlg.FolderName;
        BarFolder.Text = _dir;
        ShowSection();
        // The patch call is not awaited, and it runs only when the user is logged in.
        if (_loggedIn) PatchAsync(false, false);
    }

    private void OnOpenGameDir()
    {
        var p = GameFolder;
        if (p is not null && Directory.Exists(p))
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{p}\"") { UseShellExecute = true });
    }

    private void OnRepair()
    {
        if (_gameOn) { Say(L("ปิดเกมก่อนแล้วค่อยตรวจไฟล์")); return; }
        // Any of these four bar states means a check, update or start is already in progress, so a
        // second run is refused.
        if (_bar is BarState.Checking or BarState.Updating or BarState.Paused or BarState.Starting)
        { Say(L("กำลังตรวจสอบไฟล์")); return; }
        Go("home", 0);
        Say(L("กำลังตรวจซ่อมไฟล์เกม"));
        // force and full are both true here, unlike the patch started after a folder change, which
        // passes false for both.
        PatchAsync(force: true, full: true);
    }
}
