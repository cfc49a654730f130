/*
 * Runs the app in one of two ways, chosen by the command-line flags. Main first marks the process
 * as DPI aware, sets Th.S from the screen DPI and calls Engine.Load. The service flags (driver
 * install, restore point, backup self-test, scan, quick scan, audit, junk report, screenshots)
 * each do one job, write a text report and return an exit code. With none of them, Main takes a
 * named mutex so that only one instance runs, and then runs MainForm. Reports go through Output to
 * the file given by --out, or to the console when --out is absent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public static class Program
{
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    [STAThread]
    public static int Main(string[] args)
    {
        // The call comes before any Graphics is created, so the DPI read next reflects the real
        // screen; if the call fails, the exception is swallowed and startup continues.
        try { SetProcessDPIAware(); } catch { }
        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            Th.S = Math.Max(1f, g.DpiX / 96f);
        Engine.Load();

        // Служебные режимы — по одному действию и разумным кодом выхода
        int oi = Array.IndexOf(args, "--out");
        // --out may appear anywhere in args; if it is the last argument, outFile stays null.
        string outFile = (oi >= 0 && oi + 1 < args.Length) ? args[oi + 1] : null;

        if (args.Length >= 2 && args[0] == "--install-drivers")
        {
            // args[1] is a comma-separated list handed to Drivers.Install; any exception becomes
            // the result text.
            string r; try { r = Drivers.Install(args[1].Split(',')); } catch (Exception ex) { r = "Ошибка установки: " + ex.Message; }
            // Without --out, the result of the driver and restore-point modes is discarded, and
            // both return 0 even on error, so a caller can only read the outcome from the file.
            if (outFile != null) File.WriteAllText(outFile, r, Encoding.UTF8);
            return 0;
        }
        if (args.Length >= 1 && args[0] == "--restore-point")
        {
            string r; try { r = Backup.RestorePoint("Brain Shield: точка восстановления " + DateTime.Now.ToString("dd.MM.yyyy HH:mm")); }
                      catch (Exception ex) { r = "Ошибка: " + ex.Message; }
            if (outFile != null) File.WriteAllText(outFile, r, Encoding.UTF8);
            return 0;
        }

        // Self-test with args[1] as the source folder and args[2] as the destination: the first
        // run backs up the folder as it is, then a.txt is appended to, new.txt is created and
        // b.txt is deleted before the next runs.
        if (args.Length >= 3 && args[0] == "--backup-test")
        {
            var sb = new StringBuilder();
            BTask t = new BTask { Id = "selftest", Name = "Самопроверка", Dest = args[2], Keep = 2, Incremental = true };
            t.Src.Add(args[1]);
            BProgress pp = new BProgress();
            try
            {
                sb.AppendLine("1: " + Backup.Run(t, pp));
                File.AppendAllText(Path.Combine(args[1], "a.txt"), " изменено");
                File.WriteAllText(Path.Combine(args[1], "new.txt"), "новый файл");
                File.Delete(Path.Combine(args[1], "b.txt"));
                // The pauses keep successive runs more than a second apart.
                Thread.Sleep(1100);
                sb.AppendLine("2: " + Backup.Run(t, pp));
                Thread.Sleep(1100);
                sb.AppendLine("3: " + Backup.Run(t, pp));
                List<BVersion> vs = Backup.Versions(t);
                sb.AppendLine("версий: " + vs.Count + " (" + string.Join(", ", vs.Select(x => x.Full ? "полная" : "изменения")) + ")");
                sb.AppendLine("проверка: " + Backup.Verify(t, pp));
                string toLast = Path.Combine(args[2], "restore-latest");
                string toFirst = Path.Combine(args[2], "restore-first");
                // The newest and the oldest version are each restored to their own folder under
                // args[2]; an empty version list throws here and ends up in the catch below.
                sb.AppendLine("восст. последней: " + Backup.Restore(t, vs[vs.Count - 1], toLast, pp));
                sb.AppendLine("восст. первой: " + Backup.Restore(t, vs[0], toFirst, pp));
                // Lists each restored file, sorted, with its path relative to args[2] and its
                // content; the first-version folder comes first.
                foreach (string d in new[] { toFirst, toLast })
                    foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories).OrderBy(x => x))
                        sb.AppendLine("  " + f.Substring(args[2].Length) + " = " + File.ReadAllText(f));

                // A second task in mirror mode with MirrorDelete set, run twice so the report
                // shows a sync and a repeated sync.
                BTask t2 = new BTask { Id = "selftest2", Name = "Зеркало", Dest = Path.Combine(args[2], "mirror"), Type = BType.Mirror, MirrorDelete = true };
                t2.Src.Add(args[1]);
                sb.AppendLine("синхр.: " + Backup.Run(t2, pp));
                sb.AppendLine("синхр. снова: " + Backup.Run(t2, pp));
            }
            catch (Exception ex) { sb.AppendLine("ОШИБКА: " + ex); }
            Output(sb, outFile);
            return 0;
        }

        if (args.Length >= 2 && args[0] == "--scan")
        {
            // Attaching to the parent's console (-1) lets Console.Write in Output reach the
            // terminal that started this windowed program.
            AttachConsole(-1);
            var a = new StringBuilder();
            int f = 0, b = 0;
            // The cancel callback always returns false, so the walk runs to the end.
            foreach (string p in Engine.Walk(args[1], () => false))
            {
                f++;
                Finding x = Engine.ScanFile(p);
                // Suspicious and higher findings are listed, but b counts only Malicious and
                // higher, and b alone decides the exit code.
                if (x.Level >= Level.Suspicious) a.AppendLine(x.LevelText.ToUpper() + "\t" + p + "\t" + string.Join("; ", x.Reasons));
                if (x.Level >= Level.Malicious) b++;
            }
            a.AppendLine("Итого: файлов " + f + ", угроз и подозрительных " + b + ", записей в базе " + Engine.SignatureCount);
            Output(a, outFile);
            // Exit code 2 means at least one malicious file; 0 means none.
            return b > 0 ? 2 : 0;
        }
        if (args.Length >= 1 && args[0] == "--quickscan")
        {
            AttachConsole(-1);
            var r = new StringBuilder();
            int f = 0, b = 0; var sw = Stopwatch.StartNew();
            // Only files that pass Engine.IsRisky are scanned and counted in f, and only malicious
            // ones are listed.
            foreach (string root in Engine.QuickRoots())
                foreach (string p in Engine.Walk(root, () => false, 4))
                    if (Engine.IsRisky(p)) { f++; Finding x = Engine.ScanFile(p); if (x.Level >= Level.Malicious) { b++; r.AppendLine(x.LevelText + "\t" + p + "\t" + string.Join("; ", x.Reasons)); } }
            r.AppendLine("Быстрая проверка: файлов " + f + ", найдено " + b + ", время " + sw.Elapsed.ToString(@"mm\:ss"));
            Output(r, outFile);
            return b > 0 ? 2 : 0;
        }
        if (args.Length >= 1 && args[0] == "--audit")
        {
            AttachConsole(-1);
            var sb = new StringBuilder();
            bool dis;
            sb.AppendLine("Защитник: " + Defender.Status(out dis));
            foreach (AutoItem a in Audit.Autoruns())
                sb.AppendLine(a.Check.LevelText + "\t" + a.Name + "\t" + a.Command + "\t" + string.Join("; ", a.Check.Reasons));
            foreach (string h in Audit.Hosts()) sb.AppendLine("HOSTS\t" + h);
            Output(sb, outFile);
            return 0;
        }
        if (args.Length >= 1 && args[0] == "--junk")
        {
            AttachConsole(-1);
            var sb = new StringBuilder(); long total = 0;
            foreach (JunkCat c in Cleaner.Categories())
            {
                Cleaner.Analyze(c); total += c.Size;
                // A category that needs admin is marked when the process is not elevated; its size
                // still adds to the total.
                sb.AppendLine(c.Name + "\t" + Sys.Size(c.Size) + "\t" + c.Files + (c.Admin && !Sys.IsAdmin ? "\t(нужен админ)" : ""));
            }
            sb.AppendLine("Всего: " + Sys.Size(total));
            foreach (DevInfo d in Drivers.Problems()) sb.AppendLine("УСТРОЙСТВО\t" + d.Name + "\t" + d.Problem);
            sb.AppendLine("Программ: " + Apps.List().Count + " · " + Mon.SystemLine());
            Output(sb, outFile);
            return 0;
        }
        if (args.Length >= 2 && args[0] == "--shots")
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm.Headless = true;
            MainForm mf = new MainForm(true, 0);
            Directory.CreateDirectory(args[1]);
            // The optional args[2] is the wait per page in seconds, 8 by default.
            int wait = args.Length >= 3 ? int.Parse(args[2]) : 8;
            for (int page = 0; page <= 11; page++)
            {
                mf.ShowPage(page);
                // Pages 4 and 7 get ten times the wait (80 s by default); page 7 stops waiting
                // early once the driver page reports Ready.
                DateTime until = DateTime.Now.AddSeconds(page == 7 || page == 4 ? wait * 10 : wait);
                while (DateTime.Now < until)
                {
                    // DoEvents pumps pending messages, so the form can update and repaint while
                    // this loop waits.
                    Application.DoEvents(); System.Threading.Thread.Sleep(50);
                    // как только драйвера определены — страницу можно снимать, не ждём минуту
                    if (page == 7 && mf.DrvP.Ready) break;
                }
                // Page 9 gets 120 monitor ticks, each followed by a 30 ms sleep, before its
                // snapshot.
                if (page == 9) for (int k = 0; k < 120; k++) { mf.MonP.Tick(); Application.DoEvents(); System.Threading.Thread.Sleep(30); }
                // File names use two digits: page 3 becomes 03.png.
                using (Bitmap b = mf.Snapshot()) b.Save(Path.Combine(args[1], page.ToString("00") + ".png"));
            }
            using (Bitmap bm = TaskForm.Preview(TaskForm.Defaults())) bm.Save(Path.Combine(args[1], "task.png"));
            return 0;
        }
        // Защита от второго экземпляра (в том числе после элевации через UAC)
        bool created;
        // The mutex is requested already owned; created is false when another process holds the
        // name.
        Mutex mtx = new Mutex(true, "BrainShield.Single", out created);
        if (!created)
        {
            if (args.Contains("--elevated"))
            { // родитель уже отпустил мьютекс перед элевацией — дождёмся его
                // Waits up to 20 s for the parent to let go; AbandonedMutexException means the
                // previous owner exited without releasing, and the wait still takes ownership.
                try { mtx.WaitOne(20000); } catch (AbandonedMutexException) { }
            }
            else
            {
                // Otherwise the running instance is asked to show itself through its named event;
                // if that event can't be opened, a message box explains instead, and this process
                // exits with 0.
                try { EventWaitHandle.OpenExisting("BrainShield.Show").Set(); }
                catch { MessageBox.Show("Brain Shield уже запущен — значок в трее рядом с часами.", "Brain Shield"); }
                return 0;
            }
        }

        int startPage = 0;
        int pi = Array.IndexOf(args, "--page");
        // If the page number doesn't parse, TryParse leaves startPage at 0.
        if (pi >= 0 && pi + 1 < args.Length) int.TryParse(args[pi + 1], out startPage);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(args.Contains("--tray"), startPage));
        // Keeps the mutex reachable until Application.Run returns, so it is not collected, and
        // with it released, while the app runs.
        GC.KeepAlive(mtx);
        return 0;
    }

    static void Output(StringBuilder sb, string file)
    {
        if (file != null) File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
        else Console.Write(sb.ToString());
    }

    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int pid);
}
