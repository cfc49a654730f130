using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Режимы командной строки Program.Main — по тесту на каждое задание.</summary>
public class JobTests : IDisposable
{
    public const string Eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    readonly string dir = Path.Combine(Path.GetTempPath(), "bs-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    public JobTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    string Run(out int code, params string[] args)
    {
        string outFile = Path.Combine(dir, "out.txt");
        code = Program.Main(args.Concat(new[] { "--out", outFile }).ToArray());
        return File.ReadAllText(outFile, Encoding.UTF8);
    }

    string Dir(string name) { string d = Path.Combine(dir, name); Directory.CreateDirectory(d); return d; }

    [Fact]
    public void ScanReportsThreatAndSuspiciousAndExitsTwo()
    {
        string src = Dir("scan");
        File.WriteAllText(Path.Combine(src, "eicar.com"), Eicar);
        File.WriteAllText(Path.Combine(src, "счёт.pdf.exe"), "MZ просто программа");
        File.WriteAllText(Path.Combine(src, "notes.txt"), "обычный текст");
        int code;
        string r = Run(out code, "--scan", src);
        Assert.Equal(2, code);
        Assert.Contains("УГРОЗА\t" + Path.Combine(src, "eicar.com") + "\tВ базе сигнатур", r);
        Assert.Contains("ПОДОЗРИТЕЛЬНО\t" + Path.Combine(src, "счёт.pdf.exe") + "\tДвойное расширение", r);
        Assert.DoesNotContain("notes.txt", r);
        Assert.Contains("Итого: файлов 3, угроз и подозрительных 1, записей в базе ", r);

        File.Delete(Path.Combine(src, "eicar.com"));
        Run(out code, "--scan", src);
        Assert.Equal(0, code);
    }

    [Fact]
    public void QuickScanLooksIntoDownloads()
    {
        string down = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(down);
        string bad = Path.Combine(down, "bs-quick-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".exe");
        File.WriteAllText(bad, Eicar);
        try
        {
            int code;
            string r = Run(out code, "--quickscan");
            Assert.Equal(2, code);
            Assert.Contains(bad, r);
            Assert.Contains("Быстрая проверка: файлов ", r);
        }
        finally { File.Delete(bad); }
    }

    [Fact]
    public void AuditListsRunValuesAndHostsRedirects()
    {
        string name = "BsTest" + Guid.NewGuid().ToString("N").Substring(0, 6);
        string exe = Path.Combine(Dir("prog"), "tool.exe");
        File.WriteAllText(exe, Eicar);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) k.SetValue(name, "\"" + exe + "\" /quiet");
        string hosts = Path.Combine(Environment.GetEnvironmentVariable("windir"), "System32", "drivers", "etc", "hosts");
        string keep = File.ReadAllText(hosts);
        File.AppendAllText(hosts, "\n203.0.113.5 www.sberbank.ru\n0.0.0.0 update.microsoft.com\n");
        try
        {
            int code;
            string r = Run(out code, "--audit");
            Assert.StartsWith("Защитник: ", r);
            Assert.Contains("Угроза\t" + name + "\t\"" + exe + "\" /quiet", r);
            Assert.Contains("HOSTS\tПЕРЕНАПРАВЛЕНИЕ: www.sberbank.ru → 203.0.113.5", r);
            Assert.Contains("HOSTS\tБЛОКИРОВКА: update.microsoft.com → 0.0.0.0", r);
        }
        finally
        {
            File.WriteAllText(hosts, keep);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) k.DeleteValue(name, false);
        }
    }

    [Fact]
    public void BackupTestKeepsVersionsRestoresAndMirrors()
    {
        string src = Dir("src"), dest = Dir("dest");
        File.WriteAllText(Path.Combine(src, "a.txt"), "первый");
        File.WriteAllText(Path.Combine(src, "b.txt"), "второй");
        int code;
        string r = Run(out code, "--backup-test", src, dest);
        Assert.DoesNotContain("ОШИБКА", r);
        Assert.Contains("1: Полная копия: 2 файл.", r);
        Assert.Contains("2: Копия изменений: 2 файл.", r);
        Assert.Contains("удалено в источнике 1", r);
        Assert.Contains("3: Изменений нет", r);
        Assert.Contains("версий: 2 (полная, изменения)", r);
        Assert.Contains("проверка: Архивы целы: 2 шт.", r);
        Assert.Contains("restore-latest" + Path.DirectorySeparatorChar + "src" + Path.DirectorySeparatorChar + "a.txt = первый изменено", r);
        Assert.Contains("restore-first" + Path.DirectorySeparatorChar + "src" + Path.DirectorySeparatorChar + "b.txt = второй", r);
        Assert.DoesNotContain("restore-latest" + Path.DirectorySeparatorChar + "src" + Path.DirectorySeparatorChar + "b.txt", r);
        Assert.Contains("синхр.: Синхронизировано: 2 файл.", r);
        Assert.Contains("синхр. снова: Синхронизировано: 0 файл. (0 Б) — всё уже совпадало", r);
        Assert.True(File.Exists(Path.Combine(dest, "mirror", "src", "new.txt")));

        // отмена до обхода папок не удаляет файлы зеркала
        var mirror = new BTask { Name = "Зеркало", Dest = Path.Combine(dest, "mirror"), Type = BType.Mirror, MirrorDelete = true };
        mirror.Src.Add(src);
        Assert.Throws<OperationCanceledException>(() => Backup.Run(mirror, new BProgress { Cancel = true }));
        Assert.True(File.Exists(Path.Combine(dest, "mirror", "src", "new.txt")));

        // занятый при копировании файл не восстанавливается пустым
        string held = Path.Combine(Dir("held"), "busy.txt");
        File.WriteAllText(held, "данные");
        var t = new BTask { Name = "Занятый", Dest = Dir("held-dest") };
        t.Src.Add(Path.GetDirectoryName(held));
        using (new FileStream(held, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Contains("пропущено занятых 1", Backup.Run(t, new BProgress()));
        Backup.Restore(t, Backup.Versions(t)[0], Dir("held-back"), new BProgress());
        Assert.False(File.Exists(Path.Combine(dir, "held-back", "held", "busy.txt")));
    }

    [Fact]
    public void JunkCountsOldTempFilesProblemDevicesAndPrograms()
    {
        string old = Path.Combine(Path.GetTempPath(), "bs-junk-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp");
        File.WriteAllBytes(old, new byte[3000]);
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-3));
        try
        {
            int code;
            string r = Run(out code, "--junk");
            Assert.Matches(@"Временные файлы\t[1-9][0-9 ,]* [КМ]?Б\t[1-9]", r);
            Assert.Contains("УСТРОЙСТВО\tВеб-камера HD USB\tдрайвер не установлен", r);
            Assert.Contains("УСТРОЙСТВО\tНеизвестное устройство (ACPI)\tдрайвер не установлен", r);
            Assert.DoesNotContain("Bluetooth-гарнитура", r);
            Assert.Contains("Программ: ", r);
        }
        finally { File.Delete(old); }
    }

    [Fact]
    public void RestorePointIsCreatedThroughWmi()
    {
        int code;
        Assert.Equal("Точка восстановления создана.", Run(out code, "--restore-point"));
        Assert.Contains("Brain Shield: точка восстановления", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("WMI_DATA"), "SystemRestore.txt")));
    }

    [Fact]
    public void InstallDriversReportsWindowsUpdateError()
    {
        int code;
        Assert.StartsWith("Ошибка установки: ", Run(out code, "--install-drivers", "a1,b2"));
        Assert.Equal(0, code);
    }

    [Fact]
    public void ShotsWriteEveryPageAndTheTaskDialog()
    {
        string shots = Path.Combine(dir, "shots");
        Assert.Equal(0, Program.Main(new[] { "--shots", shots, "1" }));
        string[] names = Enumerable.Range(0, 12).Select(i => i.ToString("00") + ".png").Concat(new[] { "task.png" }).ToArray();
        Assert.Equal(names, Directory.GetFiles(shots).Select(Path.GetFileName).OrderBy(x => x).ToArray());
        Assert.All(names, n => Assert.True(new FileInfo(Path.Combine(shots, n)).Length > 10000));
    }
}
