/*
 * Provides a topmost, borderless form covering the given bounds that paints a pre-dimmed copy of
 * the frozen image everywhere except the dragged rectangle, where the undimmed image shows through
 * inside a border. A left drag moves start and current, and Selection normalizes them into a
 * rectangle. Each change repaints only the area that differs. A left release on a rectangle of at
 * least 3 by 3 pixels closes with OK, while Esc or a right click closes with Cancel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

/// <summary>A borderless selection surface over the given bounds, showing the frozen frame.</summary>
public class CalratecSelector : Form
{
    private readonly Bitmap screenshot;
    private readonly Bitmap dimmed;
    private Point start;
    private Point current;
    private bool dragging;
    public Rectangle Selection { get { return Rectangle.FromLTRB(Math.Min(start.X, current.X), Math.Min(start.Y, current.Y), Math.Max(start.X, current.X), Math.Max(start.Y, current.Y)); } }
    private readonly Pen border = new Pen(Color.FromArgb(204, 245, 151), 2f);

    public CalratecSelector(Bitmap image, Rectangle bounds)
    {
        Text = "Calratec - Select a region";
        screenshot = image;
        // The darkened frame and hint text are built once here, so each paint only copies pixels
        // from one of the two bitmaps.
        dimmed = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(dimmed))
        {
            g.DrawImageUnscaled(image, 0, 0);
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(115, 0, 0, 0))) g.FillRectangle(shade, 0, 0, image.Width, image.Height);
            using (Font hint = new Font("Segoe UI", 12f))
                g.DrawString("Drag to capture a region - Esc to cancel", hint, Brushes.White, new PointF(30f, 30f));
        }
        // With scaling off, form pixels match bitmap pixels, which OnPaint copies one-to-one using
        // the same rectangle as source and destination.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        TopMost = true;
        Cursor = Cursors.Cross;
        KeyPreview = true;
        ShowInTaskbar = false;
        // Because the form is Opaque and OnPaintBackground is empty, nothing is erased before
        // OnPaint, which covers every pixel in the clip area itself.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
        DoubleBuffered = false;
    }

    protected override void OnShown(EventArgs e) { base.OnShown(e); Activate(); }
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        Rectangle region = Rectangle.Intersect(e.ClipRectangle, ClientRectangle);
        if (region.IsEmpty) return;
        Rectangle selection = Selection;
        GraphicsState s = e.Graphics.Save();
        // The selection is clipped out so the dimmed image is not drawn beneath it, and the clip
        // is restored before the clear image is drawn.
        if (selection.Width > 0 && selection.Height > 0) e.Graphics.ExcludeClip(selection);
        e.Graphics.DrawImage(dimmed, region, region, GraphicsUnit.Pixel);
        e.Graphics.Restore(s);
        Rectangle clear = Rectangle.Intersect(region, selection);
        if (clear.Width > 0 && clear.Height > 0)
            e.Graphics.DrawImage(screenshot, clear, clear, GraphicsUnit.Pixel);
        if (selection.Width > 0 && selection.Height > 0)
            e.Graphics.DrawRectangle(border, selection);
    }

    /// <summary>
    /// The 2-pixel pen straddles the rectangle's edges, so a band 3 pixels either side of each edge
    /// is marked dirty. For example, a rectangle (10,10,20,20) gives outer (7,7,26,26) minus inner
    /// (13,13,14,14).
    /// </summary>
    private static void IncludeBorder(Region dirty, Rectangle rectangle)
    {
        const int outerOffset = 3;
        if (rectangle.Width <= 0 || rectangle.Height <= 0) return;
        Rectangle outer = Rectangle.Inflate(rectangle, outerOffset, outerOffset);
        Rectangle inner = Rectangle.Inflate(rectangle, -outerOffset, -outerOffset);

        using (Region ring = new Region(outer))
        {
            if (inner.Width > 0 && inner.Height > 0) ring.Exclude(inner);
            dirty.Union(ring);
        }
    }

    private void MoveSelection(Point point)
    {
        // The point is clamped to the client area, inclusive of its width and height, so the
        // selection never leaves the bitmap.
        point = new Point(Math.Max(0, Math.Min(ClientSize.Width, point.X)), Math.Max(0, Math.Min(ClientSize.Height, point.Y)));
        if (point == current) return;

        Rectangle oldSelection = Selection;
        current = point;
        Rectangle newSelection = Selection;
        using (Region dirty = new Region(oldSelection))
        {
            // Xor leaves only the pixels whose dimming changed. For example, growing (0,0,10,10)
            // to (0,0,12,10) leaves just the strip from x 10 to 12.
            dirty.Xor(newSelection);
            IncludeBorder(dirty, oldSelection);
            IncludeBorder(dirty, newSelection);
            Invalidate(dirty);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right) { DialogResult = DialogResult.Cancel; Close(); return; }
        if (e.Button != MouseButtons.Left) return;
        // The old selection is inflated to take in its border before start and current reset and
        // erase it.
        Rectangle oldSelection = Rectangle.Inflate(Selection, 3, 3);
        start = current = e.Location;
        dragging = true;
        Capture = true;
        Invalidate(oldSelection);
    }

    protected override void OnMouseMove(MouseEventArgs e) { if (dragging) MoveSelection(e.Location); }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (!dragging || e.Button != MouseButtons.Left) return;
        MoveSelection(e.Location);
        dragging = false;
        Capture = false;
        Rectangle s = Selection;
        // A tiny drag leaves the form open so the user can drag again.
        if (s.Width < 3 || s.Height < 3) return;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
    }

    protected override void Dispose(bool disposing)
    {
        // Only the bitmap and pen created here are disposed, and the image passed in is left
        // alone.
        if (disposing) { dimmed.Dispose(); border.Dispose(); }
        base.Dispose(disposing);
    }
}
