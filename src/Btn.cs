/*
 * A button widget whose size follows its height. Width and Place size it from the height, Paint
 * draws it in one of five styles with hover and press feedback, and Click calls the stored action.
 * Font size, padding and icon width all scale with the height, so Width and Paint measure the
 * content the same way.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Кнопка. Стили: 0 главная, 1 обычная, 2 предупреждение, 3 опасная, 4 акцент. Пустой текст — только значок.</summary>
public class Btn : W {
    public string Text;
    readonly string Glyph; readonly int Style; readonly Action click;
    public Btn(string glyph, string text, int style, Action click) { Glyph = glyph; Text = text ?? ""; Style = style; this.click = click; }

    static Font Font(float h) { return Th.B(9 + h * 0.12f); }
    static float Pad(float h) { return h * 0.45f; }
    float GlyphW(float h) { return Glyph == null ? 0 : h * 0.4f + 8; }

    /// <summary>
    /// An icon-only button is a square of side h. Otherwise the width is a pad on each side, the
    /// icon slot and the measured text, and never less than h. For h = 40 the pad is 18 and the
    /// icon slot 24, so a text 100 wide gives 2·18 + 24 + 100 = 160.
    /// </summary>
    public float Width(float h) {
        if (Text == "") return h;
        return Math.Max(h, 2 * Pad(h) + GlyphW(h) + Th.Measure(Text, Font(h)).Width);
    }
    public void Place(float x, float y, float h) { Bounds = new RectangleF(x, y, Width(h), h); }

    public override void Paint(Graphics g) {
        RectangleF r = Bounds; float h = r.Height, rd = h * 0.3f;
        bool hot = Hover && Enabled;
        // A pressed button drops one pixel to look pushed. Only the local copy r moves; Bounds
        // stays the same.
        if (Down && Enabled) r.Offset(0, 1);
        Color tc;
        if (!Enabled) { Th.Fill(g, r, rd, Th.Card); Th.Stroke(g, r, rd, Th.Line, 1); tc = Th.Sub; }
        else if (Style == 0 || Style == 4) {
            Color a = Style == 0 ? Th.Cyan : Th.Violet, b = Style == 0 ? Th.Green : Th.Pink;
            if (hot) { Th.Glow(g, r, rd, a, 5, 60); a = Th.Mix(a, Color.White, .18f); b = Th.Mix(b, Color.White, .18f); }
            Th.Grad(g, r, rd, a, b, 0);
            tc = Style == 0 ? Th.Ink : Color.White;
        } else if (Style == 1) {
            Th.Fill(g, r, rd, hot ? Th.CardHi : Th.Card);
            Th.Stroke(g, r, rd, hot ? Th.A(Color.White, 60) : Th.Line, 1);
            tc = Th.Text;
        } else {
            Color c = Style == 2 ? Th.Gold : Th.Red;
            Th.Fill(g, r, rd, Th.A(c, hot ? 64 : 36));
            Th.Stroke(g, r, rd, Th.A(c, hot ? 190 : 120), 1);
            tc = Th.Mix(c, Color.White, hot ? .45f : .3f);
        }
        Font ic = Th.I(h * 0.36f);
        if (Text == "") { Th.Str(g, Glyph, ic, tc, r, 5); return; }
        // значок и текст по центру; если места мало — текст с многоточием
        Font f = Font(h);
        float gw = GlyphW(h), cw = gw + Th.Measure(Text, f).Width;
        // Icon and text are centred, but they never start closer to the left edge than the pad. In
        // a button 200 wide with h = 40, content 120 wide starts 40 in. Content 190 wide would
        // centre at 5, so it starts at 18 instead.
        float x = Math.Max(r.X + Pad(h), r.X + (r.Width - cw) / 2);
        if (Glyph != null) Th.Str(g, Glyph, ic, tc, new RectangleF(x, r.Y, h * 0.4f, r.Height), 5);
        Th.Str(g, Text, f, tc, new RectangleF(x + gw, r.Y, Math.Max(0, r.Right - (x - r.X) - x - gw + 4), r.Height), 6);
    }
    public override void Click(PointF p, Keys m) { if (click != null) click(); }
}
