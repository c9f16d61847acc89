using LogiOn.Core;
using LogiOn.Localization;

namespace LogiOn.UI;

/// <summary>Link showing the publisher's wordmark; it opens the publisher's website.</summary>
internal sealed class RalraVelLink : Button
{
    internal const string WebsiteUrl = "https://ralravel.example/";
    private readonly Action<string> _openWebsite;
    private readonly ToolTip _tooltip = new();
    private bool _hover;
    private Palette _palette = Palette.For(ThemePreference.System);

    public RalraVelLink(Action<string>? openWebsite = null)
    {
        // A supplied delegate replaces the default opener, so clicks can be observed without
        // launching a browser.
        _openWebsite = openWebsite ?? TrayContext.Open;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.Link;
        AccessibleName = L10n.T("Visit RalraVel");
        _tooltip.SetToolTip(this, WebsiteUrl[8..^1]);
        Size = new Size(112, 28);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    internal void ApplyTheme(Palette palette)
    {
        AccessibleName = L10n.T("Visit RalraVel");
        _palette = palette;
        BackColor = palette.Background;
        ForeColor = palette.Muted;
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
        float scale = this.DeviceDpi / 96f;
        e.Graphics.Clear(BackColor);
        if (_hover) Design.FillRound(e.Graphics, _palette.Hover, ClientRectangle, 5f * scale);
        RalraVelArtwork.Draw(e.Graphics, RalraVelMark.Wordmark,
            new RectangleF(4 * scale, 2 * scale, Width - 8 * scale, Height - 4 * scale),
            _hover ? _palette.Text : _palette.Muted);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -2, -2), _palette.Text, BackColor);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tooltip.Dispose();
        base.Dispose(disposing);
    }
}
