/*
 * Turns the updater's command-line switches into an UpdateOptions object and runs the update
 * window with it. If a required switch is missing or invalid, it shows an error box listing the
 * expected switches and exits without starting any update.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace Quantum_Fast_Sell_Updater
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread, and the visual-style
        /// calls must run before any window is created.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            UpdateOptions options = UpdateOptions.Parse(args);
            if (options == null)
            {
                MessageBox.Show("Updater parametreleri eksik.\n\nBeklenen: --parent-pid --source-url --app-dir --exe-name", "Updater Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Application.Run(new UpdateForm(options));
        }
    }

    internal sealed class UpdateOptions
    {
        public int ParentProcessId { get; set; }
        public string SourceUrl { get; set; }
        public string AppDirectory { get; set; }
        public string ExeName { get; set; }
        public long PackageLastModifiedTicksUtc { get; set; }

        /// <summary>
        /// Returns null in these cases: there are no arguments, the parent process id is missing or
        /// not an integer, or the source URL, app directory or exe name is blank. The package
        /// timestamp switch is optional and stays 0 when it is absent or cannot be parsed.
        /// </summary>
        public static UpdateOptions Parse(string[] args)
        {
            // Takes the first argument that starts with key= (case ignored) and returns the rest
            // with surrounding double quotes stripped, or an empty string when there is none; for
            // example --exe-name="App.exe" gives App.exe.
            string GetArg(string key)
            {
                string prefix = key + "=";
                string raw = args?.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                return raw == null ? string.Empty : raw.Substring(prefix.Length).Trim('"');
            }

            if (args == null || args.Length == 0)
                return null;

            if (!int.TryParse(GetArg("--parent-pid"), out int parentPid))
                return null;

            string sourceUrl = GetArg("--source-url");
            string appDirectory = GetArg("--app-dir");
            string exeName = GetArg("--exe-name");
            long packageLastModified = 0;
            long.TryParse(GetArg("--package-last-modified-ticks"), out packageLastModified);

            if (string.IsNullOrWhiteSpace(sourceUrl) || string.IsNullOrWhiteSpace(appDirectory) || string.IsNullOrWhiteSpace(exeName))
                return null;

            return new UpdateOptions
            {
                ParentProcessId = parentPid,
                SourceUrl = sourceUrl,
                AppDirectory = appDirectory,
                ExeName = exeName,
                PackageLastModifiedTicksUtc = packageLastModified
            };
        }
    }
}
