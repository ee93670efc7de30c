using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ArbatBellSetup
{
    /// <summary>Общее для установки и удаления: где стоит программа, её ярлыки и запущенный процесс.</summary>
    static class Setup
    {
        /// <summary>Ярлык на рабочем столе.</summary>
        public static string DesktopLink
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ArbatBell.lnk"); }
        }

        /// <summary>Папка программы в меню «Пуск».</summary>
        public static string MenuDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ArbatBell"); }
        }

        /// <summary>Папка, куда установлена программа (InstallLocation в «Установке и удалении программ»);
        /// null, если установщик её не записал.</summary>
        public static string InstalledDir()
        {
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using (var key = root.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ArbatBell"))
                    {
                        var dir = key == null ? null : key.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(dir)) return dir;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>Закрывает запущенную программу ArbatBell. false — закрыть не удалось (пользователю сказано).</summary>
        public static bool StopRunning(IWin32Window owner)
        {
            foreach (var p in Process.GetProcessesByName("ArbatBell"))
            {
                // Сначала просим закрыться, и только если не закрылась — завершаем.
                try
                {
                    if (!p.CloseMainWindow() || !p.WaitForExit(5000)) { p.Kill(); p.WaitForExit(5000); }
                }
                catch { }
            }
            if (Process.GetProcessesByName("ArbatBell").Length == 0)
                return true;
            MessageBox.Show(owner, "Не удалось закрыть программу ArbatBell.\r\n\r\nЗакройте её и запустите удаление снова.",
                "Удаление ArbatBell", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }
}
