using System;

// Устройство с его текущим состоянием
public class DevInfo
{
    public string Name, Class, Version, Provider, Problem;
    /// <summary>
    /// Stays DateTime.MinValue when never assigned.
    /// </summary>
    public DateTime Date;
    public int    Code;
}

// Обновление драйвера
public class DrvUpdate
{
    public string Id, Title, Cls, Maker, Model;
    public DateTime Date;
    public long   Size;
}
