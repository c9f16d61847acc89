namespace LogiOn.UI;

/// <summary>
/// Drop-down list whose closed state ignores the mouse wheel: the notch scrolls the enclosing
/// AutoScroll panel instead, so scrolling the window never changes a preference. An open list and
/// the keyboard behave as in a plain ComboBox.
/// </summary>
internal sealed class ModernComboBox : ComboBox
{
    private const int WmMouseWheel = 0x020A;

    public ModernComboBox()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmMouseWheel && !DroppedDown)
        {
            // The wheel delta is the signed high word of wParam; -120 is one notch toward the
            // user.
            ScrollPanel((short)(((long)m.WParam >> 16) & 0xffff));
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }

    protected override void DefWndProc(ref Message m)
    {
        // Windows' own combo box keeps a notch over its open list. Elsewhere the default handling
        // passes the notch on to the parent, which would scroll the panel behind the list.
        if (m.Msg == WmMouseWheel && Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        base.DefWndProc(ref m);
    }

    private void ScrollPanel(int delta)
    {
        for (Control? parent = Parent; parent is not null; parent = parent.Parent)
        {
            if (parent is not ScrollableControl { AutoScroll: true } panel) continue;
            if (!panel.VerticalScroll.Visible) return;
            // One notch moves the usual number of wheel lines; "one screen per notch" moves a
            // page.
            int lines = SystemInformation.MouseWheelScrollLines;
            int step = lines > 0 ? lines * Font.Height : panel.ClientSize.Height;
            int maximum = Math.Max(0, panel.VerticalScroll.Maximum - panel.VerticalScroll.LargeChange + 1);
            int current = -panel.AutoScrollPosition.Y;
            int target = Math.Max(0, Math.Min(maximum, current - delta * step / 120));
            panel.AutoScrollPosition = new Point(-panel.AutoScrollPosition.X, target);
            return;
        }
    }
}
