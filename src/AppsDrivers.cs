/*
 * Two WinForms-style pages: one lists installed programs, the other manages device drivers. Each
 * page loads its data on a worker thread and hands results back through Ui (or Bg then Ui), then
 * calls Fill. Fill rebuilds the visible rows and texts from the current fields, so every state
 * change ends in a Fill call. AppsPage filters and sorts one cached list and launches a program's
 * own uninstaller. DriversPage keeps three independent lists for its tabs and starts an elevated
 * copy of the executable to install updates. It runs pnputil elevated to export a backup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

public class AppsPage : Page
{
    /// <summary>
    /// Tall 72-pixel rows leave room for the title, subtitle and note lines that Fill sets.
    /// </summary>
    readonly ListW List = new ListW { RowH = 72, PathSub = false };
    readonly System.Windows.Forms.TextBox search;
    readonly Chip cName;
    readonly Chip cSize;
    readonly Chip cDate;
    readonly Btn Uninst;
    readonly Btn Folder;
    readonly Btn Reload;

    /// <summary>
    /// Holds the full, unfiltered result of Apps.List. It is replaced as a whole, never edited in
    /// place, so swapping in a background result is a single assignment on the UI thread.
    /// </summary>
    List<AppInfo> all = new List<AppInfo>();
    /// <summary>
    /// Sort mode: 0 is by name ascending, 1 is by size descending, 2 is by install date descending.
    /// </summary>
    int sort = 1;
    /// <summary>
    /// Set at the start of Load, so OnShow loads only on the first show. The reload button calls
    /// Load directly and bypasses the flag.
    /// </summary>
    bool loaded;

    public AppsPage(MainForm f) : base(f)
    {
        Title = "Программы";
        Sub = "Загружаю список\u2026";
        search = Input("Поиск по названию или издателю");
        // Every keystroke re-filters the cached list; no new enumeration happens.
        search.TextChanged += delegate { Fill(); };
        cName = Add(new Chip("По имени", delegate { SetSort(0); }));
        cSize = Add(new Chip("По размеру", delegate { SetSort(1); }));
        cDate = Add(new Chip("Новые", delegate { SetSort(2); }));
        Uninst = Add(new Btn("\uE74D", "Удалить", 3, delegate { Remove(); }));
        Folder = Add(new Btn("\uED25", "", 1, delegate { Open(); }));
        Reload = Add(new Btn("\uE72C", "", 1, delegate { Load(); }));
        Add(List);
        List.EmptyTitle = "Загружаю\u2026"; List.EmptyGlyph = "\uEA86";
        List.OnOpen = delegate { Remove(); };
        // Runs Fill against the still-empty list, so the page shows its loading title before
        // OnShow ever fires.
        SetSort(1);
    }

    /// <summary>
    /// The search field is 300 pixels wide at most and otherwise 32% of LW. For example, LW = 800
    /// gives 256, and the sort chips start 14 pixels to its right.
    /// </summary>
    RectangleF Field { get { return new RectangleF(36, 106, Math.Min(300, LW * 0.32f), 42); } }

    public override void DoLayout(float w, float h)
    {
        base.DoLayout(w, h);
        var f = Field;
        PlaceInput(search, f, 40);
        float lx = f.Right + 14f;
        cName.Bounds = new RectangleF(lx, 111, cName.Width(), 32);
        cSize.Bounds = new RectangleF(cName.Bounds.Right + 8, 111, cSize.Width(), 32);
        cDate.Bounds = new RectangleF(cSize.Bounds.Right + 8, 111, cDate.Width(), 32);
        // The right-hand buttons are placed right to left: Reload ends 36 pixels from the edge,
        // Folder sits 10 pixels left of it, and Uninst measures its own width and sits 10 pixels
        // left of Folder.
        Reload.Bounds = new RectangleF(w - 36 - 42, 106, 42, 42);
        Folder.Bounds = new RectangleF(Reload.Bounds.X - 10 - 42, 106, 42, 42);
        float bw = Uninst.Width(42);
        Uninst.Bounds = new RectangleF(Folder.Bounds.X - 10 - bw, 106, bw, 42);
        // The list fills the rest of the page below the toolbar, with a 36-pixel side margin and a
        // 24-pixel bottom margin. Clamp runs after the bounds change.
        List.Bounds = new RectangleF(36, 166, w - 72, h - 166 - 24);
        List.Clamp();
    }

    protected override void Draw(Graphics g)
    {
        base.Draw(g);
        DrawField(g, Field, search, "\uE721");
    }

    void SetSort(int s)
    {
        sort = s;
        cName.Sel = s == 0; cSize.Sel = s == 1; cDate.Sel = s == 2;
        Fill();
    }

    public override void OnShow() { if (!loaded) Load(); }

    /// <summary>
    /// Empties the cache and refreshes first, so the loading state appears at once. The slow
    /// enumeration then runs in Bg and its result is assigned in Ui. If two reloads overlap, the
    /// last one to finish wins.
    /// </summary>
    void Load()
    {
        loaded = true;
        List.EmptyTitle = "Загружаю\u2026";
        all = new List<AppInfo>();
        Fill();
        Bg(delegate
        {
            var l = Apps.List();
            Ui(delegate { all = l; Fill(); });
        });
    }

    void Fill()
    {
        // The query is trimmed and lowercased with invariant rules. An empty query passes every
        // program.
        string q = search.Text.Trim().ToLowerInvariant();
        var it = all.Where(a => q == "" || a.Name.ToLowerInvariant().Contains(q) || a.Publisher.ToLowerInvariant().Contains(q));
        // Sorting by name uses the default string comparer. Size and date sorts put the largest
        // and newest first.
        it = sort == 0 ? it.OrderBy(a => a.Name)
           : sort == 1 ? it.OrderByDescending(a => a.SizeKb)
           : it.OrderByDescending(a => a.Date);

        List.Set(it.Select(a => new Row
        {
            Title = a.Name,
            Sub = (a.Publisher != "" ? a.Publisher : "Издатель не указан") + (a.Version != "" ? " · версия " + a.Version : ""),
            Note = a.Date > DateTime.MinValue ? "Установлено " + a.Date.ToString("dd.MM.yyyy") : "",
            Pill = a.SizeKb > 0 ? Sys.Size(a.SizeKb * 1024) : "—",
            Col = a.SizeKb > 1048576 ? Th.Gold : Th.Cyan,
            Glyph = "\uEA86",
            Tag = a,
        }));

        // An empty cache is treated as still loading. A non-empty cache with no rows means the
        // filter matched nothing.
        List.EmptyTitle = all.Count == 0 ? "Загружаю\u2026" : "Ничего не найдено";
        // The summary counts and sums the whole cache, not the filtered rows. It is left unchanged
        // while the cache is empty.
        if (all.Count > 0)
            Sub = "Установлено программ: " + all.Count + " · занимают около " + Sys.Size(all.Sum(a => a.SizeKb) * 1024) + " · двойной щелчок — удалить";
        Invalidate();
    }

    void Remove()
    {
        // Only the first selected row is acted on. Double-clicking a row also arrives here through
        // OnOpen.
        var sel = List.Selected();
        if (sel.Count == 0) { Dialog.Info(F, "Выберите программу", "Щёлкните программу в списке, затем «Удалить»."); return; }
        var a = (AppInfo)sel[0].Tag;
        if (!Dialog.Ask(F, "Удалить программу?", a.Name + (a.Publisher != "" ? "\n" + a.Publisher : "") + "\n\nЗапустится собственный деинсталлятор программы — дальше следуйте его шагам.", "Удалить", "Отмена", 3)) return;
        try { var p = Apps.Uninstall(a); Log.Write("Программы: запущено удаление «" + a.Name + "»");
            // If Uninstall returns a process, a pool thread waits for it to exit and ignores wait
            // errors, so the reload still happens. It then pauses two seconds and reloads on the
            // UI thread.
            if (p != null) ThreadPool.QueueUserWorkItem(delegate { try { p.WaitForExit(); } catch { } Thread.Sleep(2000); Ui(delegate { Load(); }); });
        }
        catch (Exception e) { Dialog.Warn(F, "Не получилось", e.Message); }
    }

    void Open()
    {
        var sel = List.Selected();
        if (sel.Count == 0) { Dialog.Info(F, "Выберите программу", "Щёлкните программу в списке."); return; }
        var a = (AppInfo)sel[0].Tag;
        // The folder opens only when the recorded location is non-empty and exists. The path is
        // quoted so spaces survive the Explorer argument.
        if (a.Location != "" && Directory.Exists(a.Location)) Process.Start("explorer.exe", "\"" + a.Location + "\"");
        else Dialog.Info(F, a.Name, "Папка программы не указана в реестре.");
    }
}

public class DriversPage : Page
{
    /// <summary>
    /// The public ring shows the update count and its state colour, which are set in Fill.
    /// </summary>
    public readonly Ring R = new Ring { ShowText = true };
    readonly ListW List = new ListW { PathSub = false };
    readonly Chip tUpd;
    readonly Chip tProb;
    readonly Chip tAll;
    readonly Btn Find;
    readonly Btn Install;
    readonly Btn Backup;
    readonly Btn DevMgr;

    /// <summary>
    /// These three lists stay null until their first result arrives. Fill treats null as "not known
    /// yet", and for updates that also covers a search in progress.
    /// </summary>
    List<DrvUpdate> updates;
    List<DevInfo> problems;
    List<DevInfo> installed;
    int tab;
    bool searching, installing;
    bool loaded;
    string error;
    /// <summary>
    /// Draw paints these header texts, and only Fill computes them.
    /// </summary>
    string head = "Драйверы", status = "";

    /// <summary>
    /// The page is ready once it has been shown, no search is running and the problem list has
    /// arrived. It does not wait for the installed list.
    /// </summary>
    public bool Ready { get { return loaded && !searching && problems != null; } }

    public DriversPage(MainForm f) : base(f)
    {
        Title = "Драйверы";
        Sub = "Обновления из Центра обновления Windows, неисправные устройства и старые драйверы";
        Add(R);
        R.Big = "—"; R.Small = "обновлений";
        Find = Add(new Btn("\uE721", "Найти обновления", 1, delegate { Search(); }));
        Install = Add(new Btn("\uE896", "Установить выбранные", 0, delegate { DoInstall(); }));
        Backup = Add(new Btn("\uE8C8", "Резервная копия", 1, delegate { DoBackup(); }));
        DevMgr = Add(new Btn("\uE772", "Диспетчер устройств", 1, delegate { Launch("devmgmt.msc"); }));
        tUpd = Add(new Chip("Обновления", delegate { SetTab(0); }));
        tProb = Add(new Chip("Проблемы", delegate { SetTab(1); }));
        tAll = Add(new Chip("Установленные", delegate { SetTab(2); }));
        Add(List);
        List.OnChange = delegate { Buttons(); };
        List.OnOpen = delegate(Row r) { F.ShowDetails(r); };
        SetTab(0);
    }

    public override void DoLayout(float w, float h)
    {
        base.DoLayout(w, h);
        R.Bounds = new RectangleF(24, 86, 236, 236);
        // The button column starts 282 pixels from the left, 22 pixels past the ring's right edge
        // at 260.
        float bx = 282f;
        Find.Place(bx, 214, 46);
        Install.Place(Find.Bounds.Right + 12, 214, 46);
        Backup.Place(bx, 272, 40);
        DevMgr.Place(Backup.Bounds.Right + 10, 272, 40);
        float ty = 338f;
        tUpd.Bounds = new RectangleF(36, ty, tUpd.Width(), 32);
        tProb.Bounds = new RectangleF(tUpd.Bounds.Right + 8, ty, tProb.Width(), 32);
        tAll.Bounds = new RectangleF(tProb.Bounds.Right + 8, ty, tAll.Width(), 32);
        List.Bounds = new RectangleF(36, ty + 46, w - 72, h - ty - 46 - 24);
        List.Clamp();
    }

    protected override void Draw(Graphics g)
    {
        base.Draw(g);
        // The header text column runs from x = 284 to 40 pixels short of LW.
        float X = 284f, tw = LW - X - 40;
        Th.Str(g, (searching || installing) ? "ИДЁТ РАБОТА" : "ДРАЙВЕРЫ", Th.B(12), Th.Cyan, new RectangleF(X, 108, tw, 18));
        Th.Str(g, head, Th.B(26), Th.Text, new RectangleF(X - 1, 126, tw, 38));
        Th.Str(g, status, Th.F(13.5f), Th.Sub, new RectangleF(X, 166, tw, 40), 4);
    }

    void Launch(string what)
    {
        // Shell execution lets a non-executable target such as a .msc file open through its file
        // association.
        try { Process.Start(new ProcessStartInfo(what) { UseShellExecute = true }); }
        catch (Exception e) { Dialog.Warn(F, "Не получилось", e.Message); }
    }

    void SetTab(int t)
    {
        tab = t;
        tUpd.Sel = t == 0; tProb.Sel = t == 1; tAll.Sel = t == 2;
        Fill();
    }

    public override void OnShow()
    {
        // Only the first show loads data. Local device queries always run, while the online search
        // is skipped in Headless mode.
        if (loaded) return;
        loaded = true;
        LoadLocal();
        if (!MainForm.Headless) Search();
    }

    void LoadLocal()
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            List<DevInfo> pb = new List<DevInfo>(), inst = new List<DevInfo>();
            // Each query fails on its own into an empty list, not null. A failure therefore reads
            // as "no problems" rather than endless loading.
            try { pb = Drivers.Problems(); } catch { }
            try { inst = Drivers.Installed(); } catch { }
            Ui(delegate { problems = pb; installed = inst; Fill(); });
        });
    }

    void Search()
    {
        // This blocks overlapping searches and searches during an install. Buttons also disables
        // Find in these states.
        if (searching || installing) return;
        searching = true;
        // Clearing updates makes Fill show the busy ring and a dash instead of a stale count.
        updates = null;
        error = null;
        Fill();
        ThreadPool.QueueUserWorkItem(delegate
        {
            List<DrvUpdate> l = null;
            string err = null;
            try { l = Drivers.Search(); } catch (Exception e) { err = e.Message; }
            Ui(delegate
            {
                searching = false;
                error = err;
                // A failed search still yields an empty list, so the tab leaves the searching
                // state. Only a successful search reports its count to the main form.
                updates = l ?? new List<DrvUpdate>();
                if (err == null) F.DriversFound(updates.Count);
                Fill();
            });
        });
    }

    static string Cls(string c)
    {
        // Maps known update class names to display labels. Unknown names pass through unchanged,
        // and null falls back to a generic label.
        switch (c ?? "")
        {
            case "Video": case "Display": return "Видео";
            case "Networking": case "Net": return "Сеть";
            case "Bluetooth": return "Bluetooth";
            case "Printers": return "Принтеры";
            case "Media": case "Audio": return "Звук";
            case "OtherHardware": return "Оборудование";
            case "Camera": return "Камера";
            case "Firmware": return "Прошивка";
            case "System": return "Системные устройства";
        }
        return c ?? "Драйвер";
    }

    static string ClsGlyph(string c)
    {
        switch (c ?? "")
        {
            case "Video": case "Display": return "\uE7F4";
            case "Networking": case "Net": return "\uE839";
            case "Bluetooth": return "\uE702";
            case "Media": case "Audio": return "\uE767";
            default: return "\uE950";
        }
    }

    void Fill()
    {
        // have is -1 until a search completes. bad leaves out code 22 devices, which the problems
        // tab shows as disabled.
        int have = updates == null ? -1 : updates.Count;
        int bad = problems == null ? 0 : problems.Count(p => p.Code != 22);
        int ok = installed == null ? 0 : installed.Count;
        // A driver counts as old only if it has a date older than three years from now. A driver
        // dated four years ago counts, one dated two years ago does not, and undated ones never
        // count.
        int old = installed == null ? 0 : installed.Count(d => d.Date > DateTime.MinValue && d.Date < DateTime.Now.AddYears(-3));

        tUpd.Text = "Обновления" + (have > 0 ? " · " + have : "");
        // The problems tab count includes code 22 devices, even though bad excludes them.
        tProb.Text = "Проблемы" + (problems != null && problems.Count > 0 ? " · " + problems.Count : "");
        tAll.Text = "Установленные" + (ok > 0 ? " · " + ok : "");

        if (searching || installing)
        {
            R.State = 3; R.Big = "…"; R.Small = installing ? "устанавливаю" : "ищу драйверы";
            head = installing ? "Установка драйверов…" : "Ищу обновления…";
            status = installing ? "Скачиваю и устанавливаю через Центр обновления. Это может занять несколько минут."
                                : "Спрашиваю Центр обновления Windows — обычно около минуты.";
        }
        else
        {
            // Ring state 1 flags updates or faulty devices, 0 means all clear, and 3 (set above)
            // means busy.
            R.State = have > 0 || bad > 0 ? 1 : 0;
            R.Big = have < 0 ? "—" : have.ToString();
            R.Small = have < 0 ? "обновлений" : Plural(have, "обновление", "обновления", "обновлений");
            head = error != null ? "Поиск не удался" : have > 0 ? "Есть новые драйверы" : have == 0 ? "Драйверы в порядке" : "Драйверы";
            // An error message replaces everything else. Otherwise the faulty-device sentence is
            // followed by the old-driver sentence. The "all working" sentence appears only when
            // both counts are zero, so bad = 2 and old = 0 gives just the error count.
            status = (error != null ? "Центр обновления не ответил: " + error
                    : (bad > 0 ? "Устройств с ошибками: " + bad + ". " : "")
                      + (old > 0 ? "Давно не обновлялись: " + old + "." : (bad == 0 ? "Все устройства работают." : "")));
        }

        var rows = new List<Row>();
        if (tab == 0)
        {
            // Only the updates tab shows check boxes, because only updates can be installed.
            List.CheckMode = true;
            List.EmptyGlyph = "\uE896";
            List.EmptyTitle = searching ? "Ищу обновления…" : (error != null ? "Не удалось проверить" : "Обновлений нет");
            List.EmptySub = searching ? "Центр обновления Windows проверяет каталог драйверов Microsoft."
                          : (error != null ? error : "Все драйверы, которые предлагает Центр обновления Windows, уже стоят.");
            // Updates are grouped by sorting on the raw class string, not the translated label.
            if (updates != null)
                foreach (var u in updates.OrderBy(x => x.Cls))
                    rows.Add(new Row
                    {
                        Title = u.Title,
                        Sub = Cls(u.Cls) + (string.IsNullOrEmpty(u.Maker) ? "" : " · " + u.Maker),
                        Note = u.Date > DateTime.MinValue ? "Версия драйвера от " + u.Date.ToString("dd.MM.yyyy") : "",
                        Pill = u.Size > 0 ? Sys.Size(u.Size) : "",
                        Col = Th.Cyan,
                        Glyph = ClsGlyph(u.Cls),
                        Tag = u
                    });
        }
        else if (tab == 1)
        {
            List.CheckMode = false;
            List.EmptyGlyph = "\uE930";
            List.EmptyTitle = problems == null ? "Проверяю…" : "Проблем нет";
            List.EmptySub = "Все устройства работают как надо.";
            if (problems != null)
                foreach (var p in problems.OrderBy(x => x.Code == 22))
                    rows.Add(new Row
                    {
                        Title = p.Name,
                        Sub = p.Problem + " (код " + p.Code + ")",
                        Note = p.Code == 28 ? "Нажмите «Найти обновления» или поставьте драйвер с сайта производителя"
                             : p.Code == 22 ? "Включить можно в Диспетчере устройств"
                             : "Попробуйте обновить драйвер или переподключить устройство",
                        Pill = p.Code == 22 ? "Отключено" : "Ошибка",
                        Col = p.Code == 22 ? Th.Violet : Th.Red,
                        Glyph = p.Code == 22 ? "\uE7E8" : "\uE783",
                        Tag = p
                    });
        }
        else
        {
            List.CheckMode = false;
            List.EmptyGlyph = "\uE950";
            List.EmptyTitle = installed == null ? "Загружаю…" : "Сторонних драйверов нет";
            List.EmptySub = "";
            if (installed != null)
                foreach (var d in installed)
                {
                    // This uses the same three-year rule as the old count, so the colours and the
                    // header figure agree.
                    bool o = d.Date > DateTime.MinValue && d.Date < DateTime.Now.AddYears(-3);
                    rows.Add(new Row
                    {
                        Title = d.Name,
                        Sub = d.Provider + " · версия " + d.Version,
                        Note = d.Date > DateTime.MinValue ? "Драйвер от " + d.Date.ToString("dd.MM.yyyy") + (o ? " — давно не обновлялся" : "") : "",
                        Pill = d.Date > DateTime.MinValue ? d.Date.Year.ToString() : "—",
                        Col = o ? Th.Gold : Th.Green,
                        Glyph = "\uE950",
                        Tag = d
                    });
                }
        }

        List.Set(rows);
        // Every update row is preselected after Set, so installing defaults to all offered
        // updates.
        if (tab == 0) foreach (var r in List.Rows) List.Sel.Add(r);
        // Layout runs again because the chip texts and their widths may have changed.
        DoLayout(LW, LH);
        Buttons();
        Invalidate();
    }

    void Buttons()
    {
        Find.Enabled = !searching && !installing;
        // Install needs the updates tab and at least one ticked row.
        Install.Enabled = !searching && !installing && tab == 0 && List.Sel.Count > 0;
        Backup.Enabled = !installing;
        Invalidate();
    }

    void DoInstall()
    {
        // The rows are cast to DrvUpdate, which holds because Install is only enabled on the
        // updates tab.
        var sel = List.Selected().Select(r => (DrvUpdate)r.Tag).ToList();
        if (sel.Count == 0) return;
        long sz = sel.Sum(u => u.Size);
        if (!Dialog.Ask(F, "Установить драйверы?",
            string.Join("\n", sel.Select(u => "• " + u.Title)) +
            "\n\nСкачается около " + Sys.Size(sz) + ". Перед установкой будет создана точка восстановления системы. Windows попросит разрешение администратора.",
            "Установить", "Отмена", 0)) return;

        // A random eight-character name in the temp folder becomes the report file that the
        // elevated child writes.
        string outFile = Path.Combine(Path.GetTempPath(), "brainshield-drivers-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
        Process p;
        try
        {
            // Starts this same executable elevated with the comma-joined update IDs and the report
            // path. If the elevation prompt is declined, Start throws, and the page stays idle.
            p = Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, "--install-drivers " + string.Join(",", sel.Select(u => u.Id)) + " --out \"" + outFile + "\"") { UseShellExecute = true, Verb = "runas" });
        }
        catch (Exception e) { Dialog.Warn(F, "Установка отменена", e.Message); return; }

        // The busy state is set only after the child has started, so a cancelled prompt changes
        // nothing.
        installing = true;
        Fill();
        Log.Write("Драйверы: установка — " + string.Join("; ", sel.Select(u => u.Title).ToArray()));

        ThreadPool.QueueUserWorkItem(delegate
        {
            if (p != null) try { p.WaitForExit(); } catch { }
            // If the child left no report, a fixed message stands in for it. The report file is
            // deleted after it is read.
            string res = File.Exists(outFile) ? File.ReadAllText(outFile) : "Установщик завершился без отчёта.";
            try { File.Delete(outFile); } catch { }
            Log.Write("Драйверы: " + res.Replace("\r\n", " · ").Trim());
            Ui(delegate
            {
                // installing must be cleared before Search, or Search would return early. Both
                // local lists and updates are reloaded because an install can change all three.
                installing = false;
                Dialog.Info(F, "Установка драйверов", res.Trim());
                updates = null;
                LoadLocal();
                Search();
            });
        });
    }

    void DoBackup()
    {
        // The backup folder sits under Documents and is stamped to the minute, so two backups in
        // the same minute share a folder.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Brain Shield", "Драйверы " + DateTime.Now.ToString("yyyy-MM-dd HH-mm"));
        if (!Dialog.Ask(F, "Сохранить копию драйверов?", "Все сторонние драйверы будут сохранены в папку:\n" + dir + "\n\nЕсли новый драйвер окажется хуже, старый можно вернуть через Диспетчер устройств. Windows попросит разрешение администратора.", "Сохранить", "Отмена", 0)) return;

        Process p;
        try
        {
            Directory.CreateDirectory(dir);
            // The folder is created unelevated first. Then pnputil exports all third-party driver
            // packages into it, run elevated with a hidden window.
            p = Process.Start(new ProcessStartInfo("pnputil.exe", "/export-driver * \"" + dir + "\"") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch (Exception e) { Dialog.Warn(F, "Отменено", e.Message); return; }

        // The button shows busy text while the export runs. Layout runs again because the text
        // width changes.
        Backup.Enabled = false; Backup.Text = "Сохраняю…"; DoLayout(LW, LH); Invalidate();

        ThreadPool.QueueUserWorkItem(delegate
        {
            if (p != null) try { p.WaitForExit(); } catch { }
            long size = 0; int n = 0;
            // Files are counted recursively. If the folder cannot be read, the count stays at
            // zero.
            try { foreach (var fi in new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories)) { size += fi.Length; n++; } } catch { }
            Log.Write("Драйверы: резервная копия " + dir + " (" + Sys.Size(size) + ")");
            Ui(delegate
            {
                Backup.Enabled = true; Backup.Text = "Резервная копия"; DoLayout(LW, LH); Invalidate();
                // Success is judged by whether any file was written, not by pnputil's exit code.
                if (n > 0)
                {
                    Dialog.Info(F, "Копия сохранена", "Файлов: " + Th.N(n) + " (" + Sys.Size(size) + ")\n" + dir);
                    Process.Start("explorer.exe", "\"" + dir + "\"");
                }
                else Dialog.Warn(F, "Копия не создана", "Утилита pnputil ничего не сохранила.");
            });
        });
    }
}
