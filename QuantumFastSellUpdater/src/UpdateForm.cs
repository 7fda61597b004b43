/*
 * Shows a small always-on-top progress window that runs one update pass once it is displayed. It
 * takes a lock file in the temp folder, clears leftovers from earlier runs, waits for or kills the
 * parent process, downloads the package zip, extracts it, copies its files over the application
 * folder, writes a timestamp stamp and restarts the application. RunUpdateAsync runs these steps
 * strictly in order, and any exception stops the chain, is logged and is shown to the user. Only
 * the run that took the lock removes the temp files and the lock afterwards, and logging swallows
 * its own failures.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Quantum_Fast_Sell_Updater
{
    internal sealed class UpdateForm : Form
    {
        private readonly UpdateOptions _options;
        private readonly Label _titleLabel;
        private readonly Label _statusLabel;
        private readonly ProgressBar _progressBar;
        private readonly string _logDirectory;
        private readonly string _logFile;
        private readonly string _fallbackLogDirectory;
        private readonly string _fallbackLogFile;
        /// <summary>
        /// Fixed path in the temp folder, shared by every updater run that uses the same temp
        /// folder, so concurrent runs shut each other out.
        /// </summary>
        private readonly string _lockFile;
        private const string UpdaterExeName = "Quantum Fast Sell Updater.exe";
        private const string UpdaterConfigName = "Quantum Fast Sell Updater.exe.config";
        private const string UpdateStampFileName = "update.lastmodified.txt";
        /// <summary>
        /// Set by ExtractArchive to the folder whose contents get copied; it stays null until
        /// extraction succeeds, which is why RunUpdateAsync falls back to the raw extract path.
        /// </summary>
        private string _extractedRoot;

        public UpdateForm(UpdateOptions options)
        {
            _options = options;
            // Log entries go first to a Log folder inside the app directory, with a per-user local
            // application data folder as the fallback when that is not writable.
            _logDirectory = Path.Combine(_options.AppDirectory, "Log");
            _logFile = Path.Combine(_logDirectory, "UpdaterLog.txt");
            _fallbackLogDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvroRel", "QuantumFastSell", "Log");
            _fallbackLogFile = Path.Combine(_fallbackLogDirectory, "UpdaterLog.txt");
            _lockFile = Path.Combine(Path.GetTempPath(), "QuantumFastSell.update.lock");
            Text = "Quantum Fast Sell Güncelleme";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 155);
            BackColor = Color.White;
            TopMost = true;

            _titleLabel = new Label
            {
                Left = 20,
                Top = 18,
                Width = 520,
                Height = 28,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Quantum Fast Sell Güncelleniyor"
            };

            _statusLabel = new Label
            {
                Left = 20,
                Top = 58,
                Width = 520,
                Height = 24,
                Font = new Font("Segoe UI", 9.75F, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Güncelleme hazırlanıyor..."
            };

            _progressBar = new ProgressBar
            {
                Left = 20,
                Top = 100,
                Width = 520,
                Height = 24,
                Style = ProgressBarStyle.Continuous
            };

            Controls.Add(_titleLabel);
            Controls.Add(_statusLabel);
            Controls.Add(_progressBar);
            // The update starts only once the window is shown, so the progress controls are
            // visible. The lambda is an async void handler, so RunUpdateAsync must catch its own
            // exceptions.
            Shown += async (s, e) => await RunUpdateAsync();
        }

        /// <summary>
        /// The zip path is fixed, while the extract folder is unique per run through a new GUID.
        /// lockAcquired records whether this run owns them, since only the lock protects the fixed
        /// zip name from another updater.
        /// </summary>
        private async Task RunUpdateAsync()
        {
            string zipPath = Path.Combine(Path.GetTempPath(), "QuantumFastSell_Update.zip");
            string extractPath = Path.Combine(Path.GetTempPath(), "QuantumFastSell_Extract_" + Guid.NewGuid().ToString("N"));
            bool lockAcquired = false;

            try
            {
                Log("Updater basladi.");
                AcquireLock();
                lockAcquired = true;
                Log("Update lock alindi.");
                // Runs only after the lock is held, because it deletes the shared zip names and
                // every matching extract folder, which could belong to another live run.
                CleanupStaleTempArtifacts();
                Log("Stale temp artefakt kontrolu tamamlandi.");
                // The parent must be gone before copying, because files of a running program can
                // be locked and fail to overwrite.
                await WaitForParentExitAsync();
                Log("Parent process kapanis kontrolu tamamlandi.");
                await DownloadAsync(zipPath);
                Log("Paket indirildi: " + zipPath);
                ExtractArchive(zipPath, extractPath);
                Log("Paket acildi: " + (_extractedRoot ?? extractPath));
                CopyFiles(_extractedRoot ?? extractPath, _options.AppDirectory);
                Log("Dosya kopyalama tamamlandi.");
                WriteUpdateStamp();
                Log("Update stamp yazimi tamamlandi.");
                StartMainApplication();
                Log("Ana uygulama baslatildi.");
                Log("Guncelleme tamamlandi.");
                // Closing the only form ends Application.Run, so the process exits once the
                // finally block has run.
                Close();
            }
            catch (Exception ex)
            {
                // Any failed step lands here: the full exception goes to the log and only its
                // message to the user. No later step runs, so the application is not restarted
                // after a failed update.
                Log("HATA: " + ex);
                MessageBox.Show(
                    "Güncelleme sırasında hata oluştu:\n\n" + ex.Message,
                    "Updater Hatası",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Close();
            }
            finally
            {
                // Lock alinamadiysa zip ve lock calisan diger guncellemeye aittir.
                if (lockAcquired)
                {
                    // Temp cleanup comes before the lock is released, so another updater cannot
                    // start reusing the fixed zip name while it is still being deleted.
                    CleanupTemp(zipPath, extractPath);
                    Log("Temp dosya temizligi tamamlandi.");
                    ReleaseLock();
                    Log("Update lock birakildi.");
                }
            }
        }

        /// <summary>
        /// GetProcessById throws when no process has that id, and the outer catch treats that as
        /// already exited. Otherwise it waits up to 20 s off the UI thread, then tries Kill and
        /// waits up to 5 s more. A failed kill is only logged, and the update continues either way.
        /// </summary>
        private async Task WaitForParentExitAsync()
        {
            SetStatus("Uygulamanın kapanması bekleniyor...", 5);
            try
            {
                Process process = Process.GetProcessById(_options.ParentProcessId);
                bool exited = await Task.Run(() => process.WaitForExit(20000));
                if (!exited)
                {
                    try
                    {
                        Log("Parent process kapanmadi, kill deneniyor. PID=" + _options.ParentProcessId);
                        process.Kill();
                        await Task.Run(() => process.WaitForExit(5000));
                    }
                    catch (Exception ex)
                    {
                        Log("Parent process kill hatasi: " + ex.Message);
                    }
                }
            }
            catch
            {
                // Process already exited.
            }
        }

        /// <summary>
        /// Streams the body to the fixed zip path in 80 KB chunks instead of buffering it, reading
        /// the headers first so the length is known early. A non-success HTTP status throws and
        /// aborts the update.
        /// </summary>
        private async Task DownloadAsync(string zipPath)
        {
            SetStatus("Güncelleme indiriliyor...", 10);

            if (File.Exists(zipPath))
                File.Delete(zipPath);

            using (HttpClient client = new HttpClient())
            using (HttpResponseMessage response = await client.GetAsync(_options.SourceUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;
                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (FileStream target = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[81920];
                    long readTotal = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read);
                        readTotal += read;

                        // Download progress spans 10 to 55 percent and is reported only when the
                        // server sends a positive Content-Length; for example 30 MB of 120 MB
                        // gives 10 + 1350/120 = 10 + 11 = 21.
                        if (total.HasValue && total.Value > 0)
                        {
                            int progress = 10 + (int)Math.Min(45, (readTotal * 45) / total.Value);
                            SetStatus("Güncelleme indiriliyor...", progress);
                        }
                    }
                }
            }
        }

        private void ExtractArchive(string zipPath, string extractPath)
        {
            SetStatus("Paket açılıyor...", 60);
            // Clearing the target first keeps ExtractToDirectory from failing on files that
            // already exist.
            if (Directory.Exists(extractPath))
                Directory.Delete(extractPath, true);

            ZipFile.ExtractToDirectory(zipPath, extractPath);

            string[] entries = Directory.GetFileSystemEntries(extractPath);
            // When the archive holds a single top-level folder, for example Release, that folder
            // becomes the root, so its contents land directly in the app directory and not in a
            // Release subfolder.
            if (entries.Length == 1 && Directory.Exists(entries[0]))
            {
                extractPath = entries[0];
            }

            _extractedRoot = extractPath;
        }

        /// <summary>
        /// Copies every file under the extracted root to the same relative path under the
        /// destination, overwriting existing files and creating missing subfolders. Nothing is
        /// deleted from the destination, so files dropped from a package remain.
        /// </summary>
        private void CopyFiles(string extractPath, string destinationRoot)
        {
            SetStatus("Dosyalar kopyalanıyor...", 75);

            string[] files = Directory.GetFiles(extractPath, "*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                // Cutting the root prefix and separators turns root\bin\a.dll into bin\a.dll. A
                // leading separator would make Path.Combine treat the path as rooted and ignore
                // destinationRoot.
                string relativePath = file.Substring(extractPath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string relativeFileName = Path.GetFileName(relativePath);

                // Mevcut updater uygulamasini overwrite etmiyoruz.
                if (string.Equals(relativeFileName, UpdaterExeName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(relativeFileName, UpdaterConfigName, StringComparison.OrdinalIgnoreCase) ||
                    relativeFileName.EndsWith(".config", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string destination = Path.Combine(destinationRoot, relativePath);

                string destinationDirectory = Path.GetDirectoryName(destination);
                if (!Directory.Exists(destinationDirectory))
                    Directory.CreateDirectory(destinationDirectory);

                File.Copy(file, destination, true);
            }
        }

        /// <summary>
        /// Starts the main program with an update-complete switch and the package timestamp, or the
        /// current UTC ticks when none was passed, the same rule WriteUpdateStamp uses. It uses
        /// shell execution with the app folder as working directory.
        /// </summary>
        private void StartMainApplication()
        {
            SetStatus("Uygulama başlatılıyor...", 95);
            string updateLastWriteTicksArgument = _options.PackageLastModifiedTicksUtc > 0
                ? _options.PackageLastModifiedTicksUtc.ToString()
                : DateTime.UtcNow.Ticks.ToString();

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(_options.AppDirectory, _options.ExeName),
                Arguments = "--update-complete --package-last-modified-ticks=" + updateLastWriteTicksArgument,
                UseShellExecute = true,
                WorkingDirectory = _options.AppDirectory
            };

            Process.Start(startInfo);
            SetStatus("Tamamlandı.", 100);
        }

        /// <summary>
        /// A lock file younger than one hour means another run is active, so this run fails; an
        /// older one is deleted and taken over. Any error while reading its age or deleting it is
        /// also reported as an active run. Age comes from the file's creation time, not its text.
        /// </summary>
        private void AcquireLock()
        {
            if (File.Exists(_lockFile))
            {
                // Eski bir lock varsa ve 1 saatten eskiyse temizle
                try
                {
                    var lockAge = DateTime.UtcNow - File.GetCreationTimeUtc(_lockFile);
                    if (lockAge > TimeSpan.FromHours(1))
                    {
                        File.Delete(_lockFile);
                        Log("Stale update lock temizlendi.");
                    }
                    else
                    {
                        throw new InvalidOperationException("Baska bir guncelleme islemi zaten calisiyor.");
                    }
                }
                catch
                {
                    throw new InvalidOperationException("Baska bir guncelleme islemi zaten calisiyor.");
                }
            }

            File.WriteAllText(_lockFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Errors are swallowed; a leftover lock blocks later runs for up to one hour, until
        /// AcquireLock treats it as stale.
        /// </summary>
        private void ReleaseLock()
        {
            try
            {
                if (File.Exists(_lockFile))
                    File.Delete(_lockFile);
            }
            catch
            {
                // Lock dosyasi silinemezse sorun degil, bir sonraki seferde temizlenecek
            }
        }

        /// <summary>
        /// Each delete is tried separately with errors ignored, so one locked item does not stop
        /// the rest from being removed.
        /// </summary>
        private void CleanupTemp(string zipPath, string extractPath)
        {
            try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }

            // Eski zip referansi varsa onu da temizle
            try
            {
                string legacyZipPath = Path.Combine(Path.GetTempPath(), "FastSell_Update.zip");
                if (File.Exists(legacyZipPath))
                    File.Delete(legacyZipPath);
            }
            catch { }

            try { if (Directory.Exists(extractPath)) Directory.Delete(extractPath, true); } catch { }
        }

        /// <summary>
        /// Removes both fixed zip names, every temp extract folder matching the per-run pattern,
        /// and four updater side files in the app directory. Each failure is logged and skipped, so
        /// nothing here stops the update.
        /// </summary>
        private void CleanupStaleTempArtifacts()
        {
            try
            {
                string tempPath = Path.GetTempPath();
                string[] staleZipFiles =
                {
                    Path.Combine(tempPath, "QuantumFastSell_Update.zip"),
                    Path.Combine(tempPath, "FastSell_Update.zip")
                };

                foreach (string staleZipFile in staleZipFiles)
                {
                    try
                    {
                        if (File.Exists(staleZipFile))
                        {
                            File.Delete(staleZipFile);
                            Log("Stale temp zip silindi: " + staleZipFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("Stale temp zip silinemedi: " + staleZipFile + " => " + ex.Message);
                    }
                }

                string[] staleExtractDirectories = Directory.GetDirectories(
                    tempPath,
                    "QuantumFastSell_Extract_*",
                    SearchOption.TopDirectoryOnly);

                foreach (string staleDirectory in staleExtractDirectories)
                {
                    try
                    {
                        Directory.Delete(staleDirectory, true);
                        Log("Stale temp extract klasoru silindi: " + staleDirectory);
                    }
                    catch (Exception ex)
                    {
                        Log("Stale temp extract klasoru silinemedi: " + staleDirectory + " => " + ex.Message);
                    }
                }

                try
                {
                    string[] staleUpdaterArtifacts =
                    {
                        Path.Combine(_options.AppDirectory, "Quantum Fast Sell Updater.new.exe"),
                        Path.Combine(_options.AppDirectory, "Quantum Fast Sell Updater.new.exe.config"),
                        Path.Combine(_options.AppDirectory, "Quantum Fast Sell Updater.pending"),
                        Path.Combine(_options.AppDirectory, "Quantum Fast Sell Updater.pending.config")
                    };

                    foreach (string artifact in staleUpdaterArtifacts)
                    {
                        try
                        {
                            if (File.Exists(artifact))
                            {
                                File.Delete(artifact);
                                Log("Stale updater artefakti silindi: " + artifact);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("Stale updater artefakti silinemedi: " + artifact + " => " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("Updater artefakt temizleme hatasi: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Log("Stale temp cleanup hatasi: " + ex.Message);
            }
        }

        /// <summary>
        /// Can be called from any thread: off the UI thread it re-posts itself through BeginInvoke
        /// without waiting. The value is clamped to the bar's range, so 120 becomes 100 with the
        /// default 0 to 100 range.
        /// </summary>
        private void SetStatus(string text, int progress)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetStatus(text, progress)));
                return;
            }

            _statusLabel.Text = text;
            _progressBar.Value = Math.Max(_progressBar.Minimum, Math.Min(_progressBar.Maximum, progress));
        }

        /// <summary>
        /// Writes the same tick value to both stamp paths, each attempt on its own. A failure on
        /// one or both is only logged, so a stamp problem never fails the update.
        /// </summary>
        private void WriteUpdateStamp()
        {
            try
            {
                long ticks = _options.PackageLastModifiedTicksUtc > 0
                    ? _options.PackageLastModifiedTicksUtc
                    : DateTime.UtcNow.Ticks;
                string content = ticks.ToString();
                bool wrote = false;

                foreach (string stampPath in GetStampPaths())
                {
                    try
                    {
                        string stampDir = Path.GetDirectoryName(stampPath);
                        if (!string.IsNullOrWhiteSpace(stampDir) && !Directory.Exists(stampDir))
                            Directory.CreateDirectory(stampDir);

                        File.WriteAllText(stampPath, content);
                        wrote = true;
                        Log("Update stamp yazildi: " + stampPath + " => " + content);
                    }
                    catch (Exception ex)
                    {
                        Log("Update stamp write failed for path " + stampPath + ": " + ex.Message);
                    }
                }

                if (!wrote)
                {
                    Log("Update stamp hicbir hedefe yazilamadi.");
                }
            }
            catch (Exception ex)
            {
                Log("Update stamp write failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the stamp path inside the app folder first and the per-user local application
        /// data one second.
        /// </summary>
        private string[] GetStampPaths()
        {
            string appStamp = Path.Combine(_options.AppDirectory, UpdateStampFileName);
            string userStampDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvroRel",
                "QuantumFastSell");
            string userStamp = Path.Combine(userStampDirectory, UpdateStampFileName);

            return new[] { appStamp, userStamp };
        }

        /// <summary>
        /// Appends one timestamped line to the app-folder log, and only when that fails, to the
        /// per-user fallback log. Failures at both are swallowed, so it is safe to call from catch
        /// and finally blocks.
        /// </summary>
        private void Log(string message)
        {
            string entry = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}{2}", DateTime.Now, message, Environment.NewLine);
            bool wroteAppLog = false;

            try
            {
                if (!Directory.Exists(_logDirectory))
                    Directory.CreateDirectory(_logDirectory);

                File.AppendAllText(_logFile, entry);
                wroteAppLog = true;
            }
            catch
            {
                // Ignore logging failures in app folder and try user profile fallback.
            }

            if (wroteAppLog)
                return;

            try
            {
                if (!Directory.Exists(_fallbackLogDirectory))
                    Directory.CreateDirectory(_fallbackLogDirectory);

                File.AppendAllText(_fallbackLogFile, entry);
            }
            catch
            {
                // Ignore logging failures.
            }
        }
    }
}
