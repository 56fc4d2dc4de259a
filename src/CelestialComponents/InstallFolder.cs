using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace CelestialComponents
{
    internal static class InstallFolder
    {
        private static readonly string Remembered = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalraDor", "install-folder");

        /// <summary>
        /// Returns the first of root and the remembered folder that is an installation, relaunch true. Otherwise asks for a
        /// folder, installs the components there and asks whether to start it; null when the user cancels.
        /// </summary>
        internal static string Resolve(string root, Action<string> trace, Action<string, Action<long, long>> install, out bool relaunch)
        {
            relaunch = true;
            foreach (string candidate in new[] { root, File.Exists(Remembered) ? File.ReadAllText(Remembered).Trim() : null })
            {
                try { InstallationLocator.Normalize(candidate); return candidate; }
                catch (InvalidDataException) { }
            }
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select the folder containing Mir4Launcher and Mir4Client." })
                while (dialog.ShowDialog() == DialogResult.OK)
                {
                    string target;
                    try { target = InstallationLocator.Normalize(dialog.SelectedPath); }
                    catch (InvalidDataException exception)
                    {
                        trace("install_folder_rejected");
                        MessageBox.Show(exception.Message, "GalraDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        continue;
                    }
                    ProgressRunner.Run(delegate(Action<long, long> progress) { install(target, progress); });
                    relaunch = MessageBox.Show("GalraDor is installed. Start it now?", "GalraDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                    return target;
                }
            relaunch = false;
            return null;
        }

        internal static void Remember(string folder)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Remembered));
            File.WriteAllText(Remembered, folder);
        }
    }

    internal static class ProgressRunner
    {
        /// <summary>
        /// Runs the work on a background thread behind a small progress window, which closes when the work ends; an exception
        /// of the work is thrown again here.
        /// </summary>
        internal static void Run(Action<Action<long, long>> work)
        {
            ExceptionDispatchInfo failure = null;
            using (Form window = new Form { Text = "GalraDor", FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false, StartPosition = FormStartPosition.CenterScreen, Width = 360, Height = 90 })
            {
                // Downloads report bytes, so the bar counts in thousandths of the whole.
                ProgressBar bar = new ProgressBar { Left = 12, Top = 16, Width = 320, Maximum = 1000 };
                window.Controls.Add(bar);
                window.Shown += delegate
                {
                    new Thread(delegate()
                    {
                        try { work(delegate(long done, long total) { window.BeginInvoke((MethodInvoker)delegate { bar.Value = total <= 0 ? 0 : (int)Math.Min(1000, done * 1000 / total); }); }); }
                        catch (Exception exception) { failure = ExceptionDispatchInfo.Capture(exception); }
                        window.BeginInvoke((MethodInvoker)window.Close);
                    }) { IsBackground = true }.Start();
                };
                window.ShowDialog();
            }
            if (failure != null) failure.Throw();
        }
    }
}
