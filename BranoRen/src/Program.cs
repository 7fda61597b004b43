/*
 * Runs a background worker that repeatedly mirrors restaurant checks (adisyon rows in a SQL Server
 * database) to a remote order webhook API, and keeps each check's sync state in its own table.
 * Main finds the shared config file from the arguments or from fixed names next to the executable,
 * points this process's configuration at it, copies it over the local config and loads its
 * appSettings into a shared cache. It then loops: it exits when the parent process is gone,
 * re-reads the settings, and runs a sync cycle only when two feature flags are on. Each cycle
 * pushes OPEN payloads for open checks, runs the remote-status, table-group and reconciliation
 * passes, and then finalizes tracked states whose check is no longer open as CLOSED or CANCELLED.
 * Trace lines go to the console, and ERR/WRN lines are also stored as events in the same database.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BranoRen
{
    internal static partial class Program
    {
        /// <summary>
        /// Source file for all settings, set once in Main from --config-path or from
        /// auto-detection. When it is empty or the file does not exist, the sync and load steps
        /// below skip it, so the settings cache ends up empty.
        /// </summary>
        private static string ExternalConfigPath;
        /// <summary>
        /// Local copy named BranoRen.exe.config in the executable's folder.
        /// SyncLocalConfigFromSharedConfig keeps it text-identical to the shared file.
        /// </summary>
        private static string LocalHookConfigPath;
        private static string CachedApiAccessToken;

        private static void Main(string[] args)
        {
            Console.Title = "BranoRen";
            var parentPid = ParseParentPid(args);
            // An explicit --config-path argument takes precedence. Auto-detection only runs when
            // the argument is absent or resolves to an empty string.
            ExternalConfigPath = ParseConfigPath(args);
            if (string.IsNullOrWhiteSpace(ExternalConfigPath))
            {
                ExternalConfigPath = ResolveSharedConfigPath();
            }
            // Must run once ExternalConfigPath is known and before anything reads
            // ConfigurationManager, so that connection strings and appSettings come from the
            // shared file rather than the local one.
            ApplySharedConfigToCurrentAppDomain();
            LocalHookConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BranoRen.exe.config");
            // SyncLocalConfigFromSharedConfig would also fill LocalHookConfigPath if it were
            // empty. Setting the path just above fixes the target for this first copy.
            SyncLocalConfigFromSharedConfig();
            // Loads the settings once before the first iteration. RefreshSettingsCache calls
            // SyncLocalConfigFromSharedConfig again itself, so the copy check runs twice at
            // startup.
            RefreshSettingsCache();
            WriteTrace("INF", "BranoRen started. ParentPid=" + (parentPid.HasValue ? parentPid.Value.ToString() : "none") + ", SharedConfig=" + (ExternalConfigPath ?? string.Empty) + ", LocalConfig=" + (LocalHookConfigPath ?? string.Empty));

            // The only way out of this loop is the parent-process check. Without --parent-pid the
            // worker runs until it is killed.
            while (true)
            {
                try
                {
                    // A dead parent is detected at most one sync interval late, because the check
                    // only runs at the top of each iteration.
                    if (parentPid.HasValue && !IsParentAlive(parentPid.Value))
                    {
                        WriteTrace("INF", "Parent process ended. BranoRen exiting.");
                        return;
                    }

                    // Re-reading the settings every iteration lets edits to the shared file, such
                    // as toggling the flags below, take effect without a restart.
                    RefreshSettingsCache();
                    // Both flags must be true. Each is read with a default of false, so a missing
                    // key disables syncing.
                    if (GetConfigBool("PrinonoOdemeAlAktif", false) && GetConfigBool("PrinonoAcikAdisyonServisiAktif", false))
                    {
                        RunSyncCycle();
                    }
                }
                catch (Exception ex)
                {
                    // An exception abandons the rest of the current cycle only. It is logged as
                    // ERR, so it also tries to write a database event.
                    WriteTrace("ERR", "Unhandled loop exception: " + FormatExceptionForLog(ex));
                }

                // The sleep also runs after an exception, so a failing database or API is retried
                // once per interval instead of in a tight loop.
                Thread.Sleep(GetSyncIntervalMilliseconds());
            }
        }

        /// <summary>
        /// Unwraps wrapper exceptions so the log shows the real failure. An AggregateException
        /// holding one HttpRequestException logs only that inner exception's ToString. With three
        /// inner exceptions it logs a header line, then three sections marked "---- inner[0] ----"
        /// to "---- inner[2] ----". A TargetInvocationException from a reflection call logs its
        /// inner exception.
        /// </summary>
        private static string FormatExceptionForLog(Exception ex)
        {
            if (ex == null)
            {
                return string.Empty;
            }

            var aggregateException = ex as AggregateException;
            if (aggregateException != null)
            {
                // Flatten merges nested AggregateExceptions, so the count below covers every leaf
                // exception and not just the first level.
                var flattened = aggregateException.Flatten();
                if (flattened.InnerExceptions == null || flattened.InnerExceptions.Count == 0)
                {
                    return aggregateException.ToString();
                }
                if (flattened.InnerExceptions.Count == 1)
                {
                    return flattened.InnerExceptions[0].ToString();
                }

                var sb = new StringBuilder();
                sb.AppendLine(aggregateException.GetType().FullName + ": " + aggregateException.Message);
                for (var i = 0; i < flattened.InnerExceptions.Count; i++)
                {
                    sb.AppendLine("---- inner[" + i.ToString(CultureInfo.InvariantCulture) + "] ----");
                    sb.AppendLine(flattened.InnerExceptions[i].ToString());
                }
                // TrimEnd drops the newline that the last AppendLine leaves behind.
                return sb.ToString().TrimEnd();
            }

            var tie = ex as TargetInvocationException;
            if (tie != null && tie.InnerException != null)
            {
                return tie.InnerException.ToString();
            }

            return ex.ToString();
        }

        /// <summary>
        /// The level is normalized before use: null becomes INF, and the value is trimmed and
        /// upper-cased, so " wrn" counts as WRN. A failed console write, for example when there is
        /// no console, is ignored and does not block the database write.
        /// </summary>
        private static void WriteTrace(string level, string message)
        {
            // Uses local time and the invariant culture, so the timestamp format does not change
            // with the machine's regional settings.
            var traceMessage = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                               + " [" + (level ?? "INF").Trim().ToUpperInvariant() + "] " + (message ?? string.Empty);
            try
            {
                Console.WriteLine(traceMessage);
            }
            catch
            {
            }

            try
            {
                var normalizedLevel = (level ?? "INF").Trim().ToUpperInvariant();
                // Only ERR and WRN reach the database. INF and the per-cycle DBG lines stay on the
                // console, so a healthy loop adds no rows.
                if (normalizedLevel == "ERR" || normalizedLevel == "WRN")
                {
                    TryInsertSystemTraceEvent(normalizedLevel, message);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens its own connection instead of borrowing the cycle's, so it also works for errors
        /// raised outside a cycle. Every failure is swallowed without calling WriteTrace again, so
        /// a broken database cannot cause logging to recurse.
        /// </summary>
        private static void TryInsertSystemTraceEvent(string level, string message)
        {
            try
            {
                using (var conn = new SqlConnection(BuildConnectionString()))
                {
                    conn.Open();
                    // Makes sure the event table exists before the first insert, even when no sync
                    // cycle has run yet.
                    EnsureStateTable(conn);
                    var eventType = string.Equals(level, "WRN", StringComparison.OrdinalIgnoreCase)
                        ? "HOOK_WARN"
                        : "HOOK_ERROR";
                    // System events use AdisyonId 0, OrderNo 0 and an empty DeviceCsn, which keeps
                    // them apart from per-check rows. They are inserted with IsConsumed = 0.
                    const string sql = @"
INSERT INTO BranoRenEvents (AdisyonId, EventType, OrderNo, DeviceCsn, MessageText, CreatedAt, IsConsumed)
VALUES (0, @EventType, 0, '', @MessageText, GETDATE(), 0)";
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@EventType", eventType);
                        cmd.Parameters.AddWithValue("@MessageText", SafeDbMessage(message));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Trims the message and caps it at 500 characters. A 620-character message becomes its
        /// first 497 characters plus "...", exactly 500. A null message becomes an empty string.
        /// </summary>
        private static string SafeDbMessage(string message)
        {
            var trimmed = (message ?? string.Empty).Trim();
            return trimmed.Length <= 500 ? trimmed : trimmed.Substring(0, 497) + "...";
        }

        /// <summary>
        /// Returns the first --parent-pid=N argument whose N parses as a positive int; the prefix
        /// is matched case-insensitively. Entries such as "--parent-pid=abc" or "--parent-pid=0"
        /// are skipped and scanning continues, so a later valid one still wins. "--parent-pid=4120"
        /// gives 4120; no match gives null.
        /// </summary>
        private static int? ParseParentPid(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return null;
            }

            foreach (var arg in args)
            {
                if (string.IsNullOrWhiteSpace(arg))
                {
                    continue;
                }

                if (!arg.StartsWith("--parent-pid=", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int pid;
                if (int.TryParse(arg.Substring("--parent-pid=".Length), out pid) && pid > 0)
                {
                    return pid;
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts both "--config-path=VALUE" and "--config-path" followed by VALUE as the next
        /// argument, with surrounding quotes trimmed. The first matching form wins. A bare
        /// "--config-path" as the last argument is passed over, and an empty string is returned
        /// when nothing matches.
        /// </summary>
        private static string ParseConfigPath(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return string.Empty;
            }

            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (string.IsNullOrWhiteSpace(arg))
                {
                    continue;
                }

                if (arg.StartsWith("--config-path=", StringComparison.OrdinalIgnoreCase))
                {
                    var rawValue = arg.Substring("--config-path=".Length).Trim().Trim('"');
                    // Index i is passed because the value sits inside args[i] itself, so joining
                    // of extra parts starts at i + 1.
                    return ResolveConfigPathFromArgs(args, i, rawValue);
                }

                if (string.Equals(arg.Trim(), "--config-path", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                    {
                        var rawValue = (args[i + 1] ?? string.Empty).Trim().Trim('"');
                        // Here the value is its own argument at i + 1, so joining of extra parts
                        // starts at i + 2.
                        return ResolveConfigPathFromArgs(args, i + 1, rawValue);
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Rebuilds a path that contains spaces when an unquoted command line split it. For
        /// "--config-path=C:\Program" followed by "Files\App\app.config", the first part does not
        /// exist, but the joined "C:\Program Files\App\app.config" does and is returned.
        /// </summary>
        private static string ResolveConfigPathFromArgs(string[] args, int startIndex, string rawValue)
        {
            var firstPart = (rawValue ?? string.Empty).Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(firstPart))
            {
                return string.Empty;
            }

            // A first part that already exists is returned at once, so quoted or space-free paths
            // never look at later arguments.
            if (File.Exists(firstPart))
            {
                return firstPart;
            }

            // Komut satırında path boşluk içerebilir; ardışık argümanlarla birleştir.
            var combined = firstPart;
            // Every later non-blank argument is appended in turn, whatever it is, and the result
            // is returned as soon as it names an existing file.
            for (var i = startIndex + 1; i < args.Length; i++)
            {
                var next = (args[i] ?? string.Empty).Trim().Trim('"');
                if (string.IsNullOrWhiteSpace(next))
                {
                    continue;
                }

                combined = combined + " " + next;
                if (File.Exists(combined))
                {
                    return combined;
                }
            }

            // When no joined form exists, the first part alone is returned. It then fails the
            // File.Exists checks elsewhere, and no shared settings are loaded.
            return firstPart;
        }

        /// <summary>
        /// Checks three fixed config file names in the executable's folder, in order, and returns
        /// the first one that exists. Returns an empty string when none exists or when the file
        /// system throws.
        /// </summary>
        private static string ResolveSharedConfigPath()
        {
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var candidates = new[]
                {
                    Path.Combine(baseDir, "Quantum Fast Sell.exe.config"),
                    Path.Combine(baseDir, "Quantum Fast Cell.exe.config"),
                    Path.Combine(baseDir, "Quantum Fast Sell.vshost.exe.config")
                };
                foreach (var candidate in candidates)
                {
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Process.GetProcessById throws when no process has that id. The catch turns that, and any
        /// error from reading HasExited, into false, which makes Main exit.
        /// </summary>
        private static bool IsParentAlive(int pid)
        {
            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    return process != null && !process.HasExited;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads appSettings straight from the shared file with OpenMappedExeConfiguration, so each
        /// call sees the file's current contents. Values go into a separate case-insensitive
        /// dictionary first and are then swapped in under SettingsLock, so readers never see a
        /// half-filled cache. If reading throws, the swap is skipped and the previous cache stays.
        /// If the file is missing, the cache becomes empty.
        /// </summary>
        private static void RefreshSettingsCache()
        {
            try
            {
                SyncLocalConfigFromSharedConfig();

                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(ExternalConfigPath) && File.Exists(ExternalConfigPath))
                {
                    var map = new ExeConfigurationFileMap { ExeConfigFilename = ExternalConfigPath };
                    var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                    foreach (string key in config.AppSettings.Settings.AllKeys)
                    {
                        // The ?. guards a key listed in AllKeys whose element lookup returns null;
                        // such a key is stored with a null value.
                        values[key] = config.AppSettings.Settings[key]?.Value;
                    }
                }

                // The clear and the refill happen under one lock, so a reader holding SettingsLock
                // sees either the old set or the new set.
                lock (SettingsLock)
                {
                    SettingsCache.Clear();
                    foreach (var kv in values)
                    {
                        SettingsCache[kv.Key] = kv.Value;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the local config text-identical to the shared file. It compares full contents
        /// ordinally and copies only when the target is missing or differs, so an unchanged file is
        /// not rewritten every loop. Any failure, such as a locked file, is ignored and retried on
        /// the next refresh.
        /// </summary>
        private static void SyncLocalConfigFromSharedConfig()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ExternalConfigPath) || !File.Exists(ExternalConfigPath))
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(LocalHookConfigPath))
                {
                    LocalHookConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BranoRen.exe.config");
                }

                var sourcePath = Path.GetFullPath(ExternalConfigPath);
                var targetPath = Path.GetFullPath(LocalHookConfigPath);
                // When both names resolve to the same file (compared case-insensitively, as
                // Windows paths are), copying would overwrite the file with itself, so it stops
                // here.
                if (string.Equals(sourcePath, targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var needsCopy = !File.Exists(targetPath);
                if (!needsCopy)
                {
                    var sourceContent = File.ReadAllText(sourcePath);
                    var targetContent = File.ReadAllText(targetPath);
                    needsCopy = !string.Equals(sourceContent, targetContent, StringComparison.Ordinal);
                }

                if (!needsCopy)
                {
                    return;
                }

                File.Copy(sourcePath, targetPath, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Redirects this process's default configuration to the shared file. Setting
        /// APP_CONFIG_FILE alone does not affect a ConfigurationManager that has already
        /// initialized. So private static fields of System.Configuration are reset by reflection,
        /// and the next access rebuilds the config system from the new file. If a field name does
        /// not exist in the running framework, the ?. skips that step silently. This runs only
        /// once, from Main.
        /// </summary>
        private static void ApplySharedConfigToCurrentAppDomain()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ExternalConfigPath) || !File.Exists(ExternalConfigPath))
                {
                    return;
                }

                var sourcePath = Path.GetFullPath(ExternalConfigPath);
                AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", sourcePath);

                // A zero init state marks ConfigurationManager as not yet initialized.
                typeof(ConfigurationManager)
                    .GetField("s_initState", BindingFlags.Static | BindingFlags.NonPublic)
                    ?.SetValue(null, 0);

                // Clearing the cached config system forces it to be built again on the next
                // access.
                typeof(ConfigurationManager)
                    .GetField("s_configSystem", BindingFlags.Static | BindingFlags.NonPublic)
                    ?.SetValue(null, null);

                var clientConfigPathsType = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigPaths", false);
                if (clientConfigPathsType != null)
                {
                    // Clearing the cached client path information makes the next load pick up the
                    // APP_CONFIG_FILE value set above.
                    clientConfigPathsType
                        .GetField("s_current", BindingFlags.Static | BindingFlags.NonPublic)
                        ?.SetValue(null, null);
                }

                // Discards any sections already loaded, so appSettings and connection strings are
                // read again from the new file.
                ConfigurationManager.RefreshSection("appSettings");
                ConfigurationManager.RefreshSection("connectionStrings");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses one connection for the whole cycle, and any exception propagates to Main and ends
        /// the cycle early. The schema is ensured and manual commands run first. Open checks are
        /// then pushed as OPEN, followed by the remote-status, table-group and reconciliation
        /// passes. Finally, tracked states whose check was not open at the start of the cycle are
        /// finalized.
        /// </summary>
        private static void RunSyncCycle()
        {
            using (var conn = new SqlConnection(BuildConnectionString()))
            {
                conn.Open();
                EnsureStateTable(conn);
                EnsureOnlinePaketMusteriColumn(conn);
                var paymentTypes = GetPrinonoPaymentTypes(conn);
                ProcessManualCommands(conn, paymentTypes);
                var openAdisyonlar = GetOpenAdisyonlar(conn);
                // Ids of the checks open at the start of the cycle. The closing phase below uses
                // them to skip states whose check was still open.
                var openAdisyonIds = new HashSet<int>(openAdisyonlar.Select(x => x.Id));
                WriteTrace("DBG", "Sync cycle. PaymentTypes=" + paymentTypes.Count.ToString(CultureInfo.InvariantCulture) + ", OpenAdisyonlar=" + openAdisyonlar.Count.ToString(CultureInfo.InvariantCulture));

                foreach (var adisyon in openAdisyonlar)
                {
                    // Picks the payment type by the check's device serial (OkcSeriNo). Null means
                    // no payment type is configured for that device.
                    var paymentType = ResolvePaymentType(paymentTypes, adisyon.OkcSeriNo);
                    var currentState = GetStateByAdisyonId(conn, adisyon.Id);

                    // Both suppression rules run before the payment-type check, so a suppressed
                    // check's remote order is cancelled even when its device has no payment type.
                    if (ShouldSuppressSiparisApiForOnlinePaket(conn, adisyon))
                    {
                        TryCancelWebhookOrderForSuppressedAdisyon(
                            conn,
                            currentState,
                            adisyon,
                            paymentType,
                            "Online paket müşterisi olduğu için sipariş webhook API'de CANCELLED olarak işaretlendi.");
                        continue;
                    }

                    if (ShouldSuppressSiparisApiForOdenmez(conn, adisyon))
                    {
                        TryCancelWebhookOrderForSuppressedAdisyon(
                            conn,
                            currentState,
                            adisyon,
                            paymentType,
                            "Adisyonda odenmez satiri oldugu icin siparis webhook API'de CANCELLED olarak isaretlendi.");
                        continue;
                    }

                    // An open check on a device without a configured payment type is not pushed at
                    // all.
                    if (paymentType == null)
                    {
                        continue;
                    }

                    string autoHealMessage;
                    // When auto-heal handles the check, the normal push is skipped for this cycle.
                    // An event is written only when a message came back.
                    if (TryAutoHealLocalTerminalAdisyon(conn, adisyon, currentState, paymentTypes, out autoHealMessage))
                    {
                        if (!string.IsNullOrWhiteSpace(autoHealMessage))
                        {
                            InsertEvent(conn, adisyon.Id, "LOCAL_AUTO_HEAL", currentState != null ? currentState.OrderNo : adisyon.Id, currentState != null ? currentState.DeviceCsn : string.Empty, autoHealMessage);
                        }
                        continue;
                    }

                    var items = GetOpenAdisyonItems(conn, adisyon.Id);
                    // With no open items left, the remote order is cancelled only when a
                    // non-closed tracked state exists and auto-cancel is on. A failed cancel saves
                    // nothing, so it is tried again on the next cycle.
                    if (items.Count == 0)
                    {
                        if (currentState != null && !currentState.IsClosed && ShouldAutoCancelRemoteOrders())
                        {
                            var cancelPayload = BuildStatusOnlyPayload(conn, currentState, adisyon, paymentType, "CANCELLED", "Adisyon aktif sipariş kalemi kalmadığı için iptal edildi.");
                            var response = PushOrderToWebhookApi(cancelPayload);
                            if (IsSyncResponseSuccess(response))
                            {
                                SaveState(conn, adisyon.Id, cancelPayload.SourceBelgeId, cancelPayload.No, cancelPayload.Csn, true, "CANCELLED", response);
                                InsertEvent(conn, adisyon.Id, "CANCELLED", cancelPayload.No, cancelPayload.Csn, "Adisyon aktif sipariş kalemi kalmadığı için sipariş CANCELLED olarak işaretlendi.");
                            }
                        }
                        continue;
                    }

                    // An open check has no closing document, so a temporary one is built from its
                    // items to supply the payload's header fields.
                    var openBelge = BuildOpenAdisyonFallbackBelge(adisyon, items);
                    if (openBelge == null)
                    {
                        InsertEvent(conn, adisyon.Id, "OPEN_SYNC_ERROR", adisyon.Id, paymentType.OkcSeriNo, "Açık adisyon için geçici payload belgesi üretilemedi.");
                        continue;
                    }

                    // Reuses the previously tracked BelgeId so repeated pushes carry the same
                    // document id; 0 when nothing is tracked yet.
                    openBelge.BelgeId = currentState != null && currentState.BelgeId > 0 ? currentState.BelgeId : 0;
                    openBelge.EAdisyon = false;
                    // The remote order number is the check's id as text.
                    openBelge.No = adisyon.Id.ToString();

                    var masaAdi = GetMasaAdi(conn, adisyon.MasaId);
                    var masaGrubu = GetMasaGrubu(conn, adisyon.MasaId);
                    var waiterName = GetAdisyonWaiterName(adisyon);
                    string webhookTaxNo;
                    string webhookTaxTitle;
                    GetWebhookTaxInfo(conn, openBelge.SirketKodu, out webhookTaxNo, out webhookTaxTitle);
                    var payload = BuildPayload(
                        adisyon,
                        paymentType,
                        openBelge,
                        items,
                        masaAdi,
                        masaGrubu,
                        waiterName,
                        webhookTaxNo,
                        webhookTaxTitle,
                        "OPEN");
                    // Keeps the device CSN stored in the tracked state, so repeated pushes target
                    // the same remote device order.
                    ApplyTrackedDeviceCsn(payload, currentState);

                    string payloadEligibilityError;
                    if (!IsPayloadEligibleForApiPush(payload, out payloadEligibilityError))
                    {
                        InsertEvent(conn, adisyon.Id, "OPEN_SKIPPED", payload.No, payload.Csn, "API push atlandı: " + payloadEligibilityError);
                        continue;
                    }
                    // Fingerprints the payload. If nothing changed since the last successful OPEN
                    // push, the hashes match and the push is skipped. Adding an item changes the
                    // hash and triggers a new push.
                    var payloadHash = ComputePayloadHash(payload);
                    var remoteMissingOpenOrder = ShouldRetryRemoteMissingOpenOrder(currentState);
                    var openSyncFingerprintMatch = currentState != null
                                                 && !currentState.IsClosed
                                                 && !string.IsNullOrWhiteSpace(currentState.LastPayloadHash)
                                                 && string.Equals(currentState.LastPayloadHash, payloadHash, StringComparison.OrdinalIgnoreCase);
                    var forceRepushForOpenOrder = openSyncFingerprintMatch && ShouldForceRepushForOpenOrder(currentState, payload);
                    // Skips only when the hash matches and neither a forced re-push nor a retry
                    // for a missing remote order applies.
                    if (openSyncFingerprintMatch && !forceRepushForOpenOrder && !remoteMissingOpenOrder)
                    {
                        continue;
                    }

                    var openResponse = PushOrderToWebhookApi(payload);
                    // A failed push saves nothing, so the old hash stays and the next cycle pushes
                    // again.
                    var openSyncSucceeded = IsSyncResponseSuccess(openResponse);
                    if (openSyncSucceeded)
                    {
                        // The CSN from the response can differ from the one in the payload. Saving
                        // it makes later pushes and status checks use the device that answered.
                        var responseDeviceCsn = GetResponseDeviceCsn(payload.Csn, openResponse);
                        SaveState(conn, adisyon.Id, openBelge.BelgeId, payload.No, responseDeviceCsn, false, "OPEN", openResponse, payloadHash);
                    }
                }

                ProcessRemoteOrderStatuses(conn, paymentTypes);
                ProcessMasaGroupClosures(conn, paymentTypes);
                ProcessClosedStateReconciliation(conn, paymentTypes);

                // Second phase: tracked states that are still open. A state whose check was open
                // at the start of the cycle was handled above and is skipped.
                var openStates = GetOpenStates(conn);
                foreach (var state in openStates)
                {
                    if (openAdisyonIds.Contains(state.AdisyonId))
                    {
                        continue;
                    }

                    // Null means the check row no longer exists, so its remote order cannot be
                    // finalized from local data.
                    var adisyon = GetAdisyonById(conn, state.AdisyonId);
                    if (adisyon == null)
                    {
                        if (ShouldAutoCancelRemoteOrders())
                        {
                            var cancelPayload = BuildStatusOnlyPayload(
                                conn,
                                state,
                                null,
                                null,
                                "CANCELLED",
                                "Adisyon kaydı bulunamadığı için iptal edildi.");
                            var response = PushOrderToWebhookApi(cancelPayload);
                            if (IsSyncResponseSuccess(response))
                            {
                                SaveState(conn, state.AdisyonId, cancelPayload.SourceBelgeId, cancelPayload.No, cancelPayload.Csn, true, "CANCELLED", response);
                                InsertEvent(conn, state.AdisyonId, "CANCELLED", cancelPayload.No, cancelPayload.Csn, "Adisyon kaydı bulunamadığı için sipariş CANCELLED olarak işaretlendi.");
                            }
                        }
                        else
                        {
                            // With auto-cancel off, the state is kept open with an error status,
                            // so it is revisited every cycle. HasRecentEvent with 5 limits how
                            // often the matching event row is written.
                            SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, "CLOSED_SYNC_ERROR", "{\"note\":\"Adisyon bulunamadı; otomatik cancel kapalı\"}");
                            if (!HasRecentEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", 5))
                            {
                                InsertEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", state.OrderNo, state.DeviceCsn, "Adisyon kaydı bulunamadı; uzak sipariş doğrulanamadı.");
                            }
                        }
                        continue;
                    }

                    var paymentType = ResolvePaymentType(paymentTypes, adisyon.OkcSeriNo);
                    if (paymentType == null)
                    {
                        paymentType = new PaymentType
                        {
                            OkcSeriNo = state.DeviceCsn,
                            PosKodu = string.Empty
                        };
                    }

                    // The same suppression rules as in the open phase apply at closure, and they
                    // send CANCELLED instead of CLOSED.
                    if (ShouldSuppressSiparisApiForOnlinePaket(conn, adisyon))
                    {
                        TryCancelWebhookOrderForSuppressedAdisyon(
                            conn,
                            state,
                            adisyon,
                            paymentType,
                            "Kapanan adisyon online paket müşterisi olduğu için sipariş CLOSED yerine CANCELLED edildi.");
                        continue;
                    }

                    if (ShouldSuppressSiparisApiForOdenmez(conn, adisyon))
                    {
                        TryCancelWebhookOrderForSuppressedAdisyon(
                            conn,
                            state,
                            adisyon,
                            paymentType,
                            "Kapanan adisyonda odenmez satiri oldugu icin siparis CLOSED yerine CANCELLED edildi.");
                        continue;
                    }

                    // A check closed without payment is finalized as CANCELLED, never as CLOSED.
                    if (ShouldCancelClosedAdisyonWithoutPayment(conn, adisyon))
                    {
                        if (ShouldAutoCancelRemoteOrders())
                        {
                            var canceledPayload = BuildStatusOnlyPayload(
                                conn,
                                state,
                                adisyon,
                                paymentType,
                                "CANCELLED",
                                "Adisyon ödeme alınmadan kapatıldığı için sipariş CANCELLED olarak işaretlendi.");
                            var response = PushOrderToWebhookApi(canceledPayload);
                            if (IsSyncResponseSuccess(response))
                            {
                                string cancelRemoteStatus;
                                // A successful push is double-checked against the API. If the
                                // remote order still reports an active status, the state stays
                                // open with CLOSED_SYNC_ERROR and is retried.
                                if (IsRemoteOrderStillActive(canceledPayload.Csn, canceledPayload.No, out cancelRemoteStatus))
                                {
                                    SaveState(conn, state.AdisyonId, canceledPayload.SourceBelgeId, canceledPayload.No, canceledPayload.Csn, false, "CLOSED_SYNC_ERROR", response);
                                    if (!HasRecentEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", 5))
                                    {
                                        InsertEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", canceledPayload.No, canceledPayload.Csn, "CANCELLED push başarılı göründü ama API siparişi hala " + cancelRemoteStatus + " dönüyor.");
                                    }
                                }
                                else
                                {
                                    SaveState(conn, state.AdisyonId, canceledPayload.SourceBelgeId, canceledPayload.No, canceledPayload.Csn, true, "CANCELLED", response);
                                    // The CANCELLED event is limited by a window of 2, so repeated
                                    // finalization of the same check does not flood the table.
                                    if (!HasRecentEvent(conn, state.AdisyonId, "CANCELLED", 2))
                                    {
                                        InsertEvent(conn, state.AdisyonId, "CANCELLED", canceledPayload.No, canceledPayload.Csn, "Adisyon ödeme alınmadan kapatıldığı için sipariş CANCELLED olarak işaretlendi.");
                                    }
                                }
                            }
                            else if (!HasRecentEvent(conn, state.AdisyonId, "CANCELLED_ERROR", 5))
                            {
                                SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, "CANCELLED_ERROR", response);
                                InsertEvent(conn, state.AdisyonId, "CANCELLED_ERROR", canceledPayload.No, canceledPayload.Csn, "Ödemesiz kapanış için CANCELLED push başarısız. API: " + CreateResponseSnippet(response));
                            }
                            continue;
                        }

                        SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, "CLOSED_SYNC_ERROR", "{\"note\":\"Odemesiz kapanis; otomatik cancel kapali\"}");
                        if (!HasRecentEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", 5))
                        {
                            InsertEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", state.OrderNo, state.DeviceCsn,
                                "Adisyon ödemesiz kapandı; uzak sipariş CANCELLED olarak finalize edilemedi.");
                        }
                        continue;
                    }

                    // The closing document is the check's KapanisBelgeId when set. Otherwise it is
                    // the latest document recorded for the check.
                    var closureBelgeId = adisyon.KapanisBelgeId > 0
                                         ? adisyon.KapanisBelgeId
                                         : GetLatestBelgeId(conn, adisyon.Id);
                    BelgeRow belge = null;
                    var closureItems = new List<ItemRow>();
                    if (closureBelgeId > 0)
                    {
                        belge = GetBelge(conn, closureBelgeId);
                        if (belge != null)
                        {
                            closureItems = GetBelgeItems(conn, closureBelgeId);
                        }
                    }

                    // When the closing document gives no items, the check's own items are used
                    // instead. If those are also empty, the order is cancelled or flagged as an
                    // error.
                    if (closureItems.Count == 0)
                    {
                        closureItems = GetOpenAdisyonItems(conn, adisyon.Id);
                        if (closureItems.Count == 0)
                        {
                            if (ShouldAutoCancelRemoteOrders())
                            {
                                var cancelPayload = BuildStatusOnlyPayload(conn, state, adisyon, paymentType, "CANCELLED", "Adisyon ödeme alınmadan kapatıldığı için iptal edildi.");
                                var response = PushOrderToWebhookApi(cancelPayload);
                                if (IsSyncResponseSuccess(response))
                                {
                                    SaveState(conn, state.AdisyonId, cancelPayload.SourceBelgeId, cancelPayload.No, cancelPayload.Csn, true, "CANCELLED", response);
                                    InsertEvent(conn, state.AdisyonId, "CANCELLED", cancelPayload.No, cancelPayload.Csn, "Adisyon ödeme alınmadan kapatıldığı için sipariş CANCELLED olarak işaretlendi.");
                                }
                            }
                            else
                            {
                                SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, "CLOSED_SYNC_ERROR", "{\"note\":\"Kalemsiz kapanış; otomatik cancel kapalı\"}");
                                if (!HasRecentEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", 5))
                                {
                                    InsertEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", state.OrderNo, state.DeviceCsn, "Adisyon kalemsiz kapandı; uzak sipariş finalize edilemedi.");
                                }
                            }
                            continue;
                        }

                        // Items exist but no document does, so a fallback document is created and
                        // read back. Without it the CLOSED payload has no header data.
                        if (belge == null)
                        {
                            string fallbackInfo;
                            int generatedBelgeId;
                            if (!TryCreateFallbackBelge(conn, adisyon, closureItems, DateTime.Now, out generatedBelgeId, out fallbackInfo))
                            {
                                InsertEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", state.OrderNo, state.DeviceCsn, "Kapanış senkronu için fallback belge oluşturulamadı: " + fallbackInfo);
                                continue;
                            }

                            belge = GetBelge(conn, generatedBelgeId);
                            if (belge == null)
                            {
                                InsertEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", state.OrderNo, state.DeviceCsn,
                                    "Kapanış senkronu için oluşturulan fallback belge okunamadı. BelgeId: " + generatedBelgeId.ToString());
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // When the document has items, its header totals are resynced with them
                        // and the document is read again. If that read returns null, the earlier
                        // object is kept.
                        SyncBelgeHeaderWithItems(conn, belge.BelgeId, adisyon, closureItems);
                        belge = GetBelge(conn, belge.BelgeId) ?? belge;
                    }

                    if (belge == null)
                    {
                        if (ShouldAutoCancelRemoteOrders())
                        {
                            var cancelPayload = BuildStatusOnlyPayload(conn, state, adisyon, paymentType, "CANCELLED", "Kapanış belgesi bulunamadığı için sipariş iptal edildi.");
                            var response = PushOrderToWebhookApi(cancelPayload);
                            if (IsSyncResponseSuccess(response))
                            {
                                SaveState(conn, state.AdisyonId, cancelPayload.SourceBelgeId, cancelPayload.No, cancelPayload.Csn, true, "CANCELLED", response);
                                InsertEvent(conn, state.AdisyonId, "CANCELLED", cancelPayload.No, cancelPayload.Csn, "Kapanış belgesi bulunamadığı için sipariş CANCELLED olarak işaretlendi.");
                            }
                        }
                        else
                        {
                            SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, "CLOSED_SYNC_ERROR", "{\"note\":\"Kapanış belgesi yok; otomatik cancel kapalı\"}");
                            if (!HasRecentEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", 5))
                            {
                                InsertEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", state.OrderNo, state.DeviceCsn, "Kapanış belgesi bulunamadı; uzak sipariş finalize edilemedi.");
                            }
                        }
                        continue;
                    }

                    var closedMasaAdi = GetMasaAdi(conn, adisyon.MasaId);
                    var closedMasaGrubu = GetMasaGrubu(conn, adisyon.MasaId);
                    var closedWaiterName = GetAdisyonWaiterName(adisyon);
                    string closedWebhookTaxNo;
                    string closedWebhookTaxTitle;
                    GetWebhookTaxInfo(conn, belge.SirketKodu, out closedWebhookTaxNo, out closedWebhookTaxTitle);
                    var closedPayload = BuildPayload(
                        adisyon,
                        paymentType,
                        belge,
                        closureItems,
                        closedMasaAdi,
                        closedMasaGrubu,
                        closedWaiterName,
                        closedWebhookTaxNo,
                        closedWebhookTaxTitle,
                        "CLOSED");
                    // Applies the tracked CSN so the CLOSED push targets the same remote order the
                    // OPEN pushes created.
                    ApplyTrackedDeviceCsn(closedPayload, state);
                    string closedPayloadEligibilityError;
                    // An ineligible payload is recorded as CLOSED_SYNC_ERROR and the state stays
                    // open, so it is re-evaluated every cycle.
                    if (!IsPayloadEligibleForApiPush(closedPayload, out closedPayloadEligibilityError))
                    {
                        SaveState(conn, state.AdisyonId, belge.BelgeId, closedPayload.No, closedPayload.Csn, false, "CLOSED_SYNC_ERROR", "{\"note\":\"Kapanış push atlandı\"}");
                        if (!HasRecentEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", 5))
                        {
                            InsertEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", closedPayload.No, closedPayload.Csn, "Kapanış push atlandı: " + closedPayloadEligibilityError);
                        }
                        continue;
                    }
                    var closedResponse = PushOrderToWebhookApi(closedPayload);
                    var closedSyncSucceeded = IsSyncResponseSuccess(closedResponse);
                    if (closedSyncSucceeded)
                    {
                        var responseDeviceCsn = GetResponseDeviceCsn(closedPayload.Csn, closedResponse);
                        string closedRemoteStatus;
                        // A success reply is not trusted on its own. The remote status is checked
                        // again, and a still-active order keeps the state open for retry.
                        if (IsRemoteOrderStillActive(responseDeviceCsn, closedPayload.No, out closedRemoteStatus))
                        {
                            SaveState(conn, state.AdisyonId, belge.BelgeId, closedPayload.No, responseDeviceCsn, false, "CLOSED_SYNC_ERROR", closedResponse);
                            if (!HasRecentEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", 5))
                            {
                                InsertEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", closedPayload.No, closedPayload.Csn, "CLOSED push başarılı göründü ama API siparişi hala " + closedRemoteStatus + " dönüyor.");
                            }
                            continue;
                        }
                        // The state is marked closed with CLOSED status at this point, after the
                        // push and the status check both succeed. A failed push saves nothing, so
                        // it is retried next cycle.
                        SaveState(conn, state.AdisyonId, belge.BelgeId, closedPayload.No, responseDeviceCsn, true, "CLOSED", closedResponse);
                    }
                }
            }
        }

        /// <summary>
        /// Revisits states closed recently (lookback argument 3) whose remote order may still be
        /// active, and finalizes them again. Only states with an order number and device CSN whose
        /// check row exists and is marked closed are checked. A state already CLOSED with a recent
        /// CLOSED event (window 2) is skipped to save API calls.
        /// </summary>
        private static void ProcessClosedStateReconciliation(SqlConnection conn, List<PaymentType> paymentTypes)
        {
            var recentlyClosedStates = GetRecentlyClosedStates(conn, 3);
            foreach (var state in recentlyClosedStates)
            {
                // Without an order number and a CSN, the remote order cannot be looked up.
                if (state == null || state.OrderNo <= 0 || string.IsNullOrWhiteSpace(state.DeviceCsn))
                {
                    continue;
                }

                var adisyon = GetAdisyonById(conn, state.AdisyonId);
                if (adisyon == null || !adisyon.Kapatildi)
                {
                    continue;
                }

                // The status is trimmed and compared case-insensitively, so " closed" also counts
                // as CLOSED.
                if (string.Equals((state.LastStatus ?? string.Empty).Trim(), "CLOSED", StringComparison.OrdinalIgnoreCase)
                    && HasRecentEvent(conn, state.AdisyonId, "CLOSED", 2))
                {
                    continue;
                }

                // Makes one API call for each state that passes the filters above.
                var remoteStatus = GetRemoteOrderStatus(state.DeviceCsn, state.OrderNo);
                var normalizedRemoteStatus = NormalizeApiStatus(remoteStatus != null ? remoteStatus.Status : string.Empty);
                // Only OPEN and LOCKED count as still active. Every other status, including the
                // normalized empty string used when the lookup returned null, leaves the state
                // unchanged.
                if (normalizedRemoteStatus != "OPEN" && normalizedRemoteStatus != "LOCKED")
                {
                    continue;
                }

                string message;
                // On success a CLOSED event is written, with a default message when none came
                // back. This event also feeds the skip check above on later cycles.
                if (TryFinalizeClosedAdisyonState(conn, state, adisyon, paymentTypes, out message))
                {
                    InsertEvent(
                        conn,
                        state.AdisyonId,
                        "CLOSED",
                        state.OrderNo,
                        state.DeviceCsn,
                        string.IsNullOrWhiteSpace(message) ? "Kapalı adisyon için açık kalan uzak sipariş yeniden finalize edildi." : message);
                    continue;
                }

                // Failure events are limited by a window of 5, so a remote order that stays open
                // does not add a row on every cycle.
                if (!HasRecentEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", 5))
                {
                    InsertEvent(
                        conn,
                        state.AdisyonId,
                        "CLOSED_SYNC_ERROR",
                        state.OrderNo,
                        state.DeviceCsn,
                        string.IsNullOrWhiteSpace(message) ? "Kapalı adisyon için açık kalan uzak sipariş finalize edilemedi." : message);
                }
            }
        }
    }
}
