/*
 * Main window that hosts the sidebar and twelve pages and runs the work behind them: file scans,
 * folder guarding, signature updates, backup jobs and elevated helpers. Long work runs on a
 * background Thread or the thread pool and comes back through Ui, which posts to the window
 * thread. That is why the constructor forces a window handle even when the form starts hidden.
 * UpdateState derives the home and sidebar status from four inputs: whether a scan runs, the rows
 * left in the scan list, the guard switch and defOff. So each action that changes one of them
 * calls it afterwards. Backup jobs are tracked in jobs by task id, at most one per task, and the
 * sched timer starts due ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>Главное окно: боковая панель, двенадцать страниц, трей, проверки и копии по расписанию.</summary>
public class MainForm : Form
{
    /// <summary>
    /// When set, the window is built without a tray icon and without starting the schedule timer.
    /// </summary>
    public static bool Headless;
    /// <summary>
    /// Multiplies a design size by Th.S and truncates to int; the fixed sizes below go through it.
    /// </summary>
    public static int Sc(float v) { return (int)(v * Th.S); }

    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Text that SelfTest writes to a temporary file and expects the signature lists to rate
    /// Malicious.
    /// </summary>
    const string Eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    readonly Sidebar side;
    readonly Page[] pages;
    readonly HomePage HomeP;
    readonly ScanPage ScanP;
    readonly QuarPage QuarP;
    readonly BackupPage BackP;
    readonly SetPage SetP;
    readonly JournalPage JourP;
    public readonly DriversPage DrvP;
    public readonly MonitorPage MonP;
    readonly System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer { Interval = 30 };
    /// <summary>
    /// First tick comes after 3 seconds; the handler then raises the interval to one minute.
    /// </summary>
    readonly System.Windows.Forms.Timer sched = new System.Windows.Forms.Timer { Interval = 3000 };
    readonly NotifyIcon tray;
    /// <summary>
    /// Running backup jobs by task id. Locked because worker threads remove entries.
    /// </summary>
    readonly Dictionary<string, BProgress> jobs = new Dictionary<string, BProgress>();
    readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
    readonly HashSet<string> restored = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // возвращённые из карантина слежение не трогает
    /// <summary>
    /// allowShow gates SetVisibleCore. quitting lets a close exit instead of hiding to the tray.
    /// firstCheck marks the first schedule check. defOff holds the last Defender result.
    /// </summary>
    bool allowShow, quitting, firstCheck = true, defOff;
    /// <summary>
    /// cur is the index of the shown page, -1 until ShowPage runs.
    /// </summary>
    int cur = -1, ticks;
    // проверка
    volatile bool stopScan;
    /// <summary>
    /// True from Scan until its worker posts the finish; set only on the window thread.
    /// </summary>
    bool scanning;
    int scanned;
    /// <summary>
    /// Time text of the last finished scan, loaded from settings; empty means no scan yet.
    /// </summary>
    string scanWhat = "", lastScan = Settings.Get("lastscan", "");

    public MainForm(bool inTray, int startPage)
    {
        // Started in the tray, the form stays hidden until ShowWindow sets allowShow.
        allowShow = !inTray;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Th.Bg1;
        Text = "Brain Shield";
        // Setting ClientSize already raises OnSizeChanged before side exists, which is why
        // LayoutParts checks side for null.
        ClientSize = new Size(Sc(1280), Sc(800));
        MinimumSize = new Size(Sc(1100), Sc(720));

        side = new Sidebar(this);
        pages = new Page[] {
            HomeP = new HomePage(this), ScanP = new ScanPage(this), QuarP = new QuarPage(this), new AutoPage(this),
            new CleanPage(this), new SpeedPage(this), new AppsPage(this), DrvP = new DriversPage(this),
            BackP = new BackupPage(this), MonP = new MonitorPage(this), SetP = new SetPage(this), JourP = new JournalPage(this)
        };
        foreach (Page p in pages) { p.Visible = false; Controls.Add(p); }
        Controls.Add(side);
        LayoutParts();

        Icon = LogoIcon();
        // The tray icon exists only when started in the tray and not headless. A null tray makes
        // closing the window exit instead of hiding.
        if (inTray && !Headless)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Открыть Brain Shield", null, delegate { ShowWindow(); });
            menu.Items.Add("Быстрая проверка", null, delegate { if (!scanning) QuickOrStop(); });
            menu.Items.Add("Выход", null, delegate { quitting = true; Application.Exit(); });
            tray = new NotifyIcon { Icon = Icon, Text = "Brain Shield", ContextMenuStrip = menu, Visible = true };
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowWindow(); };
        }
        // Forces the handle now because the form may never be shown. Without a handle, the
        // InvokeRequired and BeginInvoke calls in Ui would not work for background callbacks.
        CreateHandle();

        // второй запуск просит показать окно
        try
        {
            // Named auto-reset event that another instance can signal. With executeOnlyOnce false
            // the wait re-arms after every signal, and the callback runs on a pool thread, hence
            // Ui.
            var ev = new EventWaitHandle(false, EventResetMode.AutoReset, "BrainShield.Show");
            ThreadPool.RegisterWaitForSingleObject(ev, delegate { Ui(ShowWindow); }, null, -1, false);
        }
        catch { }

        // Guard defaults to on when the setting is missing, and the watchers start right away when
        // it is on.
        SetP.Guard.On = HomeP.Guard.On = Settings.Get("guard", "1") == "1";
        if (HomeP.Guard.On) Watch(true);
        // The switch shows whether the Run value exists, not whether it points at this executable.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) SetP.Auto.On = k != null && k.GetValue("BrainShield") != null;
        SetP.DbText = "Записей в базе: " + Th.N(Engine.SignatureCount);
        BackupSummary(BTask.All());
        UpdateState();
        RefreshDefender();

        anim.Tick += delegate { Animate(); };
        anim.Start();
        // The interval is reset on every tick but only changes after the first. sched is not
        // started when headless, so scheduled backups do not run then.
        sched.Tick += delegate { sched.Interval = 60000; CheckSchedule(); };
        if (!Headless) sched.Start();
        // An out-of-range startPage is clamped to 0..11.
        ShowPage(Math.Max(0, Math.Min(pages.Length - 1, startPage)));
    }

    // ---------- окно ----------

    static Icon LogoIcon()
    {
        using (var b = new Bitmap(32, 32))
        {
            using (Graphics g = Graphics.FromImage(b)) { g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; Th.Logo(g, new RectangleF(3, 1, 26, 30)); }
            return Icon.FromHandle(b.GetHicon());
        }
    }

    /// <summary>
    /// Turns every attempt to show the form, including the one Application.Run makes, into hidden
    /// until allowShow is true.
    /// </summary>
    protected override void SetVisibleCore(bool value) { base.SetVisibleCore(allowShow && value); }

    void ShowWindow()
    {
        // allowShow must be set before Show, or SetVisibleCore would keep the form hidden.
        allowShow = true;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // With a tray icon, only a user close is turned into hiding. Exit and RestartAsAdmin set
        // quitting, and other close reasons such as shutdown go through.
        if (tray != null && !quitting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (tray != null) tray.Dispose();
        Watch(false);
        base.OnFormClosed(e);
    }

    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); LayoutParts(); }

    void LayoutParts()
    {
        if (side == null) return;
        // The sidebar is fixed at Sc(250) wide. Every page gets the same remaining area, and only
        // visibility differs.
        int sw = Sc(250);
        side.Bounds = new Rectangle(0, 0, sw, ClientSize.Height);
        foreach (Page p in pages) p.Bounds = new Rectangle(sw, 0, ClientSize.Width - sw, ClientSize.Height);
    }

    public void ShowPage(int i)
    {
        side.Select(i);
        for (int j = 0; j < pages.Length; j++) pages[j].Visible = j == i;
        cur = i;
        // OnShow runs after the page is visible and cur is updated.
        pages[i].OnShow();
    }

    /// <summary>
    /// Draws the sidebar and the current page, then each of their visible direct children, placed
    /// at the parent's position plus its own.
    /// </summary>
    public Bitmap Snapshot()
    {
        var bmp = new Bitmap(ClientSize.Width, ClientSize.Height);
        using (Graphics g = Graphics.FromImage(bmp))
            foreach (Control c in new Control[] { side, pages[cur] })
                foreach (Control k in new[] { c }.Concat(c.Controls.Cast<Control>().Where(x => x.Visible)))
                    using (var b = new Bitmap(k.Width, k.Height))
                    {
                        k.DrawToBitmap(b, new Rectangle(0, 0, k.Width, k.Height));
                        g.DrawImage(b, k == c ? c.Left : c.Left + k.Left, k == c ? c.Top : c.Top + k.Top);
                    }
        return bmp;
    }

    public void Ui(Action a)
    {
        // Callbacks arriving after dispose are dropped. BeginInvoke queues the action, so a worker
        // never waits for the window thread.
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(a); else a();
    }

    public void ShowDetails(Row r)
    {
        Dialog.Info(this, r.Title, r.Sub + (string.IsNullOrEmpty(r.Note) ? "" : "\n\n" + r.Note));
    }

    void Notify(string title, string text, bool bad)
    {
        // Shows a dialog while the window is visible, or a tray balloon when it is hidden. With no
        // tray and a hidden window, nothing is shown.
        if (Visible) { if (bad) Dialog.Warn(this, title, text); else Dialog.Info(this, title, text); }
        else if (tray != null) tray.ShowBalloonTip(8000, title, text, bad ? ToolTipIcon.Warning : ToolTipIcon.Info);
    }

    void Animate()
    {
        ticks++;
        if (!Visible) return;
        side.T += 0.03f; side.InvalidateDot();
        Page p = pages[cur];
        // Only these four pages own an animated ring; other pages give null.
        Ring r = p == HomeP ? HomeP.R : p is CleanPage ? ((CleanPage)p).R : p == DrvP ? DrvP.R : p == BackP ? BackP.R : null;
        if (r != null) { r.T += 0.03f; p.InvalidateW(r); }
        if (p == ScanP && ScanP.Prog.Active) { ScanP.Prog.T += 0.03f; p.InvalidateW(ScanP.Prog); }
        if (p == MonP) MonP.Tick();
        // Every 15 ticks, about 450 ms at 30 ms per tick, the backup list refreshes while any job
        // runs.
        if (p == BackP && AnyJob && ticks % 15 == 0) BackP.Fill();
    }

    /// <summary>Кольцо и тексты главной, строка состояния и значки боковой панели.</summary>
    void UpdateState()
    {
        // found is the number of rows still in the scan list, so quarantining or allowing rows
        // lowers it.
        int found = ScanP.List.Rows.Count;
        bool guard = HomeP.Guard.On;
        // The first matching case sets the ring state, in this priority: running scan 3, threats
        // 2, weakened protection 1, all clear 0.
        if (scanning)
        {
            HomeP.R.State = 3; HomeP.R.Big = Th.N(scanned); HomeP.R.Small = "файлов проверено";
            HomeP.Kicker = "ИДЁТ ПРОВЕРКА"; HomeP.KickerCol = Th.Cyan; HomeP.Head = scanWhat;
            HomeP.Detail = "Найдено: " + found + ". Работать можно как обычно — проверка идёт в фоне.";
        }
        else if (found > 0)
        {
            HomeP.R.State = 2; HomeP.Kicker = "НУЖНО ВНИМАНИЕ"; HomeP.KickerCol = Th.Red;
            HomeP.Head = "Найдено угроз: " + found;
            HomeP.Detail = "Откройте «Проверку»: отправьте файлы в карантин или отметьте безопасные.";
        }
        else if (!guard || defOff)
        {
            HomeP.R.State = 1; HomeP.Kicker = "ЗАЩИТА ОСЛАБЛЕНА"; HomeP.KickerCol = Th.Gold;
            HomeP.Head = !guard ? "Слежение выключено" : "Защитник выключен";
            HomeP.Detail = !guard ? "Новые файлы в «Загрузках» и на рабочем столе не проверяются. Включите слежение ниже."
                                  : "Включите Защитник Windows: он перехватывает запуск вирусов.";
        }
        else
        {
            HomeP.R.State = 0; HomeP.Kicker = "СОСТОЯНИЕ"; HomeP.KickerCol = Th.Green;
            HomeP.Head = "Компьютер защищён";
            HomeP.Detail = lastScan == "" ? "Проверок ещё не было — запустите быструю проверку." : "Последняя проверка " + lastScan + ": угроз не найдено.";
        }
        HomeP.Quick.Text = scanning ? "Остановить" : "Быстрая проверка";
        HomeP.SThreat.Value = found.ToString();
        HomeP.DoLayout(HomeP.LW, HomeP.LH);
        // A running scan counts as fine for the sidebar. The badge sits on item 1, the scan page's
        // index in pages.
        side.Ok = HomeP.R.State == 0 || HomeP.R.State == 3;
        side.Status = scanning ? "Идёт проверка…" : side.Ok ? "Защита активна" : "Нужно внимание";
        side.StatusSub = lastScan == "" ? "Проверок ещё не было" : "Проверка: " + lastScan;
        side.Items[1].Badge = found;
        HomeP.Invalidate(); side.Invalidate();
    }

    // ---------- проверка ----------

    public void QuickOrStop()
    {
        if (scanning) { StopScan(); return; }
        // Walks each quick root at most four levels down and keeps only risky extensions. The
        // query is lazy, so walking happens on the scan thread.
        Scan("Быстрая проверка", Engine.QuickRoots().SelectMany(r => Engine.Walk(r, () => stopScan, 4)).Where(Engine.IsRisky));
    }

    public void FullScan()
    {
        if (scanning) return;
        // Keeps fixed drives that are ready; a drive whose checks throw is left out.
        var roots = DriveInfo.GetDrives().Where(d => { try { return d.IsReady && d.DriveType == DriveType.Fixed; } catch { return false; } })
            .Select(d => d.RootDirectory.FullName).ToList();
        Scan("Полная проверка", roots.SelectMany(r => Engine.Walk(r, () => stopScan)));
    }

    public void PickFolder()
    {
        if (scanning) return;
        using (var d = new FolderBrowserDialog { Description = "Какую папку проверить?" })
            if (d.ShowDialog(this) == DialogResult.OK)
                Scan("Папка «" + Backup.RootName(d.SelectedPath) + "»", Engine.Walk(d.SelectedPath, () => stopScan));
    }

    public void PickFile()
    {
        if (scanning) return;
        using (var d = new OpenFileDialog { Title = "Какой файл проверить?" })
            if (d.ShowDialog(this) == DialogResult.OK)
                Scan("Файл «" + Path.GetFileName(d.FileName) + "»", new[] { d.FileName });
    }

    public void StopScan() { stopScan = true; }

    void Scan(string what, IEnumerable<string> files)
    {
        // Everything is reset on the window thread before the worker starts, so a stop left from
        // an earlier scan does not cancel this one.
        scanning = true; stopScan = false; scanned = 0; scanWhat = what;
        ScanP.List.Set(new Row[0]);
        ScanP.Prog.Visible = ScanP.Prog.Active = ScanP.Stop.Visible = true;
        ScanP.Sub = what + "…";
        UpdateState();
        var sw = Stopwatch.StartNew();
        // The worker enumerates files itself, so both folder walking and hashing stay off the
        // window thread. IsBackground keeps it from holding the process open.
        new Thread(delegate ()
        {
            int found = 0;
            long shown = 0;
            foreach (string p in files)
            {
                if (stopScan) break;
                Finding x;
                // A file whose scan throws is skipped and not counted.
                try { x = Engine.ScanFile(p); } catch { continue; }
                scanned++;
                // Only Suspicious and above make a row. Lower findings, such as a program in Temp,
                // are counted but not listed.
                if (x.Level >= Level.Suspicious)
                {
                    found++;
                    Row r = new Row { Title = Path.GetFileName(p), Sub = p, Note = string.Join("; ", x.Reasons), Pill = x.LevelText,
                                      Col = Th.Of(x.Level), Glyph = x.Level == Level.Malicious ? "\uEBE8" : "\uE7BA", Tag = x };
                    Ui(delegate { ScanP.List.Add(r); UpdateState(); });
                }
                // Refreshes status at most about every 300 ms, so a fast scan does not flood the
                // window queue.
                if (sw.ElapsedMilliseconds - shown > 300) { shown = sw.ElapsedMilliseconds; Ui(UpdateState); }
            }
            // Example: 1520 files, 2 found and 95 seconds give "...: файлов 1520, найдено 2, время
            // 01:35".
            string res = what + (stopScan ? " остановлена" : "") + ": файлов " + scanned + ", найдено " + found + ", время " + sw.Elapsed.ToString(@"mm\:ss");
            Log.Write(res);
            Ui(delegate
            {
                scanning = false;
                ScanP.Prog.Visible = ScanP.Prog.Active = ScanP.Stop.Visible = false;
                ScanP.Sub = res;
                // The finish time is stored even after a stop and becomes the lastScan text on the
                // home page.
                Settings.Set("lastscan", lastScan = DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
                UpdateState();
                ScanP.Invalidate();
            });
        }) { IsBackground = true }.Start();
    }

    List<Row> Chosen(ListW list)
    {
        // An empty selection shows a hint and returns the empty list, and callers then stop.
        List<Row> sel = list.Selected();
        if (sel.Count == 0) Dialog.Info(this, "Ничего не выбрано", "Щёлкните запись в списке (Ctrl — несколько, Ctrl+A — все).");
        return sel;
    }

    /// <summary>Действие над каждой выбранной строкой; ошибка по файлу показывается, остальные идут дальше.</summary>
    void Each(List<Row> rows, Action<Row> act)
    {
        foreach (Row r in rows)
            try { act(r); }
            catch (Exception e) { Dialog.Warn(this, "Не получилось", r.Sub + ": " + e.Message); }
    }

    public void QuarantineSelected()
    {
        // The Finding kept in Tag supplies the reasons. Removing the row also lowers the threat
        // count that UpdateState reads.
        Each(Chosen(ScanP.List), r => { Quarantine.Add(r.Sub, ((Finding)r.Tag).Reasons); ScanP.List.Remove(r); Log.Write("Карантин: " + r.Sub); });
        RefreshQuarantine();
        UpdateState();
    }

    public void AllowSelected()
    {
        List<Row> sel = Chosen(ScanP.List);
        if (sel.Count == 0 || !Dialog.Ask(this, "Это не вирус?", string.Join("\n", sel.Select(r => "• " + r.Sub)) +
            "\n\nЭти файлы больше не будут считаться опасными, пока не изменятся.", "Разрешить", "Отмена", 2)) return;
        // Each file is hashed when it is allowed, which is why the prompt says "until they
        // change".
        Each(sel, r => { Engine.Allow(r.Sub); ScanP.List.Remove(r); Log.Write("Разрешено: " + r.Sub); });
        UpdateState();
    }

    public void DefenderSelected()
    {
        List<Row> sel = Chosen(ScanP.List);
        if (sel.Count == 0) return;
        // Only the first selected file goes to Defender. The work runs on the pool, and an
        // exception becomes the result text.
        string p = sel[0].Sub;
        ThreadPool.QueueUserWorkItem(delegate
        {
            string r;
            try { r = Defender.Scan(p); } catch (Exception e) { r = "Защитник не запустился: " + e.Message; }
            Log.Write("Защитник: " + p + " — " + r);
            Ui(delegate { Dialog.Info(this, "Проверка Защитником", p + "\n\n" + r); });
        });
    }

    public void ShowSelected()
    {
        List<Row> sel = Chosen(ScanP.List);
        if (sel.Count == 0) return;
        try { Process.Start("explorer.exe", "/select,\"" + sel[0].Sub + "\""); }
        catch (Exception e) { Dialog.Warn(this, "Не получилось", e.Message); }
    }

    public void RefreshQuarantine()
    {
        // Rebuilds the whole list from Quarantine.All each time; the QItem in Tag is what Restore
        // and Delete use.
        QuarP.List.Set(Quarantine.All().Select(q => new Row {
            Title = Path.GetFileName(q.Path), Sub = q.Path, Note = q.Date.ToString("dd.MM.yyyy HH:mm") + " · " + string.Join("; ", q.Reasons),
            Pill = Sys.Size(q.Size), Col = Th.Red, Glyph = "\uE72E", Tag = q
        }));
        QuarP.Invalidate();
    }

    public void RestoreSelected()
    {
        List<Row> sel = Chosen(QuarP.List);
        if (sel.Count == 0 || !Dialog.Ask(this, "Восстановить из карантина?", string.Join("\n", sel.Select(r => "• " + r.Sub)) +
            "\n\nФайлы вернутся на прежнее место и снова смогут запуститься.", "Восстановить", "Отмена", 2)) return;
        // The path goes into restored before Restore, so a Created event from the file reappearing
        // in a watched folder finds it and is skipped once.
        Each(sel, r => { lock (restored) restored.Add(r.Sub); Quarantine.Restore((QItem)r.Tag); Log.Write("Из карантина восстановлен: " + r.Sub); });
        RefreshQuarantine();
    }

    public void DeleteSelected()
    {
        List<Row> sel = Chosen(QuarP.List);
        if (sel.Count == 0 || !Dialog.Ask(this, "Удалить навсегда?", string.Join("\n", sel.Select(r => "• " + r.Sub)) +
            "\n\nВосстановить эти файлы будет нельзя.", "Удалить", "Отмена", 3)) return;
        Each(sel, r => { Quarantine.Delete((QItem)r.Tag); Log.Write("Из карантина удалён: " + r.Sub); });
        RefreshQuarantine();
    }

    public void RefreshDefender()
    {
        // Shows a placeholder, fetches the status on the pool, then applies it through Ui, where
        // defOff feeds UpdateState.
        HomeP.Def.Sub = "Проверяю…"; HomeP.Invalidate();
        ThreadPool.QueueUserWorkItem(delegate
        {
            bool off;
            string s = Defender.Status(out off);
            Ui(delegate
            {
                defOff = off;
                HomeP.Def.Sub = s;
                HomeP.Def.A1 = off ? Th.Red : Th.Green; HomeP.Def.B1 = off ? Th.Pink : Th.Cyan;
                UpdateState();
            });
        });
    }

    // ---------- слежение за папками ----------

    public void SetGuard(bool on)
    {
        SetP.Guard.On = HomeP.Guard.On = on;
        Settings.Set("guard", on ? "1" : "0");
        Watch(on);
        Log.Write("Слежение за папками " + (on ? "включено" : "выключено"));
        SetP.Invalidate();
        UpdateState();
    }

    void Watch(bool on)
    {
        // Old watchers are always disposed first, so repeated calls never stack them.
        foreach (FileSystemWatcher w in watchers) w.Dispose();
        watchers.Clear();
        if (!on) return;
        string[] dirs = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            Environment.GetFolderPath(Environment.SpecialFolder.Startup)
        };
        // Empty or missing folders are dropped and duplicates removed. Without
        // IncludeSubdirectories, only files directly in these folders raise events.
        foreach (string d in dirs.Where(x => x != "" && Directory.Exists(x)).Distinct())
        {
            var w = new FileSystemWatcher(d);
            // Renamed is handled too, so a file that gets its final name by renaming is checked.
            w.Created += (s, e) => Guarded(e.FullPath);
            w.Renamed += (s, e) => Guarded(e.FullPath);
            w.EnableRaisingEvents = true;
            watchers.Add(w);
        }
    }

    void Guarded(string path)
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            Thread.Sleep(1500); // файл ещё может дописываться
            // The restored mark is removed when used, so a later file at the same path is scanned
            // again.
            lock (restored) if (restored.Remove(path)) return;
            if (!File.Exists(path)) return;
            Finding x = Engine.ScanFile(path);
            // Only Malicious files are quarantined here; Suspicious ones are left alone.
            if (x.Level < Level.Malicious) return;
            string res;
            // A failed quarantine is still logged and reported, with the error in place of the
            // result.
            try { Quarantine.Add(path, x.Reasons); res = "перемещён в карантин"; }
            catch (Exception e) { res = "не удалось изолировать: " + e.Message; }
            Log.Write("Слежение: " + path + " — " + string.Join("; ", x.Reasons) + " — " + res);
            Ui(delegate { RefreshQuarantine(); Notify("Угроза обнаружена", path + "\n" + string.Join("; ", x.Reasons) + "\n\nФайл " + res + ".", true); });
        });
    }

    // ---------- настройки ----------

    public void SetAutostart(bool on)
    {
        // On failure the switch goes back to its old state and the error is shown. The value is
        // the quoted executable path plus --tray.
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                if (on) k.SetValue("BrainShield", "\"" + Application.ExecutablePath + "\" --tray");
                else k.DeleteValue("BrainShield", false);
            Log.Write("Запуск вместе с Windows " + (on ? "включён" : "выключен"));
        }
        catch (Exception e) { SetP.Auto.On = !on; Dialog.Warn(this, "Не получилось", e.Message); }
        SetP.Invalidate();
    }

    public void UpdateDb(string url)
    {
        url = (url ?? "").Trim();
        if (url == "") { Dialog.Info(this, "Нужен адрес", "Впишите адрес списка SHA-256 и нажмите «Обновить по адресу»."); return; }
        SetP.DbText = "Загружаю " + url + "…"; SetP.Invalidate();
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                string text;
                using (var wc = new WebClient { Encoding = Encoding.UTF8 }) text = wc.DownloadString(url);
                // Saved as update.txt each time, replacing the previous download. The address is
                // remembered only after a successful import.
                int n = Engine.Import(text, "update.txt");
                Settings.Set("dburl", url);
                DbDone("Обновлено по адресу: записей в списке " + Th.N(n), null);
            }
            catch (Exception e) { DbDone(null, e.Message); }
        });
    }

    public void ImportDb()
    {
        using (var d = new OpenFileDialog { Title = "Список SHA-256", Filter = "Списки (*.txt)|*.txt|Все файлы|*.*" })
        {
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // Saved under the chosen file's name with .txt, so a later file with the same name
            // replaces it.
            try { DbDone("Из файла «" + Path.GetFileName(d.FileName) + "»: записей " + Th.N(Engine.Import(File.ReadAllText(d.FileName), Path.GetFileNameWithoutExtension(d.FileName) + ".txt")), null); }
            catch (Exception e) { DbDone(null, e.Message); }
        }
    }

    /// <summary>
    /// Exactly one of ok and err is non-null. It is called from pool threads too, so the UI part
    /// goes through Ui.
    /// </summary>
    void DbDone(string ok, string err)
    {
        Log.Write(ok != null ? "Базы: " + ok : "Базы: обновить не удалось — " + err);
        Ui(delegate
        {
            SetP.DbText = ok != null ? ok + " · всего в базе " + Th.N(Engine.SignatureCount) : "Не удалось обновить: " + err + " · в базе по-прежнему " + Th.N(Engine.SignatureCount);
            SetP.Invalidate();
        });
    }

    public void SelfTest()
    {
        // Random eight-hex-digit name in the temp folder, so runs never collide on one file.
        string f = Path.Combine(Path.GetTempPath(), "brainshield-selftest-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
        Finding x;
        // The .txt extension keeps the name checks out, so only a signature match can make the
        // result Malicious. finally removes the file on every path.
        try { File.WriteAllText(f, Eicar, Encoding.ASCII); x = Engine.ScanFile(f); }
        catch (Exception e) { Log.Write("Самопроверка: тестовый файл не записан — " + e.Message); Dialog.Warn(this, "Самопроверка не пройдена", "Тестовый файл EICAR не удалось записать: " + e.Message); return; }
        finally { try { File.Delete(f); } catch { } }
        bool ok = x.Level == Level.Malicious;
        Log.Write("Самопроверка: тестовая угроза " + (ok ? "найдена" : "НЕ найдена"));
        if (ok) Dialog.Info(this, "Самопроверка пройдена", "Тестовый файл EICAR найден: " + string.Join("; ", x.Reasons) + ".\nЗаписей в базе: " + Th.N(Engine.SignatureCount) + ". Тестовый файл удалён.");
        else Dialog.Warn(this, "Самопроверка не пройдена", "Тестовый файл EICAR не распознан. Обновите базы сигнатур в настройках.");
    }

    public void RefreshJournal()
    {
        string[] lines = new string[0];
        try { if (File.Exists(Log.FilePath)) lines = File.ReadAllLines(Log.FilePath, Encoding.UTF8); } catch { }
        // Shows the newest lines first, at most 1000. Each line splits at its first tab into Sub
        // (left part) and Title (right part), and a line without a tab becomes Title alone.
        JourP.List.Set(lines.Reverse().Take(1000).Select(l =>
        {
            string[] p = l.Split(new[] { '\t' }, 2);
            return new Row { Title = p.Length > 1 ? p[1] : l, Sub = p.Length > 1 ? p[0] : "", Glyph = "\uE81C", Col = Th.Cyan };
        }));
        JourP.Invalidate();
    }

    public void RestartAsAdmin(int page)
    {
        // The runas verb asks for elevation. Declining makes Start throw, and this instance keeps
        // running.
        try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--elevated --page " + page) { UseShellExecute = true, Verb = "runas" }); }
        catch (Exception e) { Dialog.Warn(this, "Отменено", e.Message); return; }
        // Exits only after the new process has started.
        quitting = true;
        Application.Exit();
    }

    public void JunkFound(long bytes) { HomeP.SJunk.Value = Sys.Size(bytes); HomeP.Invalidate(); }

    public void DriversFound(int count)
    {
        HomeP.SDrv.Value = count.ToString();
        // Item 7 is the drivers page in the pages order.
        side.Items[7].Badge = count; side.Items[7].BadgeCol = Th.Cyan;
        HomeP.Invalidate(); side.Invalidate();
    }

    // ---------- резервные копии ----------

    public BProgress JobOf(string id) { lock (jobs) { BProgress p; return jobs.TryGetValue(id, out p) ? p : null; } }
    public bool AnyJob { get { lock (jobs) return jobs.Count > 0; } }
    /// <summary>
    /// Only sets the flag in the job's BProgress; the running Backup call has to notice it.
    /// </summary>
    public void CancelJob(string id) { BProgress p = JobOf(id); if (p != null) p.Cancel = true; }

    /// <summary>mode: 0 — копия, 1 — восстановление версии, 2 — проверка архивов.</summary>
    public void RunBackupJob(BTask t, int mode, BVersion version = null, string target = null)
    {
        var p = new BProgress();
        // One job per task id; a request for a task that is already running is ignored silently.
        lock (jobs) { if (jobs.ContainsKey(t.Id)) return; jobs[t.Id] = p; }
        // A copy records the attempt time before any work starts.
        if (mode == 0) { t.LastTry = DateTime.Now; t.Save(); }
        BackP.Fill();
        new Thread(delegate ()
        {
            string res = null, err = null;
            // Cancellation is reported as "отменено" instead of an exception message.
            try { res = mode == 0 ? Backup.Run(t, p) : mode == 1 ? Backup.Restore(t, version, target, p) : Backup.Verify(t, p); }
            catch (OperationCanceledException) { err = "отменено"; }
            catch (Exception e) { err = e.Message; }
            // Only copies update the task's result fields; restore and verify are just logged and
            // reported.
            if (mode == 0)
            {
                if (err == null) { t.LastRun = DateTime.Now; t.LastOk = true; t.LastResult = res; }
                else { t.LastOk = false; t.LastResult = err; }
                t.Save();
            }
            string what = mode == 0 ? "копия" : mode == 1 ? "восстановление" : "проверка";
            Log.Write("Копия «" + t.Name + "»: " + what + " — " + (err ?? res));
            // Removed before posting to the window thread, so Fill there no longer shows the job
            // as running.
            lock (jobs) jobs.Remove(t.Id);
            Ui(delegate
            {
                BackP.Fill();
                Notify("«" + t.Name + "»: " + what, err != null ? "Не получилось: " + err : res, err != null);
            });
        }) { IsBackground = true }.Start();
    }

    void CheckSchedule()
    {
        // start is true only on the first check after launch and is passed to Due. Tasks that
        // already have a job are skipped.
        bool start = firstCheck; firstCheck = false;
        foreach (BTask t in BTask.All())
            if (JobOf(t.Id) == null && t.Due(DateTime.Now, start)) RunBackupJob(t, 0);
    }

    public void BackupSummary(List<BTask> tasks)
    {
        // Tasks that succeeded at least once; a LastRun of MinValue means the task has never run.
        var ok = tasks.Where(t => t.LastOk && t.LastRun > DateTime.MinValue).ToList();
        HomeP.SBack.Value = tasks.Count.ToString();
        // Label priority: no tasks, then any failed last run, then the latest successful copy
        // time, otherwise the plain count.
        HomeP.SBack.Label = tasks.Count == 0 ? "резервных копий нет"
            : tasks.Any(t => !t.LastOk) ? "заданий копирования, есть ошибка"
            : ok.Count > 0 ? "заданий, последняя копия " + ok.Max(t => t.LastRun).ToString("dd.MM HH:mm") : "заданий копирования";
        HomeP.Invalidate();
    }

    public void MakeRestorePoint()
    {
        // The elevated helper writes its report to this temp file, which is read and deleted
        // afterwards.
        string outFile = Path.Combine(Path.GetTempPath(), "brainshield-point-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
        Process p;
        try { p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--restore-point --out \"" + outFile + "\"") { UseShellExecute = true, Verb = "runas" }); }
        catch (Exception e) { Dialog.Warn(this, "Отменено", e.Message); return; }
        ThreadPool.QueueUserWorkItem(delegate
        {
            // Waiting happens on the pool, so the window stays responsive. If Start returned no
            // process, the file is read at once.
            if (p != null) try { p.WaitForExit(); } catch { }
            string res = File.Exists(outFile) ? File.ReadAllText(outFile).Trim() : "Программа завершилась без отчёта.";
            try { File.Delete(outFile); } catch { }
            Log.Write("Точка восстановления: " + res);
            Ui(delegate { Dialog.Info(this, "Точка восстановления", res); });
        });
    }
}
