/*
 * Unit tests for the scanning engine, quarantine, autoruns, cleaner, tweaks, drivers and backup
 * scheduling, plus two headless main-window tests. Each RuleTests instance creates its own random
 * folder under the system temp path and reloads the engine lists, so every test starts from
 * freshly loaded signatures. Tests that add list files or registry values remove them and call
 * Engine.Load again, so later tests see the original lists. WindowTests pumps the WinForms message
 * loop while background work finishes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>Правила, на которых стоят задания: вердикты, обход папок, карантин, автозагрузка, очистка, настройки, расписание копий.</summary>
public class RuleTests : IDisposable
{
    /// <summary>
    /// The eight-character random suffix keeps parallel or repeated runs from sharing a folder; it
    /// sits under the temp path, which the cleaner test depends on.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "bs-rule-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    public RuleTests() { Directory.CreateDirectory(dir); Engine.Load(); }
    /// <summary>
    /// Cleanup errors are swallowed so a file still held open cannot fail a test that already
    /// passed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    /// <summary>
    /// Creates any missing parent folders, so names like "d1/d2/2.txt" build nested trees in one
    /// call.
    /// </summary>
    string NewFile(string name, string text)
    {
        string p = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllText(p, text);
        return p;
    }

    [Fact]
    public void VerdictsFollowSignaturesHeuristicsAndAllowList()
    {
        Finding eicar = Engine.ScanFile(NewFile("a.txt", JobTests.Eicar));
        Assert.Equal(Level.Malicious, eicar.Level);
        Assert.Equal(new[] { "В базе сигнатур: EICAR-Test-File" }, eicar.Reasons);
        Assert.Equal(Level.Suspicious, Engine.ScanFile(NewFile("фото.jpg.scr", "x")).Level);
        Finding temp = Engine.ScanFile(NewFile("setup.exe", "x"));
        Assert.Equal(Level.Info, temp.Level);
        Assert.Equal("Сведения", temp.LevelText);
        Assert.Equal(Level.Clean, Engine.ScanFile(NewFile("фото.jpg", "x")).Level);
        string held = NewFile("held.txt", "x");
        // Opening with FileShare.None makes the engine's read fail, which must come back as a
        // single "could not check" reason rather than an exception.
        using (new FileStream(held, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.StartsWith("Не удалось проверить: ", Engine.ScanFile(held).Reasons.Single());

        // The trailing space changes the file's SHA-256, so only the custom entry written next can
        // flag it.
        string allowed = NewFile("eicar-allowed.com", JobTests.Eicar + " ");
        File.AppendAllText(Path.Combine(Engine.DbDir, "extra.txt"), Engine.Sha256(allowed) + " Своя запись\n");
        Engine.Load();
        Assert.Equal(Level.Malicious, Engine.ScanFile(allowed).Level);
        // After the hash is allowed, the same file must scan clean even though its signature is
        // still listed.
        Engine.Allow(allowed);
        Engine.Load();
        Assert.Equal(Level.Clean, Engine.ScanFile(allowed).Level);
        // Removing the extra list and reloading returns the engine to its stock signatures for
        // other tests.
        File.Delete(Path.Combine(Engine.DbDir, "extra.txt"));
        Engine.Load();
    }

    [Fact]
    public void ImportKeepsListsWhenTextHasNoHashes()
    {
        int before = Engine.SignatureCount;
        // Text without any SHA-256 must be rejected before anything is written, so the count is
        // unchanged and no list file is created.
        var e = Assert.Throws<Exception>(() => Engine.Import("<html>не список</html>", "bad.txt"));
        Assert.Equal("В файле нет ни одного SHA-256", e.Message);
        Assert.Equal(before, Engine.SignatureCount);
        Assert.False(File.Exists(Path.Combine(Engine.DbDir, "bad.txt")));
    }

    [Fact]
    public void WalkHonoursDepthAndCancel()
    {
        NewFile("0.txt", ""); NewFile("d1/1.txt", ""); NewFile("d1/d2/2.txt", "");
        // Depth 1 reaches the root and one level below: 0.txt and d1/1.txt, but not d1/d2/2.txt.
        Assert.Equal(2, Engine.Walk(dir, () => false, 1).Count());
        Assert.Equal(3, Engine.Walk(dir, () => false).Count());
        int seen = 0;
        // The cancel check turns true after the first file, so the lazy walk stops with exactly
        // one file.
        foreach (string f in Engine.Walk(dir, () => seen > 0)) seen++;
        Assert.Equal(1, seen);
    }

    [Fact]
    public void QuarantineRestoresByteForByteAndDeletes()
    {
        // 70000 bytes of the repeating pattern i*7 mod 256 check a byte-for-byte restore of a file
        // that is not tiny.
        byte[] data = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
        string p = Path.Combine(dir, "q", "bad.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllBytes(p, data);
        QItem q = Quarantine.Add(p, new[] { "тест" });
        Assert.False(File.Exists(p));
        Assert.Contains(Quarantine.All(), x => x.Id == q.Id && x.Path == p && x.Size == data.Length && x.Reasons.SequenceEqual(new[] { "тест" }));
        Quarantine.Restore(q);
        Assert.Equal(data, File.ReadAllBytes(p));
        Assert.DoesNotContain(Quarantine.All(), x => x.Id == q.Id);

        // Second round: an item with no reasons that is deleted instead of restored must leave
        // neither the file nor the record.
        q = Quarantine.Add(p, new string[0]);
        Quarantine.Delete(q);
        Assert.False(File.Exists(p));
        Assert.DoesNotContain(Quarantine.All(), x => x.Id == q.Id);
    }

    [Fact]
    public void DisableBacksUpRunValueThenRemovesIt()
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // A fake Run value pointing at a missing program; the engine must show it as Info.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(run)) k.SetValue("BsDisable", "nothing.exe /x");
        AutoItem it = Audit.Autoruns().Single(a => a.Name == "BsDisable");
        Assert.Equal(Level.Info, it.Check.Level);
        Audit.Disable(it);
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(k.GetValue("BsDisable"));
        // The backup lives under a subkey named by the item's Where value and keeps the original
        // command text.
        using (RegistryKey b = Registry.CurrentUser.OpenSubKey(@"Software\BrainShield\Autoruns\" + it.Where)) Assert.Equal("nothing.exe /x", b.GetValue("BsDisable"));
    }

    [Fact]
    public void RunEndsAProgramThatOutlivesItsTimeout()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The sleep would last 30 seconds; with a 500 ms timeout the call must end the process and
        // return well within ten seconds.
        Sys.Run("sleep", "30", 500);
        Assert.True(sw.ElapsedMilliseconds < 10000);
    }

    [Fact]
    public void CleanerTakesOnlyFilesOlderThanTheCategoryAge()
    {
        JunkCat c = Cleaner.Categories().First(x => x.Name == "Временные файлы");
        string old = NewFile("junk/old.tmp", new string('x', 500)), fresh = NewFile("junk/new.tmp", "y");
        // Backdated two days so it counts as old; the fresh file, written just now, must survive.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-2));
        Cleaner.Analyze(c);
        // Lower bounds only, because the category may also hold other temp files.
        Assert.True(c.Size >= 500 && c.Files >= 1);
        long bytes = 0; int files = 0, skipped = 0;
        Cleaner.Clean(c, ref bytes, ref files, ref skipped);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
        Assert.True(bytes >= 500 && files >= 1);
    }

    [Fact]
    public void TweakWritesAndReadsTheRegistry()
    {
        foreach (Tweak t in Tweaks.All())
        {
            // Flips each tweak, reads the new state, flips it back and checks the read, so every
            // tweak ends where it started.
            t.Set(!t.Get());
            bool now = t.Get();
            t.Set(!now);
            Assert.Equal(!now, t.Get());
        }
    }

    [Fact]
    public void InstalledDriversLeaveOutMicrosoftAndRepeatsOldestFirst()
    {
        var l = Drivers.Installed();
        Assert.Equal(3, l.Count);
        // Providers starting with "Microsoft" or "(" must be excluded.
        Assert.DoesNotContain(l, d => d.Provider.StartsWith("Microsoft") || d.Provider.StartsWith("("));
        // Name plus version must be unique, and dates must already be in ascending order.
        Assert.Equal(l.Count, l.Select(d => d.Name + "|" + d.Version).Distinct().Count());
        Assert.Equal(l.Select(d => d.Date).OrderBy(d => d), l.Select(d => d.Date));
    }

    [Fact]
    public void BackupScheduleRules()
    {
        DateTime now = new DateTime(2026, 12, 10, 21, 0, 0);
        // Schedule 1 is daily at Time: the last run was the day before and 20:00 has passed, so it
        // is due; a run 30 minutes ago is not.
        var t = new BTask { Sched = 1, Time = "20:00", LastRun = now.AddDays(-1) };
        Assert.True(t.Due(now, false));
        t.LastRun = now.AddMinutes(-30);
        Assert.False(t.Due(now, false));
        // Schedule 2 repeats every Hours hours: seven hours since the last run exceeds six.
        t = new BTask { Sched = 2, Hours = 6, LastRun = now.AddHours(-7) };
        Assert.True(t.Due(now, false));
        t.LastTry = now.AddMinutes(-10);   // неудачная попытка только что — не повторяем
        Assert.False(t.Due(now, false));
        // Schedule 3 is due only when the second argument is true; schedule 0 is never due.
        t = new BTask { Sched = 3 };
        Assert.True(t.Due(now, true));
        Assert.False(t.Due(now, false));
        Assert.False(new BTask { Sched = 0 }.Due(now, true));
    }

    [Fact]
    public void BackupRefusesDestinationInsideSource()
    {
        // The destination is a child of the only source folder, which validation must refuse.
        var t = new BTask { Name = "x", Dest = Path.Combine(dir, "inner") };
        t.Src.Add(dir);
        Assert.StartsWith("Нельзя сохранять копию внутрь копируемой папки", Backup.Validate(t));
    }
}

/// <summary>Главное окно без пользователя: базы по адресу и слежение за папками.</summary>
public class WindowTests
{
    static void Pump(Func<bool> done)
    {
        // Up to 200 rounds of 50 ms, about ten seconds, processing window messages so UI-thread
        // callbacks can finish.
        for (int i = 0; i < 200 && !done(); i++) { Application.DoEvents(); Thread.Sleep(50); }
    }

    [Fact]
    public void UpdateDbFromLocalUrlAndFailingUrl()
    {
        MainForm.Headless = true;
        Engine.Load();
        using (var mf = new MainForm(true, 0))
        using (var http = new HttpListener())
        {
            // A random port from 20000 to 39999 lowers the chance of clashing with another
            // listener.
            int port = new Random().Next(20000, 40000);
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            // Serves one request only: two lines, each a 64-character hex hash followed by a name.
            http.BeginGetContext(ar =>
            {
                HttpListenerContext c = http.EndGetContext(ar);
                byte[] b = Encoding.UTF8.GetBytes(new string('a', 64) + " Тест-А\n" + new string('b', 64) + " Тест-Б\n");
                c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
            }, null);
            int before = Engine.SignatureCount;
            // On success the signature count grows by two and the URL is saved as the dburl
            // setting.
            mf.UpdateDb("http://127.0.0.1:" + port + "/sha256.txt");
            Pump(() => Engine.SignatureCount == before + 2);
            Assert.Equal(before + 2, Engine.SignatureCount);
            Assert.Equal("http://127.0.0.1:" + port + "/sha256.txt", Settings.Get("dburl", ""));

            // Port 1 has no listener, so the update fails: the log records the failure and the
            // count stays the same.
            mf.UpdateDb("http://127.0.0.1:1/gone.txt");
            Pump(() => File.ReadAllText(Log.FilePath).Contains("Базы: обновить не удалось"));
            Assert.Contains("Базы: обновить не удалось", File.ReadAllText(Log.FilePath));
            Assert.Equal(before + 2, Engine.SignatureCount);
            // Removes the downloaded list and reloads so other tests keep the stock signatures.
            File.Delete(Path.Combine(Engine.DbDir, "update.txt"));
            Engine.Load();
        }
    }

    [Fact]
    public void GuardQuarantinesThreatSavedIntoDownloads()
    {
        MainForm.Headless = true;
        Engine.Load();
        // Uses the real Downloads folder under the user profile, creating it if needed, because
        // the guard watches that folder.
        string down = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(down);
        using (var mf = new MainForm(true, 0))
        {
            mf.SetGuard(true);
            string bad = Path.Combine(down, "bs-guard-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".com");
            File.WriteAllText(bad, JobTests.Eicar);
            // Waits until the guard moves the file away, then deletes the quarantine record so
            // nothing is left behind.
            Pump(() => !File.Exists(bad));
            Assert.False(File.Exists(bad));
            QItem q = Quarantine.All().First(x => x.Path == bad);
            Quarantine.Delete(q);
            mf.SetGuard(false);
        }
    }
}
