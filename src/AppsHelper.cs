/*
 * Reads installed programs from the Windows Uninstall registry keys into a deduplicated list of
 * AppInfo records, and starts the uninstall command for a chosen record. List walks four hive and
 * view pairs, filters out entries that are not standalone programs, and keeps the first record for
 * each name and version. Uninstall runs msiexec /x with a GUID found in the command, or otherwise
 * hands the command to Split to separate the executable from its arguments.
 */
using System.Collections.Generic;
using Microsoft.Win32;

public static class Apps
{
    // Реестр Uninstall — установленные программы (HKLM и HKCU, 64 и 32 бит).
    // Без поиска на диске.
    public static List<AppInfo> List()
    {
        // The comparer ignores case, so "App|1.0" and "app|1.0" from different views count as the
        // same key.
        var d = new Dictionary<string, AppInfo>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var hv in new[] {
            System.Tuple.Create(RegistryHive.LocalMachine,  RegistryView.Registry64),
            System.Tuple.Create(RegistryHive.LocalMachine,  RegistryView.Registry32),
            System.Tuple.Create(RegistryHive.CurrentUser,   RegistryView.Registry64),
            System.Tuple.Create(RegistryHive.CurrentUser,   RegistryView.Registry32)})
        try
        {
            // Pairs are read in array order, so a 64-bit machine-wide entry wins over a duplicate
            // of it found later. The outer catch skips only the hive or view that failed.
            using (var root = RegistryKey.OpenBaseKey(hv.Item1, hv.Item2))
            using (var k = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
            { if (k == null) continue;
                foreach (var sub in k.GetSubKeyNames())
                try { // одна испорченная запись не прячет остальные
                using (var s = k.OpenSubKey(sub))
                { if (s == null) continue;
                    var name = s.GetValue("DisplayName") as string;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Только реальные программы — компоненты, патчи
                    // и обновления отсекаем, как и записи без UninstallString.
                    if (System.Convert.ToInt32(s.GetValue("SystemComponent", 0)) == 1) continue;
                    // Entries that name a parent key are dropped, just like system components.
                    if (s.GetValue("ParentKeyName") != null) continue;
                    var rt = s.GetValue("ReleaseType") as string;
                    // A ReleaseType such as "Security Update" contains "Update" and is dropped;
                    // other types are kept unless the value is exactly "Hotfix".
                    if (rt != null && (rt.Contains("Update") || rt == "Hotfix")) continue;
                    var un = s.GetValue("UninstallString") as string ?? "";
                    if (un.Trim() == "") continue;
                    var a = new AppInfo{ Name = name.Trim(),
                        Publisher = (s.GetValue("Publisher") as string ?? "").Trim(),
                        Version   = (s.GetValue("DisplayVersion") as string ?? "").Trim(),
                        Location  = (s.GetValue("InstallLocation") as string ?? "").Trim().Trim('"'),
                        Uninstall = un.Trim(), Quiet = s.GetValue("QuietUninstallString") as string,
                        Msi = System.Convert.ToInt32(s.GetValue("WindowsInstaller", 0)) == 1 };
                    // SizeKb is set only when the value is stored as an int (DWORD). Any other
                    // type leaves its default.
                    var sz = s.GetValue("EstimatedSize"); if (sz is int) a.SizeKb = (int)sz;
                    // Дата установки из реестра — если есть в записи Uninstall.
                    var id = s.GetValue("InstallDate") as string;
                    System.DateTime idt;
                    // The value must be exactly eight digits in year, month, day order after
                    // trimming. Otherwise Date keeps its default.
                    if (id != null && System.DateTime.TryParseExact(id.Trim(), "yyyyMMdd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out idt))
                        a.Date = idt;
                    var key = a.Name + "|" + a.Version;
                    // A later record with the same name and version is skipped, so the first one
                    // seen is kept.
                    if (!d.ContainsKey(key)) d[key] = a;
                }
                } catch {}
            }
        } catch {}
        return new List<AppInfo>(d.Values);
    }

    // Запуск удаления. MSI — через msiexec /x {GUID},
    // остальное — UninstallString как есть.
    public static System.Diagnostics.Process Uninstall(AppInfo a)
    {
        string cmd = a.Uninstall;
        // Looks for a braced run of 36 hex digits and hyphens, the usual GUID form.
        var g = System.Text.RegularExpressions.Regex.Match(cmd, @"\{[0-9A-Fa-f\-]{36}\}");
        // Both an MSI hint and a GUID match are needed. Without either, the raw command is run
        // instead.
        if ((a.Msi || cmd.StartsWith("MsiExec", System.StringComparison.OrdinalIgnoreCase)) && g.Success)
            return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("msiexec.exe", "/x " + g.Value) { UseShellExecute = true });
        string exe, args; Split(cmd, out exe, out args);
        return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = true });
    }

    // Строка UninstallString -> (exe,args) с раскрытием %VAR%
    static void Split(string cmd, out string exe, out string args)
    {
        // Variables are expanded before splitting, so a path such as %ProgramFiles% resolves
        // before it is cut.
        cmd = System.Environment.ExpandEnvironmentVariables(cmd);
        if (cmd.StartsWith("\""))
        {
            int q = cmd.IndexOf('"', 1);
            exe = cmd.Substring(1, q - 1); args = cmd.Substring(q + 1).Trim();
        }
        else
        {
            int e = cmd.ToLowerInvariant().IndexOf(".exe");
            if (e > 0) { exe = cmd.Substring(0, e + 4); args = cmd.Substring(e + 4).Trim(); }
            else { int sp = cmd.IndexOf(' '); exe = sp > 0 ? cmd.Substring(0, sp) : cmd; args = sp > 0 ? cmd.Substring(sp + 1) : ""; }
        }
    }
}
