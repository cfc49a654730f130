/*
 * Static helpers for an admin check, byte sizes in Russian units, running a console program and
 * capturing its output, and well-known Windows folder paths. JunkCat is a plain data holder for
 * one cleanup category, with its folders and mask arrays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;

public static class Sys {
  public static bool IsAdmin {
    get {
      // Any failure while querying the identity reports non-admin instead of throwing.
      try {
        return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
          .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
      } catch { return false; }
    }
  }

  public static string Size(long b) {
    string[] u = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
    double v = b; int i = 0;
    // Divides by 1024 until under 1024 or the largest unit is reached. For example, 1536 gives 1.5
    // with index 1, shown with one decimal as КБ. Bytes and values of 100 or more get no decimals,
    // and anything past ТБ stays in ТБ.
    while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
    return v.ToString(i == 0 || v >= 100 ? "0" : "0.0", Th.Ru) + " " + u[i];
  }

  /// <summary>Запускает программу и возвращает её вывод.</summary>
  public static string Run(string exe, string args, int timeoutMs) {
    var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
    // Decodes output with the console OEM code page. If that encoding can't be obtained, the
    // default encodings stay.
    try { psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); } catch { }
    using (Process p = Process.Start(psi)) {
      // Both pipes are read asynchronously before waiting, so a child that fills one pipe isn't
      // stalled while this method waits.
      Task<string> err = p.StandardError.ReadToEndAsync(), outp = p.StandardOutput.ReadToEndAsync();
      // On timeout the process is killed, and the Result calls below still wait for both reads to
      // finish.
      if (!p.WaitForExit(timeoutMs)) try { p.Kill(); } catch { }
      // Standard output comes first, then standard error, trimmed as one string.
      return (outp.Result + err.Result).Trim();
    }
  }

  public static string La { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
  public static string Ra { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }
  /// <summary>
  /// Falls back to the windir variable when the folder lookup is empty, and to an empty string if
  /// that is unset too.
  /// </summary>
  public static string Win { get { string w = Environment.GetFolderPath(Environment.SpecialFolder.Windows); return w != "" ? w : Environment.GetEnvironmentVariable("windir") ?? ""; } }
  public static string Pd { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } }
}

/// <summary>Категория очистки — список папок и маски.</summary>
public class JunkCat {
  public string Name, Hint, Glyph; public bool On, Admin, Recycle, Running;
  public long Size; public int Files;
  public bool Done;
  public TimeSpan Age = TimeSpan.Zero;
  public readonly List<string> Dirs = new List<string>();
  public readonly List<string[]> Masks = new List<string[]>();
}
