using LogiOn.Core;
using LogiOn.Localization;

namespace LogiOn.UI;

/// <summary>
/// Status panel at the top of the tray menu: state with its colour, the one detail note, battery,
/// and the LogiOn store link in the upper right.
/// </summary>
internal sealed class TrayHeader : Control
{
    private const int LogicalWidth = 320;
    private readonly Label _detail;
    private Palette _palette = Palette.For(ThemePreference.System);
    private ActivityState _activity = ActivityState.Off;
    private string _title = "";
    private string _battery = "";

    public TrayHeader(Action<string>? openWebsite)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.ResizeRedraw, true);
        AccessibleRole = AccessibleRole.StatusBar;
        Font = Design.Font(9);
        BrandLink = new LogiOnLink(openWebsite);
        // The note wraps inside the header; its height is measured on each update so no line is
        // cut off.
        _detail = new Label { AutoSize = false, UseMnemonic = false };
        Controls.Add(BrandLink);
        Controls.Add(_detail);
    }

    public LogiOnLink BrandLink { get; }

    public void ApplyTheme(Palette palette)
    {
        _palette = palette;
        BackColor = palette.Surface;
        _detail.BackColor = palette.Surface;
        _detail.ForeColor = palette.Text;
        BrandLink.ApplyTheme(palette);
        Invalidate();
    }

    /// <summary>Shows the state and lays the header out again at its current width.</summary>
    public void Display(TrayState state, BatteryReading? battery)
    {
        _activity = state.Activity;
        _title = L10n.T(state.Label);
        _battery = battery is null ? L10n.T("Battery unavailable") : L10n.F("Battery {0}%", battery.Percent);
        _detail.Text = L10n.Message(state.Detail);
        AccessibleName = "LogiOn · " + _title + " · " + _battery + ". " + _detail.Text;
        Arrange(Math.Max(Width, GetPreferredSize(Size.Empty).Width));
    }

    /// <summary>
    /// Lays the header out for the given width, as wide as the menu makes it; the height follows
    /// the wrapped note.
    /// </summary>
    public void Arrange(int width)
    {
        // The link stays in the upper right: 96 × 28 logical pixels, 12 from the right and 10
        // from the top.
        BrandLink.Bounds = new Rectangle(width - Scaled(108), Scaled(10), Scaled(96), Scaled(28));
        int noteWidth = width - Scaled(28);
        int noteHeight = TextRenderer.MeasureText(_detail.Text, _detail.Font, new Size(noteWidth, 0),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        _detail.Bounds = new Rectangle(Scaled(14), Scaled(46), noteWidth, noteHeight);
        // Below the note: the battery line and the bottom margin, 44 logical pixels together.
        Size = new Size(width, _detail.Bottom + Scaled(44));
        Invalidate();
    }

    /// <summary>The header asks for its design width; the menu may give it more.</summary>
    public override Size GetPreferredSize(Size proposedSize) => new(Scaled(LogicalWidth), Height);

    private int Scaled(float value) => (int)Math.Round(value * this.DeviceDpi / 96f);

    protected override void OnPaint(PaintEventArgs e)
    {
        float scale = this.DeviceDpi / 96f;
        e.Graphics.Clear(BackColor);
        TrayArtwork.DrawState(e.Graphics, new RectangleF(14 * scale, 15 * scale, 18 * scale, 18 * scale), _activity);
        using var title = Design.Font(11, FontStyle.Bold);
        TextRenderer.DrawText(e.Graphics, _title, title,
            new Rectangle((int)(40 * scale), (int)(10 * scale), BrandLink.Left - (int)(44 * scale), (int)(28 * scale)),
            _palette.StateColor(_activity) == _palette.Muted ? _palette.Text : _palette.StateColor(_activity),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(e.Graphics, _battery, Font,
            new Rectangle(_detail.Left, _detail.Bottom + (int)(8 * scale), _detail.Width, (int)(20 * scale)),
            _palette.Muted, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
