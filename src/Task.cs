using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Задача резервного копирования: что, куда, по какому расписанию.
/// Хранится как текстовый файл backup\&lt;id&gt;.task в домашней папке программы.
/// </summary>
public class BTask
{
    /// <summary>
    /// The first 10 hex characters of a GUID. This is also the .task file name, which All reads
    /// back as Id.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N").Substring(0, 10);
    public string Name = "Мои документы";
    public string Dest = "";
    public List<string> Src = new List<string>();
    public int Type;                 // 0 = архив с версиями, BType.Mirror = зеркало
    public int Sched;                // 0 = вручную, 1 = ежедневно, 2 = каждые N ч, 3 = при запуске
    public int Hours = 6;            // шаг для режима «каждые N часов»
    public int Keep = 5;             // сколько свежих версий хранить
    public string Time = "20:00";    // время для ежедневно
    public bool Incremental = true;  // не копировать файлы, которых не менялись
    public string Exclude = "*.tmp;~$*;Thumbs.db;desktop.ini;*.crdownload;*.part";
    public DateTime LastRun = DateTime.MinValue;
    public DateTime LastTry = DateTime.MinValue;   // когда пробовали — чтобы не долбить после ошибки
    public string LastResult = "";
    public bool LastOk = true;
    public bool MirrorDelete;        // удалять в папке назначения то, чего уже нет в источнике
    public long LastSize;            // размер последнего бэкапа — чтобы не считать заново

    public static string Dir
    {
        get { return Path.Combine(Engine.Home, "backup"); }
    }
    private string FilePath
    {
        get { return Path.Combine(Dir, Id + ".task"); }
    }
    /// <summary>
    /// Папка бэкапа. Для архива — «куда-туда\&lt;имя задачи&gt;», чтобы задач
    /// несколько и они не смешивались. Для зеркала в подпапку задачи не кладём —
    /// папки лежат прямо в корне папки назначения.
    /// </summary>
    public string Folder
    {
        get { return Type == BType.Mirror ? Dest : Path.Combine(Dest, Backup.Safe(Name)); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        // One key=value per line. src joins folders with '|', result has line breaks replaced so
        // it stays on one line, and an unset date is written as an empty value.
        File.WriteAllLines(FilePath, new[]
        {
            "name="     + Name,
            "dest="     + Dest,
            "src="      + string.Join("|", Src),
            "type="     + Type,
            "sched="    + Sched,
            "time="     + Time,
            "hours="    + Hours,
            "keep="     + Keep,
            "inc="      + (Incremental ? 1 : 0),
            "mirror="   + (MirrorDelete ? 1 : 0),
            "exclude="  + Exclude,
            "last="     + (LastRun == DateTime.MinValue ? "" : LastRun.ToString("o")),
            "try="      + (LastTry == DateTime.MinValue ? "" : LastTry.ToString("o")),
            "result="   + (LastResult ?? "").Replace("\r", " ").Replace("\n", " "),
            "ok="       + (LastOk ? 1 : 0),
            "size="     + LastSize
        }, new UTF8Encoding(false));
    }

    public static List<BTask> All()
    {
        var list = new List<BTask>();
        if (!Directory.Exists(Dir)) return list;
        foreach (var f in Directory.GetFiles(Dir, "*.task"))
        {
            // A failure on one file skips only that task, without reporting it.
            try
            {
                var map = new Dictionary<string, string>();
                foreach (var line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    // Splits at the first '=', so values may contain '='. Lines with no key before
                    // '=' are ignored.
                    int i = line.IndexOf('=');
                    if (i > 0) map[line.Substring(0, i)] = line.Substring(i + 1);
                }
                // Missing keys fall back to the defaults given here; unparsable numbers become 0
                // through Int.
                Func<string, string, string> g = (k, def) => map.ContainsKey(k) ? map[k] : def;
                var t = new BTask
                {
                    Id = Path.GetFileNameWithoutExtension(f),
                    Name = g("name", "Копия"),
                    Dest = g("dest", ""),
                    Time = g("time", "20:00"),
                    Exclude = g("exclude", "")
                };
                // Empty entries are dropped, so an empty src yields no folders.
                t.Src = g("src", "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                t.Type = Int(g("type", "0"));
                t.Sched = Int(g("sched", "0"));
                t.Hours = Int(g("hours", "6"));
                t.Keep = Int(g("keep", "5"));
                t.Incremental = g("inc", "1") == "1";
                t.MirrorDelete = g("mirror", "0") == "1";
                t.LastOk = g("ok", "1") == "1";
                t.LastResult = g("result", "");
                DateTime dt;
                // An empty or unreadable date leaves MinValue, which the scheduler treats as never
                // run.
                if (DateTime.TryParse(g("last", ""), null, DateTimeStyles.RoundtripKind, out dt)) t.LastRun = dt;
                if (DateTime.TryParse(g("try", ""), null, DateTimeStyles.RoundtripKind, out dt)) t.LastTry = dt;
                long sz;
                if (long.TryParse(g("size", "0"), out sz)) t.LastSize = sz;
                list.Add(t);
            }
            catch { }
        }
        // Sorted by name for display, not by file order.
        return list.OrderBy(x => x.Name).ToList();
    }
    private static int Int(string s) { int n; return int.TryParse(s, out n) ? n : 0; }

    public void Remove()
    {
        try { File.Delete(FilePath); } catch { }
    }

    public string SrcText()
    {
        return string.Join(", ", Src.Select(Backup.RootName));
    }
    public string SchedText()
    {
        switch (Sched)
        {
            case 1: return "каждый день в " + Time;
            case 2: return "каждые " + Hours + " ч";
            case 3: return "при запуске Brain Shield";
            default: return "вручную";
        }
    }

    public bool Due(DateTime now, bool appStart)
    {
        // Не повторяем то, что только что не вышло: час — чтобы при неудачном
        // ручном запуске лишние копии не наворачивались подряд.
        if ((now - LastTry).TotalMinutes < 60 && LastTry > LastRun) return false;
        if (Sched == 1)
        {
            TimeSpan ts;
            // A malformed Time is never due.
            if (!TimeSpan.TryParse(Time, out ts)) return false;
            var today = now.Date + ts;
            // Последний положенный запуск — сегодня или, если время ещё не наступило, вчера.
            var target = today;
            // Example: with Time 20:00 and now 10:00 on the 5th, target is 20:00 on the 4th. A run
            // at 21:00 on the 4th satisfies it, so nothing is due.
            if (now < today) target = today.AddDays(-1);
            return LastRun < target;
        }
        // Hours below 1 are treated as 1.
        if (Sched == 2)
            return (now - LastRun).TotalHours >= Math.Max(1, Hours);
        // Due only at app start, and not again within an hour of the last run.
        if (Sched == 3)
            return appStart && (now - LastRun).TotalHours >= 1;
        // Manual and unknown schedules are never due here.
        return false;
    }
}

/// <summary>
/// Одна версия бэкапа: файл, дата, полная ли она и её размер.
/// </summary>
public class BVersion
{
    public string File;
    public DateTime Date;
    public bool Full;
    public long Size;
}

/// <summary>Прогресс во время резервного копирования — для окна задачи.</summary>
public class BProgress
{
    public volatile int Files;
    public long Bytes;
    public volatile bool Cancel;
    public volatile string Current = "";
    public volatile string What = "";
}
