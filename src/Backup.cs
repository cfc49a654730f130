/*
 * Backs up a task's source folders either as a plain mirror copy or as timestamped zip archives,
 * and can later restore, verify and prune those archives. Run validates the task, then hands it to
 * Sync or Archive. Both walk the sources through Files, which records unreadable folders so that
 * files inside them are not treated as removed. Archive writes either a full zip or one holding
 * only changed files, judged by size-and-time signatures kept in state.txt, and puts a manifest of
 * roots, deleted and locked entries in each zip. Restore replays a full archive plus the change
 * archives after it, using those manifests. Versions turns archive file names back into the
 * ordered list that Archive, Retention, Restore and Verify all work from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public static class Backup {
    /// <summary>
    /// Name of the manifest entry written into every archive; Restore looks it up by this exact
    /// name and leaves it out of the files it extracts.
    /// </summary>
    public const string Manifest = "_brainshield.txt";
    /// <summary>
    /// Extensions that Archive stores with NoCompression; they are matched against
    /// FileInfo.Extension, which includes the dot, and case is ignored, so ".JPG" matches too.
    /// </summary>
    private static readonly HashSet<string> Packed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        ".zip",".rar",".7z",".gz",
        ".jpg",".jpeg",".png",".gif",".webp",".heic",".mp4",".mkv",".avi",".mov",
        ".mp3",".aac",".m4a",".ogg",".flac",
        ".docx",".xlsx",".pptx",".pdf",".apk",".exe",".msi"
    };

    // ---------- общее ----------

    public static string Safe(string s) {
        // Each invalid file-name character becomes '_', then spaces and trailing dots are trimmed,
        // so "a:b. " gives "a_b"; a result that ends up empty falls back to "Копия".
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        s = s.Trim().TrimEnd('.');
        return s == "" ? "Копия" : s;
    }

    // имя папки для папки-источника: "C:\Users" -> "Users", корень диска -> "Диск D"
    public static string RootName(string p) {
        // The trailing separator is trimmed first, so "C:\Users\" still gives "Users"; a null path
        // gives "" and then the fallback "Диск ?".
        string n = Path.GetFileName((p ?? "").TrimEnd(Path.DirectorySeparatorChar));
        return !string.IsNullOrEmpty(n) ? n : "Диск " + (p ?? "?").Substring(0, 1).ToUpperInvariant();
    }

    /// <summary>
    /// Maps one unique folder name per source to that source's full path; the name is the entry
    /// prefix inside archives and the subfolder under Dest in Sync.
    /// </summary>
    public static Dictionary<string, string> Roots(BTask t) {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string s in t.Src) {
            // Duplicate names get numbered suffixes in source order: three sources all called
            // "Docs" become "Docs", "Docs (2)" and "Docs (3)".
            string name = Safe(RootName(s)), key = name; int n = 2;
            while (d.ContainsKey(key)) key = name + " (" + (n++) + ")";
            // The separator is trimmed only when the path is longer than 3 characters, so a drive
            // root keeps "D:\"; Rel then cuts 3 characters from "D:\a\b" to give "a\b".
            d[key] = Path.GetFullPath(s); if (d[key].Length > 3) d[key] = d[key].TrimEnd(Path.DirectorySeparatorChar);
        }
        return d;
    }

    // перечисление файлов: не заходим в ссылки на папки и системные папки, пропускаем ошибки доступа (такие папки — в unread)
    private static IEnumerable<FileInfo> Files(string root, BProgress p, List<string> unread) {
        // Because this is an iterator, folders are read and unread is filled only as the caller
        // enumerates; unread is complete only once the loop has finished, and Archive checks it
        // only after that point.
        if (!Directory.Exists(root)) yield break;
        // An explicit stack gives a depth-first walk with no recursion; files come out in no
        // sorted order.
        var stack = new Stack<DirectoryInfo>();
        stack.Push(new DirectoryInfo(root));
        while (stack.Count > 0) {
            if (p != null && p.Cancel) throw new OperationCanceledException();
            DirectoryInfo dir = stack.Pop();
            FileInfo[] fs = null; DirectoryInfo[] ds = null;
            // A failed listing is swallowed; whichever of the two lists did succeed is still used.
            try { fs = dir.GetFiles(); } catch { }
            try { ds = dir.GetDirectories(); } catch { }
            // The folder is stored with exactly one trailing separator, so Unread's prefix test
            // matches "D:\Docs\x" but not the sibling "D:\Docs2\x".
            if (fs == null || ds == null) unread.Add(dir.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            if (fs != null) foreach (FileInfo f in fs) {
                if ((f.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                yield return f;
            }
            // Folders marked ReparsePoint or System are never pushed, so junctions and system
            // folders are not entered and are not recorded in unread.
            if (ds != null) foreach (DirectoryInfo d in ds)
                if ((d.Attributes & (FileAttributes.ReparsePoint | FileAttributes.System)) == 0)
                    stack.Push(d);
        }
    }

    // путь внутри папки, которую не удалось прочитать: его файл не считаем удалённым
    private static bool Unread(List<string> unread, string path) {
        // Case-insensitive prefix test against every recorded folder, one by one.
        return unread.Any(u => path.StartsWith(u, StringComparison.OrdinalIgnoreCase));
    }

    private static Regex Pattern(string ex) {
        // A null pattern is treated as empty; the parts are separated by ';'.
        var parts = (ex ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        // Each wildcard is escaped and anchored, then "*" becomes ".*" and "?" becomes "."; for
        // example "*.tmp" becomes "^.*\.tmp$". All parts are joined with "|".
        var list = parts.Where(x => x.Trim() != "")
            .Select(x => "^" + Regex.Escape(x.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$")
            .ToArray();
        // Returns null when there are no patterns, and callers take that to mean nothing is
        // excluded. Matching is done on the file name only, not on the path.
        return list.Length == 0 ? null : new Regex(string.Join("|", list), RegexOptions.IgnoreCase);
    }

    private static string Rel(string root, string full) {
        // Expects full to begin with root: the prefix is cut by length and any leading separator
        // is removed.
        return full.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar);
    }

    // ---------- проверка задания ----------

    public static string Validate(BTask t) {
        // Returns the text of the first problem found, or null when the task can be run.
        if (string.IsNullOrWhiteSpace(t.Name)) return "Дайте заданию название.";
        if (t.Src.Count == 0) return "Добавьте хотя бы одну папку, которую нужно копировать.";
        foreach (string s in t.Src) if (!Directory.Exists(s)) return "Папка не найдена: " + s;
        if (string.IsNullOrWhiteSpace(t.Dest)) return "Выберите, куда сохранять копии.";
        string dest;
        try { dest = Path.GetFullPath(t.Dest).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; }
        catch { return "Неверный путь назначения."; }
        foreach (string s in t.Src) {
            string src = Path.GetFullPath(s).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Both paths end in a separator, so "D:\Data" is not taken as the parent of
            // "D:\Data2"; equal paths are rejected here as well.
            if (dest.StartsWith(src, StringComparison.OrdinalIgnoreCase)) return "Нельзя сохранять копию внутрь копируемой папки:\n" + s;
            if (src.StartsWith(dest, StringComparison.OrdinalIgnoreCase)) return "Копируемая папка не должна лежать внутри папки назначения:\n" + s;
        }
        // Sched 1 needs a Time that TimeSpan can parse, such as "20:00"; Sched 2 needs Hours from
        // 1 to 168.
        if (t.Sched == 1 && !TimeSpan.TryParse(t.Time, out TimeSpan tt)) return "Время запуска укажите в виде ЧЧ:ММ, например 20:00.";
        if (t.Sched == 2 && (t.Hours < 1 || t.Hours > 24 * 7)) return "Интервал — от 1 до 168 часов.";
        return null;
    }

    // вход: одно задание; выход: строка с результатом. При ошибке — исключение с текстом.
    public static string Run(BTask t, BProgress p) {
        // Checks the task again at run time and raises its message as the exception text.
        string bad = Validate(t); if (bad != null) throw new Exception(bad);
        // The drive root of the destination must exist, so an unplugged disk is reported before
        // any work begins.
        string root = Path.GetPathRoot(Path.GetFullPath(t.Dest));
        if (!Directory.Exists(root)) throw new Exception("диск " + root + " не подключён");
        // Any Type other than Mirror goes to Archive.
        return t.Type == BType.Mirror ? Sync(t, p) : Archive(t, p);
    }

    // ---------- архив ----------

    private static string Archive(BTask t, BProgress p) {
        Directory.CreateDirectory(t.Folder);
        p.What = "Копирую";
        var roots = Roots(t);
        Regex ex = Pattern(t.Exclude);
        var versions = Versions(t);
        // Null when state.txt is absent, which forces a full archive.
        var state = LoadState(t);
        // цепочка от последнего полного архива
        int depth = 0;
        // Counts the archives after the last full one: for [full, changes, changes] depth is 2.
        // Once depth reaches 14, the next run is full, so a chain holds at most one full archive
        // and 14 change archives.
        for (int i = versions.Count - 1; i >= 0 && !versions[i].Full; i--) depth++;
        // без копий изменений, без полной копии или при длинной цепочке — полный состав
        bool fullPart = !t.Incremental || versions.Count == 0 || state == null || !versions.Any(v => v.Full) || depth >= 14;

        // The name must match VerRx, or Versions will not list it; two runs in the same second
        // share a name, and the later one replaces the earlier.
        string stamp = Safe(t.Name) + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + (fullPart ? " полная" : " изменения") + ".zip";
        string zip = Path.Combine(t.Folder, stamp);
        // The zip is built under a ".part" name and renamed only when complete, so Versions never
        // sees a half-written archive.
        string tmp = zip + ".part";
        // Files under the task's own folder are skipped by this prefix.
        string dataPrefix = Path.GetFullPath(t.Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        // Entry → signature for everything the next state must cover: files copied now as well as
        // files left unchanged.
        var rows = new Dictionary<string, string>(StringComparer.Ordinal); // какие файлы вошли
        var deleted = new List<string>(); var busy = new List<string>(); var unread = new List<string>();
        int done = 0, locked = 0; long bytes = 0;
        try {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            using (var z = new ZipArchive(fs, ZipArchiveMode.Create)) {
                foreach (var r in roots)
                    foreach (FileInfo f in Files(r.Value, p, unread)) {
                        if (p.Cancel) throw new OperationCanceledException();
                        if (ex != null && ex.IsMatch(f.Name)) continue;
                        if (f.FullName.StartsWith(dataPrefix, StringComparison.OrdinalIgnoreCase)) continue; // папка данных задания
                        string entry = r.Key + "/" + Rel(r.Value, f.FullName).Replace(Path.DirectorySeparatorChar, '/');
                        // Signature is size and UTC ticks, such as "1024|" followed by the ticks;
                        // any change in either one means the file is copied.
                        string sig = f.Length + "|" + f.LastWriteTimeUtc.Ticks;
                        string old = null;
                        // An unchanged file is not stored, but it stays in rows so the saved state
                        // still lists it.
                        if (!fullPart && state.TryGetValue(entry, out old) && old == sig) { rows[entry] = sig; continue; } // без изменений
                        p.Current = f.FullName;
                        try {
                            var ze = z.CreateEntry(entry, Packed.Contains(f.Extension) ? CompressionLevel.NoCompression : CompressionLevel.Fastest);
                            // Setting the entry time can fail, for example for dates a zip cannot
                            // hold; the file is stored anyway.
                            try { ze.LastWriteTime = f.LastWriteTime; } catch { }
                            // Sharing flags allow reading files that other programs hold open for
                            // writing or deleting.
                            using (var src = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            using (var dst = ze.Open()) src.CopyTo(dst, 65536);
                            // Bytes is added atomically because the progress object is shared.
                            rows[entry] = sig; done++; bytes += f.Length; p.Files = done; Interlocked.Add(ref p.Bytes, f.Length);
                        } catch (OperationCanceledException) { throw; }
                        catch { locked++; busy.Add(entry); if (old != null) rows[entry] = old; } // занято — годится прошлая копия
                    }
                // Keys that were in the old state but were not seen now: for "Docs/a/b.txt" the
                // root is "Docs" and the path is Docs' source plus "a\b.txt". If that path lies in
                // an unread folder, the old signature is kept; otherwise the key is listed as
                // deleted.
                if (!fullPart) foreach (string key in state.Keys) if (!rows.ContainsKey(key)) {
                    int sp = key.IndexOf('/'); string src;
                    if (sp > 0 && roots.TryGetValue(key.Substring(0, sp), out src) && Unread(unread, Path.Combine(src, key.Substring(sp + 1).Replace('/', Path.DirectorySeparatorChar)))) rows[key] = state[key];
                    else deleted.Add(key);
                }
                // The manifest is written last, once the counts and the deleted and locked lists
                // are known, as UTF-8 without a byte-order mark.
                using (var m = new StreamWriter(z.CreateEntry(Manifest).Open(), new UTF8Encoding(false))) {
                    m.WriteLine("task=" + t.Name);
                    m.WriteLine("date=" + DateTime.Now.ToString("o"));
                    m.WriteLine("full=" + (fullPart ? 1 : 0));
                    m.WriteLine("files=" + done);
                    // Restore uses these root lines to send files back to their original folders.
                    foreach (var r in roots) m.WriteLine("root=" + r.Key + "|" + r.Value);
                    foreach (string d in deleted) m.WriteLine("deleted=" + d);
                    foreach (string b in busy) m.WriteLine("locked=" + b); // запись неполная — при восстановлении берётся прошлая копия
                }
            }
            // A change run with nothing copied and nothing deleted keeps no archive, but it still
            // saves the state so rows kept from unread folders carry forward.
            if (!fullPart && done == 0 && deleted.Count == 0) {
                File.Delete(tmp);
                SaveState(t, rows);
                return "Изменений нет — всё уже в копии";
            }
            if (File.Exists(zip)) File.Delete(zip);
            File.Move(tmp, zip);
        } catch { try { File.Delete(tmp); } catch { } throw; }

        // The state is saved only after the zip is in place, so a failed run leaves the previous
        // state as it was.
        SaveState(t, rows);
        int cleaned = Retention(t);
        long size = new FileInfo(zip).Length;
        // For archives, LastSize is the size of the zip file, not the amount of source data.
        t.LastSize = size;
        return (fullPart ? "Полная копия" : "Копия изменений") + ": " + Th.N(done) + " файл. (" + Sys.Size(bytes) + "), архив " + Sys.Size(size) +
            (deleted.Count > 0 ? ", удалено в источнике " + deleted.Count : "") +
            (locked > 0 ? ", пропущено занятых " + locked : "") +
            (cleaned > 0 ? ", старых архивов удалено " + cleaned : "");
    }

    // ---------- синхронизация ----------

    private static string Sync(BTask t, BProgress p) {
        p.What = "Синхронизирую";
        Regex ex = Pattern(t.Exclude);
        int done = 0, removed = 0, locked = 0; long bytes = 0;
        foreach (var r in Roots(t)) {
            // The mirror for each root lives in Dest\<root key>.
            string basePath = new DirectoryInfo(Path.Combine(t.Dest, r.Key)).FullName.TrimEnd(Path.DirectorySeparatorChar);
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var unread = new List<string>();
            foreach (FileInfo f in Files(r.Value, p, unread)) {
                if (p.Cancel) throw new OperationCanceledException();
                // Excluded files never enter keep, so with MirrorDelete any earlier copies of them
                // in the mirror are removed.
                if (ex != null && ex.IsMatch(f.Name)) continue;
                string rel = Rel(r.Value, f.FullName);
                keep.Add(rel);
                string dst = Path.Combine(basePath, rel);
                var di = new FileInfo(dst);
                // быстрая проверка: тот же размер и дата — пропускаем
                if (di.Exists && di.Length == f.Length && Math.Abs((di.LastWriteTimeUtc - f.LastWriteTimeUtc).TotalSeconds) <= 2) continue;
                p.Current = f.FullName;
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    // A read-only copy is made writable first, so the overwrite below can open it.
                    if (di.Exists && (di.Attributes & FileAttributes.ReadOnly) != 0) di.Attributes = FileAttributes.Normal;
                    using (var src = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var dw = new FileStream(dst, FileMode.Create, FileAccess.Write)) src.CopyTo(dw, 65536);
                    // The source's time is copied over, so the quick check above matches on the
                    // next run.
                    File.SetLastWriteTimeUtc(dst, f.LastWriteTimeUtc);
                    done++; bytes += f.Length; p.Files = done; Interlocked.Add(ref p.Bytes, f.Length);
                } catch { locked++; } // занято — возьмём в следующий раз
            }
            if (t.MirrorDelete && Directory.Exists(basePath)) {
                // удаляем только лишние файлы и только внутри копии задания
                foreach (FileInfo dfi in new DirectoryInfo(basePath).GetFiles("*", SearchOption.AllDirectories)) {
                    string rel = Rel(basePath, dfi.FullName);
                    // A mirror file is kept if its source was seen or if its source path lies in a
                    // folder that could not be read.
                    if (keep.Contains(rel) || Unread(unread, Path.Combine(r.Value, rel))) continue;
                    try { dfi.Attributes = FileAttributes.Normal; dfi.Delete(); removed++; } catch { }
                }
            }
        }
        // For Sync, LastSize is the number of bytes copied in this run.
        t.LastSize = bytes;
        return "Синхронизировано: " + Th.N(done) + " файл. (" + Sys.Size(bytes) + ")" +
            (removed > 0 ? ", удалено лишних " + removed : "") +
            (locked > 0 ? ", пропущено занятых " + locked : "") +
            (done == 0 && removed == 0 ? " — всё уже совпадало" : "");
    }

    // ---------- архивы задания ----------

    private static readonly Regex VerRx = new Regex(@"(\d{4}-\d{2}-\d{2} \d{2}-\d{2}-\d{2}) (полная|изменения)\.zip$");

    public static List<BVersion> Versions(BTask t) {
        var list = new List<BVersion>();
        try {
            // Mirror tasks have no archives; any error while listing leaves whatever was collected
            // up to that point.
            if (t.Type == BType.Mirror || !Directory.Exists(t.Folder)) return list;
            foreach (FileInfo f in new DirectoryInfo(t.Folder).GetFiles("*.zip")) {
                Match m = VerRx.Match(f.Name);
                if (!m.Success) continue;
                DateTime d;
                if (!DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)) continue;
                // The date and the full flag come only from the file name.
                list.Add(new BVersion { File = f.FullName, Date = d, Full = m.Groups[2].Value == "полная", Size = f.Length });
            }
        } catch { }
        // Ordered by the date in the name, which Archive's chain counting and Restore's walk back
        // both depend on.
        return list.OrderBy(v => v.Date).ToList();
    }

    private static string StateFile(BTask t) { return Path.Combine(t.Folder, "state.txt"); }

    private static Dictionary<string, string> LoadState(BTask t) {
        string f = StateFile(t);
        if (!File.Exists(f)) return null;
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in File.ReadAllLines(f, Encoding.UTF8)) {
            // The split is at the last tab; lines with no tab, or with a tab at the start, are
            // skipped. A later duplicate key replaces an earlier one.
            int i = line.LastIndexOf('\t'); if (i <= 0) continue;
            d[line.Substring(0, i)] = line.Substring(i + 1);
        }
        return d;
    }

    private static void SaveState(BTask t, Dictionary<string, string> s) {
        string f = StateFile(t), tmp = f + ".tmp";
        // Written to a .tmp file and then swapped in; if the delete succeeds and the move fails,
        // LoadState finds no file, and the next archive is full.
        File.WriteAllLines(tmp, s.Select(x => x.Key + "\t" + x.Value), new UTF8Encoding(false));
        if (File.Exists(f)) File.Delete(f);
        File.Move(tmp, f);
    }

    // удаляет цепочки (полная копия и её изменения) целиком, если вся цепочка старше последних N архивов
    private static int Retention(BTask t) {
        var list = Versions(t);
        // At least one archive is always kept; a chain runs from a full archive up to the archive
        // before the next full one.
        int keep = Math.Max(1, t.Keep);
        int cut = list.Count - keep;
        int removed = 0;
        var starts = new List<int>();
        for (int i = 0; i < list.Count; i++) if (list[i].Full) starts.Add(i);
        for (int s = 0; s < starts.Count; s++) {
            int a = starts[s], b = s + 1 < starts.Count ? starts[s + 1] - 1 : list.Count - 1;
            // A whole chain is deleted only when its last archive falls before cut. With [F, c, F,
            // c, c] and Keep 3, cut is 2: the first chain (0–1) goes, the second stays. Archives
            // before the first full one belong to no chain and are never deleted.
            if (b < cut) for (int i = a; i <= b; i++) { try { File.Delete(list[i].File); removed++; } catch { } }
        }
        return removed;
    }

    // ---------- восстановление ----------

    // восстанавливает состояние на момент версии upTo; target == null — на исходные места
    public static string Restore(BTask t, BVersion upTo, string target, BProgress p) {
        p.What = "Восстанавливаю";
        var list = Versions(t);
        // The version is found by file path; the list is read again from disk.
        int idx = list.FindIndex(v => string.Equals(v.File, upTo.File, StringComparison.OrdinalIgnoreCase));
        if (idx < 0) throw new Exception("архив этой версии не найден");
        int start = idx;
        while (start > 0 && !list[start].Full) start--;
        if (!list[start].Full) throw new Exception("для этой версии нет полной копии");

        // что и из какого архива брать: каждый следующий перезаписывает, удалённые помечаются
        var entries = new Dictionary<string, string>(StringComparer.Ordinal); // root+"/"+rel -> zip
        var roots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // имя -> исходный путь
        // Archives are applied oldest first: a later entry replaces the source zip, deleted=
        // removes the key, and a locked= entry is skipped so the earlier copy stays.
        for (int i = start; i <= idx; i++) {
            using (var z = ZipFile.OpenRead(list[i].File)) {
                var busy = new HashSet<string>(StringComparer.Ordinal);
                ZipArchiveEntry man = z.GetEntry(Manifest);
                if (man != null) using (var rd = new StreamReader(man.Open(), Encoding.UTF8)) {
                    string line;
                    while ((line = rd.ReadLine()) != null) {
                        if (line.StartsWith("root=")) { string[] kv = line.Substring(5).Split(new[] { '|' }, 2); if (kv.Length == 2) roots[kv[0]] = kv[1]; }
                        else if (line.StartsWith("deleted=")) entries.Remove(line.Substring(8));
                        else if (line.StartsWith("locked=")) busy.Add(line.Substring(7));
                    }
                }
                // Directory entries end in "/" and are skipped.
                foreach (ZipArchiveEntry e in z.Entries) if (e.FullName != Manifest && !e.FullName.EndsWith("/") && !busy.Contains(e.FullName)) entries[e.FullName] = list[i].File;
            }
        }
        // распаковываем, открывая каждый архив один раз
        int done = 0, miss = 0; long bytes = 0;
        // Entries are grouped by their chosen zip.
        foreach (var grp in entries.GroupBy(x => x.Value)) {
            using (var z = ZipFile.OpenRead(grp.Key))
            foreach (KeyValuePair<string, string> kv in grp) {
                if (p.Cancel) throw new OperationCanceledException();
                ZipArchiveEntry e = z.GetEntry(kv.Key);
                int sp = kv.Key.IndexOf('/');
                // An entry name with no "root/" prefix cannot be placed and is counted as missed.
                if (e == null || sp <= 0) { miss++; continue; }
                string rootName = kv.Key.Substring(0, sp), rel = kv.Key.Substring(sp + 1).Replace('/', Path.DirectorySeparatorChar);
                // With a target, files go to target\<root name>; otherwise they go to the original
                // path from the manifest, and roots not in any manifest are missed.
                string baseDir = target != null ? Path.Combine(target, rootName) : (roots.ContainsKey(rootName) ? roots[rootName] : null);
                if (baseDir == null) { miss++; continue; }
                string dst = Path.GetFullPath(Path.Combine(baseDir, rel));
                string baseFull = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // For example, "Docs/../../x" resolves outside baseFull and is skipped.
                if (!dst.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) { miss++; continue; } // не пускаем ../ из имени
                p.Current = dst;
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    // An existing read-only file is made writable so it can be overwritten.
                    if (File.Exists(dst)) File.SetAttributes(dst, FileAttributes.Normal);
                    e.ExtractToFile(dst, true);
                    try { File.SetLastWriteTime(dst, e.LastWriteTime.DateTime); } catch { }
                    done++; bytes += e.Length; p.Files = done;
                } catch { miss++; }
            }
        }
        return "Восстановлено файлов: " + Th.N(done) + " (" + Sys.Size(bytes) + ")" + (miss > 0 ? ", не удалось: " + miss + " — файлы заняты или нет доступа" : "");
    }

    // ---------- проверка архивов ----------

    public static string Verify(BTask t, BProgress p) {
        p.What = "Проверяю";
        var list = Versions(t);
        // Versions returns nothing for Mirror tasks, so they always end here.
        if (list.Count == 0) return t.Type != BType.Mirror ? "Архивов ещё нет" : "Для синхронизации проверка не нужна — файлы лежат как есть";
        int files = 0, broken = 0, badZip = 0;
        var buf = new byte[64 * 1024];
        foreach (BVersion v in list) {
            try {
                using (var z = ZipFile.OpenRead(v.File))
                foreach (ZipArchiveEntry e in z.Entries) {
                    if (p.Cancel) throw new OperationCanceledException();
                    long got = 0; p.Current = e.FullName;
                    try {
                        // Every entry is read to the end, and the bytes read must equal the
                        // declared length; an InvalidDataException counts as damage.
                        using (var s = e.Open()) { int n; while ((n = s.Read(buf, 0, buf.Length)) > 0) got += n; }
                        if (got != e.Length) broken++;
                    } catch (InvalidDataException) { broken++; }
                    // Damaged entries are counted in files as well.
                    files++; p.Files = files;
                }
            } catch (OperationCanceledException) { throw; }
            catch { badZip++; }
        }
        if (broken != 0 || badZip != 0) return "Найдены повреждения: файлов " + broken + ", архивов не открылось " + badZip + " — сделайте новую полную копию";
        return "Архивы целы: " + list.Count + " шт., файлов " + Th.N(files);
    }

    // ---------- точка восстановления Windows ----------

    public static string RestorePoint(string description) {
        // Calls the SystemRestore WMI class in root\default to create a restore point.
        using (var cls = new System.Management.ManagementClass(
            new System.Management.ManagementScope(@"\\.\root\default"),
            new System.Management.ManagementPath("SystemRestore"), null)) {
            System.Management.ManagementBaseObject prm = cls.GetMethodParameters("CreateRestorePoint");
            prm["Description"] = description;
            prm["RestorePointType"] = 12; // MODIFY_SETTINGS — обычное изменение настроек
            prm["EventType"] = 100;       // BEGIN_SYSTEM_CHANGE
            System.Management.ManagementBaseObject outp = cls.InvokeMethod("CreateRestorePoint", prm, null);
            // A ReturnValue of 0 means success; any other code is put into the message instead of
            // raising an exception.
            uint res = Convert.ToUInt32(outp["ReturnValue"]);
            return res == 0 ? "Точка восстановления создана."
                : "Точку восстановления создать не удалось (код " + res + "): возможно, выключена защита системы.";
        }
    }
}
