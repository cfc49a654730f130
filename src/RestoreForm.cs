using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

public class RestoreForm : Form
{
    readonly BTask t;
    readonly Body b;
    readonly ListW list;
    readonly Chip cHome, cDir;
    readonly Btn bOk, bCancel;
    bool toDir;                 // false — на исходные места, true — в выбранную папку
    string dir;                 // выбранная папка
    BVersion ver;               // итог: выбранная версия (null — отмена)

    // ===== Диалог =====
    public static bool Pick(IWin32Window owner, BTask t, out BVersion version, out string target)
    {
        // Returns true only when a version was confirmed. version is null after Cancel, Escape or
        // closing the window, and target stays null for an in-place restore.
        using (var f = new RestoreForm(t))
        {
            f.ShowDialog(owner);
            version = f.ver;
            target = f.ver != null && f.toDir ? f.dir : null;
            return f.ver != null;
        }
    }

    // Тень под окном
    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ClassStyle |= 0x20000; return cp; }
    }

    RestoreForm(BTask task)
    {
        t = task;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        KeyPreview = true;
        BackColor = Th.Bg1;
        ClientSize = new Size(MainForm.Sc(580), MainForm.Sc(556));
        Text = "Восстановить из копии";

        b = new Body { Dock = DockStyle.Fill };

        list = b.Add(new ListW { RowH = 58, Gap = 6, PathSub = false });
        list.EmptyTitle = "Архивов пока нет"; list.EmptyGlyph = "\uE7B8";
        list.EmptySub = "Запустите задание — появится первая копия";
        list.OnChange = RefreshBody;

        // Choosing original places clears toDir but keeps dir, so the folder dialog opens on the
        // last pick next time.
        cHome = b.Add(new Chip("На исходные места", delegate { toDir = false; RefreshBody(); }));
        cDir = b.Add(new Chip("В папку…", delegate
        {
            using (var d = new FolderBrowserDialog { Description = "Куда восстановить файлы" })
            {
                if (dir != null) d.SelectedPath = dir;
                if (d.ShowDialog(this) != DialogResult.OK) return;   // отмена — прежний выбор
                dir = d.SelectedPath;
            }
            // toDir becomes true only after a folder was picked, so dir is never null while toDir
            // is set.
            toDir = true;
            RefreshBody();
        }));

        bCancel = b.Add(new Btn(null, "Отмена", 1, delegate { Close(); }));
        bOk = b.Add(new Btn("\uE7A7", "Восстановить", 4, Done));

        // Версии: новые сверху, выбрана последняя
        list.Set(Backup.Versions(t).OrderByDescending(v => v.Date).Select(v => new Row
        {
            Title = v.Date.ToString("dd.MM.yyyy HH:mm:ss", Th.Ru),
            Sub = v.Full ? "полная копия" : "только изменения",
            Pill = Sys.Size(v.Size),
            Glyph = v.Full ? "\uE7B8" : "\uE81C",
            Col = v.Full ? Th.Green : Th.Cyan,
            Tag = v
        }));
        // The newest version is preselected, so the restore button is enabled at once whenever any
        // archive exists.
        if (list.Rows.Count > 0) list.Sel.Add(list.Rows[0]);

        // Fm is set last: Body skips drawing and layout while it is null, so nothing runs against
        // half-built controls.
        b.Fm = this;
        Controls.Add(b);
        KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
        RefreshBody();
    }

    /// <summary>
    /// Null unless exactly one row is selected.
    /// </summary>
    BVersion Chosen { get { return list.Sel.Count == 1 ? (BVersion)list.Selected()[0].Tag : null; } }

    void RefreshBody()
    {
        cHome.Sel = !toDir; cDir.Sel = toDir;
        bOk.Enabled = Chosen != null;      // папка для «В папку…» выбрана всегда: без неё чип не включается
        b.Invalidate();
    }

    void LayoutBody(float w)
    {
        list.Bounds = new RectangleF(28, 112, w - 56, 252);
        list.Clamp();
        cHome.Bounds = new RectangleF(28, 406, cHome.Width(), 32);
        cDir.Bounds = new RectangleF(cHome.Bounds.Right + 8, 406, cDir.Width(), 32);
        float ow = bOk.Width(44), cw = bCancel.Width(44);
        bOk.Bounds = new RectangleF(w - 28 - ow, 484, ow, 44);
        bCancel.Bounds = new RectangleF(bOk.Bounds.X - 10 - cw, 484, cw, 44);
    }

    void DrawBody(Graphics g)
    {
        float w = b.LW;
        Th.Radial(g, new PointF(50, 48), 110, Th.Green, 46);
        Th.IconCircle(g, new RectangleF(28, 24, 46, 46), "\uE7A7", Th.Green, Th.Cyan);
        Th.Str(g, "Восстановить из копии", Th.B(20), Th.Text, new RectangleF(88, 22, w - 116, 30), 0);
        Th.Str(g, t.Name, Th.F(13), Th.Sub, new RectangleF(88, 52, w - 116, 20), 0);

        Inputs.Label(g, "ВЕРСИЯ", 30, 92);
        Inputs.Label(g, "КУДА ВОССТАНОВИТЬ", 30, 386);

        // Под чипами: куда именно лягут файлы
        if (toDir) Th.Str(g, dir, Th.F(12.5f), Th.Text, new RectangleF(30, 446, w - 60, 18), 3);
        else Th.Str(g, "Файлы вернутся в папки, откуда их копировали", Th.F(12.5f), Th.Sub, new RectangleF(30, 446, w - 60, 18), 0);
    }

    void Done()
    {
        var v = Chosen;
        // Only restoring over the original files asks for confirmation; restoring into a chosen
        // folder does not. v is non-null because the button is enabled only when Chosen is.
        if (!toDir && !Dialog.Ask(this, "Восстановить на место?",
            "Файлы в исходных папках будут заменены версией от " + v.Date.ToString("dd.MM.yyyy HH:mm:ss", Th.Ru) + ".",
            "Восстановить", "Отмена", 2)) return;
        // ver is assigned only here, and Pick treats it as the sign of success.
        ver = v;
        Close();
    }

    // ===== Тело диалога =====
    class Body : Canvas
    {
        public RestoreForm Fm;
        protected override bool DragZone(PointF p) { return p.Y < 76; }
        protected override void PaintBgExtra(Graphics g)
        {
            using (var pen = new Pen(Th.A(Th.Cyan, 110), Math.Max(1f, Th.S)))
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
        protected override void Draw(Graphics g) { if (Fm != null) Fm.DrawBody(g); }
        public override void DoLayout(float w, float h) { if (Fm != null) Fm.LayoutBody(w); }
    }
}
