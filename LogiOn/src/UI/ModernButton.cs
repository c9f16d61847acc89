using LogiOn.Core;

namespace LogiOn.UI;

/// <summary>Flat button with rounded corners, painted from its palette.</summary>
internal sealed class ModernButton : Button
{
    private bool _hover;
    private bool _pressed;

    public ModernButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Height = 32;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    public Palette Palette { get; set; } = Palette.For(ThemePreference.System);

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _pressed = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); _pressed = true; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _pressed = false; Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        float scale = this.DeviceDpi / 96f;
        e.Graphics.Clear(Parent?.BackColor ?? Palette.Background);
        var face = Rectangle.Inflate(ClientRectangle, -1, -1);
        Design.FillRound(e.Graphics, Palette.Muted, face, 6f * scale);
        Design.FillRound(e.Graphics, _pressed || _hover ? Palette.Hover : Palette.Surface,
            Rectangle.Inflate(face, -1, -1), 5f * scale);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? Palette.Text : Palette.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
            TextFormatFlags.EndEllipsis);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -3, -3), Palette.Text, Palette.Surface);
    }
}
