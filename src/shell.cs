/*
 * Custom-drawn navigation sidebar and three pages of the main window, built on Canvas and Page.
 * Each constructor creates its widgets with Add and wires their callbacks to MainForm, which
 * switches pages and runs the actions. DoLayout places the widgets in logical units, and Draw
 * paints only the text and decorations that are not widgets. Sidebar turns each glyph–name pair
 * into a Nav item that calls F.ShowPage with its own index, so item order must match the page
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

public class Sidebar : Canvas
{
    /// <summary>
    /// G and N are parallel arrays: Items takes its length from G, so N must have at least as many
    /// entries, and index i opens page i.
    /// </summary>
    static readonly string[] G = { "\uE80F", "\uE721", "\uE72E", "\uE7E8", "\uE74D", "\uEC4A", "\uEA86", "\uE950", "\uE81E", "\uE9D9", "\uE713" };
    static readonly string[] N = { "Главная", "Проверка", "Карантин", "Автозагрузка", "Очистка", "Ускорение", "Программы", "Драйверы", "Резервные копии", "Монитор", "Настройки" };
    readonly MainForm F;
    public readonly Nav[] Items;
    /// <summary>
    /// Animation phase for the status dot; pulse follows sin(T·2.5).
    /// </summary>
    public float T;
    public bool Ok = true;
    public string Status = "Защита активна", StatusSub = "";

    public Sidebar(MainForm f)
    {
        F = f; Items = new Nav[G.Length];
        // Copying i into k gives each closure its own index; a for-loop variable is shared, so
        // capturing i would make every item open page G.Length.
        for (int i = 0; i < G.Length; i++) { int k = i; Items[i] = Add(new Nav(G[i], N[i], () => F.ShowPage(k))); }
    }

    /// <summary>
    /// Items 0–3, 4–7 and 8+ form three sections, each adding a 28-unit gap: item 4 sits at
    /// 116+160+28 = 304, and item 8 at 116+320+56 = 492.
    /// </summary>
    static float ItemY(int i) { int sec = i < 4 ? 0 : (i < 8 ? 1 : 2); return 116 + i * 40 + sec * 28; }

    public override void DoLayout(float w, float h)
    {
        for (int i = 0; i < Items.Length; i++) Items[i].Bounds = new RectangleF(12, ItemY(i), w - 24, 36);
    }

    /// <summary>
    /// Points above y = 92, the logo area, return true here.
    /// </summary>
    protected override bool DragZone(PointF p) { return p.Y < 92; }

    protected override void PaintBgExtra(Graphics g)
    {
        using (SolidBrush b = new SolidBrush(Color.FromArgb(120, 4, 5, 16))) g.FillRectangle(b, 0, 0, Width, Height);
        using (Pen p = new Pen(Color.FromArgb(24, 255, 255, 255))) g.DrawLine(p, Width - 1, 0, Width - 1, Height);
    }

    /// <summary>
    /// The status card is pinned 74 units above the bottom of the logical height, so it follows
    /// window resizes.
    /// </summary>
    RectangleF StatusRect { get { return new RectangleF(12, LH - 74, LW - 24, 60); } }

    protected override void Draw(Graphics g)
    {
        Th.Radial(g, new PointF(40, 44), 70, Th.Cyan, 46);
        Th.Logo(g, new RectangleF(24, 25, 32, 37));
        Th.Str(g, "Brain Shield", Th.B(19), Th.Text, new RectangleF(66, 22, 160, 28), 0);
        Th.Str(g, "АНТИВИРУС · ОПТИМИЗАТОР", Th.B(9.5f), Th.Cyan, new RectangleF(67, 49, 170, 16), 0);
        string[] secs = { "ЗАЩИТА", "ОПТИМИЗАЦИЯ", "ДАННЫЕ И СИСТЕМА" };
        int[] at = { 0, 4, 8 };
        // Section headings sit 21 units above items 0, 4 and 8, the same breaks ItemY uses.
        for (int i = 0; i < 3; i++) Th.Str(g, secs[i], Th.B(10.5f), Th.A(Th.Sub, 190), new RectangleF(26, ItemY(at[i]) - 21, 180, 16), 0);

        RectangleF r = StatusRect;
        Th.Fill(g, r, 16, Th.Card);
        Th.Stroke(g, r, 16, Th.Line, 1);
        Color c = Ok ? Th.Green : Th.Gold;
        // pulse runs from 0 to 1, so the glow radius ranges 12–17 and its alpha 40–110.
        float pulse = (float)(0.5 + 0.5 * Math.Sin(T * 2.5));
        Th.Radial(g, new PointF(r.X + 24, r.Y + 22), 12 + 5 * pulse, c, (int)(70 * pulse + 40));
        using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, r.X + 19, r.Y + 17, 10, 10);
        Th.Str(g, Status, Th.B(13.5f), Th.Text, new RectangleF(r.X + 38, r.Y + 11, r.Width - 46, 20), 0);
        Th.Str(g, StatusSub, Th.F(11.5f), Th.Sub, new RectangleF(r.X + 16, r.Y + 35, r.Width - 26, 18), 0);
    }

    public void Select(int i)
    {
        // Exactly one item ends up selected; an out-of-range i clears them all.
        for (int j = 0; j < Items.Length; j++) Items[j].Sel = j == i;
        Invalidate();
    }

    /// <summary>
    /// Repaints only the 52×46 dot area, converted from logical units to pixels by Th.S, so the
    /// pulse animation doesn't redraw the whole sidebar.
    /// </summary>
    public void InvalidateDot() { RectangleF r = StatusRect; Invalidate(Rectangle.Ceiling(new RectangleF(r.X * Th.S, r.Y * Th.S, 52 * Th.S, 46 * Th.S))); }
}

public class HomePage : Page
{
    public readonly Ring R = new Ring();
    public Btn Quick, Boost, Full, Folder, FileBtn;
    public Stat SThreat, SJunk, SDrv, SBack;
    public Card Def;
    public Toggle Guard;
    public string Kicker = "СОСТОЯНИЕ", Head = "", Detail = "";
    public Color KickerCol = Th.Green;

    public HomePage(MainForm f) : base(f)
    {
        Add(R);
        Quick = Add(new Btn("\uE721", "Быстрая проверка", 0, () => F.QuickOrStop()));
        Boost = Add(new Btn("\uEC4A", "Оптимизировать", 4, () => F.ShowPage(4)));
        Full = Add(new Btn("\uEDA2", "Полная проверка", 1, () => F.FullScan()));
        Folder = Add(new Btn("\uED25", "Папка…", 1, () => F.PickFolder()));
        FileBtn = Add(new Btn("\uE8A5", "Файл…", 1, () => F.PickFile()));
        SThreat = Add(new Stat("\uEBE8", "угроз найдено", Th.Red, Th.Pink, () => F.ShowPage(1)));
        SJunk = Add(new Stat("\uE74D", "мусора можно удалить", Th.Gold, Th.Orange, () => F.ShowPage(4)));
        SDrv = Add(new Stat("\uE950", "обновлений драйверов", Th.Cyan, Th.Violet, () => F.ShowPage(7)));
        SBack = Add(new Stat("\uE81E", "резервных копий нет", Th.Green, Th.Cyan, () => F.ShowPage(8)));
        Def = Add(new Card("\uEA18", "Защитник Windows", "Проверяю…", Th.Green, Th.Cyan, () => F.RefreshDefender()));
        Guard = Add(new Toggle("\uE7B3", "Слежение за папками", "Новые файлы в «Загрузках», на рабочем столе и в документах проверяются сразу", on => F.SetGuard(on)));
    }

    public override void DoLayout(float w, float h)
    {
        base.DoLayout(w, h);
        R.Bounds = new RectangleF(14, 20, 372, 372);
        // The buttons start at x = 402, just right of the ring, which ends at 386.
        float bx = 402, y = 236;
        Quick.Place(bx, y, 50); Boost.Place(Quick.Bounds.Right + 12, y, 50);
        Full.Place(bx, y + 64, 42); Folder.Place(Full.Bounds.Right + 10, y + 64, 42); FileBtn.Place(Folder.Bounds.Right + 10, y + 64, 42);

        float gap = 16;
        // Four equal stat cards share the width after the 36-unit margins and three gaps: at w =
        // 1000 each is (1000−72−48)/4 = 220 wide, at x = 36, 272, 508 and 744, with the last
        // ending at 964 = w−36.
        float cw = (w - 72 - gap * 3) / 4f;
        float y2 = 420;
        Stat[] sts = { SThreat, SJunk, SDrv, SBack };
        for (int i = 0; i < 4; i++) sts[i].Bounds = new RectangleF(36 + i * (cw + gap), y2, cw, 104);

        float g2 = 16;
        // Two half-width cards go below the stats: at w = 1000 each is (1000−72−16)/2 = 456, with
        // Def at 36 and Guard at 508; y2+120 clears the stat row, which ends at 524.
        float cw2 = (w - 72 - g2) / 2f;
        Def.Bounds = new RectangleF(36, y2 + 120, cw2, 96);
        Guard.Bounds = new RectangleF(36 + cw2 + g2, y2 + 120, cw2, 96);
    }

    protected override void Draw(Graphics g)
    {
        // The text column lines up with the buttons at about x = 404 and stops 40 units short of
        // the right edge.
        float tx = 404, tw = LW - tx - 40;
        Th.Str(g, Kicker, Th.B(12), KickerCol, new RectangleF(tx, 98, tw, 18), 0);
        Th.Str(g, Head, Th.B(32), Th.Text, new RectangleF(tx - 2, 116, tw, 46), 0);
        Th.Str(g, Detail, Th.F(14.5f), Th.Sub, new RectangleF(tx, 166, tw, 44), 4);
    }
}

public class ScanPage : Page
{
    public readonly ListW List = new ListW();
    public readonly Bar Prog = new Bar();
    public Btn Quar, Allow, Def, ShowBtn, Stop;

    public ScanPage(MainForm f) : base(f)
    {
        Title = "Проверка";
        Sub = "Запустите проверку на главной — найденное появится здесь";
        Quar = Add(new Btn("\uE72E", "В карантин", 2, () => F.QuarantineSelected()));
        Allow = Add(new Btn("\uE73E", "Это не вирус", 1, () => F.AllowSelected()));
        Def = Add(new Btn("\uEA18", "Защитник", 1, () => F.DefenderSelected()));
        ShowBtn = Add(new Btn("\uED25", "В папке", 1, () => F.ShowSelected()));
        Stop = Add(new Btn("\uE71A", "Остановить", 3, () => F.StopScan()));
        // The Stop button and the progress bar start hidden; other code toggles them while a scan
        // runs.
        Stop.Visible = false;
        Add(Prog); Prog.Visible = false;
        Add(List);
        List.EmptyTitle = "Угроз не найдено"; List.EmptyGlyph = "\uEA18";
        List.EmptySub = "Здесь появятся опасные и подозрительные файлы. Щелчок — выделить, Ctrl — несколько, Ctrl+A — все, двойной щелчок — подробности.";
        List.OnOpen = r => F.ShowDetails(r);
    }

    public override void DoLayout(float w, float h)
    {
        base.DoLayout(w, h);
        Prog.Bounds = new RectangleF(36, 94, w - 72, 5);
        // Кнопки остаются на месте; список сразу после них
        float by = 112;
        Quar.Place(36, by, 42); Allow.Place(Quar.Bounds.Right + 10, by, 42); Def.Place(Allow.Bounds.Right + 10, by, 42);
        // Stop is right-aligned, with its x computed from its own width at height 42.
        ShowBtn.Place(Def.Bounds.Right + 10, by, 42); Stop.Place(w - 36 - Stop.Width(42), by, 42);
        // The list starts below the button row (112+42) and fills the page down to 24 units from
        // the bottom; Clamp runs after every bounds change.
        List.Bounds = new RectangleF(36, 172, w - 72, h - 172 - 24);
        List.Clamp();
    }
}

public class QuarPage : Page
{
    readonly Btn Restore, Del;
    public readonly ListW List = new ListW();

    public QuarPage(MainForm f) : base(f)
    {
        Title = "Карантин";
        Sub = "Изолированные файлы зашифрованы и не могут запуститься";
        Restore = Add(new Btn("\uE7A7", "Восстановить", 1, () => F.RestoreSelected()));
        Del = Add(new Btn("\uE74D", "Удалить навсегда", 3, () => F.DeleteSelected()));
        Add(List);
        List.EmptyTitle = "Карантин пуст"; List.EmptyGlyph = "\uE72E";
        List.EmptySub = "Сюда попадают файлы, которые вы изолировали сами или которые Brain Shield поймал при слежении за папками.";
        List.OnOpen = r => F.ShowDetails(r);
    }

    public override void DoLayout(float w, float h)
    {
        base.DoLayout(w, h);
        Restore.Place(36, 108, 42); Del.Place(Restore.Bounds.Right + 10, 108, 42);
        List.Bounds = new RectangleF(36, 168, w - 72, h - 168 - 24);
        List.Clamp();
    }

    /// <summary>
    /// Reloads the quarantine list each time the page is shown, so it reflects files added or
    /// removed elsewhere.
    /// </summary>
    public override void OnShow() { F.RefreshQuarantine(); }
}
