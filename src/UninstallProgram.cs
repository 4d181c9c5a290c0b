/*
 * Removes the installed application from this machine. After an optional confirmation, it stops
 * running instances, deletes the scheduled task, both shortcuts, the main executable and the
 * uninstall registry key. It then hands deletion of its own executable and the install folder to a
 * detached cmd process. Product holds the shared names, paths, colours and process helpers.
 * FlatButton and Bar are themed controls drawn from Product's palette. Exit codes are 0 for
 * success, 1 for cancel and 2 for failure.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BelroTra
{
    internal static class UninstallProgram
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Only the first argument is checked, case-insensitively, for /S or /silent; any other
            // arguments are ignored.
            bool silent = args.Length > 0 && (args[0].Equals("/S", StringComparison.OrdinalIgnoreCase) || args[0].Equals("/silent", StringComparison.OrdinalIgnoreCase));
            // The folder comes from the uninstaller's own location, not from the registry's
            // InstallLocation.
            string installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!silent)
            {
                Application.EnableVisualStyles();
                // Button2 makes No the default, so pressing Enter cancels.
                DialogResult answer = MessageBox.Show("Remover o Evmevia Otimização deste computador?\n\nOs ajustes que você aplicou pelo painel continuam no Windows. Se quiser desfazê-los, clique em Não, abra o Evmevia e use Restaurar antes de desinstalar.", "Desinstalar Evmevia Otimização", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (answer != DialogResult.Yes) return 1;
            }
            try
            {
                // Instances are stopped first so that deleting the executable is not blocked by a
                // running copy.
                Product.CloseApp();
                // Run's exit code is ignored, so a task that is already gone does not stop the
                // uninstall.
                Product.Run("schtasks.exe", "/delete /tn " + Product.TaskName + " /f");
                DeleteFile(Product.DesktopShortcut);
                DeleteFile(Product.MenuShortcut);
                DeleteFile(Path.Combine(installDir, Product.ExeName));
                // Passing false means a missing key raises no exception.
                Registry.LocalMachine.DeleteSubKeyTree(Product.UninstallKey, false);
                // This runs last because the running uninstaller cannot delete its own file.
                ScheduleSelfDelete(installDir);
            }
            catch (Exception ex)
            {
                // The first exception skips all remaining steps, and the steps already done are
                // not undone.
                if (!silent) MessageBox.Show("A desinstalação não terminou: " + ex.Message, Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 2;
            }
            if (!silent) MessageBox.Show("O Evmevia Otimização foi removido.", Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        private static void DeleteFile(string path)
        {
            // A missing file is treated as already removed rather than as an error.
            if (File.Exists(path)) File.Delete(path);
        }

        private static void ScheduleSelfDelete(string dir)
        {
            string exe = Path.Combine(dir, Product.UninstallerName);
            // The ping with -n 3 delays about two seconds so this process can exit and release its
            // file. rmdir without /s removes the folder only if it is empty by then.
            string command = "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + exe + "\" & rmdir \"" + dir + "\"";
            // The temp folder is the working directory so that cmd does not hold the install
            // folder open as its current directory.
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe", command) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
            Process.Start(info);
        }
    }

    internal static class Product
    {
        public const string Name = "Evmevia Otimização";
        public const string Version = "3.1.0";
        public const string Publisher = "Evmevia";
        public const string ExeName = "EvmeviaOtimizacao.exe";
        public const string UninstallerName = "Desinstalar.exe";
        public const string ProcessName = "EvmeviaOtimizacao";
        public const string TaskName = "EvmeviaOtimizacao";
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvmeviaOtimizacao";
        public const string ShortcutName = "Evmevia Otimização.lnk";
        /// <summary>
        /// These are the dark theme colours shared by FlatButton and Bar.
        /// </summary>
        public static readonly Color Back = Color.FromArgb(24, 26, 29), Panel = Color.FromArgb(34, 37, 41), Line = Color.FromArgb(52, 56, 62), Text = Color.FromArgb(236, 238, 240), Muted = Color.FromArgb(150, 156, 164), Lime = Color.FromArgb(198, 244, 50);
        public static string DefaultDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Evmevia Otimizacao"); } }
        public static string DesktopShortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), ShortcutName); } }
        public static string MenuShortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), ShortcutName); } }

        public static string InstalledDir()
        {
            // Returns null when the key is absent or when InstallLocation is missing or not a
            // string.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey)) { return key == null ? null : key.GetValue("InstallLocation") as string; }
        }

        public static void CloseApp()
        {
            foreach (Process process in Process.GetProcessesByName(ProcessName))
            {
                // Failures are swallowed, for example when the process has already exited. Each
                // wait is capped at five seconds.
                try { process.Kill(); process.WaitForExit(5000); } catch { } finally { process.Dispose(); }
            }
        }

        public static int Run(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { CreateNoWindow = true, UseShellExecute = false };
            // After 15 seconds the result is -1 if the process is still running; it is left
            // running, not killed.
            using (Process process = Process.Start(info)) { process.WaitForExit(15000); return process.HasExited ? process.ExitCode : -1; }
        }

        public static Icon AppIcon()
        {
            // Falls back to the generic application icon if extraction fails.
            try { return Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { return SystemIcons.Application; }
        }
    }

    internal class FlatButton : Button
    {
        public FlatButton(string text, bool primary)
        {
            Text = text; FlatStyle = FlatStyle.Flat; Cursor = Cursors.Hand; Height = 36; Font = new Font("Segoe UI Semibold", 10F); FlatAppearance.BorderSize = primary ? 0 : 1; FlatAppearance.BorderColor = Product.Line;
            // A primary button is lime with no border and dark text. A secondary button uses the
            // panel colour with a one-pixel border.
            BackColor = primary ? Product.Lime : Product.Panel; ForeColor = primary ? Color.FromArgb(20, 22, 24) : Product.Text;
            FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(214, 250, 100) : Product.Line; FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(170, 214, 30) : Product.Line;
        }
    }

    internal class Bar : Control
    {
        private int value;
        /// <summary>
        /// The value is clamped to 0–100, so 150 becomes 100 and -5 becomes 0. Invalidate then
        /// triggers a repaint.
        /// </summary>
        public int Value { get { return value; } set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); } }
        public Bar() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Height = 6; BackColor = Product.Line; }
        protected override void OnPaint(PaintEventArgs e)
        {
            // The fill width is proportional and truncated. For example, a width of 200 with value
            // 37 gives 7400/100 = 74 pixels.
            e.Graphics.Clear(Product.Line); int w = Width * value / 100; if (w > 0) using (SolidBrush brush = new SolidBrush(Product.Lime)) e.Graphics.FillRectangle(brush, 0, 0, w, Height);
        }
    }
}
