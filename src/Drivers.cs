/*
 * Reads device state through WMI and drives the Windows Update Agent COM objects to find and
 * install driver updates. Problems and Installed each run one WMI query and turn the rows into
 * DevInfo lists. Search and Install each run the same online query for uninstalled, unhidden
 * driver updates. Install matches the update IDs it is given, typically those Search returned,
 * against a fresh search result, not against objects kept from an earlier call. Apart from the
 * read-only code table, no state lives between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;

// Сканирование и установка обновлений драйверов через Центр обновления Windows
// (Microsoft.Update.Session).
// Перед установкой создаётся точка восстановления.

public static class Drivers
{
    /// <summary>
    /// Maps ConfigManagerErrorCode values to short readable reasons. Problems uses a generic text
    /// for any code not listed here and drops code 45 before looking it up.
    /// </summary>
    private static readonly Dictionary<int, string> Codes = new Dictionary<int, string>
    {
        {1, "устройство не настроено"},
        {3, "драйвер повреждён или не хватает памяти"},
        {10, "устройство не может запуститься"},
        {12, "не хватает ресурсов"},
        {14, "нужна перезагрузка"},
        {18, "нужно переустановить драйвер"},
        {19, "ошибка в реестре"},
        {21, "устройство удаляется"},
        {22, "устройство отключено"},
        {24, "устройство отсутствует или не работает"},
        {28, "драйвер не установлен"},
        {29, "отключено в BIOS"},
        {31, "драйвер не загрузился"},
        {32, "служба драйвера отключена"},
        {37, "драйвер не запустился"},
        {39, "драйвер повреждён или отсутствует"},
        {43, "устройство сообщило об ошибке"},
        {48, "драйвер заблокирован"},
        {52, "у драйвера нет цифровой подписи"},
    };

    public static List<DevInfo> Problems()
    {
        var list = new List<DevInfo>();
        // The WHERE clause already drops code 0, so only devices with some error code reach the
        // loop; the list keeps WMI enumeration order.
        using (var s = new ManagementObjectSearcher(
            "SELECT Name, PNPClass, ConfigManagerErrorCode, DeviceID FROM Win32_PnPEntity " +
            "WHERE ConfigManagerErrorCode <> 0"))
        {
            using (ManagementObjectCollection c = s.Get())
            foreach (ManagementObject d in c) using (d)
            {
                int code = Convert.ToInt32(d["ConfigManagerErrorCode"]);
                if (code == 45) continue; // не подключено — штатное состояние
                string what;
                if (!Codes.TryGetValue(code, out what)) what = "ошибка устройства";
                string name = Convert.ToString(d["Name"]);
                if (string.IsNullOrWhiteSpace(name))
                    name = "Неизвестное устройство (" + Convert.ToString(d["DeviceID"]).Split('\\')[0] + ")";
                list.Add(new DevInfo
                {
                    Name = name,
                    Class = Convert.ToString(d["PNPClass"]),
                    Code = code,
                    Problem = what
                });
            }
        }
        return list;
    }

    /// <summary>
    /// Установленные драйверы сторонних производителей: имя + версия + дата.
    /// Один и тот же драйвер бывает установлен несколько раз (на несколько
    /// устройств) — схлопываем по имени и версии.
    /// </summary>
    public static List<DevInfo> Installed()
    {
        // Keyed by trimmed name plus version joined with "|". The first row seen for a key wins,
        // so the class, provider and date of later duplicates are discarded.
        var seen = new Dictionary<string, DevInfo>();
        using (var s = new ManagementObjectSearcher(
            "SELECT DeviceName, DeviceClass, DriverVersion, DriverDate, DriverProviderName " +
            "FROM Win32_PnPSignedDriver"))
        {
            using (ManagementObjectCollection c = s.Get())
            foreach (ManagementObject d in c) using (d)
            {
                string name = Convert.ToString(d["DeviceName"]);
                string provider = Convert.ToString(d["DriverProviderName"]);
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(provider)) continue;
                // драйверы от Microsoft входят в систему и не являются обновляемыми
                if (provider.StartsWith("Microsoft") || provider.StartsWith("("))
                    continue;
                var info = new DevInfo
                {
                    Name = name.Trim(),
                    Class = Convert.ToString(d["DeviceClass"]),
                    Version = Convert.ToString(d["DriverVersion"]),
                    Provider = provider.Trim()
                };
                // If the DriverDate text cannot be converted, Date is simply not assigned and the
                // driver is still kept.
                try { info.Date = ManagementDateTimeConverter.ToDateTime(
                          Convert.ToString(d["DriverDate"])); }
                catch { /* дата не распознана */ }
                string key = info.Name + "|" + info.Version;
                if (!seen.ContainsKey(key)) seen[key] = info;
            }
        }
        // Ascending order puts the oldest drivers first; OrderBy is stable, so equal dates keep
        // enumeration order.
        return seen.Values.OrderBy(x => x.Date).ToList();
    }

    /// <summary>Запрос драйверов к Центру обновления — с сервера Microsoft.</summary>
    public static List<DrvUpdate> Search()
    {
        var result = new List<DrvUpdate>();
        // COM or search errors are not caught here and reach the caller.
        dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"));
        session.ClientApplicationID = "Brain Shield";
        dynamic searcher = session.CreateUpdateSearcher();
        searcher.ServerSelection = 2; // с сервера Microsoft
        searcher.Online = true;
        dynamic res = searcher.Search(
            "IsInstalled=0 and Type='Driver' and IsHidden=0");
        int n = (int)res.Updates.Count;
        for (int i = 0; i < n; i++)
        {
            dynamic u = res.Updates[i];
            var item = new DrvUpdate();
            item.Id = (string)(u.Identity.UpdateID);
            item.Title = (string)(u.Title);
            // If one driver-specific property fails, the rest of this block is skipped, but Id and
            // Title are already set. Size is guarded separately so it is not lost along with them.
            try
            {
                item.Cls = (string)(u.DriverClass);
                item.Maker = (string)(u.DriverManufacturer);
                item.Model = (string)(u.DriverModel);
                item.Date = (DateTime)(u.DriverVerDate);
            }
            catch { }
            try { item.Size = Convert.ToInt64(u.MaxDownloadSize); } catch { }
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Скачать и установить выбранные драйверы. Перед этим — точка восстановления.
    /// Возвращает текст о результате.
    /// </summary>
    public static string Install(string[] ids)
    {
        var log = new StringBuilder();
        // A failed restore point, whether thrown or reported by a non-zero code, only adds a line
        // to the log; installation still goes ahead.
        try { log.AppendLine(RestorePoint()); }
        catch (Exception e)
        {
            log.AppendLine("Точку восстановления создать не удалось: " + e.Message);
        }

        dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"));
        session.ClientApplicationID = "Brain Shield";
        dynamic searcher = session.CreateUpdateSearcher();
        searcher.ServerSelection = 2;
        searcher.Online = true;
        // The search is repeated because no update objects are kept from Search. Selected IDs that
        // are no longer offered are silently left out.
        dynamic res = searcher.Search(
            "IsInstalled=0 and Type='Driver' and IsHidden=0");

        dynamic coll = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl"));
        int n = (int)res.Updates.Count;
        for (int i = 0; i < n; i++)
        {
            dynamic u = res.Updates[i];
            string id = (string)u.Identity.UpdateID;
            // Contains compares the strings exactly, so IDs must match UpdateID character for
            // character.
            if (!ids.Contains(id)) continue;
            // The licence is accepted on the user's behalf before the update joins the collection
            // used for both download and install.
            if (!((bool)u.EulaAccepted)) u.AcceptEula();
            coll.Add(u);
        }
        int count = (int)coll.Count;
        if (count == 0)
        {
            log.AppendLine("Выбранные обновления больше не предлагаются — возможно, уже установлены.");
            return log.ToString();
        }

        dynamic dl = session.CreateUpdateDownloader();
        dl.Updates = coll;
        // The download outcome is not checked; each update's result shows up only through the
        // install results below.
        dl.Download();

        dynamic inst = session.CreateUpdateInstaller();
        inst.Updates = coll;
        dynamic rs = inst.Install();
        for (int i = 0; i < count; i++)
        {
            // Result index i matches position i in coll. WUA result code 2 means succeeded and 3
            // succeeded with errors; anything else, such as 4 (failed), is logged as not
            // installed.
            int code = (int)rs.GetUpdateResult(i).ResultCode;
            string what = code == 2 ? "Установлено: " :
                          code == 3 ? "Установлено с ошибками: " : "Не установлено: ";
            log.AppendLine(what + (string)coll[i].Title);
        }
        // RebootRequired covers the whole install call, so at most one reboot line is added.
        if ((bool)rs.RebootRequired)
            log.AppendLine("Перезагрузите компьютер, чтобы новые драйверы заработали.");
        return log.ToString();
    }

    private static string RestorePoint()
    {
        // Uses the SystemRestore class in root\default on the local machine. Errors such as the
        // class being unavailable propagate to the catch in Install.
        using (var sr = new ManagementClass(new ManagementScope("\\\\.\\root\\default"),
            new ManagementPath("SystemRestore"), null))
        {
            ManagementBaseObject p = sr.GetMethodParameters("CreateRestorePoint");
            p["Description"] = "Brain Shield: перед обновлением драйверов";
            p["RestorePointType"] = 10; // DEVICE_DRIVER_INSTALL
            p["EventType"] = 100;       // BEGIN_SYSTEM_CHANGE
            ManagementBaseObject r = sr.InvokeMethod("CreateRestorePoint", p, null);
            // Zero means success; any other value is put into the message together with the hint
            // about system protection.
            uint ret = Convert.ToUInt32(r["ReturnValue"]);
            return ret == 0 ? "Точка восстановления создана."
                : "Точку восстановления создать не удалось (код " + ret +
                  "): возможно, выключена защита системы.";
        }
    }
}
