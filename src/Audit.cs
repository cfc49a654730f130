/*
 * Collects startup entries from the Run and RunOnce registry keys and the startup folders, scans
 * each target with Engine.ScanFile, and lists hosts lines that send important sites elsewhere.
 * Autoruns builds AutoItem records that hold both what is shown and where the entry lives. Disable
 * relies on exactly those location fields, so an item must come from Autoruns. ExePath and
 * LnkTarget turn a command line or shortcut into a file path. Scan turns a missing or unreadable
 * file into an Info finding instead of an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

/// <summary>Запись автозагрузки: значение Run/RunOnce или файл из папки автозагрузки.</summary>
public class AutoItem {
    /// <summary>
    /// Where is the display location, and Disable also reuses it as the name of the backup subkey.
    /// </summary>
    public string Name, Command, Where;
    public Finding Check;
    // Откуда запись — для Disable: реестр (Hive, View, Key, Value) или файл (Link)
    public RegistryHive Hive;
    public RegistryView View;
    /// <summary>
    /// Link is null for registry entries, which is how Disable tells the two kinds apart. Value is
    /// the empty string for a key's default value.
    /// </summary>
    public string Key, Value, Link;
}

/// <summary>Аудит: автозагрузка и файл hosts.</summary>
public static class Audit {
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\";
    const string Backup = @"Software\BrainShield\Autoruns";

    // Важные сайты: слово среди частей имени (google, www.yandex.ru) или домен с поддоменами
    static readonly string[] Words = { "google", "yandex", "youtube", "facebook", "instagram", "sberbank", "tinkoff",
        "gosuslugi", "kaspersky", "drweb", "eset", "avast", "avg", "mcafee", "norton", "symantec", "malwarebytes", "windowsupdate" };
    static readonly string[] Domains = { "mail.ru", "vk.com", "vk.ru", "ok.ru", "microsoft.com", "windowsupdate.com",
        "update.microsoft.com", "live.com", "outlook.com", "bing.com", "office.com", "twitter.com", "whatsapp.com",
        "telegram.org", "sber.ru", "tbank.ru", "vtb.ru", "alfabank.ru", "nalog.ru", "nalog.gov.ru", "paypal.com", "wikipedia.org" };

    public static List<AutoItem> Autoruns() {
        var list = new List<AutoItem>();
        // Case-insensitive key made of hive, view (only where it matters), key name, value name
        // and command. Registry64 is visited first, so its copy of an entry wins.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                foreach (string run in new[] { "Run", "RunOnce" })
                    try {
                        using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey k = root.OpenSubKey(RunKey + run)) {
                            if (k == null) continue;
                            foreach (string v in k.GetValueNames()) {
                                string cmd = Convert.ToString(k.GetValue(v)) ?? "";
                                // 64- и 32-битное представления HKCU — один раздел, повторы убираем; в HKLM 64-битной Windows это разные разделы
                                if (!seen.Add(hive + "|" + (hive == RegistryHive.LocalMachine && Environment.Is64BitOperatingSystem && Environment.OSVersion.Platform == PlatformID.Win32NT ? view + "|" : "") + run + "|" + v + "|" + cmd)) continue;
                                // Example: an HKCU Run value seen first in the 64-bit view gets
                                // Where "HKCU\Run". The same value seen again in the 32-bit view
                                // makes the same key and is skipped, so "(32)" only appears for
                                // HKLM or unique entries.
                                list.Add(new AutoItem {
                                    Name = v == "" ? "(по умолчанию)" : v, Command = cmd,
                                    Where = (hive == RegistryHive.CurrentUser ? "HKCU" : "HKLM") + "\\" + run + (view == RegistryView.Registry32 ? " (32)" : ""),
                                    Check = Scan(ExePath(cmd)), Hive = hive, View = view, Key = RunKey + run, Value = v
                                });
                            }
                        }
                    } catch { }

        // A shortcut is scanned through its target when that can be read. Other files, and
        // shortcuts whose target cannot be read, are scanned as themselves.
        foreach (var f in new[] { Tuple.Create(Environment.SpecialFolder.Startup, "Папка автозагрузки"),
                                  Tuple.Create(Environment.SpecialFolder.CommonStartup, "Общая папка автозагрузки") }) {
            string dir = Environment.GetFolderPath(f.Item1);
            if (dir == "" || !Directory.Exists(dir)) continue;
            foreach (string p in Directory.GetFiles(dir)) {
                if (Path.GetFileName(p).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                string target = p.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? LnkTarget(p) : null;
                list.Add(new AutoItem { Name = Path.GetFileName(p), Command = p, Where = f.Item2, Check = Scan(target ?? p), Link = p });
            }
        }
        return list;
    }

    /// <summary>Строки hosts, которые перенаправляют или блокируют важные сайты.</summary>
    public static List<string> Hosts() {
        var res = new List<string>();
        if (Sys.Win == "") return res;
        string file = Path.Combine(Sys.Win, "System32", "drivers", "etc", "hosts");
        if (!File.Exists(file)) return res;
        foreach (string raw in File.ReadAllLines(file)) {
            int h = raw.IndexOf('#');
            string[] p = (h >= 0 ? raw.Substring(0, h) : raw).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 2) continue;
            string ip = p[0];
            bool block = ip == "0.0.0.0" || ip.StartsWith("127.") || ip == "::1" || ip == "::";
            for (int i = 1; i < p.Length; i++)
                if (Important(p[i])) res.Add((block ? "БЛОКИРОВКА: " : "ПЕРЕНАПРАВЛЕНИЕ: ") + p[i] + " → " + ip);
        }
        return res;
    }

    /// <summary>Убирает запись из автозагрузки: значение реестра — с копией в HKCU\Software\BrainShield\Autoruns, файл — в карантин.</summary>
    public static void Disable(AutoItem it) {
        // Startup-folder files go to Quarantine.Add with a fixed reason, and the registry is not
        // touched.
        if (it.Link != null) { Quarantine.Add(it.Link, new[] { "Убрано из автозагрузки" }); return; }
        using (RegistryKey root = RegistryKey.OpenBaseKey(it.Hive, it.View))
        using (RegistryKey k = root.OpenSubKey(it.Key, true)) {
            if (k == null) throw new Exception("Раздел автозагрузки не найден.");
            // Read without expanding %VAR% references, so the backup keeps the original text and
            // value kind.
            object data = k.GetValue(it.Value, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (data == null) return;
            // копия: подраздел по месту (HKCU\Run, HKLM\Run (32)…), имя и данные — как были
            using (RegistryKey b = Registry.CurrentUser.CreateSubKey(Backup + "\\" + it.Where))
                b.SetValue(it.Value, data, k.GetValueKind(it.Value));
            // Deletion follows the backup write, so a failing backup leaves the value in place.
            // false makes an already vanished value no error.
            k.DeleteValue(it.Value, false);
        }
    }

    static bool Important(string name) {
        string n = name.ToLowerInvariant().TrimEnd('.');
        return n.Split('.').Any(x => Words.Contains(x)) || Domains.Any(d => n == d || n.EndsWith("." + d));
    }

    static Finding Scan(string exe) {
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) {
            var f = new Finding { Level = Level.Info };
            f.Reasons.Add("Файл не найден");
            return f;
        }
        try { return Engine.ScanFile(exe); }
        catch (Exception e) {
            var f = new Finding { Level = Level.Info };
            f.Reasons.Add("Не удалось проверить: " + e.Message);
            return f;
        }
    }

    /// <summary>Путь программы из командной строки: в кавычках, до ".exe" или до пробела; %VAR% раскрываются.</summary>
    static string ExePath(string cmd) {
        // Examples: "C:\Program Files\App\app.exe" /min (quoted) gives the quoted part.
        // C:\Tools\run.exe -x is cut after .exe. notepad a.txt has no .exe, so it is cut at the
        // first space.
        string c = Environment.ExpandEnvironmentVariables(cmd).Trim();
        string p;
        if (c.StartsWith("\"")) { int e = c.IndexOf('"', 1); p = e > 0 ? c.Substring(1, e - 1) : c.Trim('"'); }
        else if (File.Exists(c)) p = c;
        else {
            int i = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            int sp = c.IndexOf(' ');
            p = i > 0 ? c.Substring(0, i + 4) : (sp > 0 ? c.Substring(0, sp) : c);
        }
        if (p == "" || Path.IsPathRooted(p)) return p;
        // «rundll32.exe …» — ищем в System32, Windows и PATH
        var dirs = new List<string>();
        if (Sys.Win != "") { dirs.Add(Path.Combine(Sys.Win, "System32")); dirs.Add(Sys.Win); }
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
        // First existing match wins, in this order: System32, the Windows folder, then PATH
        // entries. PATH parts that make Combine throw are skipped, and an unmatched relative name
        // is returned unchanged.
        foreach (string d in dirs)
            try { string f = Path.Combine(d, p); if (File.Exists(f)) return f; } catch { }
        return p;
    }

    /// <summary>Цель ярлыка .lnk — LocalBasePath из LinkInfo (формат MS-SHLLINK); null, если не вышло.</summary>
    static string LnkTarget(string lnk) {
        // A malformed offset makes the reads throw, and the catch turns that into null.
        try {
            byte[] b = File.ReadAllBytes(lnk);
            if (b.Length < 0x4C || b[0] != 0x4C) return null;
            // o walks the file. It starts after the header and skips the ID list, whose two-byte
            // size field is added together with those two bytes.
            int flags = BitConverter.ToInt32(b, 0x14), o = 0x4C;
            if ((flags & 1) != 0) o += 2 + BitConverter.ToUInt16(b, o);   // LinkTargetIDList
            if ((flags & 2) == 0) return null;                             // нет LinkInfo
            if ((BitConverter.ToInt32(b, o + 8) & 1) == 0) return null;    // нет локального пути
            int head = BitConverter.ToInt32(b, o + 4);
            // A LinkInfo header of 0x24 bytes or more has a UTF-16 path offset at o+28, read up to
            // a two-byte zero. Shorter headers only give the offset at o+16, read up to a single
            // zero byte in the system code page.
            if (head >= 0x24) {
                int s = o + BitConverter.ToInt32(b, o + 28), e = s;
                while (b[e] != 0 || b[e + 1] != 0) e += 2;
                return Encoding.Unicode.GetString(b, s, e - s);
            }
            int a = o + BitConverter.ToInt32(b, o + 16), z = a;
            while (b[z] != 0) z++;
            return Encoding.Default.GetString(b, a, z - a);
        } catch { return null; }
    }
}
