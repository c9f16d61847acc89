/*
 * Builds and lays out by hand a settings window with a header, a scrolling body and a footer of
 * links, and turns each pick in its drop-downs into a new AppSettings value raised through
 * SettingsSelected. The owner pushes state back in through ApplySettings, UpdateStatus,
 * UpdateLicense and RefreshDevicesAsync, and each of these ends with ArrangeContent so the body is
 * laid out again. The _applying flag keeps those pushes from being reported back as user choices.
 * All positions come from Scaled, so logical pixels at 96 DPI are scaled to the window's DPI. The
 * Arrange methods run again from Resize events and guard themselves against reentry.
 */
using LogiOn.Core;
using LogiOn.Hardware;
using LogiOn.Licensing;
using LogiOn.Localization;

namespace LogiOn.UI;

/// <summary>
/// The Advanced Settings window: status, preferences, licence and troubleshooting in one scrolling
/// panel between a header and a footer of links. Choices are only reported through
/// SettingsSelected; the owner saves them and hands them back through ApplySettings. Text is fixed
/// when the window is built, so a language change needs a new window.
/// </summary>
internal sealed class AdvancedSettingsForm : Form
{
    /// <summary>
    /// The order here is the order of the technique drop-down's entries, so a selected index maps
    /// straight to a kind and back.
    /// </summary>
    private static readonly TechniqueKind[] Techniques =
        [TechniqueKind.HidPing, TechniqueKind.BluetoothBattery, TechniqueKind.BluetoothConnection, TechniqueKind.BluetoothBoth];
    /// <summary>
    /// Matches the Appearance entries Default, Light and Dark by index.
    /// </summary>
    private static readonly ThemePreference[] Themes = [ThemePreference.System, ThemePreference.Light, ThemePreference.Dark];
    /// <summary>Each language in its own name, in L10n.Languages order.</summary>
    private static readonly string[] LanguageNames = ["English", "Deutsch", "Español", "Français", "日本語", "简体中文"];

    private readonly AppLog _log;
    /// <summary>
    /// Receives the link to open; it defaults to TrayContext.Open when the caller passes none.
    /// </summary>
    private readonly Action<string> _openWebsite;
    /// <summary>
    /// DPI divided by 96, e.g. 1.5 at 144 DPI, so Scaled(24) gives 36 pixels.
    /// </summary>
    private readonly float _scale;
    private readonly Font _font;
    private readonly Font _titleFont;
    private readonly Font _headingFont;
    /// <summary>
    /// The last settings shown; every choice is built from it with a `with` copy, so the fields the
    /// user did not touch keep their current values.
    /// </summary>
    private AppSettings _settings;
    private Palette _palette;
    /// <summary>
    /// Null until UpdateLicense is first called; ArrangeContent then shows the licence heading and
    /// hides key entry, Deactivate and Refresh.
    /// </summary>
    private LicenseView? _license;
    /// <summary>
    /// The paired dialpads behind the device drop-down; entries 1..n of DeviceIds line up with this
    /// list.
    /// </summary>
    private IReadOnlyList<BluetoothDialpad> _dialpads = [];
    /// <summary>
    /// Created on first use and recreated if the user closed and disposed it.
    /// </summary>
    private LogsForm? _logs;
    /// <summary>Set while controls are filled from settings, so no choice is reported.</summary>
    private bool _applying;
    /// <summary>
    /// Starts false, so the troubleshooting section stays hidden until the footer link toggles it.
    /// </summary>
    private bool _troubleshootingOpen;
    /// <summary>
    /// Setting a panel's height or a child's bounds can raise Resize, which calls the Arrange
    /// methods again; these flags end that recursion.
    /// </summary>
    private bool _arrangingHeader;
    private bool _arrangingContent;

    private readonly Panel _header = new() { Dock = DockStyle.Top };
    private readonly Label _product;
    private readonly Label _section;
    private readonly RalraVelLink _wordmark;
    private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Panel _footer = new() { Dock = DockStyle.Bottom };
    /// <summary>
    /// The footer links, in the order they are laid out from left to right.
    /// </summary>
    private readonly LinkLabel[] _links;

    private readonly Label _state;
    private readonly Label _detail;
    private readonly Label _battery;

    private readonly Label _settingsHeading;
    private readonly Label _techniqueCaption;
    private readonly Label _intervalCaption;
    private readonly Label _appearanceCaption;
    private readonly ModernComboBox _technique;
    private readonly ModernComboBox _interval;
    private readonly ModernComboBox _appearance;
    private readonly Label _description;
    private readonly Label _deviceCaption;
    private readonly ModernComboBox _device;
    private readonly Label _languageCaption;
    private readonly ModernComboBox _language;

    private readonly Label _licenseHeading;
    private readonly Label _licenseStatus;
    private readonly Label _keyCaption;
    private readonly TextBox _key;
    private readonly ModernButton _activate;
    private readonly ModernButton _deactivate;
    private readonly ModernButton _refresh;

    private readonly Label _troubleshootingHeading;
    private readonly ModernButton _probe;
    private readonly ModernButton _reconnect;
    private readonly ModernButton _logButton;
    private readonly ModernButton _trial;

    /// <summary>
    /// Carries a whole settings value, not a single field; the form does not store it, so _settings
    /// changes only when the owner calls ApplySettings.
    /// </summary>
    public event Action<AppSettings>? SettingsSelected;
    public event Action<string>? ActivationRequested;
    public event Action? TrialRequested;
    public event Action? LicenseRefreshRequested;
    public event Action? DeactivationRequested;
    public event Action? ProbeRequested;
    public event Action? ReconnectRequested;

    public AdvancedSettingsForm(AppSettings settings, AppLog log, Action<string>? openWebsite = null)
    {
        _settings = settings;
        _log = log;
        _openWebsite = openWebsite ?? TrayContext.Open;
        _palette = Palette.For(settings.Theme);
        SuspendLayout();
        // Layout is suspended while the controls are built and resumed with a full pass just
        // before the explicit Arrange calls at the end.
        _scale = this.DeviceDpi / 96f;
        _font = Design.Font();
        _titleFont = Design.Font(16, FontStyle.Bold);
        _headingFont = Design.Font(9, FontStyle.Bold);
        Font = _font;
        Text = L10n.T("LogiOn · Advanced Settings");
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;

        _product = NewLabel("LogiOn", _titleFont);
        _section = NewLabel(L10n.T("Advanced Settings"));
        _wordmark = new RalraVelLink(_openWebsite);
        _header.Controls.AddRange([_product, _section, _wordmark]);

        _links =
        [
            NewLink(L10n.T("Buy a License"), () => _openWebsite(LogiOnLink.WebsiteUrl)),
            NewLink(L10n.T("Privacy"), () => ShowInformation(true)),
            NewLink(L10n.T("Troubleshooting"), ToggleTroubleshooting),
            NewLink(L10n.T("About & Help"), () => ShowInformation(false))
        ];
        _footer.Controls.AddRange(_links);

        _state = NewLabel("", _headingFont);
        _detail = NewLabel("");
        _battery = NewLabel("");

        _settingsHeading = NewLabel(L10n.T("Settings"), _headingFont);
        _techniqueCaption = NewLabel(L10n.T("Technique"));
        _intervalCaption = NewLabel(L10n.T("Interval"));
        _appearanceCaption = NewLabel(L10n.T("Appearance"));
        _technique = NewChoice(L10n.T("Technique"), Techniques.Select(kind => L10n.T(kind.Label())));
        // One entry per allowed interval, in the same order, so an index maps straight to
        // AppSettings.AllowedIntervals.
        _interval = NewChoice(L10n.T("Interval"), AppSettings.AllowedIntervals.Select(seconds => L10n.F("{0} seconds", seconds)));
        _appearance = NewChoice(L10n.T("Appearance"), [L10n.T("Default"), L10n.T("Light"), L10n.T("Dark")]);
        _description = NewLabel("");
        _deviceCaption = NewLabel(L10n.T("Bluetooth dialpad"));
        _device = NewChoice(L10n.T("Bluetooth dialpad"), []);
        _languageCaption = NewLabel(L10n.T("Language"));
        // Entry 0 is the system language and entry i is L10n.Languages[i - 1], so the language
        // list is offset by one from this drop-down.
        _language = NewChoice(L10n.T("Language"), [L10n.T("System"), .. LanguageNames]);

        _licenseHeading = NewLabel(L10n.T("LICENSE"), _headingFont);
        _licenseStatus = NewLabel("");
        _keyCaption = NewLabel(L10n.T("License key"));
        _key = new TextBox { AccessibleName = L10n.T("License key"), BorderStyle = BorderStyle.FixedSingle };
        _activate = NewButton(L10n.T("Activate"), () => ActivationRequested?.Invoke(_key.Text.Trim()));
        _deactivate = NewButton(L10n.T("Deactivate this PC"), () => DeactivationRequested?.Invoke());
        _refresh = NewButton(L10n.T("Refresh license"), () => LicenseRefreshRequested?.Invoke());

        _troubleshootingHeading = NewLabel(L10n.T("TROUBLESHOOTING"), _headingFont);
        _probe = NewButton(L10n.T("Probe now"), () => ProbeRequested?.Invoke());
        _reconnect = NewButton(L10n.T("Reconnect"), () => ReconnectRequested?.Invoke());
        _logButton = NewButton(L10n.T("Activity log"), ShowLogs);
        _trial = NewButton(L10n.T("Start 14-day trial"), () => TrialRequested?.Invoke());

        _scroll.Controls.AddRange(
        [
            _state, _detail, _battery,
            _settingsHeading, _techniqueCaption, _intervalCaption, _appearanceCaption,
            _technique, _interval, _appearance, _description, _deviceCaption, _device,
            _languageCaption, _language,
            _licenseHeading, _licenseStatus, _keyCaption, _key, _activate, _deactivate, _refresh,
            _troubleshootingHeading, _probe, _reconnect, _logButton, _trial
        ]);
        // The key box's row height in ArrangeContent is based on this single-line height.
        _key.Height = _key.PreferredHeight;

        // Every handler goes through Select, which drops the change while _applying is set or
        // while nothing is selected.
        _technique.SelectedIndexChanged += (_, _) => Select(_technique, index =>
            _settings.SelectTechnique(Techniques[index]));
        _interval.SelectedIndexChanged += (_, _) => Select(_interval, index =>
            _settings with { IntervalSeconds = AppSettings.AllowedIntervals[index] });
        _appearance.SelectedIndexChanged += (_, _) => Select(_appearance, index =>
            _settings with { Theme = Themes[index] });
        // E.g. index 2 gives L10n.Languages[1]; index 0 saves the literal "system".
        _language.SelectedIndexChanged += (_, _) => Select(_language, index =>
            _settings with { Language = index == 0 ? "system" : L10n.Languages[index - 1] });
        // DeviceIds is rebuilt here; it matches the entries FillDevices made as long as _dialpads
        // and _settings.BluetoothDeviceId have not changed since then.
        _device.SelectedIndexChanged += (_, _) => Select(_device, index =>
            _settings with { BluetoothDeviceId = DeviceIds()[index] });

        // Docking is resolved in reverse order of adding: the footer and header claim their
        // edges first and the scrolling panel fills what remains between them.
        Controls.Add(_scroll);
        Controls.Add(_header);
        Controls.Add(_footer);
        _header.Resize += (_, _) => ArrangeHeader();
        _footer.Resize += (_, _) => ArrangeFooter();
        _scroll.Resize += (_, _) => ArrangeContent();

        // The window opens 600 by 650 logical pixels, wider if text needs it, and can't shrink
        // below the measured minimum; SizeFromClientSize adds the border and caption.
        var minimum = MinimumClientSize();
        ClientSize = new Size(Math.Max(Scaled(600), minimum.Width), Scaled(650));
        MinimumSize = SizeFromClientSize(minimum);
        ApplySettings(settings);
        // ApplyTheme in the constructor runs before the window handle exists, so the chrome is
        // applied again once the handle is created.
        HandleCreated += (_, _) => Design.WindowChrome(this, _palette);
        ResumeLayout(true);
        // After layout resumes, explicit passes place everything once, even if no Resize event
        // fires.
        ArrangeHeader();
        ArrangeFooter();
        ArrangeContent();
    }

    /// <summary>Shows the given settings without reporting them as a new choice.</summary>
    public void ApplySettings(AppSettings settings)
    {
        // Set before the controls, because FillDevices and DeviceIds read
        // _settings.BluetoothDeviceId.
        _settings = settings;
        _applying = true;
        try
        {
            // While monitoring is Off the drop-down shows the preferred technique, since Off has
            // no entry of its own.
            var shown = settings.Technique == TechniqueKind.Off ? settings.PreferredTechnique : settings.Technique;
            // An unknown value falls back to entry 0 rather than leaving the drop-down empty.
            _technique.SelectedIndex = Math.Max(0, Array.IndexOf(Techniques, shown));
            _interval.SelectedIndex = Math.Max(0, Array.IndexOf(AppSettings.AllowedIntervals, settings.IntervalSeconds));
            _appearance.SelectedIndex = Math.Max(0, Array.IndexOf(Themes, settings.Theme));
            // An unlisted code gives IndexOf -1, plus one is 0, so it shows as System.
            _language.SelectedIndex = settings.Language == "system" ? 0 : Array.IndexOf(L10n.Languages, settings.Language) + 1;
            _description.Text = L10n.T(shown.Description());
            FillDevices();
        }
        finally
        {
            _applying = false;
        }
        // Theming and layout run after _applying is cleared, because they change no selection.
        ApplyTheme(Palette.For(settings.Theme));
        if (_logs is { IsDisposed: false } logs) logs.ApplyTheme(settings.Theme);
        ArrangeContent();
    }

    /// <summary>
    /// The detail text can be overridden by the caller; the state's label, colour and texts come
    /// from TrayState.From.
    /// </summary>
    public void UpdateStatus(KeeperSnapshot snapshot, BatteryReading? battery = null, string? detail = null)
    {
        var state = TrayState.From(snapshot, detail);
        var text = L10n.Message(state.Detail);
        // A request that Windows has kept pending for a while gets its own hint beside the
        // state's detail.
        if (snapshot.Busy && snapshot.AttemptStarted is { } started &&
            DateTimeOffset.UtcNow - started >= TimeSpan.FromSeconds(5))
            text += Environment.NewLine + L10n.T("Waiting for Windows to finish the current device request.");
        // With no reading the line still shows, saying the level is unavailable; otherwise IsOld
        // decides whether the age note is added.
        var batteryText = battery is null
            ? L10n.T("Battery level unavailable")
            : L10n.F("Battery {0}%", battery.Percent) + (battery.IsOld(DateTimeOffset.UtcNow)
                ? " · " + L10n.T("last reported more than six hours ago")
                : "");
        var label = L10n.T(state.Label);
        // The colour and the Tag are updated even when the texts are unchanged; the Tag lets
        // ApplyTheme recolour the state after a theme change.
        _state.ForeColor = _palette.StateColor(state.Activity);
        _state.Tag = state.Activity;
        // Skipping the relayout when nothing changed keeps repeated status updates cheap.
        if (_state.Text == label && _detail.Text == text && _battery.Text == batteryText) return;
        _state.Text = label;
        _detail.Text = text;
        _battery.Text = batteryText;
        ArrangeContent();
    }

    /// <summary>
    /// The licence text is built from the view's message, the key caption and the offline date,
    /// then the controls are enabled and laid out.
    /// </summary>
    public void UpdateLicense(LicenseView view)
    {
        _license = view;
        var text = L10n.Message(view.Message);
        if (view.ActiveLicenseKey is { } key)
        {
            // A paid licence names its key; any other notice follows the caption.
            var caption = L10n.F("License ({0}) active on this installation.", key);
            // The plain "active" message is replaced by the caption that names the key; any other
            // message is kept below the caption.
            text = view.Message == "License active on this installation." ? caption : caption + Environment.NewLine + text;
        }
        if (view.IsOffline && view.OfflineUntilUtc is { } until)
            text += Environment.NewLine + L10n.F("Offline access until {0}", until.ToLocalTime().ToString("d"));
        _licenseStatus.Text = text;
        Text = L10n.T("LogiOn · Advanced Settings") + (view.LicensingRequired ? "" : " · " + L10n.T("Local test build"));
        // Licence controls are disabled while licensing is unavailable or an operation is running,
        // which stops requests from overlapping.
        var usable = view.Available && !view.Busy;
        _key.Enabled = _activate.Enabled = _deactivate.Enabled = _refresh.Enabled = _trial.Enabled = usable;
        ArrangeContent();
    }

    /// <summary>
    /// A failed lookup leaves an empty list and a log line, so the drop-down falls back to the
    /// first-dialpad entry and any saved id.
    /// </summary>
    public async Task RefreshDevicesAsync()
    {
        try
        {
            _dialpads = await BluetoothDiscovery.GetDialpadsAsync();
        }
        catch (Exception error)
        {
            _dialpads = [];
            _log.Write("Bluetooth dialpad list unavailable: " + error.Message);
        }
        // The window may have been disposed while the lookup was awaited; its controls must not be
        // touched then.
        if (IsDisposed) return;
        // Refilling clears and reselects entries, which raises SelectedIndexChanged; the flag
        // keeps that from reporting a choice.
        _applying = true;
        try { FillDevices(); }
        finally { _applying = false; }
        ArrangeContent();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing only hides the window; the tray app keeps running and can show it again.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            // Other close reasons, such as application exit or system shutdown, are not cancelled
            // and close the window normally.
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Removing a handler that was never added is a no-op in .NET events, so this is fine
            // even if the log window was never opened.
            _log.Changed -= OnLogChanged;
            _logs?.Dispose();
            _font.Dispose();
            _titleFont.Dispose();
            _headingFont.Dispose();
        }
        base.Dispose(disposing);
    }

    private int Scaled(int logical) => (int)Math.Round(logical * _scale);

    private Label NewLabel(string text, Font? font = null)
    {
        // With mnemonics off, an ampersand shows as written, as in "About & Help", instead of
        // underlining the next letter.
        var label = new Label { Text = text, AutoSize = false, UseMnemonic = false };
        if (font is not null) label.Font = font;
        return label;
    }

    private LinkLabel NewLink(string text, Action action)
    {
        var link = new LinkLabel { Text = text, AutoSize = false, UseMnemonic = false, LinkBehavior = LinkBehavior.HoverUnderline };
        link.LinkClicked += (_, _) => action();
        return link;
    }

    private ModernComboBox NewChoice(string name, IEnumerable<string> items)
    {
        var choice = new ModernComboBox { AccessibleName = name };
        // Items are stored as strings; MinimumClientSize casts them back to string when it
        // measures them.
        choice.Items.AddRange(items.Cast<object>().ToArray());
        return choice;
    }

    private ModernButton NewButton(string text, Action action)
    {
        var button = new ModernButton { Text = text };
        button.Click += (_, _) => action();
        return button;
    }

    private void Select(ComboBox choice, Func<int, AppSettings> change)
    {
        // Clearing the items leaves SelectedIndex at -1; that state is never turned into a
        // settings change.
        if (_applying || choice.SelectedIndex < 0) return;
        SettingsSelected?.Invoke(change(choice.SelectedIndex));
    }

    /// <summary>
    /// The first entry (null) lets the technique use the first paired dialpad; a saved dialpad
    /// that is not paired now keeps its own entry so the choice is not lost.
    /// </summary>
    private string?[] DeviceIds()
    {
        // E.g. paired A and B with a saved C gives [null, A, B, C]; a saved id of "a" matches A
        // without regard to case and adds no entry.
        var ids = new List<string?> { null };
        ids.AddRange(_dialpads.Select(dialpad => dialpad.Id));
        if (_settings.BluetoothDeviceId is { } saved && !ids.Contains(saved, StringComparer.OrdinalIgnoreCase)) ids.Add(saved);
        return ids.ToArray();
    }

    private void FillDevices()
    {
        var ids = DeviceIds();
        var names = new List<string> { L10n.T("First dialpad found") };
        names.AddRange(_dialpads.Select(dialpad => dialpad.Name));
        // When DeviceIds added the saved id, this placeholder keeps names and ids the same length,
        // index for index.
        if (names.Count < ids.Length) names.Add(L10n.T("Saved dialpad (not found)"));
        _device.BeginUpdate();
        _device.Items.Clear();
        _device.Items.AddRange(names.Cast<object>().ToArray());
        _device.EndUpdate();
        // A null saved id matches the leading null, so "First dialpad found" is selected; Math.Max
        // covers any other miss.
        var selected = Array.FindIndex(ids, id => string.Equals(id, _settings.BluetoothDeviceId, StringComparison.OrdinalIgnoreCase));
        _device.SelectedIndex = Math.Max(0, selected);
    }

    private void ApplyTheme(Palette palette)
    {
        _palette = palette;
        Design.WindowChrome(this, palette);
        // The three panels share one background, so the window reads as one surface.
        _header.BackColor = _scroll.BackColor = _footer.BackColor = palette.Background;
        _wordmark.ApplyTheme(palette);
        foreach (var label in new[] { _product, _detail, _battery, _licenseStatus, _techniqueCaption,
            _intervalCaption, _appearanceCaption, _deviceCaption, _languageCaption, _keyCaption })
            label.ForeColor = palette.Text;
        foreach (var label in new[] { _section, _description, _settingsHeading, _licenseHeading, _troubleshootingHeading })
            label.ForeColor = palette.Muted;
        // Before the first status update there is no activity in the Tag, and the state label uses
        // the muted colour.
        _state.ForeColor = _state.Tag is ActivityState activity ? palette.StateColor(activity) : palette.Muted;
        foreach (var choice in new[] { _technique, _interval, _appearance, _device, _language })
        {
            choice.BackColor = palette.Surface;
            choice.ForeColor = palette.Text;
        }
        _key.BackColor = palette.Surface;
        _key.ForeColor = palette.Text;
        foreach (var button in new[] { _activate, _deactivate, _refresh, _probe, _reconnect, _logButton, _trial })
        {
            // Buttons paint from their Palette, so each is invalidated to repaint at once.
            button.Palette = palette;
            button.Invalidate();
        }
        foreach (var link in _links)
        {
            link.LinkColor = link.ActiveLinkColor = link.VisitedLinkColor = palette.Accent;
            link.ForeColor = palette.Text;
        }
    }

    private void ToggleTroubleshooting()
    {
        _troubleshootingOpen = !_troubleshootingOpen;
        ArrangeContent();
        // Scrolls to the last visible button of the section, so the whole section comes into view.
        if (_troubleshootingOpen) _scroll.ScrollControlIntoView(_trial.Visible ? _trial : _logButton);
    }

    private void ShowInformation(bool privacy)
    {
        // A modal dialog that is disposed as soon as it closes; a new one is built each time.
        using var information = new InformationForm(privacy, _settings.Theme);
        information.ShowDialog(this);
    }

    private void ShowLogs()
    {
        // The log window is reused while it exists; once the user has closed and disposed it, a
        // new one is made.
        if (_logs is null || _logs.IsDisposed)
        {
            _logs = new LogsForm(_log, _settings.Theme);
            // Removing first means only one subscription exists however often the window is
            // recreated.
            _log.Changed -= OnLogChanged;
            _log.Changed += OnLogChanged;
        }
        _logs.Show();
        _logs.Activate();
    }

    /// <summary>The log may be written from any thread; the window refreshes on its own.</summary>
    private void OnLogChanged()
    {
        // The log may be written from a background thread, so the refresh is posted to the log
        // window's UI thread; nothing runs before its handle exists.
        if (_logs is { IsDisposed: false, IsHandleCreated: true } logs)
            logs.BeginInvoke(new Action(logs.RefreshLog));
    }

    /// <summary>
    /// Height of the wrapped text at the given width; the width is at least 1, and the height of 0
    /// leaves the text unbounded. NoPrefix matches the labels' disabled mnemonics.
    /// </summary>
    private int TextHeight(Label label, int width) => TextRenderer.MeasureText(label.Text, label.Font,
        new Size(Math.Max(1, width), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;

    private int TextWidth(string text, Font font) => TextRenderer.MeasureText(text, font).Width;

    /// <summary>A link as large as both its preferred size and its measured text.</summary>
    private Size LinkSize(LinkLabel link)
    {
        var text = TextRenderer.MeasureText(link.Text, link.Font, Size.Empty, TextFormatFlags.NoPrefix);
        var preferred = link.PreferredSize;
        // Four extra pixels of width keep a measured link from wrapping or clipping its last
        // glyph.
        return new Size(Math.Max(preferred.Width, text.Width + Scaled(4)), Math.Max(preferred.Height, text.Height));
    }

    /// <summary>
    /// The text width plus 32 logical pixels, 16 on each side.
    /// </summary>
    private int ButtonWidth(ModernButton button) => TextWidth(button.Text, button.Font) + Scaled(32);

    /// <summary>
    /// The smallest client area at which no text is clipped: the footer links on one row, the
    /// header beside the wordmark, the longest entry of each of the three preference columns, and
    /// the widest button.
    /// </summary>
    private Size MinimumClientSize()
    {
        // At scale 1, with a widest entry of 100 pixels a column is 100 + 22 + 16 = 138, and
        // content is 3 × 138 + 24 + 48 plus the scroll bar width.
        int margin = Scaled(24), gap = Scaled(12);
        int footer = _links.Sum(link => LinkSize(link).Width) + (_links.Length - 1) * Scaled(16) + 2 * margin;
        int header = TextWidth(_product.Text, _titleFont) + gap + _wordmark.Width + 2 * margin;
        int column = new[] { _technique, _interval, _appearance, _language }
            .SelectMany(choice => choice.Items.Cast<string>())
            .Concat([_techniqueCaption.Text, _intervalCaption.Text, _appearanceCaption.Text])
            .Max(text => TextWidth(text, _font)) + Scaled(22) + Scaled(16);
        // Three columns with two gaps between them, the side margins and the vertical scroll bar
        // that the body may show.
        int content = 3 * column + 2 * gap + 2 * margin + SystemInformation.VerticalScrollBarWidth;
        // The widest button plus 120 logical pixels, one gap, the margins and the scroll bar.
        int buttons = new[] { _activate, _deactivate, _refresh, _probe, _reconnect, _logButton, _trial }
            .Max(ButtonWidth) + Scaled(120) + gap + 2 * margin + SystemInformation.VerticalScrollBarWidth;
        // The largest of the measured widths wins, with 480 logical pixels as the least; the
        // height is a fixed 440.
        return new Size(new[] { Scaled(480), footer, header, content, buttons }.Max(), Scaled(440));
    }

    private void ArrangeHeader()
    {
        // Setting _header.Height below raises Resize, which would call this method again.
        if (_arrangingHeader) return;
        _arrangingHeader = true;
        try
        {
            int margin = Scaled(24);
            int productWidth = TextWidth(_product.Text, _titleFont) + Scaled(4);
            _product.Bounds = new Rectangle(margin, Scaled(16), productWidth, TextHeight(_product, productWidth));
            // Right-aligned, but never closer than 12 pixels to the product name; vertically
            // centred on the product label.
            _wordmark.Location = new Point(
                Math.Max(_product.Right + Scaled(12), _header.ClientSize.Width - margin - _wordmark.Width),
                _product.Top + (_product.Height - _wordmark.Height) / 2);
            // The subtitle wraps in the room left of the wordmark, with at least 40 pixels so it
            // never gets a zero or negative width.
            int sectionWidth = Math.Max(Scaled(40), _wordmark.Left - Scaled(12) - margin);
            _section.Bounds = new Rectangle(margin, _product.Bottom, sectionWidth, TextHeight(_section, sectionWidth));
            // The header grows to fit the subtitle's wrapped height; docking then hands the rest
            // to the body.
            _header.Height = _section.Bottom + Scaled(12);
        }
        finally
        {
            _arrangingHeader = false;
        }
    }

    private void ArrangeFooter()
    {
        // Links sit on one row, 16 pixels apart; no wrapping is done, so MinimumClientSize
        // reserves the full row width.
        int x = Scaled(24), height = _links.Max(link => LinkSize(link).Height);
        foreach (var link in _links)
        {
            link.Bounds = new Rectangle(new Point(x, Scaled(12)), LinkSize(link));
            x = link.Right + Scaled(16);
        }
        // 12 pixels above the tallest link and 12 below it.
        _footer.Height = height + Scaled(24);
    }

    /// <summary>
    /// Places the scrolling content top to bottom. Hidden parts take no room; label heights come
    /// from their wrapped text at the width they get.
    /// </summary>
    private void ArrangeContent()
    {
        // Setting bounds or AutoScrollMinSize can resize the scrolling panel and re-enter this
        // method.
        if (_arrangingContent) return;
        _arrangingContent = true;
        try
        {
            var license = _license;
            // Every technique other than HID ping needs a chosen Bluetooth dialpad; with no
            // selection, entry 0 (HID ping) is assumed.
            bool bluetooth = Techniques[Math.Max(0, _technique.SelectedIndex)] != TechniqueKind.HidPing;
            // Key entry shows only with a known licence and no active key.
            bool keyEntry = license is { ActiveLicenseKey: null } && (license.LicensingRequired || license.Available);
            bool deactivate = license is not null && (license.HasLicenseKey || license.ActiveLicenseKey is not null);
            bool refresh = license is { Available: true, LicensingRequired: true };
            // The trial button also needs the troubleshooting section open.
            bool trial = license is { CanStartTrial: true, IsEntitled: false, IsTrial: false };

            // AutoScrollPosition.Y is zero or negative; adding it turns body coordinates into
            // panel coordinates, e.g. scrolled 100 down, body y 300 is placed at 200.
            int margin = Scaled(24), gap = Scaled(12), top = _scroll.AutoScrollPosition.Y;
            // The usable width leaves out the margins and a scroll bar whether or not one shows,
            // with a floor of 200 logical pixels.
            int width = Math.Max(Scaled(200), _scroll.Width - SystemInformation.VerticalScrollBarWidth - 2 * margin);
            int y = Scaled(12);

            // Hidden controls keep their x at the current scroll top so they take no room in the
            // scroll range.
            void Put(Control control, bool visible, int x, int controlWidth, int height)
            {
                control.Visible = visible;
                if (visible) control.Bounds = new Rectangle(x, y + top, controlWidth, height);
                else control.Location = new Point(x, top);
            }
            // Empty labels are treated as hidden, so a blank detail or status adds no gap.
            void Lines(Label label, bool visible, int after)
            {
                visible &= label.Text.Length > 0;
                int height = visible ? TextHeight(label, width - Scaled(4)) + Scaled(2) : 0;
                Put(label, visible, margin, width, height);
                if (visible) y += height + after;
            }
            // Flows buttons left to right and wraps when one would pass the right edge; a hidden
            // button neither takes space nor breaks a row.
            void Buttons(IEnumerable<(ModernButton Button, bool Visible)> buttons)
            {
                int x = margin, rowHeight = 0;
                foreach (var (button, visible) in buttons)
                {
                    int buttonWidth = ButtonWidth(button), height = Scaled(32);
                    // At width 400 with 150-pixel buttons, the third would end at 490, past 424,
                    // so it starts a new row; the first on a row never wraps.
                    if (visible && x > margin && x + buttonWidth > margin + width)
                    {
                        y += rowHeight + Scaled(8);
                        x = margin;
                    }
                    Put(button, visible, x, buttonWidth, height);
                    if (!visible) continue;
                    x += buttonWidth + Scaled(8);
                    rowHeight = height;
                }
                // When every button is hidden, rowHeight stays 0 and no space is added.
                if (rowHeight > 0) y += rowHeight + Scaled(20);
            }

            Lines(_state, true, Scaled(4));
            Lines(_detail, true, Scaled(4));
            Lines(_battery, true, Scaled(20));

            Lines(_settingsHeading, true, Scaled(8));
            // E.g. width 552 gives columns of (552 - 24) / 3 = 176 pixels.
            int column = (width - 2 * gap) / 3;
            var captions = new[] { _techniqueCaption, _intervalCaption, _appearanceCaption };
            int captionHeight = captions.Max(caption => TextHeight(caption, column - Scaled(4))) + Scaled(2);
            var choices = new[] { _technique, _interval, _appearance };
            for (int index = 0; index < 3; index++)
            {
                Put(captions[index], true, margin + index * (column + gap), column, captionHeight);
                Put(choices[index], true, margin + index * (column + gap), column, choices[index].Height);
            }
            // The drop-downs were placed at the captions' y, so here they move down below the
            // tallest caption, keeping all three aligned.
            y += captionHeight + Scaled(4);
            foreach (var choice in choices) choice.Top = y + top;
            y += _technique.Height + Scaled(8);
            Lines(_description, true, Scaled(16));
            Lines(_deviceCaption, bluetooth, Scaled(4));
            // The device drop-down spans the first two columns and the gap between them.
            Put(_device, bluetooth, margin, 2 * column + gap, _device.Height);
            if (bluetooth) y += _device.Height + Scaled(16);
            Lines(_languageCaption, true, Scaled(4));
            Put(_language, true, margin, column, _language.Height);
            y += _language.Height + Scaled(28);

            // The licence heading shows while the view is still unknown and is hidden only when
            // licensing is not required.
            Lines(_licenseHeading, license?.LicensingRequired ?? true, Scaled(8));
            Lines(_licenseStatus, true, Scaled(12));
            Lines(_keyCaption, keyEntry, Scaled(4));
            // The key box and the Activate button share a row at least 32 pixels tall, and the box
            // is centred in it vertically.
            int activateWidth = ButtonWidth(_activate), rowHeight = Math.Max(_key.Height, Scaled(32));
            Put(_key, keyEntry, margin, width - activateWidth - Scaled(8), _key.Height);
            if (keyEntry) _key.Top = y + top + (rowHeight - _key.Height) / 2;
            Put(_activate, keyEntry, margin + width - activateWidth, activateWidth, Scaled(32));
            if (keyEntry) y += rowHeight + Scaled(12);
            Buttons([(_deactivate, deactivate), (_refresh, refresh)]);

            Lines(_troubleshootingHeading, _troubleshootingOpen, Scaled(8));
            Buttons([(_probe, _troubleshootingOpen), (_reconnect, _troubleshootingOpen),
                (_logButton, _troubleshootingOpen), (_trial, _troubleshootingOpen && trial)]);

            // A width of 0 allows no horizontal scrolling; the height sets the vertical scroll
            // range to the content plus a bottom margin.
            _scroll.AutoScrollMinSize = new Size(0, y + Scaled(8));
        }
        finally
        {
            _arrangingContent = false;
        }
    }
}
