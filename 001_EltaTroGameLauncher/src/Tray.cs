using WinForms = System.Windows.Forms;

namespace EltaTro.GameLauncher;

/// <summary>The launcher's icon next to the clock while it hides.</summary>
public sealed class Tray : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;

    /// <summary>A double-click and the first menu item open the launcher; the second quits.</summary>
    public Tray(string openText, string quitText, Action open, Action quit)
    {
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(openText, null, (_, _) => open());
        menu.Items.Add(quitText, null, (_, _) => quit());
        _icon = new WinForms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = openText,
            ContextMenuStrip = menu,
        };
        _icon.DoubleClick += (_, _) => open();
    }

    public bool Visible { get => _icon.Visible; set => _icon.Visible = value; }

    /// <summary>The balloon refuses an empty text, so a title alone is shown as the text.</summary>
    public void Balloon(string title, string text)
    {
        if (string.IsNullOrEmpty(text)) (title, text) = ("", title ?? "");
        if (text.Length > 0) _icon.ShowBalloonTip(5000, title, text, WinForms.ToolTipIcon.Info);
    }

    public void Dispose()
    {
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
