namespace EltaTroSetup;

/// <summary>
/// A centered dialog with one or two buttons in the installer's own style.
/// </summary>
internal sealed class PromptDialog : Form
{
    public PromptDialog(string title, string message, string yes, string? no)
    {
        // Layout is suspended while the controls are added and scaled at 96 DPI, so they scale
        // once for the monitor.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Localizer.Translate("dlg_title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Ui.Background;
        ClientSize = new Size(540, 280);
        var ico = Ui.AppIcon();
        if (ico != null) Icon = ico;

        Ui.Label(this, title, 22, 16, 496, 30, 12.5f, Ui.Text, FontStyle.Bold);
        Ui.Label(this, message, 22, 52, 496, 164);

        // With two buttons, the second choice sits on the right.
        var primary = Ui.Button(this, yes, no == null ? 388 : 248, 228, 130, primary: true);
        primary.DialogResult = DialogResult.Yes;
        // Enter chooses Yes.
        AcceptButton = primary;
        if (no != null)
        {
            var cancel = Ui.Button(this, no, 388, 228, 130, primary: false);
            cancel.DialogResult = DialogResult.No;
            // Esc maps to No only when a second button exists. With one button, Esc does nothing.
            CancelButton = cancel;
        }
        ResumeLayout(false);
    }
}
