/*
 * Rates how risky a file is and keeps the hash lists that rating uses. Load fills an in-memory
 * SHA-256 table from text lists in the data folder, plus a separate allow list. ScanFile hashes a
 * file and returns at once for allowed hashes. Otherwise it marks a signature match as Malicious
 * and adds name-based warnings, collecting everything in a Finding whose level only rises. Walk
 * and QuickRoots supply the paths a scan feeds in and IsRisky filters them, while Allow and Import
 * change the lists, Import by reloading everything through Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>Вердикт проверки файла.</summary>
public class Finding
{
    public Level Level;
    public List<string> Reasons = new List<string>();

    public string LevelText
    {
        get
        {
            if (Level == Level.Malicious) return "Угроза";
            if (Level == Level.Suspicious) return "Подозрительно";
            if (Level == Level.Info) return "Сведения";
            return "Чисто";
        }
    }

    public void Add(Level l, string reason)
    {
        // Relies on Level values being ordered by severity. Adding Info after Malicious keeps
        // Malicious but still records the reason.
        if (l > Level) Level = l;
        Reasons.Add(reason);
    }
}

/// <summary>Проверка файлов: списки SHA-256, белый список и несколько простых эвристик.</summary>
public static class Engine
{
    /// <summary>
    /// Maps a lowercase hash to a display name. Load replaces the whole dictionary rather than
    /// changing it in place.
    /// </summary>
    static Dictionary<string, string> sigs = new Dictionary<string, string>();
    /// <summary>
    /// Changed in place by Load and Allow, so every access locks the set itself.
    /// </summary>
    static readonly HashSet<string> allow = new HashSet<string>();

    /// <summary>
    /// Exec decides when the name checks run. Risky decides what a quick scan looks at. Docs lists
    /// extensions a disguised program pretends to have. All three compare case-insensitively.
    /// </summary>
    static readonly HashSet<string> Exec = Set("exe scr com pif bat cmd vbs vbe js jse wsf wsh ps1 hta cpl msi jar");
    static readonly HashSet<string> Risky = Set("exe dll scr com pif bat cmd vbs vbe js jse wsf wsh ps1 psm1 lnk msi msp hta jar sys cpl reg docm xlsm pptm iso img vhd inf scf url");
    static readonly HashSet<string> Docs = Set("pdf doc docx xls xlsx ppt pptx rtf txt odt ods csv jpg jpeg png gif bmp mp3 mp4 avi mkv mov wav zip rar 7z htm html");

    static HashSet<string> Set(string s)
    {
        return new HashSet<string>(s.Split(' '), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Папка данных программы (создаётся при обращении).</summary>
    public static string Home
    {
        get { string h = Path.Combine(Sys.La, "BrainShield"); Directory.CreateDirectory(h); return h; }
    }

    public static string DbDir { get { return Path.Combine(Home, "db"); } }
    static string AllowFile { get { return Path.Combine(Home, "allow.txt"); } }

    public static int SignatureCount { get { return sigs.Count; } }

    /// <summary>Читает все списки из DbDir (недостающие копирует из поставки) и белый список.</summary>
    public static void Load()
    {
        // A shipped list is copied only when no file of that name exists, so an imported list with
        // the same name is never overwritten.
        string db = DbDir;
        Directory.CreateDirectory(db);
        string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "db");
        if (Directory.Exists(shipped))
            foreach (string f in Directory.GetFiles(shipped, "*.txt"))
            {
                string to = Path.Combine(db, Path.GetFileName(f));
                if (!File.Exists(to)) File.Copy(f, to);
            }

        var d = new Dictionary<string, string>();
        foreach (string f in Directory.GetFiles(db, "*.txt").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            string list = Path.GetFileName(f);
            foreach (KeyValuePair<string, string> e in Parse(File.ReadAllText(f)))
                if (!d.ContainsKey(e.Key) || e.Value != null) d[e.Key] = e.Value ?? list;
        }
        // Swapped in with one assignment after it is complete, instead of being filled in place.
        sigs = d;

        lock (allow)
        {
            allow.Clear();
            if (File.Exists(AllowFile))
                foreach (string h in Parse(File.ReadAllText(AllowFile)).Keys) allow.Add(h);
        }
    }

    /// <summary>Разбирает список: SHA-256 в начале строки и необязательное имя за ним.</summary>
    static Dictionary<string, string> Parse(string text)
    {
        var d = new Dictionary<string, string>();
        foreach (string raw in text.Split('\n'))
        {
            string s = raw.Trim(' ', '\t', '\r', '\uFEFF');
            if (s.Length < 64 || s[0] == '#') continue;
            string h = s.Substring(0, 64).ToLowerInvariant();
            // The first 64 characters must be hex, and a 65th character, if present, must be
            // whitespace. So a longer hex run is rejected rather than cut into a hash.
            if (!h.All(Uri.IsHexDigit) || (s.Length > 64 && !char.IsWhiteSpace(s[64]))) continue;
            string name = s.Substring(64).Trim();
            if (!d.ContainsKey(h) || name != "") d[h] = name == "" ? null : name;
        }
        return d;
    }

    public static string Sha256(string path)
    {
        // Read, write and delete sharing lets a file that another program holds open still be
        // hashed. The buffer is 1 MB.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] b = sha.ComputeHash(fs);
            var sb = new StringBuilder(64);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }

    public static Finding ScanFile(string path)
    {
        var r = new Finding();
        string h = null;
        try { h = Sha256(path); } catch (Exception e) { r.Add(Level.Info, "Не удалось проверить: " + e.Message); }
        if (h != null)
        {
            // An allowed hash ends the scan with an empty finding and skips the name checks too.
            lock (allow) if (allow.Contains(h)) return r;
            string name;
            if (sigs.TryGetValue(h, out name)) r.Add(Level.Malicious, "В базе сигнатур: " + name);
        }

        string file = Path.GetFileName(path);
        string ext = Path.GetExtension(file).TrimStart('.');
        // U+202E reverses the display order of the text after it, so a name can appear to end in
        // another extension.
        if (file.IndexOf('\u202E') >= 0) r.Add(Level.Suspicious, "Скрытое расширение (символ RLO в имени)");
        if (Exec.Contains(ext))
        {
            string stem = Path.GetFileNameWithoutExtension(file);
            // Example: invoice.pdf.exe has stem invoice.pdf, whose extension pdf is in Docs. Trim
            // also catches "invoice.pdf .exe".
            if (Docs.Contains(Path.GetExtension(stem).Trim().TrimStart('.'))) r.Add(Level.Suspicious, "Двойное расширение");
            if (stem.Contains("    ")) r.Add(Level.Suspicious, "Много пробелов перед расширением");
            if (InTemp(path)) r.Add(Level.Info, "Программа во временной папке");
        }
        return r;
    }

    static bool InTemp(string path)
    {
        // A file counts as in a temp folder if it lies under the user's temp path, or if any
        // folder above it is named Temp, such as C:\Windows\Temp.
        string full = Path.GetFullPath(path);
        if (full.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) return true;
        string dir = Path.GetDirectoryName(full) ?? "";
        return dir.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                  .Any(x => x.Equals("Temp", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Все файлы под root; depth — сколько уровней папок ниже root открывать.</summary>
    public static IEnumerable<string> Walk(string root, Func<bool> cancel, int depth = int.MaxValue)
    {
        if (File.Exists(root)) { yield return root; yield break; }
        // Uses an explicit stack of (folder, level below root), so order is depth-first. The
        // iterator is lazy: it runs on whichever thread enumerates it and stops once cancel
        // returns true.
        var stack = new Stack<KeyValuePair<string, int>>();
        stack.Push(new KeyValuePair<string, int>(root, 0));
        while (stack.Count > 0)
        {
            if (cancel()) yield break;
            KeyValuePair<string, int> cur = stack.Pop();
            FileSystemInfo[] items;
            try { items = new DirectoryInfo(cur.Key).GetFileSystemInfos(); } catch { continue; }
            foreach (FileSystemInfo i in items)
            {
                FileAttributes a;
                try { a = i.Attributes; } catch { continue; }
                if ((a & FileAttributes.ReparsePoint) != 0) continue;
                if ((a & FileAttributes.Directory) != 0)
                {
                    // Root is level 0. With depth 4, folders down to level 4 are opened; with
                    // depth 0, only root's own files are returned.
                    if (cur.Value < depth) stack.Push(new KeyValuePair<string, int>(i.FullName, cur.Value + 1));
                }
                else
                {
                    if (cancel()) yield break;
                    yield return i.FullName;
                }
            }
        }
    }

    /// <summary>Места быстрой проверки, которые есть на этом компьютере.</summary>
    public static IEnumerable<string> QuickRoots()
    {
        Func<Environment.SpecialFolder, string> sf = Environment.GetFolderPath;
        string profile = sf(Environment.SpecialFolder.UserProfile);
        string docs = sf(Environment.SpecialFolder.Personal);
        if (docs == profile) docs = Path.Combine(profile, "Documents");   // Mono отдаёт домашнюю папку
        var all = new[]
        {
            Path.Combine(profile, "Downloads"), sf(Environment.SpecialFolder.DesktopDirectory), docs, Path.GetTempPath(),
            sf(Environment.SpecialFolder.Startup), sf(Environment.SpecialFolder.CommonStartup),
            sf(Environment.SpecialFolder.ApplicationData), Path.Combine(sf(Environment.SpecialFolder.LocalApplicationData), "Temp")
        };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string p in all)
        {
            if (string.IsNullOrEmpty(p) || !Path.IsPathRooted(p) || !Directory.Exists(p)) continue;
            // Duplicates are compared by full path without a trailing separator, for example
            // GetTempPath and LocalApplicationData\Temp when they are the same folder. The first
            // spelling is yielded.
            if (seen.Add(Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar))) yield return p;
        }
    }

    public static bool IsRisky(string path)
    {
        return Risky.Contains(Path.GetExtension(path).TrimStart('.'));
    }

    /// <summary>«Это не вирус»: SHA-256 файла — в белый список.</summary>
    public static void Allow(string path)
    {
        // Hashes the current contents, so the allowance stops matching once the file changes.
        string h = Sha256(path);
        lock (allow)
        {
            if (!allow.Add(h)) return;
            File.AppendAllText(AllowFile, h + Environment.NewLine);
        }
    }

    /// <summary>Сохраняет список SHA-256 как DbDir\name и перечитывает базы; возвращает число хешей в нём.</summary>
    public static int Import(string text, string name)
    {
        int n = Parse(text).Count;
        if (n == 0) throw new Exception("В файле нет ни одного SHA-256");
        // Keeps only the file name, so the list always lands directly in DbDir, and adds .txt so
        // Load reads it.
        name = Path.GetFileName(name);
        if (!name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) name += ".txt";
        Directory.CreateDirectory(DbDir);
        // Replaces a list of the same name and writes UTF-8 without a byte order mark; Load then
        // makes SignatureCount and scans use it at once.
        File.WriteAllText(Path.Combine(DbDir, name), text, new UTF8Encoding(false));
        Load();
        return n;
    }
}
