using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using static EltaTroSetup.Localizer;

namespace EltaTroSetup;

/// <summary>
/// The installer's window: welcome, folder, shortcuts, installing and done, one page at a time.
/// With --auto it walks the pages by itself and shows no dialog.
/// </summary>
internal sealed class SetupForm : Form
{
    /// <summary>0 installed, 1 cancelled, 2 folder refused, 3 install failed.</summary>
    public int ExitCode = 1;

    private readonly Opts _o;
    private readonly string _payload;
    private readonly long _size;
    private readonly bool _full;
    private readonly Panel _body;
    private readonly Label _sub;
    private readonly Button _back, _next, _cancel, _browse;
    private readonly TextBox _path;
    private readonly CheckBox _desk, _start, _run;
    private readonly List<(string text, Color color)> _notes = new();
    private Label _msg = null!, _file = null!, _pct = null!;
    private Bar _bar = null!;
    private string _dir = "", _root = "";
    private long _free;
    private int _page, _y, _tick;
    private bool _busy, _kept;
    private volatile bool _abort;

    private string Exe => Path.Combine(_dir, "EltaTroLauncher.exe");

    public SetupForm(Opts o)
    {
        _o = o;
        if (o.PidFile != null) File.WriteAllText(o.PidFile, Process.GetCurrentProcess().Id.ToString());
        _payload = o.Payload ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EltaTro.zip");
        try
        {
            using var zip = ZipFile.OpenRead(_payload);
            _size = zip.Entries.Sum(e => e.Length);
            _full = zip.Entries.Any(e => e.Name == "EltaTro_build.exe");
        }
        // A missing payload fails the install later, with its message.
        catch (Exception ex) { Log("payload: " + ex.Message); }

        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Translate("title");
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Ui.Background;
        ClientSize = new Size(720, 500);
        var ico = Ui.AppIcon();
        if (ico != null) Icon = ico;

        var head = new Panel { Bounds = new Rectangle(0, 0, 720, 76), BackColor = Ui.Head };
        Controls.Add(head);
        // The stream stays open: GDI+ reads the image from it while it is drawn.
        var logo = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png")!;
        head.Controls.Add(new LogoBox(Image.FromStream(logo)) { Bounds = new Rectangle(24, 16, 240, 44), BackColor = Ui.Head });
        _sub = Ui.Label(head, "", 280, 26, 416, 24, 10f, Ui.Dim);
        _sub.TextAlign = ContentAlignment.MiddleRight;
        _body = new Panel { Bounds = new Rectangle(0, 76, 720, 360) };
        Controls.Add(_body);
        Controls.Add(new Panel { Bounds = new Rectangle(0, 436, 720, 1), BackColor = Ui.Line });
        _back = Ui.Button(this, Translate("back"), 330, 450, 120, primary: false);
        _next = Ui.Button(this, Translate("next"), 460, 450, 120, primary: true);
        _cancel = Ui.Button(this, Translate("cancel"), 590, 450, 110, primary: false);
        _back.Click += (_, _) => Go(_page - 1);
        _next.Click += (_, _) => Next();
        _cancel.Click += (_, _) => Close();
        AcceptButton = _next;

        // The controls that keep their state between pages; each page adds back those it shows.
        _path = new TextBox
        {
            Bounds = new Rectangle(28, 0, 520, 30),
            Font = Ui.MakeFont(10.5f),
            BackColor = Ui.Field,
            ForeColor = Ui.Text,
            BorderStyle = BorderStyle.FixedSingle,
            // The system drive; Mono gives no system folder, so there it is "/".
            Text = o.Dir ?? Path.Combine(Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar), "Games", "EltaTro"),
        };
        _browse = Ui.Button(_body, Translate("browse"), 560, 0, 132, primary: false);
        _browse.Click += (_, _) =>
        {
            using var d = new FolderBrowserDialog { Description = Translate("browse_desc"), SelectedPath = _path.Text };
            if (d.ShowDialog(this) == DialogResult.OK) _path.Text = d.SelectedPath;
        };
        _desk = Ui.Check(_body, 28, 0, 664, !o.NoDesktop);
        _desk.Text = Translate("o_desk");
        _start = Ui.Check(_body, 28, 0, 664, !o.NoStartMenu);
        _start.Text = Translate("o_start");
        // Unattended, the game starts only with --launch.
        _run = Ui.Check(_body, 28, 0, 664, !o.Auto || o.AutoLaunch);
        _run.Text = Translate("d_run");
        ResumeLayout(false);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Go(0);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Mid-install the window stays until the worker has stopped, and it stops only when asked.
        if (_busy)
        {
            e.Cancel = true;
            if (!_abort && (_o.Auto || Prompt("p_cancel_t", Translate("p_cancel_m"), "stop", "cont") == DialogResult.Yes))
                _abort = true;
        }
        base.OnFormClosing(e);
    }

    private void Go(int page)
    {
        _page = page;
        _y = 20;
        _body.Controls.Clear();
        _sub.Text = Translate("sub" + page);
        _back.Enabled = page is 1 or 2;
        _next.Enabled = page != 3;
        _back.Visible = _cancel.Visible = page != 4;
        _next.Text = Translate(page == 2 ? (File.Exists(Exe) ? "overwrite" : "install") : page == 4 ? "finish" : "next");
        Log("page " + page);
        switch (page)
        {
            case 0:
                var asm = Assembly.GetExecutingAssembly();
                Add(Translate("w_title"), 15f, st: FontStyle.Bold);
                Add(Translate("w_ver", asm.GetName().Version.ToString(3))
                    + Translate("w_date", File.GetLastWriteTime(asm.Location).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), 9f, Ui.Dim, gap: 18);
                Add(_full ? Translate("w_body_full", Bytes(_size), Path.GetFileName(_payload)) : Translate("w_body", Bytes(_size)), gap: 18);
                Add(Translate("w_req"), 10.5f, st: FontStyle.Bold, gap: 2);
                Add(Translate("w_reqs"), gap: 18);
                Add(Translate("w_foot"), 9f, Ui.Dim);
                break;
            case 1:
                Add(Translate("f_title"), 15f, st: FontStyle.Bold);
                Add(Translate("f_hint"), 9.5f, Ui.Dim, gap: 16);
                _path.Top = _y + 3;
                _browse.Top = _y - 2;
                _body.Controls.Add(_path);
                _body.Controls.Add(_browse);
                _y += 46;
                _msg = Add("", 9.5f, Ui.Err);
                break;
            case 2:
                Add(Translate("o_title"), 15f, st: FontStyle.Bold);
                Add(Translate("o_at"), 9.5f, Ui.Dim, gap: 2);
                Add(_dir, 10.5f, st: FontStyle.Bold, gap: 12);
                var exists = File.Exists(Exe);
                if (exists) Add(Translate("s_existing"), 9.5f, Ui.Warn, gap: 6);
                var low = _free < _o.NeedGb * (1L << 30);
                Add(low ? Translate("s_low", _root, Bytes(_free), _o.NeedGb) : Translate("s_ok", _root, Bytes(_free)),
                    9.5f, low ? Ui.Warn : Ui.Success, gap: 6);
                if (!exists && Directory.Exists(_dir) && Directory.EnumerateFileSystemEntries(_dir).Any())
                    Add(Translate("s_nonempty"), 9.5f, Ui.Dim, gap: 6);
                _desk.Top = _y + 8;
                _start.Top = _y + 38;
                _body.Controls.Add(_desk);
                _body.Controls.Add(_start);
                _y += 80;
                Add(Translate("o_hint"), 9.5f, Ui.Dim);
                break;
            case 3:
                Add(Translate("i_title"), 15f, st: FontStyle.Bold);
                Add(Translate("i_keep"), 9.5f, Ui.Dim, gap: 24);
                _file = Add(Translate("i_prep"), 9.5f);
                _bar = new Bar { Bounds = new Rectangle(28, _y, 664, 12) };
                _body.Controls.Add(_bar);
                _y += 24;
                _pct = Add("", 9.5f, Ui.Dim);
                break;
            case 4:
                ExitCode = 0;
                Add(Translate("d_title"), 15f, st: FontStyle.Bold);
                Add(Translate("d_dir", _dir), gap: 14);
                foreach (var (text, color) in _notes) Add(text, 9.5f, color, gap: 4);
                _run.Top = _y + 10;
                _body.Controls.Add(_run);
                _y += 50;
                Add(Translate("d_hint"), 9f, Ui.Dim);
                break;
        }
        Refresh();
        if (_o.Shots != null) Shot();
        if (page == 3)
        {
            _busy = true;
            new Thread(Install) { IsBackground = true }.Start();
        }
        else if (_o.Auto) BeginInvoke(new Action(Next));
    }

    /// <summary>Adds a label that wraps at the page's width below the last one.</summary>
    private Label Add(string text, float size = 10f, Color? color = null, FontStyle st = FontStyle.Regular, int gap = 8)
    {
        var l = Ui.Label(_body, text, 28, _y, 664, 0, size, color, st);
        l.AutoSize = true;
        l.MaximumSize = new Size(664, 0);
        _y = l.Bottom + gap;
        return l;
    }

    private void Next()
    {
        if (_page == 4)
        {
            if (_run.Checked)
            {
                try { Process.Start(new ProcessStartInfo(Exe) { WorkingDirectory = _dir, UseShellExecute = false }); Log("started " + Exe); }
                catch (Exception ex) { Tell("p_launch_t", Translate("p_launch_m", ex.Message, _dir)); }
            }
            Close();
            return;
        }
        if (_page == 1 && Check(_path.Text.Trim()) is { } err)
        {
            Log("folder refused: " + err);
            _msg.Text = err;
            if (_o.Auto)
            {
                ExitCode = 2;
                Close();
            }
            return;
        }
        Go(_page + 1);
    }

    /// <summary>Why the folder can't take the game, or null; sets _dir, _root and _free.</summary>
    private string? Check(string text)
    {
        if (text.Length == 0) return Translate("e_empty");
        try { _dir = Path.GetFullPath(text); }
        catch { return Translate("e_badpath"); }
        if (!Path.IsPathRooted(text)) return Translate("e_badpath");
        _root = Path.GetPathRoot(_dir)!;
        if (_dir.TrimEnd('\\', '/') == _root.TrimEnd('\\', '/')) return Translate("e_root", _root);
        var sep = Path.DirectorySeparatorChar;
        foreach (var f in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows })
        {
            var p = Environment.GetFolderPath(f).TrimEnd(sep);
            if (p.Length > 0 && (_dir + sep).StartsWith(p + sep, StringComparison.OrdinalIgnoreCase)) return Translate("e_protected");
        }
        // A drive that is missing or not ready throws here.
        try { _free = new DriveInfo(_root).AvailableFreeSpace; }
        catch { return Translate("e_nodrive", _root); }
        if (_free < _size) return Translate("e_nospace", _root, Bytes(_free), Bytes(_size));
        try
        {
            // A folder made only for the test is removed again.
            var made = !Directory.Exists(_dir);
            var probe = Path.Combine(Directory.CreateDirectory(_dir).FullName, "EltaTroSetup.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            if (made) Directory.Delete(_dir);
        }
        catch (Exception ex) { return Translate("e_nowrite", ex.Message); }
        return null;
    }

    /// <summary>The worker: waits for the game to be closed, unzips the payload, makes the shortcuts.</summary>
    private void Install()
    {
        try
        {
            Log("install into " + _dir);
            for (var n = 1; Running() is { } name; n++) Ask("p_close_t", Translate("p_close_m", name, _dir), n);
            Unzip();
            if (_desk.Checked)
                Link(_o.ShortcutRoot != null ? Path.Combine(_o.ShortcutRoot, "Desktop") : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "n_desk");
            if (_start.Checked)
                Link(_o.ShortcutRoot != null ? Path.Combine(_o.ShortcutRoot, "Start Menu", "Programs") : Environment.GetFolderPath(Environment.SpecialFolder.Programs), "n_start");
            if (_kept) _notes.Add((Translate("n_kept"), Ui.Dim));
            BeginInvoke(new Action(() =>
            {
                _busy = false;
                Go(4);
            }));
        }
        catch (InstallAborted) { End(1, "p_stop_t", Translate("p_stop_m", _dir)); }
        catch (Exception ex) { End(3, "p_fail_t", Translate("p_fail_m", ex.Message)); }
    }

    private void End(int code, string title, string msg) => Invoke(new Action(() =>
    {
        _busy = false;
        Tell(title, msg);
        ExitCode = code;
        Close();
    }));

    /// <summary>The launcher's or the game's file name while either runs from the folder, else null.</summary>
    private string? Running()
    {
        foreach (var name in new[] { "EltaTroLauncher", "EltaTro_build" })
            foreach (var p in Process.GetProcessesByName(name))
            {
                // Another user's process, or a 64-bit one seen from 32 bits, can't be read: it is skipped.
                try { if (p.MainModule.FileName.StartsWith(_dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return name + ".exe"; }
                catch { }
            }
        return null;
    }

    private void Unzip()
    {
        using var zip = ZipFile.OpenRead(_payload);
        var count = zip.Entries.Count(e => e.Name.Length > 0);
        var i = 0;
        long done = 0;
        foreach (var e in zip.Entries)
        {
            if (_abort) throw new InstallAborted();
            var dest = Path.Combine(_dir, e.FullName);
            if (e.Name.Length > 0) i++;
            // The game's settings are the player's once they exist.
            if (e.Name is "option.xml" or "playlist.xml" && File.Exists(dest))
            {
                _kept = true;
                Log("kept " + e.FullName);
            }
            else
            {
                for (var n = 1; ; n++)
                {
                    try
                    {
                        Copy(e, dest, i, count, done);
                        break;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        Ask("p_file_t", Translate("p_file_m", Translate(Why(ex)), e.FullName, ex.Message), n);
                    }
                }
            }
            done += e.Length;
        }
        Progress(null, count, count, _size);
        Log($"{count} files in place");
    }

    /// <summary>Writes one entry; a folder entry only makes the folder.</summary>
    private void Copy(ZipArchiveEntry e, string dest, int i, int count, long done)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        if (e.Name.Length == 0) return;
        Progress(e.FullName, i, count, done);
        using var s = e.Open();
        using var f = File.Create(dest);
        var buf = new byte[81920];
        int r;
        while ((r = s.Read(buf, 0, buf.Length)) > 0)
        {
            if (_abort) throw new InstallAborted();
            f.Write(buf, 0, r);
            done += r;
            Progress(e.FullName, i, count, done);
        }
    }

    /// <summary>Shows the progress at most every 100 ms, and always at the end.</summary>
    private void Progress(string? name, int i, int count, long bytes)
    {
        if (Environment.TickCount - _tick < 100 && bytes < _size) return;
        _tick = Environment.TickCount;
        BeginInvoke(new Action(() =>
        {
            if (name != null) _file.Text = Translate("i_file", name);
            _bar.Value = _size == 0 ? 1 : (double)bytes / _size;
            _pct.Text = Translate("i_pct", (int)(_bar.Value * 100), i, count, Bytes(bytes), Bytes(_size));
        }));
    }

    /// <summary>The x_ text for a file error, from the Windows error code in its HResult.</summary>
    private static string Why(Exception ex) => ex is UnauthorizedAccessException ? "x_denied" : (ex.HResult & 0xFFFF) switch
    {
        0x70 or 0x27 => "x_full", // ERROR_DISK_FULL, ERROR_HANDLE_DISK_FULL
        0x20 or 0x21 => "x_inuse", // ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION
        0xE1 or 0xE2 => "x_av", // ERROR_VIRUS_INFECTED, ERROR_VIRUS_DELETED
        _ => "x_other",
    };

    /// <summary>Returns to try again, or throws InstallAborted. --auto takes the --on-error answer:
    /// retry tries again three times, a second apart.</summary>
    private void Ask(string title, string msg, int n)
    {
        Log(Translate(title) + ": " + msg.Replace('\n', ' '));
        var again = _o.Auto
            ? _o.OnError == "retry" && n <= 3
            : (DialogResult)Invoke(new Func<DialogResult>(() => Prompt(title, msg, "retry", "cancel"))) == DialogResult.Yes;
        if (!again) throw new InstallAborted();
        if (_o.Auto) Thread.Sleep(1000);
    }

    /// <summary>A message with one button; --auto only logs it.</summary>
    private void Tell(string title, string msg)
    {
        Log(Translate(title) + ": " + msg.Replace('\n', ' '));
        if (!_o.Auto) Prompt(title, msg, "close", null);
    }

    private DialogResult Prompt(string title, string msg, string yes, string? no)
    {
        using var d = new PromptDialog(Translate(title), msg, Translate(yes), no == null ? null : Translate(no));
        return d.ShowDialog(this);
    }

    /// <summary>Puts EltaTro.lnk in the folder and notes how it went for the done page.</summary>
    private void Link(string folder, string key)
    {
        try
        {
            Directory.CreateDirectory(folder);
            WriteLnk(Path.Combine(folder, "EltaTro.lnk"), Exe, _dir);
            _notes.Add((Translate(key + "_ok"), Ui.Success));
        }
        catch (Exception ex) { _notes.Add((Translate(key + "_fail", ex.Message), Ui.Warn)); }
        Log(_notes[_notes.Count - 1].text);
    }

    /// <summary>
    /// A Shell Link (.lnk) file: the 76-byte header, a LinkInfo with the target as a local path (ANSI
    /// and Unicode), the working folder as StringData, and the terminal block.
    /// </summary>
    private static void WriteLnk(string lnk, string target, string workDir)
    {
        var ansi = Encoding.Default.GetBytes(target + "\0");
        var uni = Encoding.Unicode.GetBytes(target + "\0");
        // LinkInfo: a 0x24-byte header, then a 0x11-byte VolumeID, the paths, and empty suffixes.
        const int vol = 0x24, path = vol + 0x11;
        var suffix = path + ansi.Length;
        var size = suffix + 1 + uni.Length + 2;
        using var w = new BinaryWriter(File.Create(lnk));
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        // HasLinkInfo | HasWorkingDir | IsUnicode; FILE_ATTRIBUTE_ARCHIVE.
        w.Write(0x02 | 0x10 | 0x80);
        w.Write(0x20);
        // Times, file size and icon index stay 0; SW_SHOWNORMAL; no hot key; reserved.
        w.Write(new byte[32]);
        w.Write(1);
        w.Write(new byte[12]);

        // VolumeIDAndLocalBasePath; no network part.
        foreach (var v in new[] { size, 0x24, 1, vol, path, 0, suffix, suffix + 1, suffix + 1 + uni.Length }) w.Write(v);
        // VolumeID: DRIVE_FIXED, serial 0, an empty label right after it.
        foreach (var v in new[] { 0x11, 3, 0, 0x10 }) w.Write(v);
        w.Write((byte)0);
        w.Write(ansi);
        w.Write((byte)0);
        w.Write(uni);
        w.Write((short)0);

        w.Write((short)workDir.Length);
        w.Write(Encoding.Unicode.GetBytes(workDir));
        w.Write(0);
    }

    /// <summary>Saves the window as it is on the screen to the --shots folder.</summary>
    private void Shot()
    {
        // The page is drawn by the X server's events, so they are handled first.
        Application.DoEvents();
        using var b = new Bitmap(ClientSize.Width, ClientSize.Height);
        using (var g = Graphics.FromImage(b)) g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize);
        Directory.CreateDirectory(_o.Shots!);
        b.Save(Path.Combine(_o.Shots!, $"page{_page}.png"), System.Drawing.Imaging.ImageFormat.Png);
    }

    private void Log(string line) => Opts.WriteLog(_o, line);

    private static string Bytes(long b) =>
        b >= 1L << 30 ? $"{b / (double)(1L << 30):0.0} GB" : $"{b / (double)(1L << 20):0.0} MB";
}
