/*
 * Builds a small modal-style dialog that shows one of two localized texts, chosen by the privacy
 * flag, as a bold wrapping title docked above a scrolling read-only text box. All colors come from
 * the palette of the given theme, and layout is suspended while the controls are built, then
 * resumed once. Escape closes the dialog.
 */
using LogiOn.Core;
using LogiOn.Localization;

namespace LogiOn.UI;

internal sealed class InformationForm : Form
{
    public InformationForm(bool privacy, ThemePreference theme)
    {
        // Paired with ResumeLayout(true) at the end, so docking and auto-sizing are computed once
        // after every property is set, not after each assignment.
        SuspendLayout();
        var tokens = Palette.For(theme);
        Text = privacy ? L10n.T("LogiOn · Privacy") : L10n.T("About LogiOn");
        Font = Design.Font();
        // With 28 px padding on each side, the 520 px client width leaves 520 - 56 = 464 px for
        // content, which matches the title's maximum width so long titles wrap instead of widening
        // the label.
        ClientSize = new Size(520, 450);
        MinimumSize = new Size(440, 360);
        Padding = new Padding(28);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = tokens.Background;
        ForeColor = tokens.Text;
        MaximizeBox = false;
        MinimizeBox = false;
        // AutoSize with a maximum height of 0 leaves the height unbounded, so the title grows
        // downward as it wraps, and its bottom padding keeps a 20 px gap above the body.
        var title = new Label
        {
            Text = privacy
                ? L10n.T("Local device work. Online licensing.")
                : L10n.T("A quiet companion for your dialpad."),
            Font = Design.Font(17, FontStyle.Bold),
            AutoSize = true,
            Dock = DockStyle.Top,
            MaximumSize = new Size(464, 0),
            Padding = new Padding(0, 0, 0, 20)
        };
        // A read-only text box is used rather than a label so that long translations scroll
        // vertically instead of being cut off, and TabStop false keeps it out of keyboard focus
        // order.
        var body = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = tokens.Background,
            ForeColor = tokens.Text,
            TabStop = false,
            Text = privacy
                ? L10n.T("""
                The direct desktop edition contacts ralravel.com for activation, a first-launch trial attempt or manual trial retry, deactivation and license refresh. It sends the app/version, a random installation ID and your license key when applicable. Server logs may contain your IP address. There is no advertising or analytics.

                Dialpad activity, battery readings, hardware identifiers, preferences and local logs are not uploaded. The app does not read ordinary keyboard or mouse input.

                Windows encrypts the private licensing state for your account. It stays outside --data-dir and survives desktop uninstall. A trial keeps its original 14-day deadline. If the first launch cannot connect, use Start 14-day trial under Troubleshooting when online. Deactivate online before moving a paid license.

                Preferences and a rolling activity log stay local. Logs may include device identifiers and Windows errors; review them before sharing. Diagnostic and preview commands never activate or start trials. Load at Startup is optional.
                """)
                : L10n.T("""
                LogiOn 2.0 · pronounced Lodge-ee-ahn

                Right-click the tray icon to turn LogiOn on or off. Closing Advanced Settings leaves the tray app running. Choose Quit to close LogiOn.

                Connect an MX Creative Dialpad over Bluetooth and keep Logi Options+ running. HID ping is the recommended default; other techniques and intervals are available in Advanced Settings. Logi Bolt and other devices are not supported.

                Active means the dialpad replied. Test the physical wheel after leaving it idle to check whether a technique improves its response. Battery readings are reported by Windows and may be cached; extra traffic can affect battery life.

                LogiOn is independent and is not affiliated with or endorsed by Logitech.
                """)
        };
        // Docking is resolved from the last-added control to the first, so adding the title second
        // lets it claim the top strip before the body fills the remaining space.
        Controls.Add(body);
        Controls.Add(title);
        // The chrome needs a native window handle, so it is applied when the handle is created
        // rather than in the constructor, where no handle exists yet.
        HandleCreated += (_, _) => Design.WindowChrome(this, tokens);
        // The sizes above are given for 96 DPI, and DPI scaling enlarges them on higher-density
        // displays.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ResumeLayout(true);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // ProcessCmdKey runs before the focused control sees the key, so Escape closes the dialog
        // even while the text box has focus, and returning true marks the key as handled.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
