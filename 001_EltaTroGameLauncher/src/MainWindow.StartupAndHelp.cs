/*
 * Builds the launcher's main window and drives its start-up, the login screen and the help page.
 * The constructor applies the saved theme, language, speed limit, window size and login fields.
 * When the window has loaded it shows the login page, starts two timers that watch the game
 * process and poll the server, then runs the self-update and, in dev builds, a preset page. Small
 * helpers supply the shared fade, rise, zoom and spinner effects and a toast. The login video
 * loops from a local copy of an embedded asset. The help page lays out an FAQ list beside contact
 * and machine-info panels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace EltaTro.GameLauncher;

public partial class MainWindow : Window
{
    string _page = "";
    string _setSection = "disp";
    /// <summary>
    /// Loaded once when the window is constructed; the constructor writes it back straight away,
    /// and other members read from it.
    /// </summary>
    readonly Settings _settings = Settings.Load();
    readonly List<ServerEntry> _servers = LauncherCore.Servers();
    /// <summary>
    /// Starts as an empty news record, so lookups such as the help page's facebook link and the dev
    /// `with` copy have an object to work on before any news arrives.
    /// </summary>
    LauncherCore.News _newsData = new LauncherCore.News(null, new List<LauncherCore.NewsItem>(), null, null, null);
    readonly HashSet<string> _seenNews = new HashSet<string>();
    string _user = "";
    string _pass = "";
    string _dir = "";
    string _patchNote = "";
    readonly PauseGate _gate = new PauseGate();

    public MainWindow()
    {
        // Theme and language are set before InitializeComponent, and Loc.ApplyTo runs after it,
        // because the named elements such as Root only exist once InitializeComponent has run.
        Theme.Init(_settings.Theme);
        Loc.Lang = _settings.Language;
        InitializeComponent();
        LauncherCore.DeleteOldSelf();
        _settings.Save();
        // Converts megabytes to bytes, so 5 becomes 5,242,880. The L suffix makes the product a
        // long, so large settings do not overflow int.
        LauncherCore.LimitBytesPerSecond = _settings.SpeedLimitMb * 1048576L;
        VersionText.Text = "Launcher " + LauncherCore.Version;
        BarFolder.Text = GameFolder ?? "";
        LoginSpin.Children.Add(Spinner());
        PlaySpin.Children.Add(Spinner());
        Loc.ApplyTo(Root);
        LoginFoot.Text = "© 2026 Nitro Club · support@launcher.example";
        Title = "Nitro Launcher";
        ApplyWindowSize();
        UserBox.Text = _settings.User;
        Remember.IsChecked = _settings.Remember;
        if (_settings.Remember)
            PassBox.Password = _settings.Password;
        // FindIndex returns -1 when the saved server name is not in the list, and Math.Max turns
        // that into 0, the first server.
        _server = Math.Max(0, _servers.FindIndex(s => s.Name == _settings.Server));

        Loaded += (_, _) =>
        {
            ShowLogin();
            (!string.IsNullOrEmpty(UserBox.Text) ? (UIElement)PassBox : UserBox).Focus();
            PollServerAsync();
            LauncherCore.ReportStarted();

            var gameWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            gameWatch.Tick += (_, _) =>
            {
                bool watching = _bar == BarState.Ready || _bar == BarState.Blocked;
                // Refreshes only when the bar disagrees with the process: Ready while the game is
                // running, or Blocked while it is not. Ready with no game, or Blocked with the
                // game running, leaves the bar alone.
                if (watching && (_bar == BarState.Ready) == LauncherCore.GameAlreadyRunning())
                    RefreshReady();
            };
            gameWatch.Start();

            var serverPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            serverPoll.Tick += (_, _) => PollServerAsync();
            serverPoll.Start();

            StartAsync();
        };

        // Any click outside both the open user menu and its button closes the menu.
        PreviewMouseDown += (_, _) =>
        {
            if (UserMenu.Visibility == Visibility.Visible && !UserMenu.IsMouseOver && !UserButton.IsMouseOver)
                UserMenu.Visibility = Visibility.Collapsed;
        };
    }

    static string L(string th) => Loc.T(th);

    async System.Threading.Tasks.Task StartAsync()
    {
        // The dev preset page is only applied after the self-update step has finished.
        await SelfUpdateBeforeLoginAsync();
        DevPage();
    }

    void DevPage()
    {
        if (!LauncherCore.Dev)
            return;
        // The variable is read as dot-separated parts: page, scenario, settings section. With
        // "x.update", parts[1] is "update". A value with fewer than two parts gives null from
        // ElementAtOrDefault, which lands on the default case.
        var env = Environment.GetEnvironmentVariable("RC_LAUNCHER_PAGE");
        if (string.IsNullOrEmpty(env))
            return;

        var parts = env.Split('.');
        _user = "tester";
        _dir = GameFolder ?? "";
        // Fake profile and characters so the logged-in pages have something to render without a
        // real login.
        _profile = new LauncherCore.Profile(1200, new List<LauncherCore.CharacterCard>
        {
            new LauncherCore.CharacterCard("tester", 37, 1500000, 1),
            new LauncherCore.CharacterCard("tester2", 12, 80000, 2),
        }, false);
        EnterLoggedIn();
        if (parts.Length > 2)
            _setSection = parts[2];
        Go(parts[0], 0);
        _bar = BarState.Ready;
        _patchOk = true;
        _patchNote = string.Format(L("ตรวจแล้ว {0} ไฟล์ ไม่มีอะไรต้องอัปเดต"), 2955);

        switch (parts.ElementAtOrDefault(1))
        {
            case "update":
                SetBar(BarState.Updating, L("กำลังอัปเดต"), "42 / 128 " + L("ไฟล์"),
                    "512 MB / 824 MB · 12.4 MB/s · " + string.Format(L("เหลือประมาณ {0} วินาที"), 25), 0.62);
                return;
            case "maint":
                _devMaint = "25 ต.ค. 06:00 น.";
                // `with` makes a changed copy of the news record, so the maintenance text shows
                // without touching the rest of the news data.
                _newsData = _newsData with { Maintenance = _devMaint };
                RefreshReady();
                ShowServerChip();
                return;
            default:
                RefreshReady();
                return;
        }
    }

    void ApplyWindowSize()
    {
        double scale = _settings.WindowLarge ? 1.25 : 1.0;
        var work = SystemParameters.WorkArea;
        // Caps the scale so a 1280x720 base fits the work area. On a 1366x728 area the large
        // setting gives min(1.25, 1.067, 1.011) = 1.011, so the window becomes 1294x728.
        scale = Math.Min(scale, Math.Min(work.Width / 1280, work.Height / 720));
        RootScale.ScaleX = RootScale.ScaleY = scale;
        // The centre is taken before resizing so the window can be re-centred on the same point
        // after it grows or shrinks.
        double cx = Left + Width / 2;
        double cy = Top + Height / 2;
        Width = Math.Round(1280 * scale);
        Height = Math.Round(720 * scale);
        // Before the window has loaded, its position is left to the window's own start-up
        // placement. After that it is clamped so it stays inside the work area.
        if (IsLoaded)
        {
            Left = Math.Clamp(cx - Width / 2, work.Left, work.Right - Width);
            Top = Math.Clamp(cy - Height / 2, work.Top, work.Bottom - Height);
        }
    }

    /// <summary>
    /// Only a target value is given, so the animation starts from whatever the property currently
    /// holds. Every helper here shares the same Ease.
    /// </summary>
    static DoubleAnimation Anim(double to, double seconds, double delay = 0) => new(to, TimeSpan.FromSeconds(seconds))
    {
        BeginTime = TimeSpan.FromSeconds(delay),
        EasingFunction = Ease,
    };

    static T Rise<T>(T el, double delay = 0) where T : UIElement
    {
        // Opacity is zeroed first so the element stays hidden during the delay instead of flashing
        // before the fade starts.
        el.Opacity = 0;
        var shift = new System.Windows.Media.TranslateTransform(0, 8);
        // Replaces any existing RenderTransform on the element with the 8-unit downward offset
        // that slides back to 0.
        el.RenderTransform = shift;
        el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.45))
        {
            BeginTime = TimeSpan.FromSeconds(delay),
            EasingFunction = Ease,
        });
        shift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new DoubleAnimation(8, 0, TimeSpan.FromSeconds(0.45))
        {
            BeginTime = TimeSpan.FromSeconds(delay),
            EasingFunction = Ease,
        });
        return el;
    }

    void KenBurns(FrameworkElement el, System.Windows.Point? center = null)
    {
        // The fresh scale transform is attached even when animation is off, so the element still
        // resets to scale 1 and drops any earlier zoom.
        el.RenderTransformOrigin = center ?? new System.Windows.Point(0.5, 0.5);
        var zoom = new System.Windows.Media.ScaleTransform(1, 1);
        el.RenderTransform = zoom;
        if (!_settings.Animated)
            return;
        // One animation object drives both axes, so the image shrinks evenly from 105% to 100%
        // over six seconds.
        var anim = new DoubleAnimation(1.05, 1, TimeSpan.FromSeconds(6)) { EasingFunction = Ease };
        zoom.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, anim);
        zoom.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, anim);
    }

    static FrameworkElement Spinner()
    {
        var rotate = new System.Windows.Media.RotateTransform();
        // The arc runs from the top centre to the right middle of a 16x16 box, a quarter turn that
        // spins about its centre.
        var arc = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse("M8 1A7 7 0 0 1 15 8"),
            StrokeThickness = 2,
            Width = 16,
            Height = 16,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = rotate,
        };
        // The stroke follows the Foreground of the nearest Button above it, so the spinner matches
        // the colour of the button text it sits in.
        arc.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(System.Windows.Controls.Button), 1),
        });
        rotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
            new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.8)) { RepeatBehavior = RepeatBehavior.Forever });
        return arc;
    }

    void Say(string text)
    {
        ToastText.Text = text;
        Toast.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(0.25)));
        // The timer is created once and reused by every later toast.
        if (_toastTimer == null)
        {
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.2) };
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer.Stop();
                Toast.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromSeconds(0.25)));
            };
        }
        // Stop then Start restarts the 2.2 s countdown, so a second message keeps the toast up for
        // the full time. The tick stops the timer so the fade-out runs once.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    void ShowLogin()
    {
        LoginPage.Visibility = Visibility.Visible;
        Host.Visibility = Bar.Visibility = Visibility.Collapsed;
        // Clearing Host.Content drops the previous page, and _page is reset to empty, so the next
        // navigation builds afresh.
        Host.Content = null;
        Nav.Visibility = Visibility.Hidden;
        UserButton.Visibility = ServerChip.Visibility = Visibility.Collapsed;
        UserMenu.Visibility = Visibility.Collapsed;
        AccountHint.Text = string.Format(L("ใช้บัญชี {0} ของคุณ"), "Nitro Club");
        _page = "";
        StopHero();
        ArtZoom.Width = 700;
        ArtZoom.Height = 676;
        KenBurns(ArtZoom);
        Rise(LoginSlogan, 0.2);
        // Each form child starts 0.03 s after the one before, giving a cascade: the fourth child
        // waits 0.09 s.
        double delay = 0;
        foreach (UIElement child in LoginForm.Children)
        {
            Rise(child, delay);
            delay += 0.03;
        }
        StartVideo();
    }

    void StartVideo()
    {
        // With animations switched off the video is stopped and hidden rather than played.
        if (!_settings.Animated)
        {
            StopVideo();
            return;
        }
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EltaTro");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "bg_loop.mp4");
            using (var src = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/bg_loop.mp4")).Stream)
            {
                // The asset is copied out only when the file is missing or its size differs from
                // the resource. An existing file of the same length is kept as is.
                if (!File.Exists(file) || new FileInfo(file).Length != src.Length)
                {
                    using var dst = File.Create(file);
                    src.CopyTo(dst);
                }
            }
            LoginVideo.Source = new Uri(file);
            LoginVideo.Play();
        }
        catch
        {
            // Any failure in copying or opening leaves the video stopped and invisible instead of
            // raising an error.
            StopVideo();
        }
    }

    void StopVideo()
    {
        // Stop, Close and clearing Source can throw when the player is in a bad state. Those
        // errors are ignored so the hiding steps below still run.
        try
        {
            LoginVideo.Stop();
            LoginVideo.Close();
            LoginVideo.Source = null;
        }
        catch
        {
        }
        // The running opacity animation is removed first; while it was active it would override
        // the local Opacity of 0.
        LoginVideo.BeginAnimation(UIElement.OpacityProperty, null);
        LoginVideo.Opacity = 0;
    }

    void OnVideoOpened(object sender, RoutedEventArgs e) =>
        LoginVideo.BeginAnimation(UIElement.OpacityProperty, Anim(1, 0.3));

    void OnVideoEnded(object sender, RoutedEventArgs e)
    {
        // Seeks back to 1 ms and plays again, so the clip loops.
        LoginVideo.Position = TimeSpan.FromMilliseconds(1);
        LoginVideo.Play();
    }

    void OnVideoFailed(object sender, ExceptionRoutedEventArgs e) => StopVideo();

    void LoginErrorShow(string text)
    {
        LoginError.Text = text;
        // An empty message hides the error line, so passing "" clears it.
        LoginError.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    UIElement BuildHelp()
    {
        StackPanel Line(string icon, string text, double top) => new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, top, 0, 0),
            Children =
            {
                Ico(icon, 18, "Mu"),
                new TextBlock { Text = text, FontSize = 14, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
            },
        };

        var page = new Grid();

        var faqPanel = new StackPanel { Margin = new Thickness(0, 0, 12, 12) };
        // Only the first FAQ entry starts expanded.
        for (int i = 0; i < Faq.Length; i++)
            faqPanel.Children.Add(FaqItem(Faq[i].q, Faq[i].a, i == 0));

        var faqScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Rise(faqPanel, 0.05),
            Margin = new Thickness(0, 14, -12, 0),
            Focusable = false,
        };
        // Row 1 is the star row under the auto-height header, so the FAQ list takes the remaining
        // height and scrolls.
        Grid.SetRow(faqScroll, 1);
        var left = new Grid
        {
            Width = 640,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(48, 28, 0, 0),
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition() },
        };
        left.Children.Add(Rise(Header("ช่วยเหลือ", "คำถามที่พบบ่อยและช่องทางติดต่อทีมงาน")));
        left.Children.Add(faqScroll);
        page.Children.Add(left);

        // ——— ติดต่อ + ข้อมูลเครื่อง ———
        var right = new StackPanel { Margin = new Thickness(728, 28, 48, 0) };

        var contact = new StackPanel();
        contact.Children.Add(Txt("ติดต่อทีมงาน", 15, "Tx", true));
        contact.Children.Add(Line("i-mail", "support@launcher.example", 12));
        contact.Children.Add(Line("i-fb", LauncherCore.Link(_newsData, "facebook")?.Replace("https://", "") ?? "", 8));
        contact.Children.Add(Txt("ตอบกลับภายใน 24 ชั่วโมง · ทุกวัน 10:00–22:00 น.", 11, "Mu2", top: 10));
        right.Children.Add(Rise(PanelBox(contact, new Thickness(20, 18, 20, 18)), 0.08));

        var sys = new StackPanel();
        var sysHead = new Grid();
        var sysTitle = Txt("ข้อมูลเครื่อง", 15, "Tx", true);
        sysTitle.VerticalAlignment = VerticalAlignment.Center;
        sysHead.Children.Add(sysTitle);
        // The toast reports whether copying the system text succeeded.
        var copyBtn = Btn2("คัดลอก", () => Say(L(Copy(SysText()) ? "คัดลอกข้อมูลเครื่องแล้ว" : "คัดลอกไม่ได้")), "i-copy");
        copyBtn.Height = 30;
        copyBtn.Padding = new Thickness(10, 0, 10, 0);
        copyBtn.FontSize = 12;
        copyBtn.HorizontalAlignment = HorizontalAlignment.Right;
        sysHead.Children.Add(copyBtn);
        sys.Children.Add(sysHead);
        var sysRows = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var (k, v) in SysInfo())
        {
            var row = new Grid { Height = 34 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var keyTb = Txt(k, 13, "Mu");
            keyTb.VerticalAlignment = VerticalAlignment.Center;
            // Long values are cut with an ellipsis, and the full value stays readable in the
            // tooltip.
            var valTb = new TextBlock
            {
                Text = v,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(16, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = v,
            };
            Grid.SetColumn(valTb, 1);
            row.Children.Add(keyTb);
            row.Children.Add(valTb);
            // border
            var border = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Child = row };
            // A resource reference rather than a fixed brush, so the divider follows theme
            // changes.
            border.SetResourceReference(Border.BorderBrushProperty, "Ln");
            sysRows.Children.Add(border);
        }
        sys.Children.Add(sysRows);
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        actions.Children.Add(Btn2("ตรวจซ่อมไฟล์เกม", () => OnRepair(), "i-wrench"));
        var reportBtn = Btn2("ส่งรายงานปัญหา", () => OnReport());
        reportBtn.Margin = new Thickness(10, 0, 0, 0);
        actions.Children.Add(reportBtn);
        sys.Children.Add(actions);
        var sysBox = PanelBox(sys, new Thickness(20, 16, 20, 16));
        sysBox.Margin = new Thickness(0, 14, 0, 0);
        right.Children.Add(Rise(sysBox, 0.12));
        page.Children.Add(right);
        return page;
    }

    Border FaqItem(string q, string a, bool open)
    {
        var chev = Ico(open ? "i-chev-up" : "i-chev", 16, "Mu");
        chev.HorizontalAlignment = HorizontalAlignment.Right;
        // The transparent background makes the whole header row clickable, including the empty
        // space between the question and the chevron.
        var headerGrid = new Grid { Height = 54, Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
        var questionTb = Txt(q, 15, "Tx");
        questionTb.VerticalAlignment = VerticalAlignment.Center;
        // Keeps the question text clear of the right-aligned chevron.
        questionTb.Margin = new Thickness(0, 0, 28, 0);
        headerGrid.Children.Add(questionTb);
        headerGrid.Children.Add(chev);

        var answer = new TextBlock
        {
            Text = L(a),
            FontSize = 13,
            LineHeight = 21,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
            Visibility = open ? Visibility.Visible : Visibility.Collapsed,
        };
        answer.SetResourceReference(TextBlock.ForegroundProperty, "Mu");
        headerGrid.MouseLeftButtonUp += (_, __) =>
        {
            // Each click flips the answer's visibility and swaps the chevron icon to match.
            // FindResource throws if either icon key is missing.
            bool nowOpen = answer.Visibility != Visibility.Visible;
            answer.Visibility = nowOpen ? Visibility.Visible : Visibility.Collapsed;
            chev.Data = (System.Windows.Media.Geometry)FindResource(nowOpen ? "i-chev-up" : "i-chev");
        };
        var panel = new StackPanel();
        panel.Children.Add(headerGrid);
        panel.Children.Add(answer);
        var border = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Child = panel };
        border.SetResourceReference(Border.BorderBrushProperty, "Ln");
        return border;
    }

    /// <summary>
    /// The mail link carries only a subject; system info goes to the clipboard for the user to
    /// paste, and the toast says whether that worked.
    /// </summary>
    void OnReport()
    {
        Say(L(Copy(SysText()) ? "คัดลอกข้อมูลเครื่องแล้ว วางในอีเมลถึงทีมงาน" : "คัดลอกไม่ได้"));
        // The subject is percent-encoded, so the space becomes %20 in the mailto link.
        OpenUrl("mailto:support@launcher.example?subject=" + Uri.EscapeDataString("Nitro Launcher"));
    }
}
