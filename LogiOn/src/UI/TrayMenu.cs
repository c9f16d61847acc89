using LogiOn.Core;
using LogiOn.Localization;

namespace LogiOn.UI;

/// <summary>
/// The tray icon's menu: the status header, then Turn Off/Turn On, Advanced Settings, Load at
/// Startup and Quit. Load at Startup keeps the menu open while the preference updates; every
/// other item, Escape and clicks elsewhere close it. Up and Down cycle through the header's store
/// link and the items; Enter or Space activates the current one.
/// </summary>
internal sealed class TrayMenu : ContextMenuStrip
{
    private readonly TrayHeader _header;
    private readonly ToolStripControlHost _headerHost;
    private bool _running = true;
    /// <summary>The item being clicked, so the close it causes can be told apart.</summary>
    private ToolStripItem? _clicked;

    public TrayMenu(Action<string>? openWebsite = null)
    {
        _header = new TrayHeader(openWebsite);
        _headerHost = new ToolStripControlHost(_header) { AutoSize = false, Margin = Padding.Empty, Padding = Padding.Empty };
        PowerItem = new ToolStripMenuItem();
        AdvancedItem = new ToolStripMenuItem();
        StartupItem = new ToolStripMenuItem();
        QuitItem = new ToolStripMenuItem();
        ShowImageMargin = false;
        ShowCheckMargin = true;
        Font = Design.Font(9);
        Items.AddRange([_headerHost, new ToolStripSeparator(), PowerItem, AdvancedItem, StartupItem, new ToolStripSeparator(), QuitItem]);
        // Opening the store page is an action like any item, so it closes the menu too.
        _header.BrandLink.Click += (_, _) => Close(ToolStripDropDownCloseReason.ItemClicked);
        ApplyTheme(ThemePreference.System);
        Update(new TrayState(ActivityState.Off, ""));
    }

    public ToolStripMenuItem PowerItem { get; }
    public ToolStripMenuItem AdvancedItem { get; }
    public ToolStripMenuItem StartupItem { get; }
    public ToolStripMenuItem QuitItem { get; }

    public void ApplyTheme(ThemePreference theme)
    {
        var palette = Palette.For(theme);
        BackColor = palette.Surface;
        ForeColor = palette.Text;
        Renderer = new TrayRenderer(palette);
        foreach (ToolStripItem item in Items) item.ForeColor = palette.Text;
        _header.ApplyTheme(palette);
        // Texts are looked up again so they follow a language change.
        Translate();
        Invalidate();
    }

    public void Update(TrayState state, BatteryReading? battery = null, bool running = true)
    {
        _running = running;
        Translate();
        _header.Display(state, battery);
        _headerHost.Size = _header.Size;
        PerformLayout();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The header fills the row the menu gave it; when that changes its height, the rows below
        // move once more.
        if (_header.Width == _headerHost.Width) return;
        int height = _header.Height;
        _header.Arrange(_headerHost.Width);
        _headerHost.Size = _header.Size;
        _header.Location = _headerHost.Bounds.Location;
        if (_header.Height != height) PerformLayout();
    }

    private void Translate()
    {
        PowerItem.Text = _running ? L10n.T("Turn Off") : L10n.T("Turn On");
        AdvancedItem.Text = L10n.T("Advanced Settings");
        StartupItem.Text = L10n.T("Load at Startup");
        QuitItem.Text = L10n.T("Quit");
        // Every row asks for the header's design width, or more when a translation needs it, so
        // no label is cut off.
        int width = Math.Max(_header.GetPreferredSize(Size.Empty).Width,
            Items.OfType<ToolStripMenuItem>().Max(item => TextRenderer.MeasureText(item.Text, item.Font).Width) + Scaled(96));
        foreach (ToolStripItem item in Items)
        {
            if (item == _headerHost) continue;
            item.AutoSize = false;
            item.Size = new Size(width, item is ToolStripSeparator ? Scaled(7) : Scaled(30));
        }
    }

    private int Scaled(float value) => (int)Math.Round(value * this.DeviceDpi / 96f);

    protected override void OnOpened(EventArgs e)
    {
        _clicked = null;
        // The store link gets focus only from the keyboard, never left over from an earlier
        // opening.
        if (_header.BrandLink.Focused) _header.Focus();
        base.OnOpened(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // The item under the pointer becomes the hovered one first: a press then always acts on
        // the item where it happened, even when no pointer motion reached the menu before it.
        OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, e.X, e.Y, 0));
        base.OnMouseDown(e);
    }

    protected override void OnItemClicked(ToolStripItemClickedEventArgs e)
    {
        _clicked = e.ClickedItem;
        base.OnItemClicked(e);
    }

    protected override void OnClosing(ToolStripDropDownClosingEventArgs e)
    {
        // Only a click on Load at Startup holds the menu open; Escape, clicks elsewhere and the
        // other items close it.
        if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked && _clicked == StartupItem) e.Cancel = true;
        _clicked = null;
        base.OnClosing(e);
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Down:
            case Keys.Up:
                MoveSelection(keyData == Keys.Down);
                return true;
            case Keys.Enter:
            case Keys.Space:
                Activate();
                return true;
            case Keys.Escape:
                Close(ToolStripDropDownCloseReason.Keyboard);
                return true;
        }
        return base.ProcessDialogKey(keyData);
    }

    /// <summary>The keyboard stops in order: the header's store link, then each menu item.</summary>
    private List<ToolStripItem> Stops() =>
        [_headerHost, .. Items.OfType<ToolStripMenuItem>().Where(item => item.Available)];

    private int Current(List<ToolStripItem> stops) =>
        _header.BrandLink.Focused ? 0 : stops.FindIndex(item => item != _headerHost && item.Selected);

    private void MoveSelection(bool forward)
    {
        var stops = Stops();
        int current = Current(stops);
        int next = current < 0
            ? forward ? 0 : stops.Count - 1
            : (current + (forward ? 1 : stops.Count - 1)) % stops.Count;
        if (next == 0)
        {
            _header.BrandLink.Focus();
            return;
        }
        // The link gives up focus to the header, so the selected item is the current stop again.
        if (_header.BrandLink.Focused) _header.Focus();
        stops[next].Select();
    }

    private void Activate()
    {
        var stops = Stops();
        int current = Current(stops);
        if (current == 0)
        {
            _header.BrandLink.PerformClick();
            return;
        }
        if (current < 0 || !stops[current].Enabled) return;
        // A key press clicks like the mouse: ItemClicked first, then the item itself.
        var item = stops[current];
        OnItemClicked(new ToolStripItemClickedEventArgs(item));
        item.PerformClick();
    }

    /// <summary>Draws the menu from the palette: flat surface, rounded hover, thin separators.</summary>
    private sealed class TrayRenderer(Palette palette) : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) =>
            e.Graphics.Clear(palette.Surface);

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var pen = new Pen(palette.Hover);
            e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (!e.Item.Selected) return;
            var bounds = new Rectangle(4, 1, e.ToolStrip.Width - 10, e.Item.Height - 2);
            Design.FillRound(e.Graphics, palette.Hover, bounds, 4f);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? palette.Text : palette.Muted;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            var box = e.ImageRectangle;
            using var pen = new Pen(e.Item.Enabled ? palette.Accent : palette.Muted, 2f);
            var smoothing = e.Graphics.SmoothingMode;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.DrawLines(pen, new[]
            {
                new PointF(box.Left + box.Width * 0.2f, box.Top + box.Height * 0.55f),
                new PointF(box.Left + box.Width * 0.42f, box.Top + box.Height * 0.75f),
                new PointF(box.Left + box.Width * 0.8f, box.Top + box.Height * 0.3f),
            });
            e.Graphics.SmoothingMode = smoothing;
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using var pen = new Pen(palette.Hover);
            int y = e.Item.Height / 2;
            e.Graphics.DrawLine(pen, 8, y, e.ToolStrip.Width - 10, y);
        }
    }
}
