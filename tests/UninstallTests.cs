/*
 * Runs the uninstaller as its own mono process against a temporary fake install and checks what it
 * leaves behind. Each test gets a root folder holding install, working and task folders, with a
 * copy of the uninstaller in the install folder. Install adds a running app process, a shortcut, a
 * task file and a local-machine registry key. The child process is given the task folder through
 * SCHTASKS_DIR and, optionally, the stubs folder ahead of the system PATH. Dialog tests answer the
 * uninstaller's windows with xdotool, and Dispose kills the app, deletes the key and removes the
 * root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace BelroTra
{
    // Each test runs Desinstalar.exe under mono as its own process, from a copy in a new install
    // folder, with the installed state that it makes itself.
    public class UninstallTests : IDisposable
    {
        // Mono reads MONO_REGISTRY_PATH once per process, so the tests share one registry folder.
        private static readonly string RegistryDir = Path.Combine(Path.GetTempPath(), "Desinstalar.Tests.registry." + Guid.NewGuid());
        /// <summary>
        /// Four levels above the test output folder. When it comes first on the child's PATH,
        /// commands found there are used before those in /usr/bin and /bin.
        /// </summary>
        private static readonly string StubsDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        private readonly string root = Path.Combine(Path.GetTempPath(), "Desinstalar.Tests." + Guid.NewGuid());
        private readonly string installDir, workDir, tasksDir;
        private Process app;

        static UninstallTests()
        {
            // Set in the static constructor so it is in place before any registry access. Child
            // processes inherit it, so the uninstaller reads the same registry the test writes.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryDir);
        }

        public UninstallTests()
        {
            installDir = Path.Combine(root, "Evmevia Otimizacao");
            workDir = Path.Combine(root, "work");
            tasksDir = Path.Combine(root, "tasks");
            foreach (string dir in new[] { installDir, workDir, tasksDir }) Directory.CreateDirectory(dir);
            // The uninstaller runs from inside the install folder, so removing that folder also
            // removes the uninstaller itself.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Product.UninstallerName), Path.Combine(installDir, Product.UninstallerName));
        }

        public void Dispose()
        {
            if (app != null && !app.HasExited) app.Kill();
            // Passing false means tests that never called Install do not fail here.
            Registry.LocalMachine.DeleteSubKeyTree(Product.UninstallKey, false);
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        private string AppExe { get { return Path.Combine(installDir, Product.ExeName); } }
        private string Shortcut { get { return Path.Combine(workDir, Product.ShortcutName); } }
        private string TaskFile { get { return Path.Combine(tasksDir, Product.TaskName); } }

        private void Install()
        {
            // Copying sleep under the app's exe name gives a real process started from AppExe. The
            // 120-second argument keeps it alive past every wait in a test.
            File.Copy("/bin/sleep", AppExe);
            app = Process.Start(new ProcessStartInfo(AppExe, "120") { UseShellExecute = false });
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Product.UninstallKey)) key.SetValue("InstallLocation", installDir);
            File.WriteAllText(Shortcut, "");
            File.WriteAllText(TaskFile, "");
        }

        private Process Start(string args, bool withStubs = true)
        {
            // The path is quoted because the install folder name contains a space.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(installDir, Product.UninstallerName) + "\" " + args) { UseShellExecute = false, WorkingDirectory = workDir };
            info.EnvironmentVariables["SCHTASKS_DIR"] = tasksDir;
            info.EnvironmentVariables["PATH"] = (withStubs ? StubsDir + ":" : "") + "/usr/bin:/bin";
            return Process.Start(info);
        }

        private static int ExitCode(Process process)
        {
            // The 60-second cap turns an uninstaller stuck on an unanswered dialog into a failed
            // test instead of a hang.
            Assert.True(process.WaitForExit(60000), "Desinstalar.exe did not end");
            return process.ExitCode;
        }

        // Waits for the dialog whose title starts with the given text, then presses the key.
        private static void Answer(string title, string key)
        {
            // --sync blocks until a window title matches the pattern, and ^ anchors it to the
            // title's start.
            using (Process search = Process.Start(new ProcessStartInfo("xdotool", "search --sync --name \"^" + title + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                Assert.True(search.WaitForExit(30000), "no dialog titled " + title);
            }
            // The pause gives the window time to take focus, since the key goes to the focused
            // window.
            Thread.Sleep(500);
            using (Process press = Process.Start("xdotool", "key " + key)) press.WaitForExit();
        }

        private bool KeyExists()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Product.UninstallKey)) return key != null;
        }

        // What is left of the installed state: the app running, its exe, shortcut, task and key.
        private bool[] Left()
        {
            // The first entry is true if the app is still running after 2 s. new bool[5] is all
            // false, so comparing with it means nothing is left.
            return new[] { !app.WaitForExit(2000), File.Exists(AppExe), File.Exists(Shortcut), File.Exists(TaskFile), KeyExists() };
        }

        [Fact]
        public void SilentUninstallRemovesEverythingAndThenItself()
        {
            Install();
            Assert.Equal(0, ExitCode(Start("/S")));
            Assert.Equal(new bool[5], Left());
            // Polls up to 100 × 100 ms = 10 s, because the folder can still exist after the
            // uninstaller has exited.
            for (int i = 0; i < 100 && Directory.Exists(installDir); i++) Thread.Sleep(100);
            Assert.False(Directory.Exists(installDir), "the install folder is still there");
        }

        [Fact]
        public void SilentUninstallWithNothingLeftSucceeds()
        {
            Assert.Equal(0, ExitCode(Start("/silent")));
        }

        [Fact]
        public void AskedUninstallIsDeclinedByDefaultThenRemovesOnYes()
        {
            Install();
            Process declined = Start("");
            // Return takes the dialog's default, which this test expects to decline: exit code 1,
            // with everything still in place.
            Answer("Desinstalar Evmevia", "Return");
            Assert.Equal(1, ExitCode(declined));
            Assert.Equal(new[] { true, true, true, true, true }, Left());

            Process accepted = Start("");
            Answer("Desinstalar Evmevia", "y");
            Answer("Evmevia Otimiza", "Return");
            Assert.Equal(0, ExitCode(accepted));
            Assert.Equal(new bool[5], Left());
        }

        [Fact]
        public void AskedUninstallReportsAStepThatCannotRun()
        {
            Install();
            Process process = Start("", withStubs: false);
            Answer("Desinstalar Evmevia", "y");
            Answer("Evmevia Otimiza", "Return");
            // Without the stubs, PATH holds only /usr/bin and /bin. The expected result is exit
            // code 2 with the app's exe still present.
            Assert.Equal(2, ExitCode(process));
            Assert.True(File.Exists(AppExe));
        }
    }
}
