namespace LegalRedaction;

/// <summary>
/// The page raster with its findings drawn over it. Boxes are page fractions; the page is drawn at
/// the fit scale times zoom, centred, and scrolls once it is larger than the view.
/// </summary>
internal class PageCanvas : Panel
{
    public List<Finding> Findings { get; set; } = new();
    public Guid? Selected { get; set; }
    public bool DrawMode { get; set; }
    public bool BurnPreview { get; set; }
    public event Action<Box>? BoxDrawn;
    public event Action<Guid>? Picked;
    public event Action<Guid, Box>? Changed;
    public event Action<Guid>? KeepVisibleRequested;
    const int Gap = 10, Grip = 5;
    readonly ContextMenuStrip menu = new();
    Bitmap? page;
    string loaded = "";
    double zoom = 1;
    /// <summary>
    /// A drag in progress: the box it started from, the finding it belongs to (null while drawing)
    /// and which edges follow the mouse (1 left, 2 top, 4 right, 8 bottom; 15 moves the box).
    /// Drawing is a resize of an empty box at the start point by its right and bottom edges.
    /// </summary>
    Box? origin; Guid? target; int edges; Point start, now; Guid menuTarget;

    public PageCanvas()
    {
        Dock = DockStyle.Fill; AutoScroll = true; DoubleBuffered = true; ResizeRedraw = true; TabStop = true; BackColor = Color.FromArgb(226, 231, 234);
        SetStyle(ControlStyles.Selectable, true);
        menu.Items.Add("Keep visible", null, (_, _) => KeepVisibleRequested?.Invoke(menuTarget));
    }

    /// <summary>The page is copied into memory, so the file stays free to delete or hash. The same
    /// path is not read again.</summary>
    public void LoadPage(string path)
    {
        if (path == loaded) return;
        page?.Dispose(); page = null; origin = null; loaded = path;
        if (path != "") { using MemoryStream stream = new(File.ReadAllBytes(path)); using Image image = Image.FromStream(stream); page = new Bitmap(image); }
        Relayout();
    }
    public void Zoom(double factor) { zoom = factor == 0 ? 1 : Math.Clamp(zoom * factor, .2, 8); Relayout(); }

    void Relayout() { RectangleF view = View(); AutoScrollMinSize = zoom == 1 || page == null ? Size.Empty : new((int)view.Width + 2 * Gap, (int)view.Height + 2 * Gap); Invalidate(); }
    RectangleF View()
    {
        if (page == null) return RectangleF.Empty;
        double scale = Math.Max(.01, Math.Min((Width - 2.0 * Gap) / page.Width, (Height - 2.0 * Gap) / page.Height)) * zoom;
        float w = (float)(page.Width * scale), h = (float)(page.Height * scale);
        return new(AutoScrollPosition.X + Math.Max(Gap, (ClientSize.Width - w) / 2), AutoScrollPosition.Y + Math.Max(Gap, (ClientSize.Height - h) / 2), w, h);
    }
    Rectangle ToView(Box box) { RectangleF view = View(); return Rectangle.Round(new RectangleF(view.X + (float)box.X * view.Width, view.Y + (float)box.Y * view.Height, (float)box.W * view.Width, (float)box.H * view.Height)); }
    Finding? Find(Guid? id) => Findings.FirstOrDefault(f => f.Id == id);
    /// <summary>The smallest box under the point, so a box inside another can still be picked.</summary>
    Finding? Hit(Point p) => Findings.Where(f => ToView(f.Box).Contains(p)).OrderBy(f => f.Box.W * f.Box.H).FirstOrDefault();
    /// <summary>Which edges of the selected box are within reach of the point: 15 inside it, 0 off it.</summary>
    int EdgesAt(Point p)
    {
        if (Find(Selected) is not { } selected) return 0;
        Rectangle r = ToView(selected.Box);
        if (!Rectangle.Inflate(r, Grip, Grip).Contains(p)) return 0;
        int found = (Math.Abs(p.X - r.Left) <= Grip ? 1 : 0) | (Math.Abs(p.Y - r.Top) <= Grip ? 2 : 0) | (Math.Abs(p.X - r.Right) <= Grip ? 4 : 0) | (Math.Abs(p.Y - r.Bottom) <= Grip ? 8 : 0);
        return found == 0 ? 15 : found;
    }
    /// <summary>The dragged box, kept within the page: a move keeps its size, a resize clamps its edges.</summary>
    Box Dragged()
    {
        RectangleF view = View(); Box b = origin!.Value;
        double dx = (now.X - start.X) / view.Width, dy = (now.Y - start.Y) / view.Height;
        if (edges == 15) return b with { X = Math.Clamp(b.X + dx, 0, Math.Max(0, 1 - b.W)), Y = Math.Clamp(b.Y + dy, 0, Math.Max(0, 1 - b.H)) };
        double left = b.X + ((edges & 1) != 0 ? dx : 0), top = b.Y + ((edges & 2) != 0 ? dy : 0), right = b.X + b.W + ((edges & 4) != 0 ? dx : 0), bottom = b.Y + b.H + ((edges & 8) != 0 ? dy : 0);
        return Box.FromEdges(Math.Min(left, right), Math.Min(top, bottom), Math.Max(left, right), Math.Max(top, bottom));
    }
    void Begin(Box box, Guid? id, int grip, Point p) { origin = box; target = id; edges = grip; start = now = p; }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e); Focus();
        if (page == null) return;
        if (e.Button == MouseButtons.Right) { if (Hit(e.Location) is { } hit) { menuTarget = hit.Id; menu.Show(this, e.Location); } return; }
        if (e.Button != MouseButtons.Left) return;
        RectangleF view = View();
        if (DrawMode) { Begin(new((e.X - view.X) / view.Width, (e.Y - view.Y) / view.Height, 0, 0), null, 12, e.Location); return; }
        int grip = EdgesAt(e.Location);
        if (grip is 0 or 15 && Hit(e.Location) is { } picked && picked.Id != Selected) { Picked?.Invoke(picked.Id); grip = Selected == picked.Id ? 15 : 0; }
        if (grip != 0 && Find(Selected) is { } selected) Begin(selected.Box, selected.Id, grip, e.Location);
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (origin != null) { now = e.Location; Invalidate(); return; }
        Cursor = DrawMode && page != null ? Cursors.Cross : EdgesAt(e.Location) switch
        {
            15 => Cursors.SizeAll, 1 or 4 => Cursors.SizeWE, 2 or 8 => Cursors.SizeNS, 3 or 12 => Cursors.SizeNWSE, 6 or 9 => Cursors.SizeNESW,
            _ => Hit(e.Location) != null ? Cursors.Hand : Cursors.Default
        };
    }
    /// <summary>A release within two pixels of the press is a click and changes nothing.</summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (origin == null || e.Button != MouseButtons.Left) return;
        now = e.Location; Box box = Dragged(); Guid? id = target; bool moved = Math.Abs(now.X - start.X) > 2 || Math.Abs(now.Y - start.Y) > 2;
        origin = null; Invalidate();
        if (!moved || !box.Valid) return;
        if (id == null) BoxDrawn?.Invoke(box); else Changed?.Invoke(id.Value, box);
    }
    protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(); }
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Invalidate(); }
    protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (page == null) return;
        Graphics g = e.Graphics; RectangleF view = View();
        g.FillRectangle(Brushes.DarkGray, view.X + 3, view.Y + 3, view.Width, view.Height);
        g.DrawImage(page, view);
        using SolidBrush pending = new(Color.FromArgb(60, 255, 170, 0)), approved = new(Color.FromArgb(150, 0, 0, 0));
        using Pen pendingPen = new(Color.FromArgb(215, 130, 0), 2), approvedPen = new(Color.Black, 2), dismissedPen = new(Color.Gray) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }, selectedPen = new(Color.FromArgb(0, 120, 215), 2);
        foreach (Finding finding in Findings)
        {
            Rectangle r = ToView(finding.Id == target && origin != null ? Dragged() : finding.Box);
            if (finding.Status == Decision.Approved && BurnPreview) Partial.Paint(g, page, r, finding, Findings);
            else if (finding.Status == Decision.Approved) { g.FillRectangle(approved, r); g.DrawRectangle(approvedPen, r); }
            else if (finding.Status == Decision.Pending) { g.FillRectangle(pending, r); g.DrawRectangle(pendingPen, r); }
            else g.DrawRectangle(dismissedPen, r);
            if (finding.Id != Selected) continue;
            g.DrawRectangle(selectedPen, Rectangle.Inflate(r, 2, 2));
            foreach (Point p in new Point[] { new(r.Left, r.Top), new(r.Left + r.Width / 2, r.Top), new(r.Right, r.Top), new(r.Right, r.Top + r.Height / 2), new(r.Right, r.Bottom), new(r.Left + r.Width / 2, r.Bottom), new(r.Left, r.Bottom), new(r.Left, r.Top + r.Height / 2) })
            { g.FillRectangle(Brushes.White, p.X - 3, p.Y - 3, 6, 6); g.DrawRectangle(selectedPen, p.X - 3, p.Y - 3, 6, 6); }
        }
        if (origin != null && target == null) using (Pen drawing = new(Color.FromArgb(0, 120, 215), 2) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) g.DrawRectangle(drawing, ToView(Dragged()));
    }
    protected override void Dispose(bool disposing) { if (disposing) { page?.Dispose(); menu.Dispose(); } base.Dispose(disposing); }
}
