/*
 * Tests of the uninstaller against a fake installation in a temporary folder. The constructor
 * writes the program files, a data folder, an unrelated file and the HKCU Uninstall and Run
 * entries pointing there, and Dispose removes them. Answering drives the message boxes shown by
 * Uninstaller.Run. The assertions check what was deleted, what was kept and when the cleanup
 * script appeared.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ArbatBellSetup;
using Microsoft.Win32;
using Xunit;

namespace ArbatBell.Tests
{
    // Окна сообщений — только в этом классе: его тесты идут по очереди.
    public class UninstallerTests : IDisposable
    {
        const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ArbatBell";
        const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        static readonly string[] ProgramFiles = { "ArbatBell.exe", "ArbatBell.exe.config", "README.txt", "Лицензия.txt" };
        /// <summary>
        /// This fixed path is shared by all tests, so the constructor deletes it first to make its
        /// existence reflect only the current test.
        /// </summary>
        static readonly string Script = Path.Combine(Path.GetTempPath(), "arbatbell_uninstall.cmd");
        readonly string dir = Path.Combine(Path.GetTempPath(), "arbatbell_inst_" + Guid.NewGuid().ToString("N"));
        bool scriptWhileBox;   // скрипт удаления уже был записан, когда показалось окно сообщения

        public UninstallerTests()
        {
            File.Delete(Script);
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            File.WriteAllText(Path.Combine(dir, "data", "schedule.txt"), "8:30");
            File.WriteAllText(Path.Combine(dir, "other.txt"), "чужой файл");
            foreach (var f in ProgramFiles) File.WriteAllText(Path.Combine(dir, f), "x");
            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey)) k.SetValue("InstallLocation", dir);
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue("ArbatBell", Path.Combine(dir, "ArbatBell.exe"));
        }

        public void Dispose()
        {
            // Some tests delete the Uninstall key themselves, so a failure here is ignored.
            // DeleteValue with false does not throw when the value is already gone.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey); } catch { }
            using (var k = Registry.CurrentUser.OpenSubKey(RunKey, true)) k.DeleteValue("ArbatBell", false);
            Directory.Delete(dir, true);
            File.Delete(Script);
        }

        /// <summary>Выполняет run, нажимая в каждом окне сообщения кнопку по очереди; возвращает число окон.</summary>
        int Answering(Action run, params string[] buttons)
        {
            int shown = 0;
            Form last = null;
            // A Windows Forms timer ticks on the UI thread, so it keeps firing while run blocks
            // inside the modal loop of a message box.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    var box = Application.OpenForms.Cast<Form>().LastOrDefault();
                    // The same box is seen on several ticks until it closes, and remembering it
                    // makes each box count once and get one answer.
                    if (box == null || box == last) return;
                    last = box;
                    scriptWhileBox |= File.Exists(Script);
                    // Button text is matched against the next expected answer. If nothing matches,
                    // or the answers have run out, the box is closed and still counted.
                    var b = box.Controls.OfType<Button>().FirstOrDefault(c => shown < buttons.Length && c.Text == buttons[shown]);
                    shown++;
                    if (b != null) b.PerformClick(); else box.Close();
                };
                timer.Start();
                run();
            }
            return shown;
        }

        bool Exists(string name) { return File.Exists(Path.Combine(dir, name)) || Directory.Exists(Path.Combine(dir, name)); }

        [Fact]
        public void RemovesProgramDataAndRegistry()
        {
            // Two Yes answers and a third box answered OK. The kept other.txt shows that only the
            // program's own files are removed.
            Assert.Equal(3, Answering(Uninstaller.Run, "Yes", "Yes", "OK"));
            Assert.DoesNotContain(ProgramFiles, Exists);
            Assert.False(Exists("data"));
            Assert.True(Exists("other.txt"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.Null(k.GetValue("ArbatBell"));
            // Скрипт ждёт выхода только две секунды: он запускается после последнего окна.
            Assert.False(scriptWhileBox);
            Assert.True(File.Exists(Script));
        }

        [Fact]
        public void NoAtFirstQuestionDeletesNothing()
        {
            // Refusing at the first box ends the run with nothing removed.
            Assert.Equal(1, Answering(Uninstaller.Run, "No"));
            Assert.All(ProgramFiles, f => Assert.True(Exists(f)));
            Assert.True(Exists("data"));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(UninstallKey));
        }

        [Fact]
        public void NoAtDataQuestionKeepsData()
        {
            // Answering No at the second box keeps the data folder's contents, while the program
            // files are still removed.
            Assert.Equal(3, Answering(Uninstaller.Run, "Yes", "No", "OK"));
            Assert.DoesNotContain(ProgramFiles, Exists);
            Assert.True(File.Exists(Path.Combine(dir, "data", "schedule.txt")));
        }

        // Без записанной папки программы удаляется папка, где лежит сама программа удаления: целиком её не стирать.
        [Fact]
        public void UnrecordedFolderIsNotRemovedWhole()
        {
            // This drops the HKCU Uninstall entry, which is the only entry this test made.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey);
            // Данные — только в %APPDATA%\ArbatBell, а его Mono берёт из XDG_CONFIG_HOME.
            Directory.CreateDirectory(Path.Combine(dir, "ArbatBell"));
            // The variable is reset in finally so that the redirect does not leak into later
            // tests.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            try { Assert.Equal(3, Answering(Uninstaller.Run, "Yes", "Yes", "OK")); }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); }
            Assert.False(Exists("ArbatBell"));
            // The script must not delete a folder recursively.
            Assert.DoesNotContain("rmdir /s", File.ReadAllText(Script));
        }

        // sleep закрывается по просьбе; sh, не отвечающий на неё, завершается принудительно.
        [Theory]
        [InlineData("/bin/sleep", "60")]
        [InlineData("/bin/sh", "-c \"trap '' TERM; while :; do sleep 1; done\"")]
        public void StopRunningEndsTheProgram(string program, string args)
        {
            // The copy is named ArbatBell so that GetProcessesByName finds it.
            string exe = Path.Combine(dir, "ArbatBell");
            File.Copy(program, exe);
            using (var p = Process.Start(exe, args))
            {
                bool stopped = false;
                // Zero boxes means that no warning was shown, and StopRunning must return true.
                Assert.Equal(0, Answering(() => stopped = Setup.StopRunning(null)));
                Assert.True(stopped);
                Assert.True(p.WaitForExit(1000));
            }
        }
    }
}
