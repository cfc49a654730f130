/*
 * Appends one timestamped line per call to the log file. Carriage returns are dropped and line
 * feeds become spaces, so each entry stays on one line. A lock serializes writers within this
 * process, and write errors are ignored.
 */
using System;
using System.IO;
using System.Text;

/// <summary>Журнал событий — Home\log.txt, строка «дата время TAB текст».</summary>
public static class Log
{
    static readonly object sync = new object();

    public static string FilePath { get { return Path.Combine(Engine.Home, "log.txt"); } }

    public static void Write(string text)
    {
        try
        {
            string line = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "\t" + (text ?? "").Replace("\r", "").Replace('\n', ' ') + Environment.NewLine;
            lock (sync) File.AppendAllText(FilePath, line, new UTF8Encoding(false));
        }
        catch { }
    }
}
