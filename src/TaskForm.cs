/*
 * A modal editor for one backup task: it edits a BTask in place and reports how it was closed.
 * Chips, buttons and the toggle write straight into the task and then call RefreshBody, which
 * copies task state back into the widgets, lays them out and repaints. The nested Body canvas
 * hands painting and layout to DrawBody and LayoutBody through its Fm field. The text fields reach
 * the task only in Done, after validation and the same-disk check, which then set result. Preview
 * renders the same body to a bitmap without showing the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

public class TaskForm : Form
{
    static string Docs { get { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); } }
    static string Desk { get { return Environment.GetFolderPath(Environment.SpecialFolder.Desktop); } }
    static string Pics { get { return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures); } }
    /// <summary>
    /// Built by hand from the profile folder, so the folder may be absent; ToggleSrc checks for it
    /// before adding.
    /// </summary>
    static string Down { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"); } }

    /// <summary>
    /// Стартовые значения.
    /// </summary>
    public static BTask Defaults()
    {
        var t = new BTask { Name = "Мои документы" };
        // Documents is added without an existence check, unlike the desktop on the next line.
        t.Src.Add(Docs);
        if (Directory.Exists(Desk)) t.Src.Add(Desk);
        var sys = Path.GetPathRoot(Sys.Win);
        // Picks a ready fixed or removable drive other than the system root, taking the one with
        // the most free space; any drive that throws while being queried is skipped.
        var d = DriveInfo.GetDrives()
            .Where(x => { try { return x.IsReady && (x.DriveType == DriveType.Fixed || x.DriveType == DriveType.Removable) && !x.Name.Equals(sys, StringComparison.OrdinalIgnoreCase); } catch { return false; } })
            .OrderByDescending(x => x.AvailableFreeSpace)
            .FirstOrDefault();
        // When no other drive qualifies, the destination stays empty and the hint under the field
        // shows the advice text.
        t.Dest = d != null ? Path.Combine(d.RootDirectory.FullName, "Brain Shield Backup") : "";
        // Schedule 1 is the daily-at-a-time option (chip s1).
        t.Sched = 1;
        return t;
    }

    /// <summary>
    /// Index-aligned with keepC: chip i selects KeepVals[i] versions.
    /// </summary>
    static readonly int[] KeepVals = { 3, 5, 10, 30 };

    readonly BTask t;
    readonly bool isNew;
    /// <summary>
    /// 0 when the dialog is closed without saving; Done sets 1 for save or 2 for save and run.
    /// </summary>
    int result = 0;
    readonly Body b;
    readonly TextBox name, dest, time, hours;
    readonly ListW src;
    readonly Chip[] keepC;
    readonly Chip cDocs, cDesk, cPics, cDown, tCopy, tSync, s0, s1, s2, s3;
    readonly Btn bAdd, bDel, bPick, bSave, bRun, bCancel;
    readonly Toggle opt;

    // ===== Предпросмотр =====
    public static Bitmap Preview(BTask t)
    {
        // Passes true for isNew, so the snapshot's header always reads as a new task.
        var f = new TaskForm(t, true);
        f.CreateControl();          // конструктор сам соберёт список: реальные строки видны на снимке
        f.b.CreateControl();
        var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height);
        f.b.DrawToBitmap(bmp, new Rectangle(0, 0, f.b.Width, f.b.Height));
        f.Dispose();
        return bmp;
    }

    // ===== Диалог =====
    public static int Edit(IWin32Window owner, BTask t, bool isNew)
    {
        // Source list, type, schedule, keep count and the option flag change on t as soon as they
        // are clicked, so a cancelled dialog (result 0) still leaves those changes on the caller's
        // task.
        using (var f = new TaskForm(t, isNew)) { f.ShowDialog(owner); return f.result; }
    }

    // Тень под окном
    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ClassStyle |= 0x20000; return cp; }
    }

    TaskForm(BTask task, bool isNew)
    {
        t = task;
        this.isNew = isNew;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        KeyPreview = true;
        BackColor = Th.Bg1;
        ClientSize = new Size(MainForm.Sc(660), MainForm.Sc(788));
        Text = "Задание резервного копирования";

        b = new Body { Dock = DockStyle.Fill };

        name = Inputs.Make(b, "Например: Документы и фото");
        name.Text = t.Name;

        dest = Inputs.Make(b, "Папка на другом диске или флешке");
        dest.Text = t.Dest;
        // Repaints so the destination hint from DestInfo follows the typed path.
        dest.TextChanged += delegate { b.Invalidate(); };

        time = Inputs.Make(b, "20:00");
        time.Text = t.Time;
        hours = Inputs.Make(b, "6");
        hours.Text = t.Hours.ToString();

        cDocs = b.Add(new Chip("Документы", delegate { ToggleSrc(Docs); }));
        cDesk = b.Add(new Chip("Рабочий стол", delegate { ToggleSrc(Desk); }));
        cPics = b.Add(new Chip("Изображения", delegate { ToggleSrc(Pics); }));
        cDown = b.Add(new Chip("Загрузки", delegate { ToggleSrc(Down); }));
        bAdd = b.Add(new Btn("\uE710", "Папка…", 1, delegate
        {
            using (var d = new FolderBrowserDialog())
            {
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    // A path already in the list, compared case-insensitively, is not added a
                    // second time.
                    if (!t.Src.Contains(d.SelectedPath, StringComparer.OrdinalIgnoreCase)) t.Src.Add(d.SelectedPath);
                    RefreshBody();
                }
            }
        }));
        bDel = b.Add(new Btn("\uE711", "Убрать", 1, delegate
        {
            // Each row's Tag holds its source path, set in RefreshBody.
            foreach (var r in src.Selected()) t.Src.Remove((string)r.Tag);
            RefreshBody();
        }));
        src = b.Add(new ListW { RowH = 46, Gap = 6, PathSub = true });
        src.EmptyTitle = "Папки не выбраны"; src.EmptyGlyph = "\uED25";
        src.EmptySub = "Отметьте Документы, Рабочий стол… или добавьте свою папку";
        // Opening a row removes that folder from the sources.
        src.OnOpen = delegate(Row r) { t.Src.Remove((string)r.Tag); RefreshBody(); };
        bPick = b.Add(new Btn("\uED25", "Выбрать…", 1, delegate
        {
            using (var d = new FolderBrowserDialog { Description = "Куда сохранять резервные копии" })
            {
                if (d.ShowDialog(this) == DialogResult.OK) dest.Text = d.SelectedPath;
            }
        }));

        tCopy = b.Add(new Chip("Копия с версиями", delegate { t.Type = 0; RefreshBody(); }));
        tSync = b.Add(new Chip("Синхронизация (зеркало)", delegate { t.Type = BType.Mirror; RefreshBody(); }));
        s0 = b.Add(new Chip("Вручную", delegate { SetSched(0); }));
        s1 = b.Add(new Chip("Каждый день в", delegate { SetSched(1); }));
        s2 = b.Add(new Chip("Каждые … ч", delegate { SetSched(2); }));
        s3 = b.Add(new Chip("При запуске", delegate { SetSched(3); }));

        // Each chip's handler captures its own value v from KeepVals.
        keepC = KeepVals.Select(v => b.Add(new Chip(v.ToString(), delegate { t.Keep = v; RefreshBody(); }))).ToArray();

        opt = b.Add(new Toggle("\uE81E", "", "", delegate(bool on)
        {
            // A single toggle serves both types: incremental mode for versioned copy (Type 0),
            // deleting extras for mirror.
            if (t.Type == 0) t.Incremental = on; else t.MirrorDelete = on;
            RefreshBody();
        }));

        bSave = b.Add(new Btn(null, "Сохранить", 0, delegate { Done(1); }));
        bRun = b.Add(new Btn("\uE768", "Сохранить и запустить", 4, delegate { Done(2); }));
        bCancel = b.Add(new Btn(null, "Отмена", 1, delegate { Close(); }));

        // Set only after every widget exists; until then Body's Draw and DoLayout do nothing.
        b.Fm = this;
        Controls.Add(b);
        KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
        RefreshBody();
    }

    /// <summary>
    /// Removes the path if it is present in any letter case; otherwise adds it only if the folder
    /// exists, so a chip for a missing folder stays unselected.
    /// </summary>
    void ToggleSrc(string p)
    {
        var ex = t.Src.FirstOrDefault(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase));
        if (ex != null) t.Src.Remove(ex);
        else if (Directory.Exists(p)) t.Src.Add(p);
        RefreshBody();
    }

    void SetSched(int s) { t.Sched = s; RefreshBody(); }

    void RefreshBody()
    {
        Func<string, bool> has = p => t.Src.Any(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase));
        cDocs.Sel = has(Docs); cDesk.Sel = has(Desk); cPics.Sel = has(Pics); cDown.Sel = has(Down);

        // Rebuilds every row from t.Src on each refresh.
        src.Set(t.Src.Select(s => new Row { Title = Backup.RootName(s), Sub = s, Tag = s, Col = Th.Cyan, Glyph = "\uED25" }));

        tCopy.Sel = t.Type == 0; tSync.Sel = t.Type == BType.Mirror;
        s0.Sel = t.Sched == 0; s1.Sel = t.Sched == 1; s2.Sel = t.Sched == 2; s3.Sel = t.Sched == 3;
        // Only the field that belongs to the chosen schedule is shown: the time for daily, the
        // hours for interval.
        time.Visible = t.Sched == 1;
        hours.Visible = t.Sched == 2;
        for (int i = 0; i < keepC.Length; i++)
        {
            keepC[i].Sel = KeepVals[i] == t.Keep;
            // Retention chips apply only to versioned copies and are hidden for mirror.
            keepC[i].Visible = t.Type == 0;
        }
        if (t.Type == 0) { opt.Title = "Только изменения"; opt.Sub = "Потом копируются только новые и изменённые файлы"; opt.On = t.Incremental; }
        else { opt.Title = "Удалять лишнее в копии"; opt.Sub = "Удалённое в исходной папке удаляется и из копии"; opt.On = t.MirrorDelete; }

        // Layout is skipped while the body still has no width; Body.DoLayout runs it once sized.
        if (b.Width > 0) LayoutBody(b.LW);
        b.Invalidate();
    }

    /// <summary>
    /// Fixed unscaled coordinates shared by LayoutBody and DrawBody, so the field and its drawn
    /// frame stay aligned.
    /// </summary>
    RectangleF NameF { get { return new RectangleF(28, 106, 604, 42); } }
    RectangleF DestF { get { return new RectangleF(28, 420, 472, 42); } }
    RectangleF TimeF { get { return new RectangleF(s2 == null ? 0 : (t.Sched == 1 ? s1.Bounds.Right : s2.Bounds.Right) + 10, 572, 84, 38); } }

    /// <summary>
    /// Lays out the rows top to bottom at fixed Y values; w only right-aligns the buttons and
    /// stretches the list.
    /// </summary>
    void LayoutBody(float w)
    {
        Inputs.Place(name, NameF, 14);
        float x = 28, y = 186;
        foreach (var c in new[] { cDocs, cDesk, cPics, cDown })
        {
            c.Bounds = new RectangleF(x, y, c.Width(), 32);
            x = c.Bounds.Right + 8;
        }
        float dw = bDel.Width(30);
        bDel.Bounds = new RectangleF(w - 28 - dw, 150, dw, 30);
        float aw = bAdd.Width(30);
        // The add button sits left of the remove button with an 8-pixel gap.
        bAdd.Bounds = new RectangleF(bDel.Bounds.X - 8 - aw, 150, aw, 30);
        src.Bounds = new RectangleF(28, 228, w - 56, 154);
        // Called after the list's bounds change.
        src.Clamp();
        Inputs.Place(dest, DestF, 14);
        bPick.Bounds = new RectangleF(w - 28 - 122, 420, 122, 42);
        tCopy.Bounds = new RectangleF(28, 510, tCopy.Width(), 32);
        tSync.Bounds = new RectangleF(tCopy.Bounds.Right + 8, 510, tSync.Width(), 32);
        x = 28;
        foreach (var c in new[] { s0, s1, s2, s3 })
        {
            c.Bounds = new RectangleF(x, 575, c.Width(), 32);
            x = c.Bounds.Right + 8;
        }
        if (t.Sched == 1 || t.Sched == 2)
        {
            var nxt = t.Sched == 1 ? s1 : s2;
            // Opens room for the input after the chosen chip: chips to its right shift by 94, the
            // 86-wide field plus an 8 gap. With daily chosen, s2 and s3 move right and the time
            // field starts at s1.Right + 8.
            foreach (var c in new[] { s0, s1, s2, s3 }) if (c.Bounds.X > nxt.Bounds.X) c.Bounds.X += 94;
            Inputs.Place(t.Sched == 1 ? time : hours, new RectangleF(nxt.Bounds.Right + 8, 572, 86, 38), 12);
        }
        // For copy type the toggle stops at 432 so the retention chips, starting at 448, fit
        // beside it.
        opt.Bounds = new RectangleF(28, 628, t.Type == 0 ? 404 : w - 56, 78);
        x = 448;
        foreach (var c in keepC)
        {
            // Chips 42 wide with a step of 47: X is 448, 495, 542 and 589.
            c.Bounds = new RectangleF(x, 662, 42, 32);
            x += 47;
        }
        float sw = bSave.Width(44), rw = bRun.Width(44), cw = bCancel.Width(44);
        bRun.Bounds = new RectangleF(w - 28 - rw, 722, rw, 44);
        // Save sits left of Save-and-run; Cancel is pinned to the left edge.
        bSave.Bounds = new RectangleF(bRun.Bounds.X - 10 - sw, 722, sw, 44);
        bCancel.Bounds = new RectangleF(28, 722, cw, 44);
    }

    void DrawBody(Graphics g)
    {
        Th.Radial(g, new PointF(50, 48), 110, Th.Green, 46);
        Th.IconCircle(g, new RectangleF(28, 24, 46, 46), "\uE81E", Th.Green, Th.Cyan);
        Th.Str(g, isNew ? "Новое задание" : "Изменить задание", Th.B(20), Th.Text, new RectangleF(88, 34, 500, 30), 0);

        Inputs.Label(g, "НАЗВАНИЕ", 30, 86);
        Inputs.Draw(g, NameF, name, null);

        Inputs.Label(g, "ЧТО КОПИРОВАТЬ", 30, 166);
        Inputs.Label(g, "КУДА СОХРАНЯТЬ", 30, 400);
        Inputs.Draw(g, DestF, dest, null);

        // Подсказка под папкой назначения, цветом указывает риск
        var d = DestInfo();
        // A leading "!" in DestInfo's text marks a warning; it is stripped and the text drawn in a
        // warning colour.
        bool warn = d.StartsWith("!");
        Th.Str(g, warn ? d.Substring(1) : d, Th.F(12.5f), warn ? Th.Gold : Th.Sub,
            new RectangleF(30, 466, 600, 18), 0);

        Inputs.Label(g, "ТИП", 30, 490);
        Inputs.Label(g, "РАСПИСАНИЕ", 30, 555);
        if (t.Sched == 1 || t.Sched == 2)
        {
            var c = t.Sched == 1 ? s1 : s2;
            // Uses the same rectangle that LayoutBody gave the visible input.
            Inputs.Draw(g, new RectangleF(c.Bounds.Right + 8, 572, 86, 38), t.Sched == 1 ? time : hours, null);
        }
        if (t.Type == 0) Inputs.Label(g, "ХРАНИТЬ ВЕРСИЙ", 450, 636);
    }

    /// <summary>
    /// Builds the hint under the destination field. Empty gives advice; a drive that is not ready,
    /// or a destination on the same root as any source, yields a "!" warning; any exception from
    /// path parsing gives the invalid-path warning. Example: "D:\Backup" gives root "D:\", shown as
    /// "D:".
    /// </summary>
    string DestInfo()
    {
        try
        {
            string p = dest.Text.Trim();
            if (p == "") return "Лучше всего — внешний диск или флешка: копия переживёт поломку компьютера";
            string root = Path.GetPathRoot(Path.GetFullPath(p));
            var di = new DriveInfo(root);
            if (!di.IsReady) return "!Диск " + root + " не подключён";
            // Sources are resolved to full paths before their roots are compared,
            // case-insensitively.
            bool same = t.Src.Any(s => string.Equals(Path.GetPathRoot(Path.GetFullPath(s)), root, StringComparison.OrdinalIgnoreCase));
            return (same ? "!Тот же диск, что и копируемые папки: при поломке диска пропадёт и копия · " : "") + "Свободно " + Sys.Size(di.AvailableFreeSpace) + " на диске " + root.TrimEnd('\\');
        }
        catch { return "!Неверный путь"; }
    }

    /// <summary>
    /// Order matters: copy the text fields into the task, validate, confirm a same-disk
    /// destination, create the folder, then set result. Any failure returns early and keeps the
    /// dialog open.
    /// </summary>
    void Done(int r)
    {
        t.Name = name.Text.Trim(); t.Dest = dest.Text.Trim(); t.Time = time.Text.Trim();
        // Text that is not an integer leaves the previous Hours value.
        int h; if (int.TryParse(hours.Text.Trim(), out h)) t.Hours = h;
        string bad = Backup.Validate(t);
        if (bad != null) { Dialog.Warn(this, "Проверьте задание", bad); return; }
        // Detects the same-disk case by the text prefix from DestInfo, so changing that wording
        // there breaks this check.
        if (DestInfo().StartsWith("!Тот же диск") && !Dialog.Ask(this, "Копия на том же диске", "Если диск сломается, пропадут и файлы, и копия. Лучше выбрать флешку, внешний или другой диск.\n\nВсё равно сохранить так?", "Сохранить", "Выбрать другой", 2))
            return;
        // The error message from the failed folder creation is shown and the dialog stays open.
        try { Directory.CreateDirectory(t.Dest); } catch (Exception e) { Dialog.Warn(this, "Папка недоступна", e.Message); return; }
        // Set before Close so Edit returns it.
        result = r; Close();
    }

    // ===== Тело диалога =====
    class Body : Canvas
    {
        public TaskForm Fm;
        /// <summary>
        /// The top 76 pixels act as the drag area of the borderless window.
        /// </summary>
        protected override bool DragZone(PointF p) { return p.Y < 76; }
        protected override void PaintBgExtra(Graphics g)
        {
            // The outline is drawn at least one pixel wide.
            using (var pen = new Pen(Th.A(Th.Cyan, 110), Math.Max(1f, Th.S)))
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
        protected override void Draw(Graphics g) { if (Fm != null) Fm.DrawBody(g); }
        public override void DoLayout(float w, float h) { if (Fm != null) Fm.LayoutBody(w); }
    }
}
