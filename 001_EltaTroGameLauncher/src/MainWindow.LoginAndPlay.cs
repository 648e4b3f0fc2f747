/*
 * Takes the player from login to a running game and back. A login checks that the game folder is
 * writable, authenticates, and saves settings. It then starts a server poll and a patch run. The
 * patch run gets news, the version and the file list, downloads files that differ with up to eight
 * workers, checks the whole set, removes old files, and leaves the bar Ready. The _bar state
 * decides what Play does, while _loggedIn, _patchOk and _gameOn decide what RefreshReady may draw.
 * Starting the game logs in again, launches through the anti-cheat service with one
 * install-and-retry, and then polls until the game exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EltaTro.GameLauncher;

/// <summary>
/// Launcher front: logs in, keeps the game files in sync with the server and starts the game.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// OnLogin returns early when LoginButton is disabled, so this busy state also makes Enter or a
    /// second click do nothing while a login request is pending.
    /// </summary>
    void SetLoginBusy(bool busy)
    {
        UserBox.IsEnabled = PassBox.IsEnabled = LoginButton.IsEnabled = !busy;
        LoginSpin.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        LoginText.Text = L(busy ? "กำลังตรวจสอบบัญชี..." : "เข้าสู่ระบบ");
    }

    void OnFieldKey(object sender, KeyEventArgs e)
    {
        // Enter in either field runs the same path as the button, including its busy check.
        if (e.Key == Key.Enter) OnLogin(sender, e);
    }

    async void OnLogin(object sender, RoutedEventArgs e)
    {
        if (!LoginButton.IsEnabled) return;
        // The user name is trimmed but the password is not, so spaces in a password are kept.
        string user = UserBox.Text.Trim(), pass = PassBox.Password;
        // Clears an error from an earlier attempt before the new checks run.
        LoginErrorShow("");
        if (user.Length == 0 || pass.Length == 0) { LoginErrorShow(L("กรอกไอดีและรหัสผ่าน")); return; }

        // A null folder stops the login before any request goes to the server.
        string? dir = LauncherCore.GameDir(_settings.GameDir);
        if (dir == null) { LoginErrorShow(L("ไม่เจอโฟลเดอร์เกม EltaTroNew ข้าง launcher")); return; }

        // The folder next to the launcher is where patches get written. If it cannot be
        // written (Program Files, a locked down account) say so BEFORE logging in rather
        // than failing one step into the patch.
        string? blocked = LauncherCore.CheckGameDirWritable(dir);
        if (blocked != null) { LoginErrorShow(blocked); return; }

        SetLoginBusy(true);
        // The local version goes with the login; a null ticket means failure, and err then holds
        // the message to show.
        var (ticket, err, profile) = await LauncherCore.LoginAsync(_servers[_server], user, pass, LauncherCore.LocalVersion(dir));
        // Busy is cleared before the result is checked, so the fields are enabled again after a
        // failed login too.
        SetLoginBusy(false);
        if (ticket == null) { LoginErrorShow(err!); return; }

        _settings.User = user;
        _settings.Remember = Remember.IsChecked == true;
        // Without Remember an empty string is saved, which overwrites any password stored earlier.
        _settings.Password = _settings.Remember ? pass : "";
        _settings.Server = _servers[_server].Name;
        _settings.Save();
        // The password stays in memory because StartGameSteps logs in again at play time to get a
        // fresh ticket.
        _user = user; _pass = pass; _dir = dir; _profile = profile;
        EnterLoggedIn();
        Go("home");
        // The poll is not awaited and runs alongside the patch.
        PollServerAsync();
        await PatchAsync();
    }

    void EnterLoggedIn()
    {
        _loggedIn = true;
        StopVideo();
        LoginPage.Visibility = Visibility.Collapsed;
        Host.Visibility = Bar.Visibility = Visibility.Visible;
        Nav.Visibility = Visibility.Visible;
        UserButton.Visibility = ServerChip.Visibility = Visibility.Visible;
        // Shows the first character in upper case, or "R" when the name is empty.
        UserLetter.Text = _user.Length > 0 ? char.ToUpperInvariant(_user[0]).ToString() : "R";
        UserName.Text = MenuName.Text = _user;
        BarFolder.Text = _dir;
        // Picks the highest level character: with characters at Lv.12 and Lv.40 the menu shows
        // Lv.40. With no characters only the cash is shown, and with no profile the line is blank.
        var main = _profile?.Chars.OrderByDescending(c => c.Level).FirstOrDefault();
        // main is non-null only when _profile is non-null, which is why the ! holds here.
        MenuStats.Text = main != null ? $"Lv.{main.Level} · {_profile!.Cash:N0} Cash"
                       : _profile != null ? $"{_profile.Cash:N0} Cash" : "";
        ShowServerChip();
    }

    void OnLogout(object sender, RoutedEventArgs e)
    {
        UserMenu.Visibility = Visibility.Collapsed;
        // Logout is refused while a game is running.
        if (_gameOn) { Say(L("ปิดเกมก่อนแล้วค่อยเปลี่ยนบัญชี")); return; }
        // One account owns the files. An in-flight patch for it must stop now, not when
        // the next account runs into the file lock.
        _patchCts?.Cancel();
        _gate.Resume();
        // Only the in-memory password is cleared; the saved settings are not changed.
        _pass = "";
        _loggedIn = false;
        _patchOk = false;
        // The box keeps the password only when Remember is ticked.
        if (Remember.IsChecked != true) PassBox.Password = "";
        ShowLogin();
    }

    // ----- server state -----

    /// <summary>
    /// Checks the server and its news, then refreshes the server chip, the bar and the open page.
    /// </summary>
    async Task PollServerAsync()
    {
        // The server is read once, so a server switch during the poll takes effect on the next
        // poll.
        var s = _servers[_server];
        bool up = await LauncherCore.PingAsync(s);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // News is fetched only when the ping succeeds, with a ten second limit. A null result
        // leaves _newsData as it was.
        var news = up ? await LauncherCore.NewsAsync(s, cts.Token) : null;
        // _devMaint replaces the maintenance field in a copy made by the record's with expression.
        if (news != null && _devMaint != null) news = news with { Maintenance = _devMaint };
        _serverUp = up;
        bool changed = false;
        // Read before _newsData is replaced, so it tells whether this is the first news ever
        // shown.
        bool firstLoad = AllNews().Count == 0;
        if (news != null)
        {
            // The news counts as changed on the first load, when the banner differs, or when the
            // items differ in content or order.
            changed = !_newsLoaded || news.Banner != _newsData.Banner
                   || !news.Items.SequenceEqual(_newsData.Items);
            // A news item nobody has seen is worth one line in the tray.
            if (_tray is { Visible: true } && _settings.Notify && _newsLoaded)
            {
                // Banner first, then the items; only the first unseen title gets a balloon, even
                // when several are new. _newsLoaded must already be set, so news from the first
                // load never shows a balloon.
                var fresh = (news.Banner != null ? new[] { news.Banner } : Array.Empty<LauncherCore.NewsItem>())
                    .Concat(news.Items).FirstOrDefault(n => !_seenNews.Contains(n.Title));
                if (fresh != null) _tray.Balloon(fresh.Title, fresh.Text);
            }
            _newsData = news;
            _newsLoaded = true;
            // Titles are the key, so a later item that reuses a seen title raises no balloon.
            foreach (var n in AllNews()) _seenNews.Add(n.Title);
        }
        ShowServerChip();
        RefreshReady();
        // Home and News are rebuilt only when the news changed, not on every poll.
        if (changed && _loggedIn && _page is "home" or "news") Go(_page);
        // The Art page is drawn again once the first news arrives.
        if (changed && firstLoad && _loggedIn && _page == "art") Go("art");
    }

    void ShowServerChip()
    {
        string tone;
        // Maintenance takes priority over the ping result; a _serverUp of null means no ping has
        // finished yet.
        if (_newsData.Maintenance != null) { tone = "Warn"; ServerText.Text = L("ปิดปรับปรุง"); }
        else if (_serverUp == true) { tone = "Ok"; ServerText.Text = L("ออนไลน์"); }
        else if (_serverUp == false) { tone = "Err"; ServerText.Text = L("ต่อเซิร์ฟเวอร์ไม่ได้"); }
        else { tone = "Mu2"; ServerText.Text = "..."; }
        // A resource reference, not a fixed brush, so the dot follows any later change to that
        // resource.
        ServerDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, tone);
    }

    // ----- progress bar -----

    void SetBar(BarState state, string title, string detail, string file, double fraction)
    {
        // _bar is stored first because RefreshReady and OnPlay decide what to do from it.
        _bar = state;
        BarTitle.Text = title;
        BarDetail.Text = detail;
        BarFile.Text = file;
        // The fraction is clamped before the 0.2 s animation: 1.3 draws as a full bar and -0.1 as
        // empty.
        BarScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new System.Windows.Media.Animation.DoubleAnimation(
                Math.Clamp(fraction, 0, 1), System.TimeSpan.FromSeconds(0.2)));

        BarDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, state switch
        {
            BarState.Ready => "Ok",
            BarState.NeedUpdate or BarState.Maintenance or BarState.Blocked => "Warn",
            BarState.Failed => "Err",
            _ => "Tx"
        });

        // States with enabled false (Maintenance, Starting, Running, Blocked and the Checking
        // default) make Play unclickable, so OnPlay only ever sees the clickable states.
        var (label, icon, grey, enabled) = state switch
        {
            BarState.Ready => ("เริ่มเกม", "i-play", false, true),
            BarState.Updating => ("หยุดชั่วคราว", "i-pause", true, true),
            BarState.Paused => ("ทำต่อ", "i-play", true, true),
            BarState.NeedUpdate => ("อัปเดต", "i-arrow", false, true),
            BarState.Failed => ("ลองใหม่", "", true, true),
            BarState.Maintenance => ("ยังเข้าเกมไม่ได้", "", true, false),
            BarState.Starting => ("กำลังเปิดเกม…", "", true, false),
            BarState.Running => ("เกมเปิดอยู่", "", true, false),
            BarState.Blocked => ("เปิดเกมได้ครั้งละ 1 หน้าต่าง", "", true, false),
            _ => ("กำลังตรวจสอบ", "", true, false)
        };
        PlayText.Text = L(label);
        PlayButton.Tag = grey ? "grey" : null;
        PlayButton.IsEnabled = enabled;
        PlaySpin.Visibility = state == BarState.Starting ? Visibility.Visible : Visibility.Collapsed;
        PlayIcon.Visibility = icon.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (icon.Length > 0) PlayIcon.Data = (Geometry)FindResource(icon);
        // Only the play icon takes its fill from the button's Foreground; for other icons the
        // binding is cleared so it does not carry over.
        if (icon == "i-play") PlayIcon.SetBinding(System.Windows.Shapes.Shape.FillProperty,
            new System.Windows.Data.Binding("Foreground") { Source = PlayButton });
        else System.Windows.Data.BindingOperations.ClearBinding(PlayIcon, System.Windows.Shapes.Shape.FillProperty);
    }

    /// <summary>The notice in place of Play while the server refuses logins, with its time when one is known.</summary>
    void ShowMaintenance()
    {
        // With no known time the detail line says the reopening time is not announced.
        string when = _newsData.Maintenance ?? "";
        SetBar(BarState.Maintenance,
            L("ปิดปรับปรุงชั่วคราว"),
            when.Length > 0 ? string.Format(L("เปิดอีกครั้ง {0}"), when) : L("ยังไม่ประกาศเวลาเปิด"),
            _newsData.MaintenanceText ?? L("ระหว่างนี้ยังเปลี่ยนการตั้งค่าและอ่านข่าวได้ตามปกติ"), 0);
    }

    /// <summary>
    /// Brings the bar in line with the maintenance state and a running game once the files are
    /// known to be up to date; a patch held back by maintenance is started again when it ends.
    /// </summary>
    void RefreshReady()
    {
        // A patch that was stopped by maintenance: while maintenance holds for a non-GM account
        // the notice is drawn again; once it ends the patch starts over without being awaited.
        if (_loggedIn && !_patchOk && !_gameOn && _bar == BarState.Maintenance)
        {
            if (_newsData.Maintenance != null && _profile?.IsGm != true) { ShowMaintenance(); return; }
            PatchAsync();
            return;
        }
        // Everything below needs a logged-in user, files known to be complete, and no running
        // game.
        if (!_loggedIn || !_patchOk || _gameOn) return;
        // Only these three bars are redrawn, so Updating, Paused, NeedUpdate, Failed, Starting and
        // Running stay as they are. This is why callers set _bar to Ready before calling.
        if (_bar is not (BarState.Ready or BarState.Maintenance or BarState.Blocked)) return;

        if (_newsData.Maintenance != null && _profile?.IsGm != true) { ShowMaintenance(); return; }
        // Checked on every refresh, so a Blocked bar turns Ready on a later poll once the other
        // game has closed.
        if (LauncherCore.GameAlreadyRunning())
        {
            SetBar(BarState.Blocked, L("เกมเปิดอยู่แล้วในเครื่องนี้"), "",
                L("ปิดเกมที่เปิดอยู่ก่อน จึงจะเริ่มเกมใหม่ได้"), 1);
            return;
        }
        SetBar(BarState.Ready, L("พร้อมเล่น"), L("เวอร์ชันล่าสุด"), _patchNote, 1);
    }

    // ----- patching -----

    /// <summary>
    /// Compares the local files with the server's list and downloads what differs.
    /// Returns true once the files are complete.
    /// </summary>
    async Task<bool> PatchAsync(bool force = false, bool full = false)
    {
        // Cancelling the previous run and making a new token means old workers stop, and only one
        // run feeds the bar at a time.
        _patchCts?.Cancel();
        _patchCts = new CancellationTokenSource();
        // A run started while downloads were paused would otherwise wait on the paused gate.
        _gate.Resume();
        var ct = _patchCts.Token;
        // Cleared for the length of the run so RefreshReady does not draw Ready during a patch.
        _patchOk = false;
        var server = _servers[_server];
        try
        {
            SetBar(BarState.Checking, L("กำลังตรวจสอบไฟล์"), "", L("กำลังขอรายการไฟล์จากเซิร์ฟเวอร์..."), 0);
            // The linked token is cancelled by a new run, by logout, or by the ten second limit; a
            // timeout ends in the OperationCanceledException catch below.
            using (var newsCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                newsCts.CancelAfter(TimeSpan.FromSeconds(10));
                var news = await LauncherCore.NewsAsync(server, newsCts.Token);
                if (_devMaint != null) news = news with { Maintenance = _devMaint };
                // News that has no items, no banner and no maintenance does not overwrite what is
                // already shown.
                if (news.Items.Count > 0 || news.Banner != null || news.Maintenance != null)
                {
                    _newsData = news;
                    _newsLoaded = true;
                    ShowServerChip();
                }
                // For a non-GM account, maintenance stops the run here; RefreshReady starts it
                // again when maintenance ends.
                if (news.Maintenance != null && _profile?.IsGm != true)
                {
                    _patchOk = false;
                    ShowMaintenance();
                    return false;
                }
            }

            // pcv may be null; then the list is requested without a version, and the count check,
            // the full recheck and the removal of old files are skipped.
            var pcv = await LauncherCore.PcVersionAsync(server, ct);
            List<LauncherCore.PatchFile> manifest;
            try
            {
                manifest = await LauncherCore.ManifestAsync(server, ct, pcv?.Version);
            }
            catch (LauncherCore.PatchVersionGoneException)
            {
                // The version moved on between the two requests: ask again.
                pcv = await LauncherCore.PcVersionAsync(server, ct);
                manifest = await LauncherCore.ManifestAsync(server, ct, pcv?.Version);
            }
            // For example, a version that reports 1200 files with a list of 1198 becomes an
            // IOException and a Failed bar.
            if (pcv != null && pcv.Files != manifest.Count)
                throw new IOException(L("รายการไฟล์จากเซิร์ฟเวอร์ไม่ครบ"));

            var need = await Task.Run(() => FilesToPatch(manifest, full, ct), ct);
            // Without force or AutoUpdate the run stops at NeedUpdate: 3 files totalling
            // 52,428,800 bytes show as 50 MB. Pressing Play then calls again with force.
            if (need.Count > 0 && !force && !_settings.AutoUpdate)
            {
                SetBar(BarState.NeedUpdate, L("มีอัปเดตใหม่"), string.Format(L("{0} ไฟล์"), need.Count),
                    $"{need.Sum(f => f.Size) / 1048576.0:0} MB", 0);
                return false;
            }

            if (need.Count > 0)
            {
                if (pcv != null) LauncherCore.BeginVersion(_dir);
                long total = need.Sum(f => f.Size);
                // Kept in a field so that pausing and resuming in OnPlay can stop and start the
                // same clock.
                _patchWatch = Stopwatch.StartNew();
                SetBar(BarState.Updating, L("กำลังอัปเดต"), $"0 / {need.Count} {L("ไฟล์")}",
                    $"0 MB / {total / 1048576.0:0} MB", 0);
                var order = LauncherCore.Interleave(need);
                // Uses one worker per file up to eight: 3 files get 3 workers, 20 files get 8. All
                // workers share the interleaved order, and WhenAll passes on a worker's failure to
                // the catches below.
                await Task.WhenAll(Enumerable.Range(0, Math.Min(8, need.Count))
                    .Select(worker => DownloadWorkerAsync(worker, server, order, total, ct)));
            }

            int removed = 0;
            if (need.Count > 0) LauncherCore.CdnSummary();
            if (pcv != null)
            {
                SetBar(BarState.Checking, L("กำลังตรวจสอบไฟล์"), "", L("ตรวจไฟล์ทั้งชุดอีกครั้ง..."), 1);
                // The whole list is checked again after downloading; any file still missing fails
                // the run, and the message names the first one.
                var missing = await Task.Run(() => FilesStillMissing(manifest, ct), ct);
                if (missing.Count > 0)
                    throw new IOException(string.Format(L("ไฟล์ยังไม่ครบ {0} ไฟล์ ({1})"), missing.Count, missing[0].Path));
                // Old files are removed only after the set is known to be complete.
                removed = await Task.Run(() => RemoveOldFiles(manifest), ct);
                // StartGameSteps treats a null _localVersion as a reason to ask the server for the
                // version before a start.
                _localVersion = pcv.Version;
            }

            // True means new launcher files were written. When the new launcher starts, this one
            // shuts down and the run returns false; otherwise a toast is shown and the old
            // launcher carries on.
            if (await Task.Run(() => UpdateLauncherFiles(full), ct))
            {
                SetBar(BarState.Checking, L("อัปเดต launcher แล้ว"), "", L("กำลังเปิด launcher ตัวใหม่..."), 1);
                if (await LauncherCore.StartNewSelfAsync(App.ReleaseOneLauncher, () => App.TakeOneLauncher()))
                {
                    System.Windows.Application.Current.Shutdown();
                    return false;
                }
                Say(L("Launcher ตัวใหม่เปิดไม่ขึ้น จึงใช้ตัวเดิมต่อ"));
            }

            // Builds the note in up to three parts: updated 5 files, removed 2 old files, and the
            // patch version, joined with " · ".
            _patchNote = (need.Count > 0
                             ? string.Format(L("อัปเดตแล้ว {0} ไฟล์"), need.Count)
                             : string.Format(L("ตรวจแล้ว {0} ไฟล์ ไม่มีอะไรต้องอัปเดต"), manifest.Count))
                       + (removed > 0 ? " · " + string.Format(L("เอาไฟล์เก่าออก {0} ไฟล์"), removed) : "")
                       + (pcv != null ? " · " + L("แพตช์") + " " + pcv.Version : "");
            _patchOk = true;
            // Set before RefreshReady because it ignores a Checking bar.
            _bar = BarState.Ready;
            RefreshReady();
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation means a newer run or a logout has taken over, so the bar is left to
            // that path.
            return false;
        }
        catch (Exception ex)
        {
            // Any other error shows its message on a Failed bar, where Play retries with force.
            SetBar(BarState.Failed, L("อัปเดตไม่สำเร็จ"), "", ex.Message, 0);
            return false;
        }
    }

    void OnPlay(object sender, RoutedEventArgs e)
    {
        switch (_bar)
        {
            case BarState.Updating:
                // Pause keeps the current texts and progress and only swaps the state and the
                // button.
                _gate.Pause();
                _patchWatch?.Stop();
                SetBar(BarState.Paused, L("หยุดชั่วคราว"), BarDetail.Text, BarFile.Text, BarScale.ScaleX);
                break;
            case BarState.Paused:
                _gate.Resume();
                _patchWatch?.Start();
                SetBar(BarState.Updating, L("กำลังอัปเดต"), BarDetail.Text, BarFile.Text, BarScale.ScaleX);
                break;
            case BarState.NeedUpdate:
            case BarState.Failed:
                // force skips the AutoUpdate check; the run is not awaited.
                PatchAsync(force: true);
                break;
            case BarState.Ready:
                StartGameFlow();
                break;
        }
    }

    // ----- starting the game -----

    async void StartGameFlow()
    {
        // _starting blocks a second start while one is in progress; finally clears it even when a
        // step throws.
        if (_starting) return;
        _starting = true;
        try { await StartGameSteps(); }
        finally { _starting = false; }
    }

    async Task StartGameSteps()
    {
        if (_gameOn) { Say(L("เกมเปิดอยู่แล้ว")); return; }
        if (LauncherCore.GameAlreadyRunning()) { ShowGameAlreadyRunning(); return; }

        // With VerifyBeforePlay a full patch pass must succeed and leave the bar Ready, not
        // Maintenance or Blocked.
        if (_settings.VerifyBeforePlay && (!await PatchAsync() || _bar != BarState.Ready)) return;

        // Without verification, or when no version has been recorded, the server version is asked
        // for, and a patch runs only when the local version differs.
        if (!_settings.VerifyBeforePlay || _localVersion == null)
        {
            LauncherCore.PcVersion? pcv;
            try
            {
                pcv = await LauncherCore.PcVersionAsync(_servers[_server], CancellationToken.None);
            }
            catch (Exception ex)
            {
                // When the server cannot be reached the bar goes back to Ready and the error is
                // shown as a toast.
                _bar = BarState.Ready;
                RefreshReady();
                Say(L("ต่อเซิร์ฟเวอร์ไม่ได้") + ": " + ex.Message);
                return;
            }
            if (pcv != null && LauncherCore.LocalVersion(_dir) != pcv.Version
                && (!await PatchAsync(force: true) || _bar != BarState.Ready)) return;
        }

        // Starting disables Play while the texts stay as they are.
        SetBar(BarState.Starting, BarTitle.Text, BarDetail.Text, BarFile.Text, 1);
        string? missing = LauncherCore.EacFileMissing(_dir);
        if (missing != null)
        {
            FailStart(L("ไม่พบไฟล์ Easy Anti-Cheat จึงเปิดเกมไม่ได้ กรุณาตรวจไฟล์เกมใหม่") + " (" + missing + ")");
            return;
        }
        // The anti-cheat service is installed before the first launch, which can show a Windows
        // consent prompt.
        if (!LauncherCore.EacServiceInstalled())
        {
            SetBar(BarState.Starting, L("กำลังติดตั้ง Easy Anti-Cheat"), "", L("กรุณากดยอมรับหน้าต่างของ Windows"), 1);
            string? installError = await Task.Run(() => LauncherCore.InstallEac(_dir));
            if (installError != null) { FailStart(L(installError)); return; }
        }

        // A fresh ticket is taken for each start using the stored password; the profile is
        // replaced only when one comes back.
        var (ticket, err, profile) = await LauncherCore.LoginAsync(_servers[_server], _user, _pass, LauncherCore.LocalVersion(_dir));
        if (ticket == null) { FailStart(err!); return; }
        if (profile != null) _profile = profile;
        // Checked again because another game may have started during the login await.
        if (LauncherCore.GameAlreadyRunning()) { ShowGameAlreadyRunning(); return; }

        _link ??= new GameLink();
        // Set before the launch so logout and a second start are refused; FailLaunch clears it
        // again.
        _gameOn = true;
        SetBar(BarState.Starting, L("กำลังเปิดเกมผ่าน Easy Anti-Cheat"), "", _patchNote, 1);

        // A first failed start usually means the anti-cheat service is missing or broken:
        // install it once and try again.
        bool up = false;
        // Makes at most two attempts. If attempt 0 fails, the service is installed and attempt 1
        // runs. If attempt 1 fails, FailLaunch shows the exit code when the boot process has
        // ended.
        for (int attempt = 0; attempt < 2 && !up; attempt++)
        {
            Process? boot;
            try
            {
                boot = LauncherCore.StartGame(_dir, _user, ticket, _settings);
            }
            catch (Exception ex)
            {
                FailLaunch(L("เปิด Easy Anti-Cheat ไม่ได้ จึงไม่เปิดเกม") + ": " + ex.Message);
                return;
            }
            if (boot == null) { FailLaunch(L("เปิด Easy Anti-Cheat ไม่ได้ จึงไม่เปิดเกม")); return; }

            // Each attempt's boot process is disposed when the attempt ends.
            using (boot)
            {
                up = await LauncherCore.WaitForGame(boot);
                if (up) break;
                if (attempt > 0)
                {
                    FailLaunch(L("Easy Anti-Cheat เปิดเกมไม่สำเร็จ") + (boot.HasExited ? $" (exit {boot.ExitCode})" : ""));
                    return;
                }
                SetBar(BarState.Starting, L("กำลังติดตั้ง Easy Anti-Cheat"), "", L("กรุณากดยอมรับหน้าต่างของ Windows"), 1);
                string? installError = await Task.Run(() => LauncherCore.InstallEac(_dir));
                if (installError != null) { FailLaunch(L(installError)); return; }
                SetBar(BarState.Starting, L("กำลังเปิดเกมผ่าน Easy Anti-Cheat"), "", _patchNote, 1);
            }
        }

        // Not awaited; the watcher runs for as long as _gameOn stays true.
        WatchGameEnd();
        await Task.Delay(1200);
        // Stops here if _gameOn was cleared during the delay.
        if (!_gameOn) return;
        SetBar(BarState.Running, L("เกมเปิดอยู่"), "", _patchNote, 1);
        // Mode 0 hides to the tray after a second, mode 1 hides the window (OnGameExited then
        // shuts the launcher down), and any other value only shows a toast.
        switch (_settings.OnGameStart)
        {
            case 0:
                Say(L("เกมเปิดแล้ว · Launcher ย่อไปที่ถาดระบบ"));
                await Task.Delay(1000);
                if (_gameOn) ToTray();
                break;
            case 1:
                ShowInTaskbar = false;
                Hide();
                break;
            default:
                Say(L("เกมเปิดแล้ว"));
                break;
        }
    }

    /// <summary>Treats the game as closed after three checks in a row without it.</summary>
    async Task WatchGameEnd()
    {
        // Any sighting resets the count. The sequence missing, missing, present, missing gives 1,
        // 2, 0, 1, so the game counts as closed only after three misses in a row, about three
        // seconds.
        int gone = 0;
        // The loop also stops when something else clears _gameOn.
        while (_gameOn)
        {
            await Task.Delay(1000);
            bool running = await Task.Run(() => LauncherCore.GameAlreadyRunning());
            gone = running ? 0 : gone + 1;
            if (gone >= 3) { OnGameExited(); return; }
        }
    }

    void OnGameExited()
    {
        _gameOn = false;
        _link?.Dispose();
        _link = null;
        // Mode 1 hid the launcher when the game started, so when the game exits the launcher exits
        // too.
        if (_settings.OnGameStart == 1) { System.Windows.Application.Current.Shutdown(); return; }
        FromTray();
        // Ready is set first so RefreshReady replaces the Running bar.
        _bar = BarState.Ready;
        RefreshReady();
    }

    // ----- window -----

    void ToTray()
    {
        // The tray is created once; its exit item goes through OnClose, so the running-game prompt
        // still applies.
        _tray ??= new Tray(L("เปิด Launcher"), L("ออก"), FromTray, () => OnClose(this, new RoutedEventArgs()));
        _tray.Visible = true;
        ShowInTaskbar = false;
        Hide();
    }

    void FromTray()
    {
        if (_tray != null) _tray.Visible = false;
        ShowInTaskbar = true;
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while a button is held, because WPF throws if it is called
        // without the left button down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    void OnMinimize(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    void OnClose(object sender, RoutedEventArgs e)
    {
        if (_gameOn)
        {
            // The window is brought back first so the prompt can be seen.
            FromTray();
            if (System.Windows.MessageBox.Show(this, L("เกมยังเปิดอยู่ ปิด launcher จะปิดเกมด้วย ต่อไหม?"), "BRIRITRO Launcher",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            _gameOn = false;
            // Kills every process with the game's executable name, ignores kill errors, and
            // disposes each process handle.
            foreach (var p in Process.GetProcessesByName("EltaTro_build"))
            {
                try { p.Kill(); } catch { }
                p.Dispose();
            }
        }
        _link?.Dispose();
        _tray?.Dispose();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>The Blocked bar that RefreshReady shows while the game runs.</summary>
    void ShowGameAlreadyRunning()
    {
        // Ready is set first because RefreshReady leaves a Starting bar untouched.
        _bar = BarState.Ready;
        RefreshReady();
    }

    /// <summary>A start that failed before the game was launched: the bar back to Ready and the reason as a toast.</summary>
    void FailStart(string message)
    {
        // Ready is set so RefreshReady redraws the bar from the current maintenance and
        // running-game state.
        _bar = BarState.Ready;
        RefreshReady();
        Say(message);
    }

    /// <summary>A launch that failed after _gameOn was set: the game link goes too.</summary>
    void FailLaunch(string message)
    {
        // _gameOn is cleared before FailStart so RefreshReady no longer returns early.
        _gameOn = false;
        _link?.Dispose();
        _link = null;
        FailStart(message);
    }
}
