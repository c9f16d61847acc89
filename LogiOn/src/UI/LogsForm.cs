/*
 * Shows the app log in a read-only, themed window with a privacy note and a button that opens the
 * log file. The constructor builds and themes the controls. RefreshLog pulls the log's recent text
 * and any write error, but does nothing while the form is hidden, so OnShown calls it again.
 */
using LogiOn.Core;
using LogiOn.Localization;

namespace LogiOn.UI;

internal sealed class LogsForm : Form
{
    private readonly AppLog _log;
    private readonly TextBox _text;
    private readonly Label _note;
    private readonly ModernButton _open;

    public LogsForm(AppLog log, ThemePreference theme)
    {
        _log = log;
        Text = L10n.T("LogiOn · Activity Log");
        Font = Design.Font(9);
        ClientSize = new Size(860, 490);
        MinimumSize = new Size(620, 360);
        Padding = new Padding(24);
        StartPosition = FormStartPosition.CenterParent;

        _text = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            Font = new Font("Cascadia Mono", 9f),
            AccessibleName = L10n.T("Recent activity log")
        };
        _note = new Label
        {
            Text = L10n.T("Stored on this PC. Logs may contain device identifiers; review before sharing."),
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(0, 0, 0, 16)
        };
        _open = new ModernButton { Text = L10n.T("Open log file"), Width = 132, Dock = DockStyle.Right };
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(0, 16, 0, 0) };
        bottom.Controls.Add(_open);
        // The Fill text box is added before the docked note and bottom panel so that those claim
        // their edges first and the log gets the remaining area.
        Controls.Add(_text);
        Controls.Add(_note);
        Controls.Add(bottom);
        _open.Click += (_, _) => TrayContext.Open(log.FilePath);
        ApplyTheme(theme);
        RefreshLog();
    }

    public void ApplyTheme(ThemePreference theme)
    {
        var p = Palette.For(theme);
        BackColor = p.Background;
        ForeColor = p.Text;
        _note.ForeColor = p.Muted;
        _text.BackColor = p.Background;
        _text.ForeColor = p.Text;
        _open.Palette = p;
        _open.Invalidate();
        Design.WindowChrome(this, p);
    }

    public void RefreshLog()
    {
        if (IsDisposed || !Visible) return;
        var content = _log.RecentText;
        if (_log.WriteError is { } writeError)
            content += "\r\n" + L10n.T("Log file unavailable: ") + writeError;
        // && binds before ||, so the update is skipped when nothing changed, or when the user has
        // focus in a non-empty box; this keeps their selection and scroll position from being
        // reset.
        if (_text.Text == content || _text.Focused && _text.TextLength > 0) return;
        _text.Text = content;
        // The caret moves to the end and is scrolled into view so the newest entries are visible.
        _text.SelectionStart = _text.TextLength;
        _text.ScrollToCaret();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Chrome is applied again once the window is shown, reusing the palette stored on the open
        // button.
        Design.WindowChrome(this, _open.Palette);
        RefreshLog();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
