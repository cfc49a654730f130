/*
 * Stores string settings in a key=value file. Get and Set both reread the whole file under one
 * lock, and Set rewrites the file in full.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>Настройки — строки key=value в Home\settings.txt.</summary>
public static class Settings
{
    static readonly object sync = new object();
    static string FilePath { get { return Path.Combine(Engine.Home, "settings.txt"); } }

    static Dictionary<string, string> Read()
    {
        var d = new Dictionary<string, string>();
        if (File.Exists(FilePath))
            foreach (string l in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                int i = l.IndexOf('=');
                // Lines are split at the first '=', so values may contain '='. Lines with an empty
                // key are skipped, and a later duplicate key wins.
                if (i > 0) d[l.Substring(0, i)] = l.Substring(i + 1);
            }
        return d;
    }

    public static string Get(string key, string def)
    {
        lock (sync)
        {
            string v;
            return Read().TryGetValue(key, out v) ? v : def;
        }
    }

    public static void Set(string key, string value)
    {
        lock (sync)
        {
            Dictionary<string, string> d = Read();
            // Line breaks become spaces so that a value cannot spill onto a second line and be
            // read as another key.
            d[key] = (value ?? "").Replace('\r', ' ').Replace('\n', ' ');
            File.WriteAllLines(FilePath, d.Select(p => p.Key + "=" + p.Value), new UTF8Encoding(false));
        }
    }
}
