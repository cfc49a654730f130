/*
 * Base class for widgets drawn and driven by a Canvas. Every paint and input method is an empty
 * virtual for subclasses to override, and the default cursor is a hand. Redraw does nothing until
 * Host is set.
 */
using System.Drawing;
using System.Windows.Forms;

/// <summary>Основа виджета: рисуется на Canvas в логических пикселях, события приходят от Canvas.</summary>
public abstract class W {
    public Canvas Host;
    public RectangleF Bounds;
    public bool Visible = true, Enabled = true, Hover, Down;
    public virtual Cursor Cursor { get { return Cursors.Hand; } }
    public virtual void Paint(Graphics g) { }
    public virtual void Click(PointF p, Keys m) { }
    public virtual void Press(PointF p, Keys m) { }
    public virtual void Release() { }
    public virtual void Drag(PointF p) { }
    public virtual void Move(PointF p) { }
    public virtual void Leave() { }
    public virtual void Wheel(int delta) { }
    public virtual void DoubleClick(PointF p) { }
    public virtual void Key(Keys k) { }
    /// <summary>Перерисовать только свою область.</summary>
    public void Redraw() { if (Host != null) Host.InvalidateW(this); }
}
