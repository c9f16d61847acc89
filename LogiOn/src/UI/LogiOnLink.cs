/*
 * Draws a focusable, link-styled button that shows the LogiOn artwork and, when clicked, calls an
 * injectable open action with the store address. Hover, focus and theme changes only set fields
 * and invalidate. OnPaint then reads that state to draw the hover fill, the artwork and the focus
 * rectangle, all scaled by the control's DPI.
 */
using LogiOn.Core;
using LogiOn.Localization;

namespace LogiOn.UI;

/// <summary>Interactive link that opens the store page.</summary>
internal sealed class LogiOnLink : Button
{
    internal const string WebsiteUrl = "https://ralravel.example/store/logion";
    private readonly Action<string> _openWebsite;
    private bool _hover;
    private readonly ToolTip _tooltip = new();
    private Palette _palette = Palette.For(ThemePreference.System);

    public LogiOnLink(Action<string>? openWebsite = null)
    {
        // Callers can pass their own opener; otherwise TrayContext.Open handles the address.
        _openWebsite = openWebsite ?? TrayContext.Open;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.Link;
        AccessibleName = L10n.T("Visit the LogiOn store page");
        AccessibleDescription = L10n.T("Open LogiOn at ralravel.com in your browser.");
        _tooltip.SetToolTip(this, "LogiOn · " + WebsiteUrl[8..]);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    internal void ApplyTheme(Palette palette)
    {
        // Accessible text is fetched again so that a changed UI language is picked up whenever
        // ApplyTheme runs.
        AccessibleName = L10n.T("Visit the LogiOn store page");
        AccessibleDescription = L10n.T("Open LogiOn at ralravel.com in your browser.");
        _palette = palette;
        BackColor = palette.Surface;
        ForeColor = palette.Accent;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        _openWebsite(WebsiteUrl);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Layout is in 96-DPI units, so at 144 DPI the scale is 1.5 and the hover corner radius
        // becomes 7.5 pixels.
        var scale = this.DeviceDpi / 96f;
        e.Graphics.Clear(BackColor);
        if (_hover) Design.FillRound(e.Graphics, _palette.Hover, ClientRectangle, 5f * scale);

        // The artwork is inset by 4 scaled units left and right and by 2 top and bottom.
        RalraVelArtwork.DrawLogiOn(
            e.Graphics,
            new RectangleF(4 * scale, 2 * scale, Width - 8 * scale, Height - 4 * scale),
            _palette.Accent);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -2, -2), _palette.Text, BackColor);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tooltip.Dispose();
        base.Dispose(disposing);
    }
}
