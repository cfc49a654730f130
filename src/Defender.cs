/*
 * Reports the state of Windows Defender from WMI as a status line in Russian. It also scans a
 * single file with the Defender command-line scanner and turns the scanner's text output into a
 * short verdict. Errors from WMI and from starting the scanner are returned as text rather than
 * thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;

/// <summary>Защитник Windows: состояние (WMI) и проверка файла его сканером.</summary>
public static class Defender
{
    public static string Status(out bool disabled)
    {
        disabled = false;
        try
        {
            using (var s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender",
                "SELECT AMServiceEnabled, AntivirusEnabled, RealTimeProtectionEnabled, AntivirusSignatureLastUpdated, AntivirusSignatureVersion FROM MSFT_MpComputerStatus"))
                foreach (ManagementObject o in s.Get())
                {
                    // The antivirus counts as on only when both the service flag and the antivirus
                    // flag are set. disabled is also set when real-time protection is off, even
                    // though the text then says the antivirus is on.
                    bool av = Convert.ToBoolean(o["AMServiceEnabled"]) && Convert.ToBoolean(o["AntivirusEnabled"]);
                    bool rt = Convert.ToBoolean(o["RealTimeProtectionEnabled"]);
                    disabled = !av || !rt;
                    if (!av) return "выключен";
                    string r = rt ? "включён, защита в реальном времени работает" : "включён, но защита в реальном времени выключена";
                    // If the signature date is missing or unreadable, the date is simply left out.
                    try { r += ", базы от " + ManagementDateTimeConverter.ToDateTime(Convert.ToString(o["AntivirusSignatureLastUpdated"])).ToString("dd.MM.yyyy"); }
                    catch { }
                    string v = Convert.ToString(o["AntivirusSignatureVersion"]);
                    if (!string.IsNullOrEmpty(v)) r += " (версия " + v + ")";
                    return r;
                }
            // Reached only when the query returns no objects; otherwise the first object decides
            // the result.
            return "не найден";
        }
        catch (Exception ex)
        {
            disabled = false;
            return "не удалось узнать: " + ex.Message;
        }
    }

    /// <summary>Проверка одного файла сканером Защитника (MpCmdRun.exe).</summary>
    public static string Scan(string path)
    {
        // If ProgramFiles is not set, the path becomes relative and is resolved against the
        // current folder.
        string exe = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? "", "Windows Defender", "MpCmdRun.exe");
        if (!File.Exists(exe)) return "Защитник: сканер не найден";
        string o;
        try { o = Sys.Run(exe, "-Scan -ScanType 3 -File \"" + path + "\" -DisableRemediation", 120000); }
        catch (Exception ex) { return "Защитник: не удалось запустить — " + ex.Message; }
        string[] lines = o.Split('\n').Select(l => l.Trim()).Where(l => l != "").ToArray();
        // The verdict comes from the first non-empty line that starts with "Threat " and contains
        // a colon: whatever follows its first colon. If there is no such line, a line containing
        // "found no threats" means no threat was found; otherwise the last line of output is
        // shown.
        string threat = lines.FirstOrDefault(l => l.StartsWith("Threat ", StringComparison.OrdinalIgnoreCase) && l.Contains(":"));
        if (threat != null) return "Защитник нашёл угрозу: " + threat.Substring(threat.IndexOf(':') + 1).Trim();
        if (lines.Any(l => l.IndexOf("found no threats", StringComparison.OrdinalIgnoreCase) >= 0)) return "Защитник: угроз не найдено";
        return "Защитник: " + (lines.Length > 0 ? lines[lines.Length - 1] : "нет ответа");
    }
}
