/*
 * Shows backup tasks from BTask.All as list rows beside a summary ring and headline, and passes
 * button actions to the host form F. Fill rebuilds the rows while keeping the selection (by task
 * Id) and the scroll position. It also recomputes the ring, headline and status text that Draw
 * paints, and it runs on show and after every edit or deletion. Run, restore and verify all call
 * F.RunBackupJob with modes 0, 1 and 2. The system image and rollback buttons start external
 * Windows tools.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

// Backup: create tasks, see their status, run / verify / restore / cancel,
// system image, restore point and system rollback.
public class BackupPage : Page {
    /// <summary>
    /// Fill sets State: 3 while any job runs, 2 if a task failed, 1 with no tasks, 0 otherwise.
    /// </summary>
    public readonly Ring R = new Ring { ShowText = true };
    readonly Btn New, RestoreB, Image, Point, Rollback, RunB, VerifyB, EditB, DelB;
    readonly ListW List = new ListW { RowH = 78, PathSub = false };
    List<BTask> tasks = new List<BTask>();
    /// <summary>
    /// Fill computes these and Draw only paints them, so they stay stale until Fill runs again.
    /// </summary>
    string head = "", status = "";

    public BackupPage(MainForm f) : base(f) {
        Title = "Резервные копии";
        Sub = "Копии важных папок по расписанию, синхронизация, образ системы и точки восстановления";
        Add(R);
        New = Add(new Btn("\uE710", "Новое задание", 0, () => { Edit(null); }));
        RestoreB = Add(new Btn("\uE7A7", "Восстановить", 4, () => { RestoreSel(); }));
        Image = Add(new Btn("\uEDA2", "Образ системы", 1, () => { SysImage(); }));
        Point = Add(new Btn("\uE81C", "Точка восстановления", 1, () => { F.MakeRestorePoint(); }));
        Rollback = Add(new Btn("\uE7A7", "Откат системы", 1, () => { Launch("rstrui.exe"); }));
        RunB = Add(new Btn("\uE768", "Запустить", 0, () => { RunSel(); }));
        VerifyB = Add(new Btn("\uE73E", "Проверить", 1, () => { var t = Sel(); if (t != null) F.RunBackupJob(t, 2); }));
        EditB = Add(new Btn("\uE713", "Изменить", 1, () => { var t = Sel(); if (t != null) Edit(t); }));
        DelB = Add(new Btn("\uE74D", "", 3, () => { DeleteSel(); }));
        Add(List);
        List.EmptyTitle = "Заданий пока нет";
        List.EmptyGlyph = "\uE81E";
        List.EmptySub = "Нажмите «Новое задание»: выберите папки (Документы, Рабочий стол, Фото) и куда сохранять — лучше на флешку или другой диск.";
        // Every row's Tag holds its BTask, and Fill and Sel rely on that when they cast.
        List.OnOpen = (r) => { Edit((BTask)r.Tag); };
    }

    /// <summary>
    /// The ring and upper buttons use fixed coordinates. The action row is placed right to left:
    /// DelB starts 74 px from the right edge, and each next button is measured for height 38 and
    /// set 10 px to the left of the previous one. With w = 1000, DelB.X is 926.
    /// </summary>
    public override void DoLayout(float w, float h) {
        base.DoLayout(w, h);
        R.Bounds = new System.Drawing.RectangleF(24, 86, 236, 236);
        float x = 282, y1 = 214, y2 = 272, gap = 12;
        New.Place(x, y1, 46);
        RestoreB.Place(New.Bounds.Right + gap, y1, 46);
        Image.Place(x, y2, 40);
        Point.Place(Image.Bounds.Right + 10, y2, 40);
        Rollback.Place(Point.Bounds.Right + 10, y2, 40);
        float ay = 334, ah = 38;
        DelB.Bounds = new System.Drawing.RectangleF(w - 36 - 38, ay, 38, ah);
        float ew = EditB.Width(ah);
        EditB.Bounds = new System.Drawing.RectangleF(DelB.Bounds.X - 10 - ew, ay, ew, ah);
        float vw = VerifyB.Width(ah);
        VerifyB.Bounds = new System.Drawing.RectangleF(EditB.Bounds.X - 10 - vw, ay, vw, ah);
        float rw = RunB.Width(ah);
        RunB.Bounds = new System.Drawing.RectangleF(VerifyB.Bounds.X - 10 - rw, ay, rw, ah);
        List.Bounds = new System.Drawing.RectangleF(36, 386, w - 72, h - 386 - 24);
        List.Clamp();
    }

    protected override void Draw(System.Drawing.Graphics g) {
        base.Draw(g);
        // The text column starts right of the 236-px ring and ends 40 px before the layout width.
        float hx = 284, hw = LW - hx - 40;
        Th.Str(g, F.AnyJob ? "ИДЁТ РАБОТА" : "РЕЗЕРВНОЕ КОПИРОВАНИЕ", Th.B(12), Th.Green, new System.Drawing.RectangleF(hx, 108, hw, 18));
        Th.Str(g, head, Th.B(26), Th.Text, new System.Drawing.RectangleF(hx - 1, 126, hw, 38));
        Th.Str(g, status, Th.F(13.5f), Th.Sub, new System.Drawing.RectangleF(hx, 166, hw, 40), 4);
        Th.Str(g, "ЗАДАНИЯ", Th.B(12), Th.Cyan, new System.Drawing.RectangleF(38, 344, 200, 18));
    }

    public override void OnShow() { Fill(); }

    /// <summary>
    /// Spans are truncated. 90 minutes gives TotalHours 1.5, so the result is "1 ч назад". Anything
    /// under two minutes, including a future time, reads as "только что".
    /// </summary>
    static string Ago(DateTime d) {
        TimeSpan s = DateTime.Now - d;
        if (s.TotalMinutes < 2) return "только что";
        if (s.TotalHours < 1) return (int)s.TotalMinutes + " мин назад";
        if (s.TotalDays < 1) return (int)s.TotalHours + " ч назад";
        return (int)s.TotalDays + " дн назад";
    }

    public void Fill() {
        tasks = BTask.All();
        // Selection is saved as task Ids, because List.Set replaces the rows and old Row objects
        // will not match. The Ids are matched again further down.
        var sel = List.Selected().Select(r => ((BTask)r.Tag).Id).ToList();
        float sc = List.Scroll;
        var rows = new List<Row>();
        foreach (BTask t in tasks) {
            BProgress pr = F.JobOf(t.Id);
            // Only Type 0 tasks count versions, and mirror tasks show a sync pill instead.
            int cnt = t.Type == 0 ? Backup.Versions(t).Count : 0;
            // The note picks the first case that applies. A running job shows its progress, with
            // Bytes read atomically as a 64-bit value. A task with both LastRun and LastTry at
            // MinValue is treated as never run. Otherwise the note shows the last success or
            // failure time, the result and the schedule.
            string note = pr != null ? pr.What + ": " + Th.N(pr.Files) + " файл. · " + Sys.Size(System.Threading.Interlocked.Read(ref pr.Bytes)) + " · " + Path.GetFileName(pr.Current)
                : t.LastRun == DateTime.MinValue && t.LastTry == DateTime.MinValue ? "Ещё не запускалось · " + t.SchedText()
                : (t.LastOk ? "Последняя: " + t.LastRun.ToString("dd.MM HH:mm") : "Ошибка " + t.LastTry.ToString("dd.MM HH:mm")) + " · " + t.LastResult + " · " + t.SchedText();
            // Colour order: cyan while running, red after a failure, violet if never run, green
            // otherwise.
            rows.Add(new Row {
                Title = t.Name,
                Sub = t.SrcText() + "  →  " + t.Dest,
                Note = note,
                Tag = t,
                Glyph = t.Type == BType.Mirror ? "\uE895" : "\uE81E",
                Pill = pr != null ? "Идёт…" : t.Type == BType.Mirror ? "Синхронизация" : cnt + " " + Plural(cnt, "версия", "версии", "версий"),
                Col = pr != null ? Th.Cyan : !t.LastOk ? Th.Red : t.LastRun == DateTime.MinValue ? Th.Violet : Th.Green
            });
        }
        List.Set(rows);
        List.Scroll = sc;
        List.Clamp();
        foreach (Row r in List.Rows) if (sel.Contains(((BTask)r.Tag).Id)) List.Sel.Add(r);
        // If no saved Id survives, the first row is selected so the action buttons stay usable.
        if (List.Sel.Count == 0 && List.Rows.Count > 0) List.Sel.Add(List.Rows[0]);
        // summary
        var ok = tasks.Where(t => t.LastOk && t.LastRun > DateTime.MinValue).ToList();
        int bad = tasks.Count(t => !t.LastOk);
        if (F.AnyJob) { R.State = 3; R.Big = "…"; R.Small = "идёт копирование"; }
        else { R.State = bad > 0 ? 2 : (tasks.Count == 0 ? 1 : 0); R.Big = tasks.Count.ToString(); R.Small = Plural(tasks.Count, "задание", "задания", "заданий"); }
        head = F.AnyJob ? "Копирую…"
            : ok.Count > 0 ? "Последняя копия " + Ago(ok.Max(t => t.LastRun))
            : tasks.Count == 0 ? "Копий ещё нет" : "Копии ещё не делались";
        status = bad > 0 ? "Не удалось: " + string.Join(", ", tasks.Where(t => !t.LastOk).Select(t => "«" + t.Name + "»")) + " — откройте задание, чтобы увидеть причину."
            : tasks.Count == 0 ? "Создайте задание: что копировать, куда и как часто. Копии по расписанию делаются, пока Brain Shield работает в трее."
            : "Заданий: " + tasks.Count + ". По расписанию: " + tasks.Count(t => t.Sched > 0) + ". Всего в архивах: " + Sys.Size(tasks.Sum(t => t.Type == 0 ? Backup.Versions(t).Sum(v => v.Size) : 0)) + ".";
        bool any = List.Sel.Count > 0;
        // All selection-dependent buttons share one flag, while New and the system buttons stay
        // enabled.
        RunB.Enabled = VerifyB.Enabled = EditB.Enabled = DelB.Enabled = RestoreB.Enabled = any;
        F.BackupSummary(tasks);
        Invalidate();
    }

    /// <summary>
    /// This returns the first selected task. With none selected it shows a hint and returns null,
    /// and every caller then stops.
    /// </summary>
    BTask Sel() {
        var s = List.Selected();
        if (s.Count == 0) { Dialog.Info(F, "Выберите задание", "Щёлкните задание в списке."); return null; }
        return (BTask)s[0].Tag;
    }

    /// <summary>
    /// A null task means a new one built from defaults. Any non-zero result saves the task, logs it
    /// and refreshes the list, and result 2 also starts a run.
    /// </summary>
    void Edit(BTask t) {
        bool isNew = t == null;
        t = t ?? TaskForm.Defaults();
        int r = TaskForm.Edit(F, t, isNew);
        if (r == 0) { Fill(); return; }   // «Отмена»: в списке снова задание, как оно сохранено
        t.Save();
        Log.Write("Копия «" + t.Name + "»: задание " + (isNew ? "создано" : "изменено") + " (" + t.SchedText() + ")");
        Fill();
        if (r == 2) F.RunBackupJob(t, 0);
    }

    void RunSel() {
        BTask t = Sel();
        if (t == null) return;
        // A task with an active job is cancelled instead of being run a second time.
        if (F.JobOf(t.Id) != null) { F.CancelJob(t.Id); return; }
        F.RunBackupJob(t, 0);
    }

    void DeleteSel() {
        BTask t = Sel();
        if (t == null) return;
        // Only the task is removed; its archives in t.Folder stay on disk.
        if (!Dialog.Ask(F, "Удалить задание?",
            "«" + t.Name + "» больше не будет запускаться.\n\nСами архивы останутся в папке:\n" + t.Folder + "\nих можно удалить вручную.",
            "Удалить", "Отмена", 3)) return;
        t.Remove();
        Log.Write("Копия «" + t.Name + "»: задание удалено");
        Fill();
    }

    void RestoreSel() {
        BTask t = Sel();
        if (t == null) return;
        // A mirror task has no versions, so restoring just opens its destination folder. Other
        // tasks pick a version and a target folder, then run in mode 1.
        if (t.Type == BType.Mirror) {
            if (Directory.Exists(t.Dest)) Process.Start("explorer.exe", "\"" + t.Dest + "\"");
            else Dialog.Warn(F, "Папка недоступна", t.Dest);
            return;
        }
        BVersion v; string to;
        if (RestoreForm.Pick(F, t, out v, out to)) F.RunBackupJob(t, 1, v, to);
    }

    void SysImage() {
        // This is the Windows drive root without its separator, so "C:\" becomes "C:". Drives
        // whose names start with it are skipped, as are drives that are not ready, not fixed or
        // removable, or that throw when queried.
        string sys = Path.GetPathRoot(Sys.Win).TrimEnd(Path.DirectorySeparatorChar);
        var drives = DriveInfo.GetDrives()
            .Where(d => { try { return d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable) && !d.Name.StartsWith(sys, StringComparison.OrdinalIgnoreCase); } catch { return false; } })
            .OrderByDescending(d => d.AvailableFreeSpace).ToList();
        if (drives.Count == 0) {
            Dialog.Info(F, "Нужен второй диск", "Образ системы сохраняется на другой диск. Подключите внешний диск или флешку (от 64 ГБ) и нажмите ещё раз.\n\nСовет: пока можно создать «Точку восстановления» — она поможет откатить настройки и драйверы.");
            return;
        }
        // Drives are sorted by free space, so the target is the one with the most room.
        DriveInfo target = drives[0];
        if (!Dialog.Ask(F, "Создать образ системы?",
            "Полный образ диска " + sys + " со всеми системными разделами будет сохранён на диск " + target.Name + " (свободно " + Sys.Size(target.AvailableFreeSpace) + ").\n\nЭто штатная архивация Windows (wbadmin): обычно 20–60 минут, ход работы покажет отдельное окно. Вернуть систему из образа можно через среду восстановления: Параметры → Обновление и безопасность → Восстановление → Особые варианты загрузки.\n\nWindows попросит разрешение администратора.",
            "Создать образ", "Отмена", 0)) return;
        try {
            // The target name loses its backslash, giving "-backupTarget:D:" for "D:\". /k keeps
            // the console open after wbadmin ends. The runas verb needs UseShellExecute and asks
            // for elevation, and declining throws into the catch below.
            var psi = new ProcessStartInfo("cmd.exe", "/k wbadmin start backup -backupTarget:" + target.Name.TrimEnd('\\') + " -include:" + sys + " -allCritical -quiet");
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            Process.Start(psi);
            Log.Write("Копия: запущено создание образа системы на " + target.Name);
        } catch (Exception e) { Dialog.Warn(F, "Отменено", e.Message); }
    }

    /// <summary>
    /// Shell execute lets a bare program name resolve. Any failure is shown in a dialog instead of
    /// being thrown.
    /// </summary>
    void Launch(string what) {
        try { Process.Start(new ProcessStartInfo(what) { UseShellExecute = true }); }
        catch (Exception e) { Dialog.Warn(F, "Не получилось", e.Message); }
    }
}
