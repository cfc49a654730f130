/*
 * Paints a set of custom widgets onto a Graphics surface: selectable chips, window chrome buttons,
 * navigation entries with count badges, stat and action cards, a switch row, a sliding progress
 * bar, an animated status dial and a gauge with a history line, plus the Row data record. Each
 * widget class overrides Paint to draw inside its inherited Bounds, reading Hover and similar
 * inherited flags to pick colours. Clickable widgets override Click to run a stored callback. Bar
 * and Ring take their animation time from a public T field. Gauge pairs Push, which sets a clamped
 * target and appends history, with Step, which eases the shown value toward that target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

public class Chip : W {
    public string Text; public bool Sel; public Action OnClick;
    public Chip(string text, Action click) { Text = text; OnClick = click; }
    /// <summary>
    /// Preferred width is the measured label plus 30 of horizontal padding, so a label measuring 40
    /// wide asks for 70.
    /// </summary>
    public float Width() { return Th.Measure(Text, Th.B(12.5f)).Width + 30; }
    public override void Paint(Graphics g) {
        RectangleF r = Bounds; float rd = r.Height / 2;
        if (Sel) { Th.Grad(g, r, rd, Th.A(Th.Cyan, 70), Th.A(Th.Violet, 50), 0); Th.Stroke(g, r, rd, Th.A(Th.Cyan, 160), 1); }
        else { Th.Fill(g, r, rd, Hover ? Th.CardHi : Th.Card); Th.Stroke(g, r, rd, Th.Line, 1); }
        // Selected and hovered chips both use the main text colour; only an idle, unselected chip
        // uses the subdued one.
        Th.Str(g, Text, Th.B(12.5f), Sel ? Th.Text : (Hover ? Th.Text : Th.Sub), r, 1);
    }
    /// <summary>
    /// A chip built with a null action still paints and hovers, but clicking it does nothing.
    /// </summary>
    public override void Click(PointF p, Keys m) { if (OnClick != null) OnClick(); }
}

public class ChromeBtn : W {
    string glyph; bool close; Action click;
    public ChromeBtn(string g, bool c, Action a) { glyph = g; close = c; click = a; }
    public override void Paint(Graphics g) {
        // The close flag only changes the hover fill; when not hovered, both kinds draw just the
        // glyph.
        if (Hover) Th.Fill(g, Bounds, 0, close ? Th.Red : Th.CardHi);
        Th.Str(g, glyph, Th.I(10.5f), Hover ? Color.White : Th.Sub, Bounds, 1);
    }
    /// <summary>
    /// Unlike Chip, this calls the action without a null check, so the constructor needs a non-null
    /// action.
    /// </summary>
    public override void Click(PointF p, Keys m) { click(); }
}

public class Nav : W {
    public string Glyph, Text; public bool Sel; public int Badge; public Color BadgeCol = Th.Red;
    Action click;
    public Nav(string g, string t, Action a) { Glyph = g; Text = t; click = a; }
    public override void Paint(Graphics g) {
        RectangleF r = Bounds;
        if (Sel) { Th.Grad(g, r, 12, Th.A(Th.Cyan, 46), Th.A(Th.Violet, 22), 0); Th.Stroke(g, r, 12, Th.A(Th.Cyan, 55), 1); Th.Grad(g, new RectangleF(r.X, r.Y + 9, 3.5f, r.Height - 18), 2, Th.Cyan, Th.Green, 90); }
        else if (Hover) Th.Fill(g, r, 12, Th.Card);
        Color c = Sel ? Th.Cyan : (Hover ? Th.Text : Th.Sub);
        Th.Str(g, Glyph, Th.I(16), c, new RectangleF(r.X + 16, r.Y, 24, r.Height), 5);
        // The label's width leaves 50 on the right for the badge when one is shown, otherwise only
        // 8.
        Th.Str(g, Text, Sel ? Th.B(14) : Th.F(14), Sel ? Th.Text : c, new RectangleF(r.X + 48, r.Y, r.Width - 48 - (Badge > 0 ? 50 : 8), r.Height), 6);
        if (Badge > 0) {
            // Counts above 999 are capped in the text, so a badge of 1500 reads "999+"; zero or
            // negative hides the badge entirely.
            string t = Badge > 999 ? "999+" : Badge.ToString();
            // Badge width is the text width plus 14, but never below 22, so single digits still
            // get a round pill.
            Font f = Th.B(11); float bw = Math.Max(22, Th.Measure(t, f).Width + 14);
            // The badge sits 10 in from the right edge, is 20 tall, and is centred vertically in
            // the row.
            RectangleF b = new RectangleF(r.Right - bw - 10, r.Y + (r.Height - 20) / 2, bw, 20);
            Th.Fill(g, b, 10, BadgeCol);
            // White text is used only while BadgeCol still equals the Th.Red default; any other
            // badge colour gets Th.Ink text.
            Th.Str(g, t, f, BadgeCol == Th.Red ? Color.White : Th.Ink, b, 1);
        }
    }
    public override void Click(PointF p, Keys m) { click(); }
}

public class Stat : W {
    public string Glyph, Label; public string Value = "—"; public Color A1, B1; public Action OnClick;
    public Stat(string g, string l, Color a, Color b, Action click) { Glyph = g; Label = l; A1 = a; B1 = b; OnClick = click; }
    /// <summary>
    /// The hand cursor, like the hover glow below, appears only when a click action exists.
    /// </summary>
    public override Cursor Cursor { get { return OnClick == null ? Cursors.Default : Cursors.Hand; } }
    public override void Paint(Graphics g) {
        RectangleF r = Bounds; bool hov = Hover && OnClick != null;
        if (hov) Th.Glow(g, r, 18, A1, 4, 40);
        Th.Fill(g, r, 18, hov ? Th.CardHi : Th.Card);
        Th.Stroke(g, r, 18, hov ? Th.A(A1, 120) : Th.Line, 1);
        Th.Grad(g, new RectangleF(r.X + 20, r.Y, 46, 3), 1.5f, A1, B1, 0);
        Th.IconCircle(g, new RectangleF(r.X + 18, r.Y + (r.Height - 48) / 2, 48, 48), Glyph, A1, B1);
        // Value is drawn in the 36 above the vertical midline and Label in the band starting 1
        // below it, so the pair stays centred at any card height.
        Th.Str(g, Value, Th.B(26), Th.Text, new RectangleF(r.X + 78, r.Y + r.Height / 2 - 36, r.Width - 88, 36), 0);
        Th.Str(g, Label, Th.F(12.5f), Th.Sub, new RectangleF(r.X + 79, r.Y + r.Height / 2 + 1, r.Width - 90, 36), 4);
    }
    public override void Click(PointF p, Keys m) { if (OnClick != null) OnClick(); }
}

public class Card : W {
    public string Glyph, Title, Sub; public Color A1, B1; public Action OnClick;
    public Card(string g, string t, string s, Color a, Color b, Action click) { Glyph = g; Title = t; Sub = s; A1 = a; B1 = b; OnClick = click; }
    public override Cursor Cursor { get { return OnClick == null ? Cursors.Default : Cursors.Hand; } }
    public override void Paint(Graphics g) {
        // Hover styling needs a click action and Enabled together, so disabled or inert cards
        // never light up.
        RectangleF r = Bounds; bool hov = (Hover && OnClick != null && Enabled);
        // While pressed, the whole card shrinks by 1 on each side as press feedback.
        if (Down && hov) r.Inflate(-1, -1);
        if (hov) Th.Glow(g, r, 18, A1, 4, 40);
        Th.Fill(g, r, 18, hov ? Th.CardHi : Th.Card);
        Th.Stroke(g, r, 18, hov ? Th.A(A1, 120) : Th.Line, 1);
        // The icon is at most 46 but shrinks on short cards: a 60-high card gets a 36 icon.
        float s = Math.Min(46, r.Height - 24);
        Th.IconCircle(g, new RectangleF(r.X + 18, r.Y + (r.Height - s) / 2, s, s), Glyph, Enabled ? A1 : Th.Sub, Enabled ? B1 : Th.Sub);
        // Text starts after the 18 icon margin, the icon itself, and a 12 gap.
        float tx = r.X + 30 + s;
        Th.Str(g, Title, Th.B(14.5f), Enabled ? Th.Text : Th.Sub, new RectangleF(tx, r.Y + 15, r.Right - tx - 14, 22), 0);
        Th.Str(g, Sub, Th.F(12.5f), Th.Sub, new RectangleF(tx, r.Y + 39, r.Right - tx - 14, r.Height - 46), 4);
    }
    public override void Click(PointF p, Keys m) { if (OnClick != null) OnClick(); }
}

public class Toggle : W {
    public string Glyph, Title, Sub; public bool On, Busy;
    public Action<bool> Changed;
    public Color A1 = Th.Cyan, B1 = Th.Green;
    public Toggle(string g, string t, string s, Action<bool> changed) { Glyph = g; Title = t; Sub = s; Changed = changed; }
    public override void Paint(Graphics g) {
        RectangleF r = Bounds;
        Th.Fill(g, r, 18, Hover ? Th.CardHi : Th.Card);
        Th.Stroke(g, r, 18, On ? Th.A(Th.Cyan, 80) : Th.Line, 1);
        float tx = r.X + 20;
        // With a null Glyph, no icon is drawn and the text starts 20 from the left edge.
        if (Glyph != null) {
            float s = Math.Min(44, r.Height - 28);
            Th.IconCircle(g, new RectangleF(tx, r.Y + (r.Height - s) / 2, s, s), Glyph, On ? A1 : Th.Sub, On ? B1 : Th.Sub);
            tx += s + 14;
        }
        // 90 is kept clear on the right of both text lines for the switch.
        Th.Str(g, Title, Th.B(14.5f), Th.Text, new RectangleF(tx, r.Y + 14, r.Right - tx - 90, 22), 0);
        Th.Str(g, Sub, Th.F(12.5f), Th.Sub, new RectangleF(tx, r.Y + 37, r.Right - tx - 90, r.Height - 42), 4);
        // Pill switch
        RectangleF p = new RectangleF(r.Right - 72, r.Y + (r.Height - 28) / 2, 52, 28);
        if (On) { Th.Glow(g, p, 14, Th.Cyan, 3, 60); Th.Grad(g, p, 14, Th.Cyan, Th.Green, 0); }
        else { Th.Fill(g, p, 14, Th.A(Color.White, 26)); Th.Stroke(g, p, 14, Th.Line, 1); }
        // The 22 knob sits 3 inside the pill: at p.Right - 25 when on and at p.X + 3 when off.
        float kx = On ? p.Right - 25 : p.X + 3;
        using (SolidBrush b = new SolidBrush(Busy ? Th.Sub : (On ? Color.White : Th.A(Color.White, 200))))
            g.FillEllipse(b, kx, p.Y + 3, 22, 22);
    }
    /// <summary>
    /// While Busy, clicks are ignored and the knob is drawn grey. Otherwise On flips and Redraw
    /// runs before Changed, so the callback receives the new state.
    /// </summary>
    public override void Click(PointF p, Keys m) {
        if (Busy) return;
        On = !On; Redraw();
        if (Changed != null) Changed(On);
    }
}

public class Bar : W {
    public float T;
    public bool Active;
    public override Cursor Cursor { get { return Cursors.Default; } }
    public override void Paint(Graphics g) {
        RectangleF r = Bounds;
        Th.Fill(g, r, r.Height / 2, Th.A(Color.White, 16));
        if (!Active) return;
        float w = r.Width * 0.30f;
        // T * 0.55 wrapped by 1.3, minus 0.3, gives a fraction from -0.3 up to 1.0 of the width.
        // The 30%-wide segment therefore slides in from fully off the left edge and reaches the
        // right edge, repeating every 1.3 / 0.55, about 2.36, units of T. At T = 0, x is r.X - 0.3
        // * width.
        float x = r.X + ((T * 0.55f) % 1.3f - 0.3f) * r.Width;
        RectangleF b = new RectangleF(x, r.Y, w, r.Height);
        // Clipping to the track cuts off the part of the segment outside it. Saving the state
        // first lets the clip be undone before other widgets paint.
        GraphicsState st = g.Save();
        g.SetClip(r);
        using (LinearGradientBrush lb = new LinearGradientBrush(Th.Inf(b, 1), Th.Cyan, Th.Violet, 0f)) {
            // Transparent stops at both ends make the moving segment fade in and out rather than
            // show hard edges.
            ColorBlend cb = new ColorBlend(4);
            cb.Colors = new Color[] { Th.A(Th.Cyan, 0), Th.Cyan, Th.Violet, Th.A(Th.Violet, 0) };
            cb.Positions = new float[] { 0f, 0.35f, 0.7f, 1f };
            lb.InterpolationColors = cb;
            using (GraphicsPath pp = Th.Round(b, r.Height / 2)) g.FillPath(lb, pp);
        }
        g.Restore(st);
    }
}

/// <summary>Animated hero dial. States: 0 protected, 1 attention, 2 blocked, 3 running.</summary>
public class Ring : W {
    public int State;
    public float T;
    public string Big = "", Small = "";
    public bool ShowText;
    public override Cursor Cursor { get { return Cursors.Default; } }
    public override void Paint(Graphics g) {
        GraphicsState init = g.Save();
        // The dial fits the smaller side of Bounds and is centred in it, so non-square bounds
        // leave empty margins.
        float rad = Math.Min(Bounds.Width, Bounds.Height) / 2;
        float cx = Bounds.X + Bounds.Width / 2, cy = Bounds.Y + Bounds.Height / 2;
        // The main ring sits at 70% of the radius. Its stroke scales with size but never drops
        // below 5.
        float ir = rad * 0.70f;
        float sw = Math.Max(5, rad * 0.065f);
        // Any State value other than 1, 2 or 3 falls through to the green and cyan pair used for
        // state 0.
        Color c1 = State == 3 ? Th.Cyan : (State == 2 ? Th.Red : (State == 1 ? Th.Gold : Th.Green));
        Color c2 = State == 3 ? Th.Violet : (State == 2 ? Th.Pink : (State == 1 ? Th.Orange : Th.Cyan));
        // halo
        float pul = (float)(0.5 + 0.5 * Math.Sin(T * 2.2));
        // pul swings from 0 to 1 with T, so the halo breathes between 0.94 and 0.99 of the radius
        // and an alpha of 42 to 72.
        Th.Radial(g, new PointF(cx, cy), rad * (0.94f + 0.05f * pul), c1, (int)(42 + 30 * pul));
        // orbiting markers
        g.TranslateTransform(cx, cy);
        // The inner dotted ring turns T * 14 degrees. The later rotation of -2.6 times that leaves
        // the outer dashed ring turning at 1.6 times the speed in the opposite direction.
        g.RotateTransform(T * 14);
        float oa = ir + rad * 0.09f, ob = ir + rad * 0.15f;
        using (Pen op = new Pen(Th.A(c1, 120), Math.Max(1.5f, rad * 0.011f))) {
            op.DashPattern = new float[] { 1, 5 };
            g.DrawEllipse(op, -oa, -oa, 2 * oa, 2 * oa);
        }
        g.RotateTransform(-T * 14 * 2.6f);
        using (Pen op = new Pen(Th.A(c2, 80), Math.Max(1.2f, rad * 0.008f))) {
            op.DashPattern = new float[] { 18, 10 };
            g.DrawEllipse(op, -ob, -ob, 2 * ob, 2 * ob);
        }
        // Restoring drops the translate and rotations so the rest is drawn in plain coordinates.
        // The fresh Save is what the final Restore returns to.
        g.Restore(init);
        init = g.Save();
        // track + gradient arc
        RectangleF arc = new RectangleF(cx - ir, cy - ir, 2 * ir, 2 * ir);
        using (Pen track = new Pen(Th.A(Color.White, 22), sw)) g.DrawEllipse(track, arc);
        if (State == 3) {
            // sweeping comet
            float s0 = (T * 220) % 360;
            RectangleF glow = Th.Inf(arc, -sw * 0.7f);
            // Thirty wedges of 3.4 degrees trail behind the head at s0, with alpha falling by 2
            // per step from 62 to 4 at k = 29, forming the comet tail.
            for (int k = 0; k < 30; k++) {
                using (SolidBrush gb = new SolidBrush(Th.A(c1, 62 - k * 2))) g.FillPie(gb, glow.X, glow.Y, glow.Width, glow.Height, s0 - k * 3 - 3, 3.4f);
            }
            using (LinearGradientBrush lb = new LinearGradientBrush(Th.Inf(arc, 2), c2, c1, s0))
            using (Pen ap = new Pen(lb, sw)) { ap.StartCap = LineCap.Round; ap.EndCap = LineCap.Round; g.DrawArc(ap, arc, s0 - 110, 110); }
        } else {
            // Outside the running state, the full ring is stroked with a gradient whose angle
            // turns 25 degrees per unit of T.
            using (LinearGradientBrush lb = new LinearGradientBrush(Th.Inf(arc, 2), c1, c2, (T * 25) % 360))
            using (Pen ap = new Pen(lb, sw)) g.DrawEllipse(ap, arc);
        }
        // core disc
        RectangleF core = Th.Inf(arc, -rad * 0.125f);
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(205, 10, 12, 30))) g.FillEllipse(fill, core);
        using (Pen cp = new Pen(Th.A(c1, 55), 1.5f)) g.DrawEllipse(cp, core);
        // Big and Small replace the shield in the running state or whenever ShowText is set. The
        // text is not drawn in any other case.
        if (State == 3 || ShowText) {
            Th.Str(g, Big, Th.Light(rad * 0.24f), Th.Text, new RectangleF(core.X, cy - rad * 0.24f, core.Width, rad * 0.33f), 1);
            Th.Str(g, Small, Th.F(Math.Max(11, rad * 0.068f)), Th.Sub, new RectangleF(core.X + 8, cy + rad * 0.10f, core.Width - 16, rad * 0.12f), 1);
        } else {
            RectangleF sh = new RectangleF(cx - rad * 0.25f, cy - rad * 0.29f, rad * 0.50f, rad * 0.57f);
            Th.Radial(g, new PointF(cx, cy), rad * 0.38f, c1, 70);
            using (GraphicsPath sp = Th.Shield(sh))
            using (LinearGradientBrush fg = new LinearGradientBrush(Th.Inf(sh, 1), c1, c2, 70))
                g.FillPath(fg, sp);
            // Only state 0 draws a check mark on the shield; every other state draws an
            // exclamation mark.
            if (State == 0) Th.Check(g, sh, Th.Ink, sh.Width * 0.10f);
            else Th.Str(g, "!", Th.B(sh.Height * 0.55f), Th.Ink, new RectangleF(sh.X, sh.Y + sh.Height * 0.04f, sh.Width, sh.Height * 0.86f), 1);
        }
        g.Restore(init);
    }
}

/// <summary>An instrument with a sweep value and a sparkline.</summary>
public class Gauge : W {
    public string Glyph, Label; public string Value = "—", Sub = "";
    public float Target, Shown;
    public Color A1, B1;
    /// <summary>
    /// Hist keeps at most H = 60 values in the 0..1 range, oldest first.
    /// </summary>
    public readonly List<float> Hist = new List<float>();
    const int H = 60;
    public Gauge(string g, string l, Color a, Color b) { Glyph = g; Label = l; A1 = a; B1 = b; }
    public override Cursor Cursor { get { return Cursors.Default; } }
    public void Push(float v) {
        // Input is clamped, so Push(1.4) stores 1 and Push(-2) stores 0.
        Target = Math.Max(0, Math.Min(1, v));
        Hist.Add(Target);
        if (Hist.Count > H) Hist.RemoveAt(0);
    }
    /// <summary>
    /// Each call closes 16% of the remaining gap: from Shown 0 toward Target 1 it gives 0.16, then
    /// about 0.294. It returns false once the gap is under 0.002, so the caller can tell the
    /// animation has settled.
    /// </summary>
    public bool Step() {
        float d = Target - Shown;
        if (Math.Abs(d) < 0.002f) return false;
        Shown += d * 0.16f; return true;
    }
    public override void Paint(Graphics g) {
        RectangleF r = Bounds;
        Th.Fill(g, r, 20, Th.Card);
        Th.Stroke(g, r, 20, Th.Line, 1);
        // graph area at the bottom
        if (Hist.Count > 1) {
            RectangleF gr = new RectangleF(r.X + 1, r.Bottom - 64, r.Width - 2, 40);
            List<PointF> pts = new List<PointF>();
            for (int i = 0; i < Hist.Count; i++) {
                // Samples are right-aligned so the newest is always at the right edge. With 2
                // samples, the second lands at gr.X + gr.Width * (1 + 58) / 59, which is the right
                // edge.
                float x = gr.X + gr.Width * i / (H - 1) + gr.Width * (H - Hist.Count) / (H - 1);
                pts.Add(new PointF(x, gr.Bottom - Hist[i] * gr.Height));
            }
            List<PointF> poly = new List<PointF>(pts);
            // Dropping down to the graph bottom under the last and first points closes the line
            // into an area for the fade fill.
            poly.Add(new PointF(pts[pts.Count - 1].X, gr.Bottom));
            poly.Add(new PointF(pts[0].X, gr.Bottom));
            using (LinearGradientBrush fb = new LinearGradientBrush(Th.Inf(gr, 1), Th.A(A1, 60), Th.A(A1, 0), 90f))
                g.FillPolygon(fb, poly.ToArray());
            using (Pen p = new Pen(Th.A(A1, 170), 1.6f)) g.DrawLines(p, pts.ToArray());
        }
        // The dial square leaves 60 of side margin and 86 of vertical space for text and the
        // sparkline, whichever is tighter.
        float s = Math.Min(r.Width - 60, r.Height - 86);
        RectangleF arc = new RectangleF(r.X + (r.Width - s) / 2, r.Y + 20, s, s);
        Th.Radial(g, new PointF(arc.X + s / 2, arc.Y + s / 2), s * 0.62f, A1, (int)(18 + 40 * Shown));
        // The track starts at 135 degrees and sweeps 270, leaving the bottom quarter open.
        using (Pen track = new Pen(Th.A(Color.White, 22), 9)) { track.StartCap = LineCap.Round; track.EndCap = LineCap.Round; g.DrawArc(track, arc, 135, 270); }
        // Values at or below 0.004 skip the value arc. Above that, the sweep is 270 * Shown, but
        // never less than 1 degree.
        if (Shown > 0.004f)
            using (LinearGradientBrush lb = new LinearGradientBrush(Th.Inf(arc, 6), A1, B1, 0f))
            using (Pen p = new Pen(lb, 9)) { p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; g.DrawArc(p, arc, 135, Math.Max(1, 270 * Shown)); }
        Th.Str(g, Glyph, Th.I(s * 0.13f), A1, new RectangleF(arc.X, arc.Y + s * 0.14f, s, s * 0.18f), 1);
        Th.Str(g, Value, Th.B(s * 0.20f), Th.Text, new RectangleF(arc.X - 10, arc.Y + s * 0.33f, s + 20, s * 0.30f), 1);
        Th.Str(g, Label, Th.F(12.5f), Th.Sub, new RectangleF(arc.X - 10, arc.Y + s * 0.62f, s + 20, 20), 1);
        Th.Str(g, Sub, Th.F(12), Th.Text, new RectangleF(r.X + 12, r.Bottom - 26, r.Width - 24, 18), 1);
    }
}

public class Row {
    public string Title, Sub;
    public string Note, Pill, Glyph;
    public object Tag; public bool Off;
    public Color Col = Th.Cyan;
}
