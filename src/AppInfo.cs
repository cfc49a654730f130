using System;

/// <summary>Установленная программа — запись Uninstall в реестре.</summary>
public class AppInfo {
    public string Name, Publisher, Version, Location, Uninstall, Quiet;
    public bool Msi;
    public long SizeKb;
    public DateTime Date;
}
