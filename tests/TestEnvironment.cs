/*
 * Helpers shared by the test suite. RepoRoot is found by walking up from the test binaries' folder
 * to the directory holding QuantumFastSell.sln, and every setting, SQL connection and per-test
 * config copy is read from the shared config under it. Sql opens a fresh connection for each call
 * and returns one scalar. WaitUntil polls a condition while pumping the Windows Forms message
 * loop, and StartMono runs an executable under mono. The assembly attribute turns off xUnit
 * parallelization, so all tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuantumFastSell.Tests
{
    // Paths, the shared config and the stand-ins that tests/run.sh starts (SQL Server on 1433, Prinono API on 5080).
    internal static class TestEnvironment
    {
        /// <summary>
        /// Null when no ancestor folder holds the solution file; SharedConfigPath's Path.Combine
        /// then throws during type initialization.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string SharedConfigPath = Path.Combine(RepoRoot, "config", "Quantum Fast Sell.exe.config");
        public const string ApiBaseUrl = "http://127.0.0.1:5080";

        private static string FindRepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Path.GetDirectoryName returns null above the filesystem root, which ends the loop.
            while (dir != null && !File.Exists(Path.Combine(dir, "QuantumFastSell.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static string NewTempDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so every call gets a new folder;
            // nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "qfs-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // A copy of the shared config with some appSettings changed (a null value removes the key).
        public static string WriteConfig(string dir, IDictionary<string, string> overrides)
        {
            XDocument doc = XDocument.Load(SharedConfigPath);
            XElement settings = doc.Root.Element("appSettings");
            // A null overrides map yields a plain copy of the shared config.
            foreach (var pair in overrides ?? new Dictionary<string, string>())
            {
                // All entries with the key are removed first, so no duplicate remains. For
                // example, {"SqlDatabase": "X"} swaps in one entry with value X at the end of
                // appSettings, and {"Foo": null} only deletes Foo.
                settings.Elements("add").Where(e => (string)e.Attribute("key") == pair.Key).Remove();
                if (pair.Value != null)
                    settings.Add(new XElement("add", new XAttribute("key", pair.Key), new XAttribute("value", pair.Value)));
            }
            string path = Path.Combine(dir, "Quantum Fast Sell.exe.config");
            doc.Save(path);
            return path;
        }

        public static string Setting(string key)
        {
            // Reloads the file on every call; First throws InvalidOperationException when the key
            // is absent.
            return (string)XDocument.Load(SharedConfigPath).Root.Element("appSettings").Elements("add")
                .First(e => (string)e.Attribute("key") == key).Attribute("value");
        }

        /// <summary>
        /// The argument names the appSettings key that holds the catalog, so callers can open
        /// another database; the caller disposes the open connection.
        /// </summary>
        public static SqlConnection OpenDatabase(string databaseSettingKey = "SqlDatabase")
        {
            var csb = new SqlConnectionStringBuilder
            {
                DataSource = Setting("SqlAdi"),
                InitialCatalog = Setting(databaseSettingKey),
                UserID = Setting("SqlUser"),
                Password = Setting("SqlUserPass")
            };
            var conn = new SqlConnection(csb.ConnectionString);
            conn.Open();
            return conn;
        }

        public static object Sql(string sql, params object[] nameValuePairs)
        {
            using (var conn = OpenDatabase())
            using (var cmd = new SqlCommand(sql, conn))
            {
                // Items are read as name/value pairs, and an unpaired last item is ignored.
                // ("@id", 5, "@name", null) adds @id=5 and @name=DBNull.
                for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)nameValuePairs[i], nameValuePairs[i + 1] ?? DBNull.Value);
                // Returns the first column of the first row, or null when there are no rows.
                return cmd.ExecuteScalar();
            }
        }

        // Waits for a condition while pumping the Windows Forms message loop (async handlers continue on it).
        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                // Runs pending messages so that work posted to the UI thread can progress between
                // checks.
                Application.DoEvents();
                try
                {
                    if (condition())
                        return true;
                }
                catch (SqlException)
                {
                    // e.g. BranoRen has not created its state tables yet; the last try below reports a lasting error.
                }
                Thread.Sleep(20);
            }
            // One last check after the timeout, outside the try, so a lasting SqlException reaches
            // the test.
            return condition();
        }

        public static Process StartMono(string exePath, string arguments)
        {
            // The exe path is quoted because it may contain spaces; the arguments are appended
            // unchanged.
            var psi = new ProcessStartInfo("mono", "\"" + exePath + "\" " + arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exePath)
            };
            return Process.Start(psi);
        }
    }
}
