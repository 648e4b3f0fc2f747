/*
 * Gives the installer's windows a shared look: a fixed dark palette, one font name, and factory
 * helpers that build a styled Label, Button or CheckBox, add it to the given parent and return it
 * for further setup. LogoBox and Bar are small controls that paint all of their own surface with
 * double buffering. AppIcon loads the window icon from an embedded resource.
 */
namespace EltaTroSetup;

/// <summary>Colors and small control helpers shared by all dialogs.</summary>
internal static class Ui
{
    public const string FontName = "Leelawadee UI";

    public static readonly Color Background = Color.FromArgb(15, 16, 19);
    public static readonly Color Head = Color.FromArgb(6, 6, 7);
    public static readonly Color Field = Color.FromArgb(28, 30, 35);
    public static readonly Color Line = Color.FromArgb(44, 47, 54);
    public static readonly Color Text = Color.FromArgb(242, 243, 245);
    public static readonly Color Dim = Color.FromArgb(169, 175, 186);
    public static readonly Color Primary = Color.FromArgb(217, 18, 26);
    public static readonly Color PrimaryDark = Color.FromArgb(176, 14, 21);
    public static readonly Color Warn = Color.FromArgb(255, 176, 64);
    public static readonly Color Err = Color.FromArgb(255, 107, 112);
    public static readonly Color Success = Color.FromArgb(111, 208, 140);

    /// <summary>
    /// Returns a new Font on each call, so every control made by the helpers below gets its own
    /// instance.
    /// </summary>
    public static Font MakeFont(float size, FontStyle st = FontStyle.Regular) => new(FontName, size, st);

    public static Label Label(Control parent, string text, int x, int y, int w, int h,
        float size = 10f, Color? color = null, FontStyle st = FontStyle.Regular)
    {
        // With UseMnemonic off, an '&' in translated text shows as itself instead of marking a
        // shortcut key. The transparent back color lets the parent's background show through.
        var l = new Label
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(w, h),
            Font = MakeFont(size, st),
            ForeColor = color ?? Text,
            BackColor = Color.Transparent,
            UseMnemonic = false,
        };
        parent.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// The height is fixed at 34. Primary buttons are bold on the red Primary color; the others are
    /// regular on Field.
    /// </summary>
    public static Button Button(Control parent, string text, int x, int y, int w, bool primary)
    {
        var b = new Button
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(w, 34),
            FlatStyle = FlatStyle.Flat,
            Font = MakeFont(10f, primary ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = Text,
            BackColor = primary ? Primary : Field,
            UseMnemonic = false,
        };
        b.FlatAppearance.BorderColor = primary ? Primary : Line;
        b.FlatAppearance.MouseOverBackColor = primary ? PrimaryDark : Line;
        // A flat button keeps its BackColor when disabled, so this swaps in a dark gray while it
        // is disabled and restores the normal color when it is enabled again.
        b.EnabledChanged += (_, _) => b.BackColor = b.Enabled ? (primary ? Primary : Field) : Color.FromArgb(38, 40, 45);
        parent.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// The text is left empty; callers set it after creation.
    /// </summary>
    public static CheckBox Check(Control parent, int x, int y, int w, bool on)
    {
        var c = new CheckBox
        {
            Location = new Point(x, y),
            Size = new Size(w, 28),
            Font = MakeFont(10.5f, FontStyle.Regular),
            ForeColor = Text,
            BackColor = Color.Transparent,
            Checked = on,
            UseMnemonic = false,
        };
        parent.Controls.Add(c);
        return c;
    }

    /// <summary>The BRIRITRO - EltaTro icon, for window title bars and the taskbar.</summary>
    public static System.Drawing.Icon? AppIcon()
    {
        // Returns null when the app.ico resource is missing or cannot be read as an icon;
        // PromptDialog then keeps the default icon.
        try
        {
            using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico");
            return s == null ? null : new System.Drawing.Icon(s);
        }
        catch { return null; }
    }
}

/// <summary>Draws an image scaled to fit the control and centered vertically, on the control's back color,
/// and draws nothing else.</summary>
internal sealed class LogoBox : Control
{
    private readonly Image _img;

    public LogoBox(Image img)
    {
        _img = img;
        DoubleBuffered = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Scales by the smaller of the two ratios so the whole image fits. A 400x100 box with an
        // 800x100 image gives fit 0.5, so the image is drawn at 400x50 at y 25. It is anchored at
        // the left edge, not centered horizontally.
        var fit = Math.Min((double)Width / _img.Width, (double)Height / _img.Height);
        var w = (int)(_img.Width * fit);
        var h = (int)(_img.Height * fit);
        // Clearing first paints the back color over the part of the box the image does not cover.
        e.Graphics.Clear(BackColor);
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        e.Graphics.DrawImage(_img, 0, (Height - h) / 2, w, h);
    }
}

/// <summary>Flat progress bar.</summary>
internal sealed class Bar : Control
{
    public Bar() { DoubleBuffered = true; }

    private double _v;

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public double Value
    {
        get => _v;
        set
        {
            // Clamped to 0..1, so 1.3 becomes 1 and -0.2 becomes 0; Invalidate then schedules the
            // repaint.
            _v = Math.Max(0, Math.Min(1, value));
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Ui.Field);
        using var b = new SolidBrush(Ui.Primary);
        // The filled width is truncated: a 300-pixel bar at 0.5 fills 150 pixels, and the rest
        // stays the Field color.
        e.Graphics.FillRectangle(b, 0, 0, (int)(Width * _v), Height);
    }
}
