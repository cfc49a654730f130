/*
 * Gathers live system figures for display. CPU load and network speed are deltas between calls,
 * kept in static fields under a shared lock, so results depend on how often callers poll. Process
 * and disk lists come back as display Rows, each coloured by threshold. SystemLine builds a
 * one-line summary from the registry. IsCritical checks names against a fixed set that includes
 * this program's own process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;

/// <summary>Монитор: процессор, память, сеть, процессы и диски.</summary>
public static class Mon {
    [StructLayout(LayoutKind.Sequential)]
    struct MEMORYSTATUSEX {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }
    [DllImport("kernel32.dll")]
    static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
    [DllImport("kernel32.dll")]
    static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    static long lIdle, lKernel, lUser;
    static long lDown, lUp; static DateTime lNet;
    static readonly object sync = new object();

    /// <summary>
    /// Names are compared without regard to case, matching ProcessName, which has no .exe. The last
    /// entry is this process's own name, read once when the class is initialised.
    /// </summary>
    static readonly HashSet<string> Critical = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "System", "Idle", "System Idle Process", "Secure System", "Registry", "Memory Compression", "smss", "csrss", "wininit",
        "winlogon", "services", "lsass", "LsaIso", "svchost", "dwm", "fontdrvhost", "MsMpEng", "BrainShield", "mono",
        Process.GetCurrentProcess().ProcessName
    };

    /// <summary>Загрузка процессора 0..1 с прошлого вызова (первый вызов — 0).</summary>
    public static float Cpu() {
        long idle, kernel, user;
        if (!GetSystemTimes(out idle, out kernel, out user)) return 0;
        lock (sync) {
            float r = 0;
            // For example, if kernel grew by 100, user by 50 and idle by 90, the total is 150 and
            // the load is 1 − 90/150 = 0.4.
            long total = (kernel - lKernel) + (user - lUser);   // kernel включает idle
            // The result is clamped to the range 0..1.
            if (lKernel != 0 && total > 0) r = Math.Max(0f, Math.Min(1f, 1f - (float)(idle - lIdle) / total));
            lIdle = idle; lKernel = kernel; lUser = user;
            return r;
        }
    }

    public static void Mem(out ulong total, out ulong free) {
        var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
        GlobalMemoryStatusEx(ref m);
        total = m.ullTotalPhys; free = m.ullAvailPhys;
    }

    /// <summary>Скорость сети в Мбит/с с прошлого вызова (первый вызов — 0).</summary>
    public static void Net(out double down, out double up) {
        long rx = 0, tx = 0;
        // Sums the byte counters of every interface that is up and not loopback. An interface
        // whose statistics can't be read is left out of both sums.
        foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            if (n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                try { IPv4InterfaceStatistics s = n.GetIPv4Statistics(); rx += s.BytesReceived; tx += s.BytesSent; } catch { }
        DateTime now = DateTime.UtcNow;
        lock (sync) {
            double sec = (now - lNet).TotalSeconds;
            bool first = lNet == default(DateTime);
            // For example, 2,500,000 more bytes received over 2 s gives 2,500,000 × 8 / 2 / 1e6 =
            // 10 Mbit/s. If the sum shrank, as when an interface goes down, the result is 0
            // instead of a negative speed.
            down = first || sec <= 0 ? 0 : Math.Max(0, rx - lDown) * 8 / sec / 1e6;
            up = first || sec <= 0 ? 0 : Math.Max(0, tx - lUp) * 8 / sec / 1e6;
            lDown = rx; lUp = tx; lNet = now;
        }
    }

    /// <summary>n процессов (по имени), занимающих больше всего памяти.</summary>
    public static List<Row> Processes(int n) {
        var mem = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var count = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Processes are grouped by name: working sets are summed and counted per name. A process
        // that exits or denies access during the loop is skipped, and each Process is disposed.
        foreach (Process p in Process.GetProcesses())
            using (p)
                try {
                    string name = p.ProcessName; long ws = p.WorkingSet64;
                    long m; int k;
                    mem.TryGetValue(name, out m); count.TryGetValue(name, out k);
                    mem[name] = m + ws; count[name] = k + 1;
                } catch { }
        // The colour is red above 1 GiB, gold above 300 MiB and cyan otherwise. Tag carries the
        // process name.
        return mem.OrderByDescending(x => x.Value).Take(n).Select(x => new Row {
            Title = x.Key, Sub = "процессов: " + count[x.Key], Pill = Sys.Size(x.Value),
            Col = x.Value > 1L << 30 ? Th.Red : (x.Value > 300L << 20 ? Th.Gold : Th.Cyan),
            Glyph = "\uE7C4", Tag = x.Key
        }).ToList();
    }

    /// <summary>Готовые диски: занято, свободно, процент.</summary>
    public static List<Row> Disks() {
        var rows = new List<Row>();
        foreach (DriveInfo d in DriveInfo.GetDrives())
            try {
                // Only ready drives with a nonzero size are listed. RAM disks and unknown types
                // are skipped, and a drive that fails any query is left out.
                if (!d.IsReady || d.TotalSize <= 0 || d.DriveType == DriveType.Ram || d.DriveType == DriveType.Unknown) continue;
                long total = d.TotalSize, free = d.TotalFreeSpace, used = total - free;
                float pct = (float)used / total;
                string name = d.Name.TrimEnd('\\'), label = "";
                try { label = d.VolumeLabel; } catch { }
                // The volume label is shown only when it exists and differs from the drive name,
                // for example «Data (D:)»; otherwise the title is «Диск D:». The colour is red
                // above 95% used, gold above 85% and cyan otherwise.
                rows.Add(new Row {
                    Title = label != "" && label != name ? label + " (" + name + ")" : "Диск " + name,
                    Sub = "занято " + Sys.Size(used) + " из " + Sys.Size(total), Note = "свободно " + Sys.Size(free),
                    Pill = Math.Round(pct * 100) + "%", Col = pct > 0.95f ? Th.Red : (pct > 0.85f ? Th.Gold : Th.Cyan),
                    Glyph = "\uEDA2", Tag = d.Name
                });
            } catch { }
        return rows;
    }

    /// <summary>«Windows · процессор · ОЗУ».</summary>
    public static string SystemLine() {
        string os = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
        int build;
        // В Windows 11 ProductName по-прежнему «Windows 10 …»
        if (os != null && int.TryParse(Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild"), out build) && build >= 22000)
            os = os.Replace("Windows 10", "Windows 11");
        string cpu = Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
        int n = Environment.ProcessorCount;
        // When the CPU name is missing, the core count is shown with the Russian plural form. 1
        // and 21 take «ядро», 2–4 and 22–24 take «ядра», and 5–20, including 11–14, take «ядер».
        if (cpu == null) cpu = n + (n % 10 == 1 && n % 100 != 11 ? " ядро" : (n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 12 || n % 100 > 14) ? " ядра" : " ядер"));
        ulong total, free;
        Mem(out total, out free);
        return (os ?? Environment.OSVersion.VersionString) + " · " + cpu + " · ОЗУ " + Sys.Size((long)total);
    }

    public static bool IsCritical(string name) {
        return Critical.Contains(name);
    }

    static string Reg(string key, string value) {
        try {
            // The 64-bit registry view is opened explicitly, so a 32-bit process reads the same
            // keys as a 64-bit one and not the redirected ones.
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey k = root.OpenSubKey(key)) {
                string s = k == null ? null : k.GetValue(value) as string;
                // Empty or whitespace values are treated as missing.
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }
        } catch { return null; }
    }
}
