/*
 * Tests that drive the updater in-process by invoking its assembly entry point, while a Windows
 * Forms timer records and closes each error message box. ServeZip serves a package from a loopback
 * HTTP listener, and BuildPackage zips a small app tree under a QuantumFastSell folder. The checks
 * cover files being copied, the existing config being kept, the updater exe being skipped, the
 * stamp file, the logged steps, the host restart and the release of a lock file that all runs
 * share in the system temp folder. A second run against a pre-existing lock must stop and leave
 * that lock and its temp files in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace QuantumFastSell.Tests
{
    // The updater run through its own Program.Main, as the host app starts it.
    public class UpdaterTests
    {
        /// <summary>
        /// One fixed path in the temp folder, used by every updater run.
        /// </summary>
        private static readonly string LockFile = Path.Combine(Path.GetTempPath(), "QuantumFastSell.update.lock");

        // Runs Program.Main; every message box it shows is recorded and closed, as a user pressing OK.
        private static List<string> RunUpdater(params string[] args)
        {
            var messages = new List<string>();
            // A Forms timer ticks only while the test thread pumps messages, which happens while
            // Main shows a modal message box.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The list is copied first because closing a form changes Application.OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Only windows whose title contains "Hatası" are treated as message boxes;
                    // other forms stay open.
                    if (form.Text.Contains("Hatası"))
                    {
                        // Mono's message box draws its text itself and keeps it in a private field.
                        messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                        form.Close();
                    }
                }
            };
            timer.Start();
            // The entry point of the assembly that defines UpdateOptions is the updater's Main; an
            // exception it throws arrives wrapped in TargetInvocationException.
            MethodInfo main = typeof(Quantum_Fast_Sell_Updater.UpdateOptions).Assembly.EntryPoint;
            main.Invoke(null, new object[] { args });
            // Stops the ticks so the handler cannot close forms while later tests run.
            timer.Dispose();
            return messages;
        }

        private static HttpListener ServeZip(byte[] zip, out string url)
        {
            // Binding port 0 makes the OS pick a free port, which is released and then reused for
            // the HTTP prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            url = "http://127.0.0.1:" + port + "/";
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once the listener is disposed at the end of the caller's
                    // using block, and that ends this loop.
                    try { ctx = listener.GetContext(); } catch { return; }
                    // Only /package.zip returns 200 with the bytes. Any other path returns 404,
                    // which is how a request for missing.zip fails.
                    bool found = ctx.Request.Url.AbsolutePath == "/package.zip";
                    ctx.Response.StatusCode = found ? 200 : 404;
                    if (found)
                        ctx.Response.OutputStream.Write(zip, 0, zip.Length);
                    ctx.Response.Close();
                }
            });
            return listener;
        }

        private static byte[] BuildPackage()
        {
            string source = TestEnvironment.NewTempDir();
            string root = Path.Combine(source, "QuantumFastSell");
            Directory.CreateDirectory(Path.Combine(root, "Raporlar"));
            File.WriteAllText(Path.Combine(root, "Yeni.dll"), "yeni surum");
            File.WriteAllText(Path.Combine(root, "Raporlar", "Fis.rpt"), "rapor");
            File.WriteAllText(Path.Combine(root, "Quantum Fast Sell.exe.config"), "<configuration />");
            File.WriteAllText(Path.Combine(root, "Quantum Fast Sell Updater.exe"), "yeni updater");
            string zip = Path.Combine(source, "package.zip");
            // Passing true for includeBaseDirectory puts every entry under a QuantumFastSell/
            // folder inside the zip.
            ZipFile.CreateFromDirectory(root, zip, CompressionLevel.Fastest, true);
            return File.ReadAllBytes(zip);
        }

        [Fact]
        public void MissingArgumentsShowErrorAndExit()
        {
            // Only the parent pid is given, so the updater reports exactly one message about
            // missing parameters.
            List<string> messages = RunUpdater("--parent-pid=12");

            Assert.Single(messages);
            Assert.Contains("Updater parametreleri eksik", messages[0]);
        }

        [Fact]
        public void UpdateCopiesPackageStampsAndStartsMainApp()
        {
            string appDir = TestEnvironment.NewTempDir();
            // The host is the built stub exe; it writes its start arguments to
            // QuantumFastSell.log, which is checked below.
            string host = Path.Combine(TestEnvironment.RepoRoot, "stubs", "QuantumFastSell", "bin", "Debug", "net48", "Quantum Fast Sell.exe");
            File.Copy(host, Path.Combine(appDir, "Quantum Fast Sell.exe"));
            // This content must survive, because the package carries its own config.
            File.WriteAllText(Path.Combine(appDir, "Quantum Fast Sell.exe.config"), "eski config");
            // A short-lived process acts as the parent, and the test later asserts that it has
            // exited.
            Process parent = Process.Start("sleep", "1");
            string url;
            using (ServeZip(BuildPackage(), out url))
            {
                List<string> messages = RunUpdater("--parent-pid=" + parent.Id, "--source-url=" + url + "package.zip",
                    "--app-dir=" + appDir, "--exe-name=Quantum Fast Sell.exe", "--package-last-modified-ticks=638000000000000000");
                Assert.Empty(messages);
            }

            Assert.True(parent.HasExited);
            Assert.Equal("yeni surum", File.ReadAllText(Path.Combine(appDir, "Yeni.dll")));
            Assert.Equal("rapor", File.ReadAllText(Path.Combine(appDir, "Raporlar", "Fis.rpt")));
            Assert.Equal("eski config", File.ReadAllText(Path.Combine(appDir, "Quantum Fast Sell.exe.config")));
            Assert.False(File.Exists(Path.Combine(appDir, "Quantum Fast Sell Updater.exe")));
            Assert.Equal("638000000000000000", File.ReadAllText(Path.Combine(appDir, "update.lastmodified.txt")));
            string log = File.ReadAllText(Path.Combine(appDir, "Log", "UpdaterLog.txt"));
            foreach (string step in new[] { "Update lock alindi.", "Paket indirildi", "Dosya kopyalama tamamlandi.", "Ana uygulama baslatildi.", "Guncelleme tamamlandi.", "Update lock birakildi." })
                Assert.Contains(step, log);
            string hostLog = Path.Combine(appDir, "QuantumFastSell.log");
            // The host starts on its own, so its log is polled for up to 15 seconds.
            Assert.True(TestEnvironment.WaitUntil(() => File.Exists(hostLog) &&
                File.ReadAllText(hostLog).Contains("STARTED --update-complete --package-last-modified-ticks=638000000000000000")));
            Assert.False(File.Exists(LockFile));
        }

        [Fact]
        public void DownloadErrorIsLoggedAndLockReleased()
        {
            string appDir = TestEnvironment.NewTempDir();
            string url;
            List<string> messages;
            // An empty zip is served, and missing.zip gets a 404, which drives the error path.
            using (ServeZip(new byte[0], out url))
                messages = RunUpdater("--parent-pid=999999", "--source-url=" + url + "missing.zip", "--app-dir=" + appDir, "--exe-name=Quantum Fast Sell.exe");

            Assert.Single(messages);
            Assert.Contains("Güncelleme sırasında hata oluştu", messages[0]);
            string log = File.ReadAllText(Path.Combine(appDir, "Log", "UpdaterLog.txt"));
            Assert.Contains("HATA:", log);
            Assert.Contains("Update lock birakildi.", log);
            Assert.False(File.Exists(LockFile));
            // A failed update writes no stamp file.
            Assert.False(File.Exists(Path.Combine(appDir, "update.lastmodified.txt")));

            // While another update holds a fresh lock, a second updater stops and leaves that update's lock and temp files.
            string zip = Path.Combine(Path.GetTempPath(), "QuantumFastSell_Update.zip");
            string extract = Path.Combine(Path.GetTempPath(), "QuantumFastSell_Extract_" + Guid.NewGuid().ToString("N"));
            // A freshly written lock file stands for an update that is still running.
            File.WriteAllText(LockFile, "calisan guncelleme");
            File.WriteAllText(zip, "indiriliyor");
            Directory.CreateDirectory(extract);
            try
            {
                messages = RunUpdater("--parent-pid=999999", "--source-url=" + url + "package.zip", "--app-dir=" + appDir, "--exe-name=Quantum Fast Sell.exe");
                Assert.Contains("Baska bir guncelleme islemi zaten calisiyor.", Assert.Single(messages));
                Assert.True(File.Exists(LockFile) && File.Exists(zip) && Directory.Exists(extract));
            }
            finally
            {
                // Cleanup runs even after a failed assert, so later runs do not find this lock;
                // the extract folder is empty, so a non-recursive delete is enough.
                File.Delete(LockFile);
                File.Delete(zip);
                if (Directory.Exists(extract))
                    Directory.Delete(extract);
            }
        }
    }
}
