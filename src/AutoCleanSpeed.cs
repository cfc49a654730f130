/*
 * Three pages of the main window: startup entries with a hosts-file check, junk cleaning by
 * category, and Windows tweaks with quick actions. Each page does its slow work on a thread-pool
 * thread and passes results back through Ui, where controls are updated and Invalidate is called.
 * The startup and cleaning pages load lazily on their first OnShow. Disabling startup entries or
 * cleaning ends by rerunning the check or analysis, so the list shows the new state. The speed
 * page reads every tweak's state once and then re-reads a single tweak after each change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

public class AutoPage : Page {
    public readonly ListW List = new ListW();
    private readonly Btn Check, Off;
    private readonly Card Hosts;
    /// <summary>
    /// Set at the start of Load, so only the first OnShow starts a check; later checks come from
    /// the button or from Disable.
    /// </summary>
    private bool loaded;

    public AutoPage(MainForm f) : base(f) {
        Title = "Автозагрузка";
        Sub = "Программы, которые стартуют вместе с Windows, и файл hosts";
        Check = Add(new Btn("\uE72C", "Проверить", 0, delegate { Load(); }));
        Off = Add(new Btn("\uE7E8", "Убрать из автозагрузки", 2, delegate { Disable(); }));
        Hosts = Add(new Card("\uE774", "Файл hosts", "Ещё не проверен", Th.Cyan, Th.Violet, null));
        Add(List);
        List.EmptyTitle = "Нажмите «Проверить»";
        List.EmptyGlyph = "\uE7E8";
        List.EmptySub = "Покажу всё, что запускается при входе в Windows: записи реестра и папки автозагрузки.";
        List.OnOpen = delegate(Row r) { F.ShowDetails(r); };
    }
    public override void DoLayout(float w, float h) {
        base.DoLayout(w, h);
        Check.Place(36, 108, 42);
        Off.Place(Check.Bounds.Right + 10, 108, 42);
        // The hosts card sits 24 px above the bottom and is 80 tall; the list fills from y=168 to
        // 14 px above it. With h=700 the card starts at 596 and the list is 414 tall, ending at
        // 582.
        Hosts.Bounds = new RectangleF(36, h - 24 - 80, w - 72, 80);
        List.Bounds = new RectangleF(36, 168, w - 72, h - 168 - 24 - 80 - 14);
        List.Clamp();
    }
    public override void OnShow() { if (!loaded) Load(); }

    /// <summary>
    /// Check stays disabled until the UI callback, so a second click cannot start a parallel scan
    /// while one is running.
    /// </summary>
    public void Load() {
        loaded = true;
        Check.Enabled = false;
        List.EmptyTitle = "Проверяю…";
        List.Set(new Row[0]);
        Hosts.Sub = "Проверяю…";
        Invalidate();
        ThreadPool.QueueUserWorkItem(delegate {
            List<AutoItem> all = new List<AutoItem>();
            List<string> hs = new List<string>();
            string err = null;
            // Each audit has its own try, so one failure does not hide the other. An autoruns
            // error keeps the empty list and is shown as the empty title. A hosts error becomes a
            // line in hs, so it counts as a finding.
            try { all = Audit.Autoruns(); } catch (Exception e) { err = e.Message; }
            try { hs = Audit.Hosts(); } catch (Exception e) { hs.Add("Не удалось прочитать: " + e.Message); }
            Ui(delegate {
                // Rows are ordered by descending Check.Level. Tag keeps the AutoItem so that
                // Disable can cast it back.
                List.Set(all.OrderByDescending(a => a.Check.Level).Select(a => new Row {
                    Title = a.Name, Sub = a.Command,
                    Note = a.Where + (a.Check.Reasons.Count > 0 ? " · " + string.Join("; ", a.Check.Reasons) : ""),
                    Pill = a.Check.Level == Level.Clean ? "Чисто" : a.Check.LevelText,
                    Col = Th.Of(a.Check.Level), Glyph = "\uE7E8", Tag = a
                }).ToArray());
                List.EmptyTitle = err == null ? "Автозагрузка пуста" : "Не удалось проверить: " + err;
                Check.Enabled = true;
                // Any line starting with the redirection marker gives red/pink. Other non-empty
                // findings, including a read error, give gold/orange. No lines gives green/cyan.
                bool bad = hs.Any(x => x.StartsWith("ПЕРЕНАПРАВЛЕНИЕ"));
                Hosts.Sub = hs.Count == 0 ? "Чисто: важные сайты не перенаправлены и не заблокированы." : string.Join("  ·  ", hs);
                Hosts.A1 = bad ? Th.Red : (hs.Count > 0 ? Th.Gold : Th.Green);
                Hosts.B1 = bad ? Th.Pink : (hs.Count > 0 ? Th.Orange : Th.Cyan);
                Invalidate();
            });
        });
    }

    /// <summary>
    /// Items are disabled one at a time. A failure warns for that item and the loop continues,
    /// adding an administrator hint for HKLM entries. Afterwards the list is reloaded and the
    /// quarantine view is refreshed, because removed shortcuts go there.
    /// </summary>
    void Disable() {
        List<Row> sel = List.Selected();
        if (sel.Count == 0) {
            Dialog.Info(F, "Ничего не выбрано", "Щёлкните запись в списке (Ctrl — несколько), затем «Убрать из автозагрузки».");
            return;
        }
        if (!Dialog.Ask(F, "Убрать из автозагрузки?", string.Join("\n", sel.Select(r => "• " + r.Title)) +
            "\n\nЗапись реестра сохранится в резервной копии (HKCU\\Software\\BrainShield), ярлык из папки автозагрузки уйдёт в карантин.",
            "Убрать", "Отмена", 2)) return;
        foreach (Row r in sel) {
            AutoItem it = (AutoItem)r.Tag;
            try { Audit.Disable(it); }
            catch (Exception ex) {
                Dialog.Warn(F, "Не получилось", it.Name + ": " + ex.Message + (it.Where.StartsWith("HKLM") ? "\nДля записей HKLM откройте Brain Shield с правами администратора." : ""));
            }
        }
        Load();
        F.RefreshQuarantine();
    }
}

public class CleanPage : Page {
    public readonly Ring R = new Ring { ShowText = true };
    private readonly ListW List = new ListW { CheckMode = true, PathSub = false };
    private readonly Btn Scan, Clean, Admin;
    /// <summary>
    /// Null until an analysis finishes, and reset to null after cleaning. OnShow and Totals both
    /// test it.
    /// </summary>
    private List<JunkCat> cats;
    /// <summary>
    /// True while a worker runs; it blocks a second Analyze and keeps Totals from overwriting
    /// progress text.
    /// </summary>
    private bool busy;
    private string head = "Анализ…", status = "";

    public CleanPage(MainForm f) : base(f) {
        Title = "Очистка";
        Sub = "Временные файлы, кэши и системный мусор — отметьте, что удалить";
        Add(R);
        R.State = 3; R.Big = "…"; R.Small = "ищу мусор";
        Scan = Add(new Btn("\uE721", "Анализ", 1, delegate { Analyze(); }));
        Clean = Add(new Btn("\uE74D", "Очистить выбранное", 0, delegate { DoClean(); }));
        Admin = Add(new Btn("\uE7EF", "Открыть с правами администратора", 1, delegate { F.RestartAsAdmin(4); }));
        Admin.Visible = !Sys.IsAdmin;
        Add(List);
        List.EmptyTitle = "Ищу мусор…";
        List.EmptyGlyph = "\uE74D";
        List.OnChange = delegate { Totals(); };
        List.OnOpen = delegate(Row r) { F.ShowDetails(r); };
    }
    public override void DoLayout(float w, float h) {
        base.DoLayout(w, h);
        R.Bounds = new RectangleF(24, 86, 236, 236);
        float x = 282;
        Scan.Place(x, 214, 46); Clean.Place(Scan.Bounds.Right + 12, 214, 46);
        Admin.Place(x, 272, 40);
        List.Bounds = new RectangleF(36, 338, w - 72, h - 338 - 24);
        List.Clamp();
    }
    protected override void Draw(Graphics g) {
        base.Draw(g);
        // x=284 lines the heading text up with the button column placed at 282.
        float x = 284f, w = LW - x - 40;
        Th.Str(g, busy ? "ИДЁТ РАБОТА" : "ИТОГ", Th.B(12), Th.Gold, new RectangleF(x, 108, w, 18), 0);
        Th.Str(g, head, Th.B(26), Th.Text, new RectangleF(x - 1, 126, w, 38), 0);
        Th.Str(g, status, Th.F(13.5f), Th.Sub, new RectangleF(x, 166, w, 40), 4);
    }

    public override void OnShow() { if (cats == null && !busy) Analyze(); }

    public void Analyze() {
        // Returns early while busy, so DoClean must clear busy before it calls Analyze.
        if (busy) return;
        busy = true;
        Scan.Enabled = Clean.Enabled = false;
        R.State = 3; R.Big = "…"; R.Small = "ищу мусор";
        head = "Анализ…"; status = "Считаю временные файлы и кэши";
        List.EmptyTitle = "Ищу мусор…"; List.Set(new Row[0]); Invalidate();
        ThreadPool.QueueUserWorkItem(delegate {
            List<JunkCat> lst = Cleaner.Categories();
            foreach (JunkCat c in lst) {
                // A category whose analysis throws is skipped silently and keeps whatever values
                // it had. The foreach variable is fresh on each pass, so each queued callback
                // names its own category.
                try { Cleaner.Analyze(c); } catch { }
                Ui(delegate { status = "Проверено: " + c.Name; Invalidate(); });
            }
            Ui(delegate {
                // cats is assigned only on the UI thread, after every category is analysed. busy
                // is cleared before Fill because Fill calls Totals, which would otherwise return
                // early.
                cats = lst;
                busy = false;
                Fill();
                Scan.Enabled = true;
            });
        });
    }

    void Fill() {
        bool adm = Sys.IsAdmin;
        List<Row> rows = new List<Row>();
        foreach (JunkCat c in cats) {
            // A category that needs admin rights without them is shown disabled (Off), as is any
            // category with zero size.
            bool noprivs = c.Admin && !adm;
            rows.Add(new Row {
                Title = c.Name, Sub = c.Hint + (c.Running ? " · браузер открыт — занятые файлы пропустятся" : ""),
                Note = noprivs ? "нужны права администратора" : ((c.Recycle ? "объектов: " : "файлов: ") + Th.N(c.Files)),
                Pill = noprivs && c.Size == 0 ? "—" : Sys.Size(c.Size),
                Glyph = c.Glyph, Tag = c, Off = noprivs || c.Size == 0,
                Col = c.Size > 500L << 20 ? Th.Gold : (c.Size > 0 ? Th.Cyan : Th.Green)
            });
        }
        // Enabled rows come first (false sorts before true), then larger categories.
        List.Set(rows.OrderBy(r => r.Off).ThenByDescending(r => ((JunkCat)r.Tag).Size).ToArray());
        // по умолчанию отмечаем всё, что безопасно и найдено
        foreach (Row r in List.Rows)
            if (!r.Off && ((JunkCat)r.Tag).On) List.Sel.Add(r);
        List.EmptyTitle = "Мусора нет";
        Totals();
    }

    /// <summary>
    /// Recomputes the summary from the current selection. sel sums the selected categories; all
    /// sums only the categories reachable with the current rights, and that total is also reported
    /// to the main form.
    /// </summary>
    void Totals() {
        if (cats == null || busy) return;
        long sel = List.Selected().Sum(r => ((JunkCat)r.Tag).Size);
        long all = cats.Where(c => !c.Admin || Sys.IsAdmin).Sum(c => c.Size);
        // The ring switches to state 1 above 1L<<30 = 1,073,741,824 bytes, so a 1.5 GiB selection
        // uses state 1.
        R.State = sel > 1L << 30 ? 1 : 0;
        R.Big = Sys.Size(sel);
        R.Small = "можно освободить";
        head = sel > 0 ? Sys.Size(sel) + " к удалению" : "Почти чисто";
        status = sel > 0 ? ("Отмечено категорий: " + List.Sel.Count + " из " + List.Rows.Count(r => !r.Off) +
            ". Всего найдено " + Sys.Size(all) + ".") : "Отметьте категории в списке или запустите анализ ещё раз.";
        Clean.Enabled = sel > 0;
        F.JunkFound(all);
        Invalidate();
    }

    /// <summary>
    /// Nothing runs without a selection and a confirmed dialog.
    /// </summary>
    void DoClean() {
        List<JunkCat> sel = List.Selected().Select(r => (JunkCat)r.Tag).ToList();
        if (sel.Count == 0) return;
        long total = sel.Sum(c => c.Size);
        if (!Dialog.Ask(F, "Очистить?", "Будет удалено " + Sys.Size(total) + ":\n" + string.Join("\n", sel.Select(c => "• " + c.Name + " — " + Sys.Size(c.Size))) +
            "\n\nЭто нельзя отменить. Файлы, занятые программами, будут пропущены.", "Очистить", "Отмена", 2)) return;
        busy = true;
        Scan.Enabled = Clean.Enabled = false;
        // Clean stays disabled after the run until the follow-up analysis calls Totals.
        R.State = 3; R.Big = "0 Б"; R.Small = "освобождено";
        head = "Очистка…"; status = "";
        Invalidate();
        ThreadPool.QueueUserWorkItem(delegate {
            long done = 0;
            int files = 0, skipped = 0;
            foreach (JunkCat c in sel) {
                // Cleaner.Clean adds to done, files and skipped through ref, so the totals
                // accumulate across categories. A category that throws keeps whatever it had
                // already added.
                try { Cleaner.Clean(c, ref done, ref files, ref skipped); } catch { }
                // A snapshot of done, so each progress callback shows the amount freed at that
                // moment rather than the variable's later value.
                long freed = done;
                Ui(delegate { R.Big = Sys.Size(freed); status = "Готово: " + c.Name; Invalidate(); });
            }
            Log.Write("Очистка: освобождено " + Sys.Size(done) + ", удалено файлов " + files + ", пропущено " + skipped);
            Ui(delegate {
                busy = false;
                Dialog.Info(F, "Готово", "Освобождено " + Sys.Size(done) + ".\nУдалено файлов: " + Th.N(files) + (skipped > 0 ? "\nПропущено занятых: " + Th.N(skipped) : ""));
                // Clearing cats and rerunning Analyze rebuilds the list from disk. busy is cleared
                // first, or Analyze would return immediately.
                cats = null;
                Analyze();
            });
        });
    }
}

public class SpeedPage : Page {
    /// <summary>
    /// tweaks and toggles are parallel lists; OnShow and the layout rely on matching indexes.
    /// </summary>
    private readonly List<Tweak> tweaks = Tweaks.All();
    private readonly List<Toggle> toggles = new List<Toggle>();
    private readonly Card[] acts;
    private bool loaded;

    public SpeedPage(MainForm f) : base(f) {
        Title = "Ускорение";
        Sub = "Настройки Windows для быстрой работы — любую можно вернуть обратно";
        foreach (Tweak t in tweaks) {
            Toggle tg = null;
            // tg is declared first so the delegate can refer to the toggle it belongs to. The
            // delegate runs only on a later click, after tg has been assigned. Each toggle stays
            // busy until its initial state is read.
            tg = Add(new Toggle(t.Glyph, t.Title, t.Sub, delegate(bool on) { Apply(t, tg, on); }));
            tg.Busy = true;
            toggles.Add(tg);
        }
        acts = new[] {
            Add(new Card("\uE774", "Очистить кэш DNS", "Если сайты не открываются или открываются по старым адресам", Th.Cyan, Th.Violet, delegate { Act("dns"); })),
            Add(new Card("\uEDA2", "Оптимизация дисков", "TRIM для SSD и дефрагментация HDD — штатная утилита Windows", Th.Green, Th.Cyan, delegate { Act("defrag"); })),
            Add(new Card("\uEC50", "Перезапуск Проводника", "Если панель задач или папки «подвисли»", Th.Gold, Th.Orange, delegate { Act("explorer"); })),
            Add(new Card("\uE74D", "Очистка диска Windows", "Штатная очистка: старые обновления и установщики", Th.Violet, Th.Pink, delegate { Act("cleanmgr"); })),
            Add(new Card("\uE895", "Центр обновления", "Обновления Windows закрывают дыры и ускоряют систему", Th.Blue, Th.Cyan, delegate { Act("wu"); })),
            Add(new Card("\uE7E8", "Автозагрузка", "Уберите лишнее из запуска — Windows загрузится быстрее", Th.Red, Th.Pink, delegate { F.ShowPage(3); })),
        };
    }
    public override void DoLayout(float w, float h) {
        base.DoLayout(w, h);
        // Toggles go in two columns of 92-px cards and actions in three columns of 100-px cards
        // from y=450. With w=900, half=406, so the second toggle column starts at 458, and
        // w3≈265.3.
        float half = (w - 72 - 16) / 2;
        for (int i = 0; i < toggles.Count; i++)
            toggles[i].Bounds = new RectangleF(36 + (i % 2) * (half + 16), 100 + (i / 2) * (92 + 12), half, 92);
        float y0 = 450;
        float w3 = (w - 72 - 32) / 3f;
        for (int i = 0; i < acts.Length; i++)
            acts[i].Bounds = new RectangleF(36 + (i % 3) * (w3 + 16), y0 + (i / 3) * (100 + 12), w3, 100);
    }
    protected override void Draw(Graphics g) {
        base.Draw(g);
        Th.Str(g, "БЫСТРЫЕ ДЕЙСТВИЯ", Th.B(12), Th.Cyan, new RectangleF(38, 422, 300, 18), 0);
    }

    public override void OnShow() {
        if (loaded) return;
        loaded = true;
        ThreadPool.QueueUserWorkItem(delegate {
            // A failed Get counts as off, so one bad tweak does not stop the others. st keeps the
            // order of tweaks, which matches toggles.
            List<bool> st = tweaks.Select(t => { try { return t.Get(); } catch { return false; } }).ToList();
            Ui(delegate {
                for (int i = 0; i < toggles.Count; i++) { toggles[i].On = st[i]; toggles[i].Busy = false; }
                Invalidate();
            });
        });
    }

    void Apply(Tweak t, Toggle tg, bool on) {
        tg.Busy = true; tg.Redraw();
        ThreadPool.QueueUserWorkItem(delegate {
            string err = null;
            // After Set, the state is read back so the toggle shows what actually took effect. If
            // Set failed, the toggle returns to its real state. If the read fails, the requested
            // state is assumed.
            try { t.Set(on); } catch (Exception e) { err = e.Message; }
            bool now;
            try { now = t.Get(); } catch { now = on; }
            Log.Write("Ускорение: «" + t.Title + "» " + (now ? "включено" : "выключено"));
            Ui(delegate {
                tg.On = now; tg.Busy = false; tg.Redraw();
                if (err != null) Dialog.Warn(F, t.Title, err);
            });
        });
    }

    /// <summary>
    /// Keys come from the action cards. DNS flushing and restarting Explorer go through Bg. The
    /// other actions are passed to the shell, which resolves the exe names and the ms-settings URI.
    /// Exceptions thrown directly here become a warning dialog.
    /// </summary>
    void Act(string what) {
        try {
            switch (what) {
                case "dns":
                    Bg(delegate {
                        string r = Tweaks.FlushDns();
                        Log.Write("Ускорение: очищен кэш DNS");
                        // An empty result from FlushDns is shown as a plain success message.
                        Ui(delegate { Dialog.Info(F, "Кэш DNS", r == "" ? "Готово." : r); });
                    });
                    break;
                case "defrag":
                    Process.Start(new ProcessStartInfo("dfrgui.exe") { UseShellExecute = true });
                    break;
                case "explorer":
                    // Explorer is restarted only after confirmation; Cancel just leaves the
                    // switch.
                    if (!Dialog.Ask(F, "Перезапустить Проводник?", "Панель задач и открытые папки на пару секунд исчезнут и появятся снова. Данные в программах не пострадают.", "Перезапустить", "Отмена", 2)) break;
                    Bg(delegate { Tweaks.RestartExplorer(); });
                    break;
                case "cleanmgr":
                    Process.Start(new ProcessStartInfo("cleanmgr.exe") { UseShellExecute = true });
                    break;
                case "wu":
                    Process.Start(new ProcessStartInfo("ms-settings:windowsupdate") { UseShellExecute = true });
                    break;
            }
        } catch (Exception e) { Dialog.Warn(F, "Не получилось", e.Message); }
    }
}
