namespace TouchBridge;

// A borderless window over the output display. Run mode is see-through and turns presses on the
// zones into OSC; edit mode shows the zones so they can be drawn, edited and deleted.
public sealed class OverlayForm : Form
{
    private const string Hint =
        "Drag on empty space to draw a zone  -  double-click a zone to edit it  -  right-click a zone to delete it  -  Esc to finish";

    private readonly AppState _app;
    private readonly bool _runMode;
    private Zone? _pressed;
    private Point? _dragStart;
    private Rectangle? _drag;

    public OverlayForm(AppState app, bool runMode)
    {
        _app = app;
        _runMode = runMode;
        Text = "TouchBridge overlay";
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Bounds = app.Config.TargetScreenBounds();
        BackColor = Color.Black;
        // Run mode is all but invisible, so the output shows through; edit mode is dimmed.
        Opacity = runMode ? 0.01 : 0.6;
        DoubleBuffered = true;
        KeyPreview = true;
        Font = new Font("Segoe UI", 10f);
        // Mono does not activate a window on Show, and Escape needs the keyboard.
        Shown += (_, _) => Activate();
    }

    private static Rectangle AreaOf(Zone zone) => new(zone.X, zone.Y, zone.Width, zone.Height);

    // The zone drawn last is on top, so it wins where zones overlap.
    private Zone? ZoneAt(Point point) => _app.Config.Zones.LastOrDefault(z => AreaOf(z).Contains(point));

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) Close();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var zone = ZoneAt(e.Location);
        if (_runMode)
        {
            if (e.Button != MouseButtons.Left || zone == null) return;
            _pressed = zone;
            _app.Press(zone);
        }
        else if (e.Button == MouseButtons.Right && zone != null)
        {
            _app.Config.Zones.Remove(zone);
            _app.Config.Save();
            Invalidate();
        }
        else if (e.Button == MouseButtons.Left && zone == null)
        {
            _dragStart = e.Location;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragStart is not { } start) return;
        _drag = Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y), Math.Max(start.X, e.X), Math.Max(start.Y, e.Y));
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_pressed != null)
        {
            _app.Release(_pressed);
            _pressed = null;
        }
        if (_dragStart == null) return;
        var area = _drag;
        _dragStart = null;
        _drag = null;
        Invalidate();
        // A plain click, or a drag too small to touch, makes no zone.
        if (area is not { Width: >= 10, Height: >= 10 } r) return;

        var id = 1;
        while (_app.Config.Zones.Any(z => z.Id == id)) id++;
        var zone = new Zone
        {
            Id = id, X = r.X, Y = r.Y, Width = r.Width, Height = r.Height,
            Address = $"/composition/columns/{id}/connect", ArgType = OscArgType.Int, ArgValue = 1
        };
        using var dialog = new ZoneDialog(zone);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _app.Config.Zones.Add(zone);
        _app.Config.Save();
        Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (_runMode || e.Button != MouseButtons.Left || ZoneAt(e.Location) is not { } zone) return;
        using var dialog = new ZoneDialog(zone);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _app.Config.Save();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_runMode) return;
        var g = e.Graphics;
        foreach (var zone in _app.Config.Zones)
        {
            // Zones past the licence's cap are kept but drawn dormant.
            var active = _app.IsWithinLicense(zone);
            var area = AreaOf(zone);
            using var fill = new SolidBrush(active ? Color.FromArgb(28, 82, 128) : Color.FromArgb(48, 48, 48));
            using var pen = new Pen(active ? Color.FromArgb(120, 195, 255) : Color.Gray, 2);
            g.FillRectangle(fill, area);
            g.DrawRectangle(pen, area);
            var label = $"#{zone.Id} {zone.Name}\n{zone.Address}" + (active ? "" : "\ndormant - not covered by the licence");
            g.DrawString(label, Font, active ? Brushes.White : Brushes.Gray, area.X + 6, area.Y + 6);
        }
        if (_drag is { } drag)
        {
            using var pen = new Pen(Color.White, 2);
            g.DrawRectangle(pen, drag);
        }
        g.DrawString(Hint, Font, Brushes.White, 16, 16);
    }
}
