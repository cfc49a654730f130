/*
 * Draws a custom-painted window surface and routes mouse, wheel and key input to a list of W
 * widgets kept on a Canvas, with a helper for borderless text boxes placed over painted fields.
 * Canvas caches an opaque background bitmap, then paints its own Draw, each visible widget and
 * DrawOver in units divided by Th.S. Mouse events are turned into those units, hit-tested against
 * widget bounds and sent as hover, press, drag, release and click calls. Page adds two corner
 * buttons bound to the owning MainForm, a title block, thread-pool work whose exceptions are shown
 * on the UI thread, and a plural-form helper.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

static class Inputs
{
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, string l);

    /// <summary>
    /// Builds a borderless text box, adds it to host as a child control and returns it; the cue
    /// string is sent to the native edit control once its handle exists, since the message needs a
    /// live handle.
    /// </summary>
    public static TextBox Make(Canvas host, string cue)
    {
        var t = new TextBox { BorderStyle = BorderStyle.None, BackColor = Th.Input, ForeColor = Th.Text, Font = new Font("Segoe UI", 14 * Th.S, GraphicsUnit.Pixel) };
        t.HandleCreated += delegate { SendMessage(t.Handle, 0x1501, (IntPtr)1, cue); };
        // Repainting the host on focus changes lets Draw switch the field outline between the
        // focused and normal colors.
        t.GotFocus  += delegate { host.Invalidate(); };
        t.LostFocus += delegate { host.Invalidate(); };
        host.Controls.Add(t);
        return t;
    }
    /// <summary>
    /// The field is in units divided by Th.S, and the box is centered vertically inside it; left
    /// skips the glyph area and 12 units are kept free on the right before the result is scaled to
    /// pixels.
    /// </summary>
    public static void Place(TextBox t, RectangleF field, float left)
    {
        float h = t.PreferredHeight / Th.S;
        t.Bounds = Rectangle.Round(new RectangleF((field.X + left) * Th.S, (field.Y + (field.Height - h) / 2) * Th.S,
                                                  (field.Width - left - 12) * Th.S, h * Th.S));
    }
    public static void Draw(Graphics g, RectangleF field, TextBox t, string glyph)
    {
        Th.Fill(g, field, 12, Th.Input);
        Th.Stroke(g, field, 12, t.Focused ? Th.A(Th.Cyan, 150) : Th.Line, 1);
        if (glyph != null) Th.Str(g, glyph, Th.I(14), Th.Sub, new RectangleF(field.X + 13, field.Y, 22, field.Height), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
    public static void Label(Graphics g, string s, float x, float y)
    {
        Th.Str(g, s, Th.B(11.5f), Th.Cyan, new RectangleF(x, y, 400, 16), TextFormatFlags.Left);
    }
}
/// <summary>
/// Keeps the hovered and pressed widgets separately, so a pressed widget keeps getting drag input
/// even when the pointer leaves its bounds.
/// </summary>
public class Canvas : Control
{
    Bitmap bg;
    W hover, pressed;
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

    protected readonly List<W> widgets = new List<W>();

    public Canvas()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>
    /// Width and height divided by Th.S, the same units that widget bounds, DoLayout and the scaled
    /// Draw calls use.
    /// </summary>
    public float LW { get { return Width / Th.S; } }
    public float LH { get { return Height / Th.S; } }

    /// <summary>
    /// Sets the widget's Host so it can reach this canvas; list order is both paint order and
    /// reverse hit-test order.
    /// </summary>
    public T Add<T>(T w) where T : W { w.Host = this; widgets.Add(w); return w; }

    public void DropBg() { if (bg != null) { bg.Dispose(); bg = null; } }
    /// <summary>
    /// A new size needs a new background bitmap and new layout; a move only drops the bitmap,
    /// because the background is painted in form coordinates.
    /// </summary>
    protected override void OnSizeChanged(System.EventArgs e) { base.OnSizeChanged(e); DropBg(); DoLayout(LW, LH); Invalidate(); }
    protected override void OnLocationChanged(System.EventArgs e) { base.OnLocationChanged(e); DropBg(); }

    public virtual void DoLayout(float w, float h) { }
    protected virtual void Draw(Graphics g) { }
    protected virtual void DrawOver(Graphics g) { }
    protected virtual void PaintBgExtra(Graphics g) { }

    protected virtual bool DragZone(PointF p) { return p.Y < 56; }

    /// <summary>
    /// Left empty because OnPaint covers the whole area with the opaque cached bitmap.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The bitmap is built only when missing and the control has a nonzero size; its content
        // depends on where this control sits inside the form.
        if (bg == null && Width > 0 && Height > 0)
        {
            bg = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
            using (Graphics bgG = Graphics.FromImage(bg))
            {
                bgG.SmoothingMode = SmoothingMode.AntiAlias;
                Form win = FindForm();
                Point off = Point.Empty;
                Size screen = Size;
                // Adds up Left and Top from this control up to, but not including, the form, so
                // the form-sized background can be shifted to line up under nested canvases.
                for (Control c = this; c != null && !(c is Form); c = c.Parent) { off.X += c.Left; off.Y += c.Top; }
                if (win != null) screen = win.ClientSize;
                bgG.Clear(Th.Bg1);
                bgG.TranslateTransform(-off.X, -off.Y);
                Th.PaintBackground(bgG, screen);
                bgG.ResetTransform();
                PaintBgExtra(bgG);
            }
        }
        Graphics g = e.Graphics;
        if (bg != null) g.DrawImage(bg, new Rectangle(0, 0, bg.Width, bg.Height)); // фон непрозрачен; SourceCopy под Mono глушит полную перерисовку
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // Everything drawn after this line uses the divided units; the bitmap above is drawn
        // first, in raw pixels.
        g.ScaleTransform(Th.S, Th.S);
        Draw(g);
        foreach (var w in widgets) if (w.Visible) w.Paint(g);
        DrawOver(g);
    }

    public void InvalidateW(W w)
    {
        // Inflates the bounds by 14 units before scaling and rounds outward, so effects drawn a
        // little outside the widget are repainted too; with Th.S at 1.5, a 10 by 10 box at 20,20
        // becomes 38 by 38 units at 6,6, so pixels 9,9 to 66,66.
        RectangleF r = Th.Inf(w.Bounds, 14);
        Invalidate(Rectangle.Ceiling(new RectangleF(r.X * Th.S, r.Y * Th.S, r.Width * Th.S, r.Height * Th.S)));
    }

    PointF Lp(Point p) { return new PointF(p.X / Th.S, p.Y / Th.S); }

    W Hit(PointF p)
    {
        // Walks from the end of the list, so the widget painted last, and therefore on top, wins
        // where bounds overlap.
        for (int i = widgets.Count - 1; i >= 0; i--) { var w = widgets[i]; if (w.Visible && w.Bounds.Contains(p)) return w; }
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        PointF p = Lp(e.Location);
        // While a widget is held down, every move goes to its Drag and hover tracking stops until
        // release.
        if (pressed != null) { pressed.Drag(p); return; }
        W w = Hit(p);
        if (w != hover)
        {
            if (hover != null) { hover.Hover = false; hover.Leave(); InvalidateW(hover); }
            hover = w;
            if (w != null) { w.Hover = true; InvalidateW(w); }
        }
        if (w != null) w.Move(p);
        Cursor = (w != null && w.Enabled) ? w.Cursor : Cursors.Default;
    }

    protected override void OnMouseLeave(System.EventArgs e)
    {
        base.OnMouseLeave(e);
        // A held widget keeps its hover state until the button is released.
        if (hover != null && pressed == null) { hover.Hover = false; hover.Leave(); InvalidateW(hover); hover = null; }
    }

    protected override void OnMouseEnter(System.EventArgs e)
    {
        base.OnMouseEnter(e);
        Form f = FindForm();
        // Takes focus only when the form is already active and no text box holds focus, so
        // hovering never interrupts typing.
        if (f != null && f.ContainsFocus && !(f.ActiveControl is TextBox)) Focus();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        PointF p = Lp(e.Location);
        W w = Hit(p);
        if (w != null || !DragZone(p)) Focus();          // blank shell area does not steal keyboard focus
        // Only an enabled widget under a left press becomes pressed; a left press on empty space
        // inside DragZone instead releases capture and forwards the press to the form.
        if (w != null && w.Enabled && e.Button == MouseButtons.Left)
        {
            pressed = w; w.Down = true; w.Press(p, ModifierKeys); InvalidateW(w);
        }
        else if (w == null && e.Button == MouseButtons.Left && DragZone(p))
        {
            Form f = FindForm();
            if (f != null) { ReleaseCapture(); SendMessage(f.Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (pressed == null) return;
        W w = pressed; pressed = null; w.Down = false; w.Release(); InvalidateW(w);
        PointF p = Lp(e.Location);
        // Click fires only when the release lands inside the widget's bounds and it is still
        // enabled; releasing elsewhere cancels.
        if (w.Bounds.Contains(p) && w.Enabled) w.Click(p, ModifierKeys);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        PointF p = Lp(e.Location);
        W w = Hit(p);
        if (w != null) w.DoubleClick(p);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        W w = Hit(Lp(e.Location));
        if (w != null) w.Wheel(e.Delta);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Iterates a copy so Key handlers can add or remove widgets without breaking enumeration.
        foreach (var w in widgets.ToArray()) if (w.Visible) w.Key(e.KeyData);
    }

    protected override void WndProc(ref Message m)
    {
        // Only for a MainForm in normal state, pointer positions within 6 units of any client edge
        // return -1 and skip base handling; other cases fall through.
        if (m.Msg == 0x84)
        {
            Form f = FindForm();
            if (f is MainForm && f.WindowState == FormWindowState.Normal)
            {
                long lp = m.LParam.ToInt64();
                // The low and high 16 bits are cast to short so negative screen coordinates keep
                // their sign.
                Point c = f.PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                int e = (int)(6 * Th.S);
                if (c.X < e || c.Y < e || c.X >= f.ClientSize.Width - e || c.Y >= f.ClientSize.Height - e)
                { m.Result = (IntPtr)(-1); return; }
            }
        }
        base.WndProc(ref m);
    }
}

public class Page : Canvas
{
    public string Title, Sub;
    protected readonly MainForm F;
    readonly ChromeBtn bMin, bClose;

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, string l);

    public Page(MainForm f)
    {
        F = f;
        bMin = Add(new ChromeBtn("\uE921", false, delegate { F.WindowState = FormWindowState.Minimized; }));
        bClose = Add(new ChromeBtn("\uE8BB", true, delegate { F.Close(); }));
    }

    public override void DoLayout(float w, float h)
    {
        // Two 46-unit-wide buttons share the top-right corner, with the close button at the far
        // right edge.
        bMin.Bounds = new RectangleF(w - 92, 0, 46, 34);
        bClose.Bounds = new RectangleF(w - 46, 0, 46, 34);
    }

    protected override void Draw(Graphics g)
    {
        // Without a Title neither title nor Sub is drawn.
        if (Title == null) return;
        Th.Str(g, Title, Th.B(28), Th.Text, new RectangleF(36, 22, LW - 170, 42), TextFormatFlags.Left);
        Th.Str(g, Sub, Th.F(13.5f), Th.Sub, new RectangleF(37, 63, LW - 80, 22), TextFormatFlags.Left);
    }

    public virtual void OnShow() { }

    protected void Ui(System.Action a) { F.Ui(a); }
    /// <summary>
    /// Runs work on a thread-pool thread; any exception is passed back through Ui and shown as a
    /// warning with its message, so it never ends the process.
    /// </summary>
    protected void Bg(System.Action work) { System.Threading.ThreadPool.QueueUserWorkItem(delegate { try { work(); } catch (System.Exception e) { Ui(delegate { Dialog.Warn(F, "Ошибка", e.Message); }); } }); }

    protected TextBox Input(string cue)
    {
        var t = new TextBox { BorderStyle = BorderStyle.None, BackColor = Th.Input, ForeColor = Th.Text, Font = new Font("Segoe UI", 14 * Th.S, GraphicsUnit.Pixel) };
        t.HandleCreated += delegate { SendMessage(t.Handle, 0x1501, (IntPtr)1, cue); };
        t.GotFocus += delegate { Invalidate(); };
        t.LostFocus += delegate { Invalidate(); };
        Controls.Add(t);
        return t;
    }
    /// <summary>
    /// Same as Inputs.Place except that 14 units, not 12, are kept free on the right.
    /// </summary>
    protected void PlaceInput(TextBox t, RectangleF field, float left)
    {
        float h = t.PreferredHeight / Th.S;
        t.Bounds = Rectangle.Round(new RectangleF((field.X + left) * Th.S, (field.Y + (field.Height - h) / 2) * Th.S,
                                                  (field.Width - left - 14) * Th.S, h * Th.S));
    }
    protected void DrawField(Graphics g, RectangleF field, TextBox t, string glyph)
    {
        Th.Fill(g, field, 12, Th.Input);
        Th.Stroke(g, field, 12, t.Focused ? Th.A(Th.Cyan, 150) : Th.Line, 1);
        if (glyph != null) Th.Str(g, glyph, Th.I(14), Th.Sub, new RectangleF(field.X + 14, field.Y, 22, field.Height), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
    /// <summary>
    /// Picks a noun form from the last two digits: 11 to 19 give many; otherwise a last digit of 1
    /// gives one, 2 to 4 gives few, and the rest give many. So 21 gives one, 112 gives many, 3
    /// gives few, and 10 or 0 give many; negatives use their absolute value.
    /// </summary>
    protected static string Plural(int n, string one, string few, string many)
    {
        int m = Math.Abs(n) % 100, r = m % 10;
        if (m > 10 && m < 20) return many;
        if (r == 1) return one;
        if (r >= 2 && r <= 4) return few;
        return many;
    }
}
