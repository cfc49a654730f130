/*
 * Builds the list of junk categories, measures their size and deletes their files. Categories
 * registers each category with parallel lists of folders and file masks. It also fills the static
 * Procs map, which gives browser process names keyed by category name. Analyze uses that map to
 * mark a category whose browser is running, so Categories has to run first. Analyze and Clean both
 * walk files through Files, which applies the masks and the age limit. The recycle bin category
 * uses the shell recycle bin calls instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>Очистка: категории мусора, их анализ и удаление.</summary>
public static class Cleaner {
    /// <summary>
    /// Pack = 4 gives a 20-byte layout (4 + 8 + 8), with the longs right after cbSize. QueryBin
    /// tries this layout first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }
    // В 64-битной Windows структура выровнена по 8 байт (cbSize = 24)
    [StructLayout(LayoutKind.Sequential)]
    struct SHQUERYRBINFO64 { public int cbSize; public long i64Size; public long i64NumItems; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBinW")]
    static extern int SHQueryRecycleBin(string rootPath, ref SHQUERYRBINFO info);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBinW")]
    static extern int SHQueryRecycleBin64(string rootPath, ref SHQUERYRBINFO64 info);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHEmptyRecycleBinW")]
    static extern int SHEmptyRecycleBin(IntPtr hwnd, string rootPath, uint flags);

    // Браузер категории -> его процессы (для Running)
    static readonly Dictionary<string, string[]> Procs = new Dictionary<string, string[]>();

    public static List<JunkCat> Categories() {
        var l = new List<JunkCat>();
        string la = Sys.La, win = Sys.Win;
        string[] all = { "*" }, dmp = { "*.dmp" };

        var c = Cat(l, "Временные файлы", "Папка TEMP пользователя: файлы старше суток", "\uE8B7", true, false);
        // Age limits this category to files last written more than a day ago; see Files.
        c.Age = TimeSpan.FromDays(1);
        Dir(c, Path.GetTempPath(), all);

        if (win != "") {
            c = Cat(l, "Временные файлы Windows", "Windows\\Temp: файлы старше суток", "\uE7EF", true, true);
            c.Age = TimeSpan.FromDays(1);
            Dir(c, Path.Combine(win, "Temp"), all);
        }

        if (la != "") {
            Browser(l, "Кэш Google Chrome", Path.Combine(la, "Google", "Chrome", "User Data"), "chrome");
            Browser(l, "Кэш Microsoft Edge", Path.Combine(la, "Microsoft", "Edge", "User Data"), "msedge");
            Browser(l, "Кэш Яндекс Браузера", Path.Combine(la, "Yandex", "YandexBrowser", "User Data"), "browser");
            string ff = Path.Combine(la, "Mozilla", "Firefox", "Profiles");
            if (Directory.Exists(ff)) {
                c = Cat(l, "Кэш Firefox", "Сохранённые страницы и картинки — браузер скачает их снова", "\uE774", true, false);
                // Each Firefox profile folder adds its cache2 folder whether or not it exists.
                // Files skips folders that are missing.
                foreach (string p in SubDirs(ff)) Dir(c, Path.Combine(p, "cache2"), all);
                Procs[c.Name] = new[] { "firefox" };
            }

            c = Cat(l, "Кэш эскизов", "Миниатюры картинок и видео в Проводнике — создадутся заново", "\uE8B9", true, false);
            Dir(c, Path.Combine(la, "Microsoft", "Windows", "Explorer"), new[] { "thumbcache_*.db" });

            c = Cat(l, "Отчёты о сбоях", "Дампы и отчёты об ошибках программ", "\uE7BA", true, false);
            Dir(c, Path.Combine(la, "CrashDumps"), dmp);
            // One category can hold several folders, each with its own masks. Crash dumps take
            // only .dmp files, while WER takes everything.
            Dir(c, Path.Combine(la, "Microsoft", "Windows", "WER"), all);
        }

        if (win != "") {
            c = Cat(l, "Дампы памяти Windows", "Minidump — снимки памяти после «синего экрана»", "\uE7BA", true, true);
            Dir(c, Path.Combine(win, "Minidump"), dmp);

            c = Cat(l, "Загрузки Центра обновления", "Уже установленные обновления; очищайте, если обновление не идёт", "\uE895", false, true);
            Dir(c, Path.Combine(win, "SoftwareDistribution", "Download"), all);
        }

        c = Cat(l, "Корзина", "Удалённые файлы — очистка необратима", "\uE74D", false, false);
        // The bin has no folders. Recycle makes Analyze and Clean use the shell queries instead of
        // Files.
        c.Recycle = true;
        return l;
    }

    public static void Analyze(JunkCat c) {
        c.Size = 0; c.Files = 0;
        string[] ps;
        // Running is true when any process of the category's browser is alive. Categories with no
        // Procs entry are never marked as running.
        c.Running = Procs.TryGetValue(c.Name, out ps) && ps.Any(Runs);
        if (c.Recycle) {
            long size, items;
            // If the query fails, Size and Files stay zero.
            if (QueryBin(out size, out items)) { c.Size = size; c.Files = (int)items; }
            return;
        }
        // A file that vanishes between listing and reading its length is not counted.
        foreach (FileInfo f in Files(c))
            try { c.Size += f.Length; c.Files++; } catch { }
    }

    public static void Clean(JunkCat c, ref long bytes, ref int files, ref int skipped) {
        if (c.Recycle) {
            long size, items;
            if (!QueryBin(out size, out items) || items == 0) return;
            // Size and count come from the query made before emptying. If emptying fails, the
            // whole count goes to skipped.
            if (SHEmptyRecycleBin(IntPtr.Zero, null, 7) == 0) { bytes += size; files += (int)items; }
            else skipped += (int)items;
            return;
        }
        // ToList finishes the walk before anything is deleted, so deletions don't change folders
        // while Files is still listing them.
        foreach (FileInfo f in Files(c).ToList())
            try {
                long len = f.Length;
                // A read-only file would make Delete throw, so the flag is cleared first. Any
                // failure counts the file as skipped, and the loop moves on to the next file.
                if (f.IsReadOnly) f.IsReadOnly = false;
                f.Delete();
                bytes += len; files++;
            } catch { skipped++; }
        // Once the files are gone, subfolders left empty are removed.
        foreach (string d in c.Dirs) DropEmpty(d);
    }

    static JunkCat Cat(List<JunkCat> l, string name, string hint, string glyph, bool on, bool admin) {
        var c = new JunkCat { Name = name, Hint = hint, Glyph = glyph, On = on, Admin = admin };
        l.Add(c);
        return c;
    }

    static void Dir(JunkCat c, string dir, string[] masks) { c.Dirs.Add(dir); c.Masks.Add(masks); }

    // Chromium: кэши каждого профиля (Default, Profile 1…)
    static void Browser(List<JunkCat> l, string name, string data, string proc) {
        // If the browser's data folder is missing, the category is not created at all.
        if (!Directory.Exists(data)) return;
        var c = Cat(l, name, "Сохранённые страницы и картинки — браузер скачает их снова", "\uE774", true, false);
        // Every subfolder of User Data is treated as a possible profile. Only the cache folders
        // that exist are added.
        foreach (string p in SubDirs(data))
            foreach (string s in new[] { "Cache", "Code Cache", "GPUCache" })
                if (Directory.Exists(Path.Combine(p, s))) Dir(c, Path.Combine(p, s), new[] { "*" });
        Procs[name] = new[] { proc };
    }

    /// <summary>
    /// An unreadable or missing folder gives an empty list instead of an exception.
    /// </summary>
    static string[] SubDirs(string d) {
        try { return Directory.GetDirectories(d); } catch { return new string[0]; }
    }

    static bool Runs(string proc) {
        // Only the count matters, so each Process handle is disposed right away.
        Process[] ps = Process.GetProcessesByName(proc);
        foreach (Process p in ps) p.Dispose();
        return ps.Length > 0;
    }

    /// <summary>Файлы категории: по маскам, старше Age, во вложенных папках (без ссылок-переходов); нечитаемое пропускается.</summary>
    static IEnumerable<FileInfo> Files(JunkCat c) {
        DateTime before = DateTime.Now - c.Age;
        for (int i = 0; i < c.Dirs.Count; i++) {
            // If the mask list is shorter than the folder list, the first mask list is used, or *
            // when there are none. For example, two folders with one mask list both use that list.
            string[] masks = i < c.Masks.Count ? c.Masks[i] : (c.Masks.Count > 0 ? c.Masks[0] : new[] { "*" });
            if (!Directory.Exists(c.Dirs[i])) continue;
            // This is a depth-first walk with an explicit stack. Folders that are reparse points,
            // such as junctions and symbolic links, are not entered, so the walk cannot loop or
            // leave the category folder through them.
            var stack = new Stack<DirectoryInfo>();
            stack.Push(new DirectoryInfo(c.Dirs[i]));
            while (stack.Count > 0) {
                DirectoryInfo d = stack.Pop();
                var found = new List<FileInfo>();
                // yield return is not allowed inside a try that has a catch, so files are first
                // gathered into found. If one folder fails, the files already found there are
                // kept, and the rest of that folder and its subfolders are skipped.
                try {
                    foreach (string m in masks) found.AddRange(d.GetFiles(m));
                    foreach (DirectoryInfo s in d.GetDirectories())
                        if ((s.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(s);
                } catch { }
                // An Age of zero takes every file. Otherwise only files last written before now
                // minus Age are taken.
                foreach (FileInfo f in found)
                    if (c.Age == TimeSpan.Zero || f.LastWriteTime < before) yield return f;
            }
        }
    }

    // Удаляет опустевшие вложенные папки (саму папку категории — нет)
    static void DropEmpty(string dir) {
        // Works post-order: children are emptied first, so a chain of nested empty folders goes in
        // one pass. The folder passed in is never deleted itself, and reparse points are neither
        // entered nor deleted.
        if (!Directory.Exists(dir)) return;
        foreach (string s in SubDirs(dir))
            try {
                if ((File.GetAttributes(s) & FileAttributes.ReparsePoint) != 0) continue;
                DropEmpty(s);
                if (!Directory.EnumerateFileSystemEntries(s).Any()) Directory.Delete(s);
            } catch { }
    }

    static bool QueryBin(out long size, out long items) {
        var q = new SHQUERYRBINFO { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
        int r = SHQueryRecycleBin(null, ref q);
        size = q.i64Size; items = q.i64NumItems;
        if (r == 0) return true;
        // The retry with the 24-byte layout happens only in a 64-bit process; in a 32-bit process
        // a failure is reported here.
        if (IntPtr.Size != 8) return false;
        var q8 = new SHQUERYRBINFO64 { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO64)) };
        r = SHQueryRecycleBin64(null, ref q8);
        size = q8.i64Size; items = q8.i64NumItems;
        return r == 0;
    }
}
