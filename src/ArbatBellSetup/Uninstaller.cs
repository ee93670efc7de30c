using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ArbatBellSetup
{
    /// <summary>Удаление программы.</summary>
    static class Uninstaller
    {
        /// <summary>
        /// Order matters: confirm, stop the running program, ask about user data, then delete.
        /// Nothing is deleted before the program has been stopped.
        /// </summary>
        public static void Run()
        {
            // Falls back to the folder of this exe when no install location is recorded; that folder
            // may hold other files, so it is never removed whole.
            var dir = Setup.InstalledDir();
            bool recorded = !string.IsNullOrEmpty(dir);
            if (!recorded)
                dir = Path.GetDirectoryName(Application.ExecutablePath);

            // The default button is No, so a stray Enter keeps the program installed.
            if (MessageBox.Show("Удалить программу ArbatBell с этого компьютера?\r\n\r\nПосле удаления звонки подаваться не будут.",
                    "Удаление ArbatBell", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // If the program could not be stopped, the whole uninstall is abandoned. Nothing has
            // been deleted yet at this point.
            if (!Setup.StopRunning(null))
                return;

            // Спросим про расписания и мелодии до того, как будем удалять файлы программы.
            string dataDir = Path.Combine(dir, "data");
            string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ArbatBell");
            // The data question is asked only when either data folder exists. Otherwise removeAll
            // stays false and the final message omits the folder path.
            bool hasData = Directory.Exists(dataDir) || Directory.Exists(roaming);
            bool removeAll = hasData && MessageBox.Show(
                "Удалить также ваши расписания, мелодии и настройки?\r\n\r\n«Да» — удалить всё.\r\n«Нет» — оставить их (пригодятся, если установите программу снова).",
                "Удаление ArbatBell", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

            // Файлы программы
            string[] files = { "ArbatBell.exe", "ArbatBell.exe.config", "README.txt", "Лицензия.txt" };
            foreach (var f in files)
            {
                // Each file is deleted on its own and errors are swallowed, so a locked or missing
                // file does not stop the rest.
                try { File.Delete(Path.Combine(dir, f)); } catch { }
            }
            if (removeAll)
            {
                // data\ рядом с программой — расписания и мелодии
                try { if (Directory.Exists(dataDir)) Directory.Delete(dataDir, true); } catch { }
                // %APPDATA%\ArbatBell
                try { if (Directory.Exists(roaming)) Directory.Delete(roaming, true); } catch { }
            }

            // Ярлыки
            try { if (File.Exists(Setup.DesktopLink)) File.Delete(Setup.DesktopLink); } catch { }
            try { if (Directory.Exists(Setup.MenuDir)) Directory.Delete(Setup.MenuDir, true); } catch { }

            // Запись в «Установке и удалении программ» и автозапуск
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                // The uninstall entry may sit under either hive, so both are tried.
                try { root.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ArbatBell"); } catch { }
            }
            try
            {
                // Opened for writing. DeleteValue with false does not throw when the value is
                // absent.
                using (var run = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                    if (run != null) run.DeleteValue("ArbatBell", false);
            }
            catch { }

            // The data path is shown only when data existed and was kept.
            MessageBox.Show("ArbatBell удалён."
                + (removeAll || !hasData ? "" : "\r\nВаши расписания и мелодии оставлены в папке:\r\n" + (Directory.Exists(dataDir) ? dataDir : roaming)),
                "Удаление ArbatBell", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Must come after every other delete and after the last message, as the script waits
            // only about two seconds for this process to exit and release the exe.
            ScheduleSelfDelete(dir, removeAll && recorded);
        }

        /// <summary>Запущенный exe удалить нельзя — удаляем его скриптом сразу после выхода.</summary>
        private static void ScheduleSelfDelete(string dir, bool removeAll)
        {
            // This is the running exe itself, which cannot delete itself while it runs.
            string self = Application.ExecutablePath;
            try
            {
                // The script is written in the OEM code page because cmd.exe reads batch files in
                // it. Non-ASCII paths would otherwise arrive garbled.
                var oem = Encoding.GetEncoding(
                    System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                string bat = Path.Combine(Path.GetTempPath(), "arbatbell_uninstall.cmd");
                // ping -n 3 waits about two seconds so this process can exit and release the exe.
                // Without removeAll, rmdir without /s removes dir only if it is empty, so data\
                // survives. %~f0 makes the script delete itself last.
                string cmd =
                    "@echo off\r\n" +
                    "ping 127.0.0.1 -n 3 > nul\r\n" +
                    "del /f /q \"" + self + "\"\r\n" +
                    (removeAll
                        ? "rmdir /s /q \"" + dir + "\"\r\n"
                        : "rmdir \"" + dir + "\" 2> nul\r\n") +
                    "del /f /q \"%~f0\"\r\n";
                File.WriteAllText(bat, cmd, oem);
                // Runs hidden, without a console window.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"")
                {
                    CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch
            {
                // запасной вариант: удалить при следующей перезагрузке
                try { MoveFileEx(self, null, 4 /*MOVEFILE_DELAY_UNTIL_REBOOT*/); } catch { }
            }
        }

        /// <summary>
        /// Flag 4 with a null new name schedules the file for deletion at the next reboot.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string existing, string newName, int flags);
    }
}
