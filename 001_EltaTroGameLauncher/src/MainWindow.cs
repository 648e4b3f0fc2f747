/*
 * Builds the launcher's main window pages in code instead of markup. Navigation buttons and links
 * all route through Go, which syncs the nav highlight and replaces Host.Content with a freshly
 * built page. Small factory helpers create controls whose colors come from resource references, so
 * they follow later resource changes. The home page lays out a hero slideshow and a news rail at
 * fixed Canvas positions. One reusable DispatcherTimer advances the slideshow, and it is stopped
 * whenever another page is opened.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace EltaTro.GameLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set while Go changes nav IsChecked values in code, so OnNav ignores the change events those
    /// assignments raise instead of calling Go again.
    /// </summary>
    private bool _navLock;
    private static readonly string[] Cats = { "ทั้งหมด", "ประกาศ", "อัปเดต", "กิจกรรม" };
    private int _newsCat;
    private static readonly string[] RankTabs = { "ระยะทาง", "คอมโบ" };
    private int _rankTab;
    /// <summary>
    /// Each entry pairs a section key, such as "acc" used by OnMenuAccount, with the label shown
    /// for it.
    /// </summary>
    private static readonly (string, string)[] Sections =
    {
        ("disp", "การแสดงผล"), ("gen", "ทั่วไป"), ("game", "เกม"),
        ("gfx", "ภาพและเสียงในเกม"), ("dl", "การดาวน์โหลด"), ("acc", "บัญชี"),
    };
    private ContentControl? _setBody;
    /// <summary>
    /// Question and answer pairs, each element holding q first and a second.
    /// </summary>
    private static readonly (string q, string a)[] Faq =
    {
        ("ค้างหน้า \"เคลื่อนย้ายเข้าสู่ Field\"", "ไฟล์เกมไม่ครบ (มักเป็น DataSub) กด \"ตรวจซ่อมไฟล์เกม\" ด้านขวา แล้วดูข้อมูลเครื่องว่า DataSub ครบ 20/20"),
        ("เปิดครั้งแรกหน้าต่างเกมค้างนาน", "ครั้งแรกเกมเตรียมไฟล์ข้อมูล 1-2 นาที รอจนเสร็จ ครั้งต่อไปจะเร็ว"),
        ("จอดำ / ภาพเพี้ยน / เปิดมาใหญ่เกินจอ", "ตั้งค่า > ภาพและเสียงในเกม > คืนค่าเริ่มต้น หรือเลือกโหมดหน้าต่างและความละเอียดที่เล็กลง"),
        ("ภาพเบลอบนจอ 2K / 4K", "เลือกความละเอียดเท่าจอใน ตั้งค่า > ภาพและเสียงในเกม"),
        ("โน้ตบุ๊กกระตุก", "เปิด \"ให้เกมใช้การ์ดจอแยก\" ใน ตั้งค่า > เกม แล้วเปิดเกมใหม่ และเสียบสายชาร์จ"),
        ("ใช้บัญชีเดียวกันบนมือถือได้ไหม", "ได้ เข้าสู่ระบบด้วยไอดีเดิมบน iOS หรือ Android ข้อมูลอยู่ที่เซิร์ฟเวอร์เดียวกัน"),
        ("\"โฟลเดอร์เกมเขียนไฟล์ไม่ได้\"", "ย้ายโฟลเดอร์ EltaTro ออกจาก Program Files ไปไว้เช่น C:\\Games\\EltaTro"),
        ("\"กรุณาเปิดเกมผ่าน BrileVel.exe\"", "เปิดเกมจาก launcher นี้เท่านั้น"),
        ("Windows แจ้งเตือน \"Windows protected your PC\"", "กด More info แล้วเลือก Run anyway"),
        ("โปรแกรมกันไวรัสลบไฟล์", "ใส่โฟลเดอร์เกมในรายการยกเว้น (Exclusion) แล้วกด \"ตรวจซ่อมไฟล์เกม\""),
        ("เกมปิดเอง", "กด \"ส่งรายงานปัญหา\" แล้วแนบไฟล์ rcxth_crash.log ในโฟลเดอร์เกม"),
    };
    private int _server;
    private GameLink? _link;
    private bool _gameOn;
    private Tray? _tray;
    private bool _newsLoaded;
    private bool? _serverUp;
    private bool _loggedIn;
    private LauncherCore.Profile? _profile;
    private string? _devMaint;
    private static readonly IEasingFunction Ease = new CubicEase { EasingMode = EasingMode.EaseOut };
    private System.Windows.Threading.DispatcherTimer? _toastTimer;
    private BarState _bar;
    private bool _patchOk;
    private string? _localVersion;
    private CancellationTokenSource? _patchCts;
    private Stopwatch? _patchWatch;
    private bool _starting;
    /// <summary>
    /// Uses _dir when it is non-empty; otherwise asks LauncherCore.GameDir with the folder from
    /// settings, and can end up null.
    /// </summary>
    private string? GameFolder =>
        string.IsNullOrEmpty(_dir) ? LauncherCore.GameDir(_settings.GameDir) : _dir;
    /// <summary>
    /// Null whenever GameFolder is null, so callers must handle having no option file path.
    /// </summary>
    private string? OptionFile => GameFolder is { } f ? System.IO.Path.Combine(f, "option.xml") : null;

    private void OnNav(object sender, RoutedEventArgs e)
    {
        // Skips the handler during Go's own nav updates and before the window has loaded.
        if (_navLock || !IsLoaded) return;
        // The button's Uid carries the page key that Go switches on.
        Go(((RadioButton)sender).Uid);
    }

    private void Go(string page, int arg = 0)
    {
        // Leaving home halts the slideshow timer; BuildHome restarts it when home is shown again.
        if (page != "home") StopHero();
        _page = page;
        _navLock = true;
        NavHome.IsChecked = page == "home";
        // Both the news list and a single article keep the news tab highlighted.
        NavNews.IsChecked = page is "news" or "art";
        NavRank.IsChecked = page == "rank";
        NavSet.IsChecked = page == "set";
        NavHelp.IsChecked = page == "help";
        // Cleared again only after all five IsChecked values are set.
        _navLock = false;
        UserMenu.Visibility = Visibility.Collapsed;
        // Each visit builds a new page, so nothing from the previous page's controls is reused;
        // any unknown key falls back to home.
        Host.Content = page switch
        {
            "news" => BuildNews(),
            "art" => BuildArticle(arg),
            "rank" => BuildRank(),
            "set" => BuildSettings(),
            "help" => BuildHelp(),
            _ => BuildHome()
        };
    }

    private void OnUserMenu(object sender, RoutedEventArgs e)
        => UserMenu.Visibility = UserMenu.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// _setSection is assigned before Go, so the value is already in place when BuildSettings runs.
    /// </summary>
    private void OnMenuAccount(object sender, RoutedEventArgs e) { _setSection = "acc"; Go("set"); }

    private void OnMenuSettings(object sender, RoutedEventArgs e) => Go("set");

    private void OnSocial(object sender, RoutedEventArgs e)
    {
        // The Uid acts as the key into the link data held in _newsData.
        var key = ((FrameworkElement)sender).Uid;
        var link = LauncherCore.Link(_newsData, key);
        // When no link exists, the forgot and register keys get a contact message and every other
        // key gets a "no link yet" notice.
        if (link is not null) OpenUrl(link);
        else if (key is "forgot" or "register")
            Say(string.Format(L("ติดต่อทีมงานที่ {0}"), "support@game.example"));
        else Say(L("ยังไม่มีลิงก์นี้"));
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute lets the shell open the URL in the default handler; any exception from
        // starting it is swallowed, so nothing is shown to the user.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    // ---- building blocks -------------------------------------------------

    private static TextBlock Txt(string text, double size = 14, string color = "Tx",
        bool medium = false, double top = 0, bool wrap = false)
    {
        // Text passes through L, and wrapping and trimming are chosen as a pair: wrapped text
        // never trims, single-line text ends in an ellipsis.
        var t = new TextBlock
        {
            Text = L(text),
            FontSize = size,
            Margin = new Thickness(0, top, 0, 0),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        if (medium) t.FontWeight = FontWeights.Medium;
        // A resource reference rather than a fixed brush, so the color updates if the resource
        // behind the key changes.
        t.SetResourceReference(TextBlock.ForegroundProperty, color);
        return t;
    }

    /// <summary>
    /// Unlike Txt, Cap does not pass its text through L, so callers such as NewsLine and BuildHome
    /// call L themselves.
    /// </summary>
    private static SpacedText Cap(string text, double size = 11, string color = "Mu")
    {
        var c = new SpacedText
        {
            Text = text,
            FontSize = size,
            FontWeight = FontWeights.Medium,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        c.SetResourceReference(Control.ForegroundProperty, color);
        return c;
    }

    private Icon Ico(string key, double size = 16, string color = "Mu", bool solid = false)
    {
        // FindResource throws when the key is missing, so every icon key passed in must exist in
        // resources.
        var i = new Icon
        {
            Data = (Geometry)FindResource(key),
            Width = size,
            Height = size,
            Solid = solid,
            VerticalAlignment = VerticalAlignment.Center,
        };
        i.SetResourceReference(Control.ForegroundProperty, color);
        return i;
    }

    /// <summary>A button with an optional icon left of its label.</summary>
    private Button Btn2(string text, Action click, string? icon = null, bool red = false)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon is not null)
        {
            // The red variant uses the "Pri" resource for both the icon and the button foreground.
            var g = Ico(icon, 15, red ? "Pri" : "Tx");
            g.Margin = new Thickness(0, 0, 8, 0);
            panel.Children.Add(g);
        }
        panel.Children.Add(new TextBlock { Text = L(text), VerticalAlignment = VerticalAlignment.Center });
        var b = new Button { Style = (Style)FindResource("Btn2"), Content = panel, VerticalAlignment = VerticalAlignment.Center };
        if (red) b.SetResourceReference(Control.ForegroundProperty, "Pri");
        // Wraps the Action so callers don't handle routed event arguments.
        b.Click += (_, _) => click();
        return b;
    }

    private static Border PanelBox(UIElement child, Thickness pad)
    {
        var box = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = pad,
            Child = child,
        };
        box.SetResourceReference(Border.BackgroundProperty, "S1");
        box.SetResourceReference(Border.BorderBrushProperty, "Ln");
        return box;
    }

    private static void RoundClip(FrameworkElement el, double r)
    {
        // Rebuilds the opacity mask at the element's current size on every resize, so the corner
        // radius stays r pixels instead of scaling with the element.
        void cut(object? s, SizeChangedEventArgs e)
        {
            // No mask is built while the element has no real size, for example before its first
            // layout.
            if (el.ActualWidth < 1 || el.ActualHeight < 1) return;
            var g = new DrawingGroup();
            g.Children.Add(new GeometryDrawing(Brushes.White, new Pen(Brushes.White, 1),
                new RectangleGeometry(new Rect(0, 0, el.ActualWidth, el.ActualHeight), r, r)));
            el.OpacityMask = new DrawingBrush(g);
        }
        // Only subscribes, so the element stays unclipped until its first SizeChanged.
        el.SizeChanged += cut;
    }

    private static StackPanel Header(string title, string sub) => new()
    {
        Children =
        {
            Txt(title, size: 22, medium: true),
            Txt(sub, size: 13, color: "Mu", top: 2),
        }
    };

    /// <summary>A row of options of which one is chosen.</summary>
    private static Border Seg(string[] options, int chosen, Action<int> pick, Style itemStyle)
    {
        // A fresh group name per call keeps each segment row mutually exclusive on its own;
        // RadioButtons with the same GroupName anywhere in the window would uncheck each other.
        var group = Guid.NewGuid().ToString("N");
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        for (var i = 0; i < options.Length; i++)
        {
            // Copy of the loop variable; capturing i itself would make every handler see the final
            // value, options.Length.
            var idx = i;
            // IsChecked is set before the Checked handler is attached, so building the row does
            // not call pick for the initially chosen item.
            var item = new RadioButton { Style = itemStyle, Content = L(options[i]), GroupName = group, IsChecked = i == chosen };
            item.Checked += (_, _) => pick?.Invoke(idx);
            row.Children.Add(item);
        }
        var box = new Border
        {
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(3),
            Child = row,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
        };
        box.SetResourceReference(Border.BackgroundProperty, "S2");
        box.SetResourceReference(Border.BorderBrushProperty, "Ln");
        return box;
    }

    private Border Seg(string[] options, int chosen, Action<int> pick) =>
        Seg(options, chosen, pick, (Style)FindResource("SegItem"));

    /// <summary>The launcher's toggle switch as a CheckBox.</summary>
    private CheckBox Toggle(bool on, Action<bool> set)
    {
        var c = new CheckBox { Style = (Style)FindResource("Tg"), IsChecked = on, VerticalAlignment = VerticalAlignment.Center };
        // Click fires only on user action and after the toggle, so IsChecked already holds the new
        // state; a null state counts as off.
        c.Click += (_, _) => set?.Invoke(c.IsChecked == true);
        return c;
    }

    /// <summary>A setting row: title + description on the left, control on the right.</summary>
    private static Border Row(string title, string desc, UIElement? control)
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Txt(title, 15));
        // An empty description adds no second line, and the title sits alone.
        if (desc.Length > 0) text.Children.Add(Txt(desc, 12, "Mu", top: 2));
        var grid = new Grid();
        // The text column takes the remaining width but never shrinks below 200, while the control
        // column sizes to its content.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 200 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);
        if (control is not null)
        {
            Grid.SetColumn(control, 1);
            // Only FrameworkElements get the 24-pixel gap from the text.
            if (control is FrameworkElement fe) fe.Margin = new Thickness(24, 0, 0, 0);
            grid.Children.Add(control);
        }
        var row = new Border
        {
            MinHeight = 66,
            Padding = new Thickness(0, 12, 0, 12),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid,
        };
        row.SetResourceReference(Border.BorderBrushProperty, "Ln");
        return row;
    }

    /// <summary>Disables a control.</summary>
    private static T Off<T>(T c) where T : UIElement { c.IsEnabled = false; return c; }

    // ---- home ------------------------------------------------------------

    private static string TagName(string tag) => tag switch
    {
        "อีเวนต์" => "กิจกรรม",
        "" or "ข่าว" => "ข่าวสาร",
        _ => tag
    };

    /// <summary>
    /// Banner first, then items; NewsLine indexes and the "art" page argument refer to positions in
    /// this combined list. Requires _newsData to be set.
    /// </summary>
    private List<LauncherCore.NewsItem> AllNews()
    {
        var list = new List<LauncherCore.NewsItem>();
        if (_newsData!.Banner is not null) list.Add(_newsData.Banner);
        list.AddRange(_newsData.Items);
        return list;
    }

    /// <summary>
    /// Each entry names an image and gives its horizontal and vertical placement and its width
    /// scale.
    /// </summary>
    private static readonly (string Name, double X, double Y, double Scale)[] Crops =
    {
        ("eltatro2", 0.02, 0.20, 0.62),
        ("blackshot", 0.02, 0.20, 0.62),
        ("warrock", 0.02, 0.20, 0.62),
        ("ctp", 0.02, 0.20, 0.62),
    };

    /// <summary>
    /// Shared decoded images keyed by name, loaded once per process.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> Pictures = new();

    private static ImageBrush NewsBrush(int index, double w, double h)
    {
        // The index cycles through the crops, for example index 5 with four entries uses entry 1.
        var crop = Crops[index % Crops.Length];
        if (!Pictures.TryGetValue(crop.Name, out var src))
        {
            src = new BitmapImage(new Uri($"pack://application:,,,/Assets/news_{crop.Name}.jpg"));
            // Frozen so the cached bitmap is immutable and can be shared by every brush that uses
            // it.
            src.Freeze();
            Pictures[crop.Name] = src;
        }
        // Scales the image to crop.Scale of the target width and grows it until it covers the
        // height. For example, w=800, h=512, scale 0.62 and a 1920x1080 image give sw=496 and
        // sh=279; since 279<512, sw becomes about 910 and sh 512.
        var sw = w * crop.Scale;
        var sh = sw * src.PixelHeight / src.PixelWidth;
        if (sh < h) { sw *= h / sh; sh = h; }
        // The fractions of the scaled image that are visible: in the example fw≈0.879 and fh=1.
        var fw = w / sw;
        var fh = h / sh;
        return new ImageBrush(src)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
            Viewbox = new Rect((1 - fw) * crop.X, (1 - fh) * crop.Y, fw, fh),
        };
    }

    private Grid? _hero;
    private int _slide;
    private System.Windows.Threading.DispatcherTimer? _heroTimer;
    private void StopHero() => _heroTimer?.Stop();

    private UIElement BuildHome()
    {
        var root = new Canvas();

        // The hero box is fixed at 800x512 and clipped, with rounded corners added by RoundClip.
        _hero = new Grid { Width = 800, Height = 512, Background = Brushes.Black, ClipToBounds = true };
        RoundClip(_hero, 10);
        var heroBox = Rise(new Border { Width = 800, Height = 512, Child = _hero });
        Canvas.SetLeft(heroBox, 32); Canvas.SetTop(heroBox, 28);
        root.Children.Add(heroBox);

        var rail = new Grid();
        var head = new Grid { VerticalAlignment = VerticalAlignment.Top };
        head.Children.Add(Txt("ข่าวล่าสุด", size: 16, medium: true));
        var all = new Button { Style = (Style)FindResource("Link"), Content = L("ดูทั้งหมด"),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        all.Click += (_, _) => Go("news");
        head.Children.Add(all);
        var list = new StackPanel { Margin = new Thickness(0, 34, 0, 0) };
        var items = AllNews();
        // The rail lists at most five entries, taken from the start of AllNews.
        for (var i = 0; i < Math.Min(5, items.Count); i++)
            list.Children.Add(NewsLine(items[i], i, 15));
        // With no items, the message tells "still loading" apart from "loaded but empty" by
        // _newsLoaded.
        if (items.Count == 0)
            list.Children.Add(Txt(_newsLoaded ? "ยังไม่มีข่าวจากเซิร์ฟเวอร์" : "กำลังโหลดข่าว...", 13, "Mu",
                top: 12));
        rail.Children.Add(head);
        rail.Children.Add(list);

        var social = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
        var follow = Cap(L("ติดตามข่าวสาร"));
        follow.Spacing = 0.08;
        follow.VerticalAlignment = VerticalAlignment.Center;
        social.Children.Add(follow);
        social.Children.Add(SocialRow());
        rail.Children.Add(social);

        var railBox = Rise(PanelBox(rail, new Thickness(24, 20, 24, 18)), 0.08);
        railBox.Width = 392; railBox.Height = 512;
        // Places the rail to the right of the hero: 32 margin + 800 hero + 24 gap = 856.
        Canvas.SetLeft(railBox, 0 + 32 + 800 + 24); Canvas.SetTop(railBox, 28);
        root.Children.Add(railBox);

        _slide = 0;
        ShowSlide();
        // The timer is created once and reused across home rebuilds; Stop then Start restarts the
        // 6-second wait, so a slide does not change right after returning home.
        _heroTimer ??= MakeHeroTimer();
        _heroTimer.Stop();
        _heroTimer.Start();
        return root;
    }

    private System.Windows.Threading.DispatcherTimer MakeHeroTimer()
    {
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        t.Tick += (_, _) =>
        {
            // Only the first three news entries rotate; with five entries _slide cycles 0, 1, 2,
            // 0, and with one or none it never moves.
            var count = Math.Min(3, AllNews().Count);
            if (count <= 1) return;
            _slide = (_slide + 1) % count;
            ShowSlide();
        };
        return t;
    }

    private StackPanel SocialRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (key, icon, tip) in new[]
        {
            ("facebook", "i-fb", "Facebook"),
            ("discord", "i-chat", "Discord"),
            ("web", "i-globe", L("เว็บไซต์")),
        })
        {
            // Each button's Uid is the key OnSocial looks up, and Tag carries the icon resource
            // for the button's style.
            var b = new Button { Style = (Style)FindResource("Soc"), Tag = FindResource(icon), Uid = key, ToolTip = tip };
            b.Margin = new Thickness(8, 0, 0, 0);
            b.Click += OnSocial;
            row.Children.Add(b);
        }
        return row;
    }

    /// <summary>Tag, date and title, divided by a hairline.</summary>
    private Border NewsLine(LauncherCore.NewsItem n, int index, double size)
    {
        var inner = new StackPanel();
        // Date and tag share one caption line above the title.
        inner.Children.Add(Cap(L(TagName(n.Tag)) + " · " + n.Date, 10));
        var title = new TextBlock { Text = n.Title, FontSize = size, Margin = new Thickness(0, 3, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis };
        inner.Children.Add(title);
        var row = new Border
        {
            Padding = new Thickness(0, 12, 0, 12),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = inner,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
        };
        row.SetResourceReference(Border.BorderBrushProperty, "Ln");
        // The underline works as the hover cue; the transparent background makes the whole row
        // hit-testable, not just its text.
        row.MouseEnter += (_, _) => title.TextDecorations = TextDecorations.Underline;
        row.MouseLeave += (_, _) => title.TextDecorations = null;
        // Opens the article at this entry's position in the AllNews list.
        row.MouseLeftButtonUp += (_, _) => Go("art", index);
        return row;
    }
}
