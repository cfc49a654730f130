/*
 * Describes on/off registry switches under the current user, plus two quick actions. Each Tweak
 * reads its registry value to tell whether it is on, and writes the on or off value. Tweaks.All
 * builds the fixed list of switches, and two helpers flush the DNS cache and restart Explorer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

/// <summary>Настройка Windows в HKCU: значение «включено» и «выключено».</summary>
public class Tweak {
    public string Glyph, Title, Sub;
    public string Key, Value;
    public object OnValue, OffValue;   // int — REG_DWORD, string — REG_SZ; OffValue null — значение удаляется
    public bool Default;               // как ведёт себя Windows, если значения нет

    public bool Get() {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) {
            object v = k == null ? null : k.GetValue(Value);
            // Values are compared as text, so a REG_DWORD 0 matches an OnValue of 0 or "0". A
            // missing key or value reports Default, and any value other than OnValue reads as off.
            return v == null ? Default : Convert.ToString(v) == Convert.ToString(OnValue);
        }
    }

    public void Set(bool on) {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) {
            // The value kind follows OnValue in both states, so OffValue has to be of the same
            // type. When OffValue is null, turning the switch off deletes the value, and a value
            // that is already missing is not an error.
            if (!on && OffValue == null) k.DeleteValue(Value, false);
            else k.SetValue(Value, on ? OnValue : OffValue, OnValue is int ? RegistryValueKind.DWord : RegistryValueKind.String);
        }
    }
}

/// <summary>Ускорение: настройки Windows и быстрые действия.</summary>
public static class Tweaks {
    const string Cv = @"Software\Microsoft\Windows\CurrentVersion\";

    /// <summary>
    /// The startup-delay entry has no OffValue, so switching it off deletes the value. Every entry
    /// except game mode reports off when its value is missing.
    /// </summary>
    public static List<Tweak> All() {
        return new List<Tweak> {
            new Tweak { Glyph = "\uE790", Title = "Без прозрачности", Sub = "Отключить эффекты прозрачности окон — меньше нагрузка на видеокарту",
                Key = Cv + @"Themes\Personalize", Value = "EnableTransparency", OnValue = 0, OffValue = 1 },
            new Tweak { Glyph = "\uE700", Title = "Мгновенные меню", Sub = "Меню открываются без задержки (после нового входа в систему)",
                Key = @"Control Panel\Desktop", Value = "MenuShowDelay", OnValue = "0", OffValue = "400" },
            new Tweak { Glyph = "\uE7FC", Title = "Игровой режим", Sub = "Windows отдаёт игре больше ресурсов и не мешает обновлениями",
                Key = @"Software\Microsoft\GameBar", Value = "AutoGameModeEnabled", OnValue = 1, OffValue = 0, Default = true },
            new Tweak { Glyph = "\uE945", Title = "Без фоновых приложений", Sub = "Приложения из Store не работают в фоне — больше памяти и заряда",
                Key = Cv + "BackgroundAccessApplications", Value = "GlobalUserDisabled", OnValue = 1, OffValue = 0 },
            new Tweak { Glyph = "\uE823", Title = "Автозагрузка без паузы", Sub = "Программы автозагрузки стартуют сразу, без задержки Windows",
                Key = Cv + @"Explorer\Serialize", Value = "StartupDelayInMSec", OnValue = 0 },
            new Tweak { Glyph = "\uE82F", Title = "Без советов и рекламы", Sub = "Отключить советы, подсказки и предложения Windows",
                Key = Cv + "ContentDeliveryManager", Value = "SubscribedContent-338389Enabled", OnValue = 0, OffValue = 1 },
        };
    }

    /// <summary>ipconfig /flushdns — его сообщение или "".</summary>
    public static string FlushDns() {
        return Sys.Run("ipconfig.exe", "/flushdns", 15000);
    }

    public static void RestartExplorer() {
        // Every Explorer process is killed, with a wait of up to 5 s for each; failures are
        // ignored.
        foreach (Process p in Process.GetProcessesByName("explorer"))
            using (p) try { p.Kill(); p.WaitForExit(5000); } catch { }
        // Windows обычно сама перезапускает оболочку — тогда второй Проводник не нужен
        Thread.Sleep(2000);
        Process[] now = Process.GetProcessesByName("explorer");
        foreach (Process p in now) p.Dispose();
        // A new Explorer is started only if none came back during the pause.
        if (now.Length == 0) Process.Start("explorer.exe");
    }
}
