// Заменяет System.Management (WMI) Windows: объекты классов WMI берутся из файлов "<Класс>.txt" в папке WMI_DATA.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementBaseObject : Component
    {
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // нет такого свойства — null
        public object this[string propertyName]
        {
            // A missing property gives null in this stub; in System.Management the indexer throws
            // a ManagementException instead.
            get { object v; Props.TryGetValue(propertyName, out v); return v; }
            set { Props[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string Class;

        /// <summary>
        /// Returns an empty object for any method name. The real call returns an object holding the
        /// method's input parameters and fails for an unknown method.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName) { return new ManagementBaseObject(); }

        // умеет только SystemRestore.CreateRestorePoint: дописывает точку в SystemRestore.txt
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (Class != "SystemRestore" || methodName != "CreateRestorePoint")
                throw new NotSupportedException("Дублёр WMI не знает метода " + Class + "." + methodName);
            var r = new ManagementBaseObject();
            string dir = Wmi.Dir;
            if (dir == null) { r["ReturnValue"] = 1058u; return r; } // как при выключенной защите системы
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "SystemRestore.txt");
            var sb = new StringBuilder(File.Exists(file) && new FileInfo(file).Length > 0 ? "\n" : "");
            foreach (string k in new[] { "Description", "RestorePointType", "EventType" })
                sb.Append(k + "=" + Convert.ToString(inParameters[k], CultureInfo.InvariantCulture) + "\n");
            sb.Append("CreationTime=" + ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now) + "\n");
            sb.Append("SequenceNumber=" + (Wmi.Load("SystemRestore").Count + 1) + "\n");
            File.AppendAllText(file, sb.ToString(), new UTF8Encoding(false));
            r["ReturnValue"] = 0u;
            return r;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) { Class = path.Path; }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The namespace path is ignored here; the real ManagementScope connects to that namespace.
        /// </summary>
        public ManagementScope(string path) { }
    }

    public class ManagementPath
    {
        internal string Path;
        public ManagementPath(string path) { Path = path; }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    public class ManagementObjectSearcher : Component
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }
        /// <summary>
        /// The scope argument is ignored, so every class is looked up in the same data folder
        /// whatever namespace is named. The real searcher runs the query in that namespace.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString) { query = queryString; }

        // SELECT cols|* FROM Class [WHERE a op v [AND ...]]
        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ArgumentException("Дублёр WMI не понял запрос: " + query);
            string[] cols = m.Groups[1].Value.Trim() == "*" ? null : m.Groups[1].Value.Split(',').Select(c => c.Trim()).ToArray();
            var conds = Regex.Matches(m.Groups[3].Value, @"\G\s*(\w+)\s*(<>|!=|<=|>=|=|<|>)\s*('[^']*'|[^\s']+)\s*(?:AND\b|$)", RegexOptions.IgnoreCase)
                .Cast<Match>().ToList();
            var list = new List<ManagementBaseObject>();
            foreach (ManagementObject o in Wmi.Load(m.Groups[2].Value))
            {
                if (!conds.All(c => Wmi.Test(o[c.Groups[1].Value] as string, c.Groups[2].Value, c.Groups[3].Value))) continue;
                if (cols != null)
                {
                    var all = new Dictionary<string, object>(o.Props, StringComparer.OrdinalIgnoreCase);
                    o.Props.Clear();
                    foreach (string c in cols) { object v; if (all.TryGetValue(c, out v)) o.Props[c] = v; }
                }
                list.Add(o);
            }
            return new ManagementObjectCollection(list);
        }
    }

    public class ManagementObjectCollection : ICollection, IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> list) { items = list; }

        public int Count { get { return items.Count; } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }
        public void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public void Dispose() { }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(items); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementBaseObject> items;
            int i = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> list) { items = list; }

            public ManagementBaseObject Current { get { return items[i]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++i < items.Count; }
            public void Reset() { i = -1; }
            public void Dispose() { }
        }
    }

    public sealed class ManagementDateTimeConverter
    {
        ManagementDateTimeConverter() { }

        // DMTF "yyyyMMddHHmmss.ffffff+UUU" (UUU — смещение от UTC в минутах, '*' — поле не задано) → местное время
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25) throw new ArgumentOutOfRangeException("dmtfDate");
            Func<int, int, int, int> f = (at, len, def) => dmtfDate.Substring(at, len).Trim('*') == "" ? def : int.Parse(dmtfDate.Substring(at, len), CultureInfo.InvariantCulture);
            DateTime d;
            try
            {
                d = new DateTime(f(0, 4, 1), f(4, 2, 1), f(6, 2, 1), f(8, 2, 0), f(10, 2, 0), f(12, 2, 0)).AddTicks(f(15, 6, 0) * 10L);
                if (dmtfDate.Substring(22, 3) != "***")
                    d = d.AddMinutes(TimeZone.CurrentTimeZone.GetUtcOffset(d).TotalMinutes - int.Parse(dmtfDate.Substring(21, 4), CultureInfo.InvariantCulture));
            }
            catch (Exception) { throw new ArgumentOutOfRangeException("dmtfDate"); }
            return d;
        }

        public static string ToDmtfDateTime(DateTime date)
        {
            int off = (int)TimeZone.CurrentTimeZone.GetUtcOffset(date).TotalMinutes;
            return date.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (off < 0 ? "-" : "+") + Math.Abs(off).ToString("000");
        }
    }

    // чтение файлов данных и сравнение условий WHERE
    static class Wmi
    {
        internal static string Dir
        {
            get { string d = Environment.GetEnvironmentVariable("WMI_DATA"); return string.IsNullOrEmpty(d) ? null : d; }
        }

        // объекты разделены пустыми строками, строки "Свойство=Значение", '#' — комментарий
        internal static List<ManagementBaseObject> Load(string cls)
        {
            var list = new List<ManagementBaseObject>();
            string file = Dir == null ? null : Path.Combine(Dir, cls + ".txt");
            if (file == null || !File.Exists(file)) return list;
            ManagementObject o = null;
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                if (line.Trim() == "") { o = null; continue; }
                if (line.TrimStart().StartsWith("#") || eq <= 0) continue;
                if (o == null) { o = new ManagementObject { Class = cls }; list.Add(o); }
                o[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return list;
        }

        // числа сравниваются как числа, строки в '…' — как строки без учёта регистра; нет значения — условие ложно
        internal static bool Test(string value, string op, string literal)
        {
            if (value == null) return false;
            double a, b;
            int c;
            if (!literal.StartsWith("'") && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                && double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                c = a.CompareTo(b);
            else
                c = string.Compare(value, literal.Trim('\''), StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "=": return c == 0;
                case "<": return c < 0;
                case ">": return c > 0;
                case "<=": return c <= 0;
                case ">=": return c >= 0;
                default: return c != 0; // <> и !=
            }
        }
    }
}
