/*
 * Runs a window that pushes POS device mappings from a SQL Server table to an HTTP API, shows
 * order-status counts from that API, and hosts a raw TCP server for an M530 device. On load,
 * settings come from a mapped exe config file, then one sync runs and a one-minute timer repeats
 * it. Each sync gets a cached bearer token, posts the maps, then refreshes the summary label;
 * _isBusy keeps runs from overlapping. The TCP server keeps one client at a time in _m530Client,
 * logs received bytes as hex, and sends hex typed by the user. Log marshals to the UI thread so
 * background socket loops can write to the log box.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Quantum_Fast_Sell_Prinono
{
    public sealed class PrinonoCompanionForm : Form
    {
        /// <summary>
        /// Used only for the login call; the sync and summary calls build their own clients through
        /// CreateHttpClient.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Never null, because the constructor substitutes an empty array, so GetArgValue and
        /// ApplyWindowMode can enumerate it without checks.
        /// </summary>
        private readonly string[] _args;
        private readonly System.Windows.Forms.Timer _timer;
        private readonly TextBox _txtLog;
        private readonly Label _lblStatus;
        private readonly Button _btnSync;
        private readonly Button _btnSummary;
        private readonly TextBox _txtApplicationName;
        private readonly TextBox _txtM530Port;
        private readonly Button _btnStartM530Server;
        private readonly Button _btnSendM530Raw;
        private readonly TextBox _txtM530RawHex;

        private string _configPath;
        private string _apiBaseUrl;
        private string _username;
        private string _password;
        private string _integratorAppId;
        private string _sqlServer;
        private string _sqlDatabase;
        private string _sqlUser;
        private string _sqlPass;
        private bool _huginPaymentEnabled;
        /// <summary>
        /// Together with the expiry below, this lets GetAccessTokenAsync skip the login call while
        /// more than one minute of the assumed 12-hour lifetime remains.
        /// </summary>
        private string _cachedToken;
        private DateTime _cachedTokenExpiresAtUtc;
        /// <summary>
        /// Set and cleared only in RunSyncAsync, so a timer tick that arrives while a manual sync
        /// is still awaiting returns at once.
        /// </summary>
        private bool _isBusy;

        private string _m530ApplicationName;
        private int _m530Port;
        private TcpListener _m530Listener;
        /// <summary>
        /// The single connected socket: ReplaceM530Client swaps it atomically, and a receive loop
        /// clears it only if it still holds that loop's socket.
        /// </summary>
        private Socket _m530Client;
        /// <summary>
        /// Its token ends the accept and receive loops; StopM530Server cancels and disposes it.
        /// </summary>
        private CancellationTokenSource _m530ServerCts;

        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public PrinonoCompanionForm(string[] args)
        {
            _args = args ?? Array.Empty<string>();
            Text = "Quantum Fast Sell Prinono";
            StartPosition = FormStartPosition.CenterScreen;
            Width = 860;
            Height = 520;

            _lblStatus = new Label { Left = 12, Top = 14, Width = 520, Height = 22, Text = "Hazirlaniyor..." };

            _btnSync = new Button { Left = 550, Top = 10, Width = 120, Height = 28, Text = "Eslesme Sync" };
            _btnSync.Click += async (s, e) => await RunSyncAsync(manual: true);

            _btnSummary = new Button { Left = 680, Top = 10, Width = 150, Height = 28, Text = "Siparis Ozeti" };
            _btnSummary.Click += async (s, e) => await RefreshSummaryAsync(manual: true);

            _txtApplicationName = new TextBox { Left = 12, Top = 48, Width = 150, ReadOnly = true };
            _txtM530Port = new TextBox { Left = 170, Top = 48, Width = 70 };
            _btnStartM530Server = new Button { Left = 248, Top = 46, Width = 120, Height = 26, Text = "M530 Server Baslat" };
            _btnStartM530Server.Click += async (s, e) => await ToggleM530ServerAsync();

            _txtM530RawHex = new TextBox { Left = 378, Top = 48, Width = 320 };
            _btnSendM530Raw = new Button { Left = 708, Top = 46, Width = 122, Height = 26, Text = "M530 Raw Gonder" };
            _btnSendM530Raw.Click += async (s, e) => await SendM530RawAsync();

            _txtLog = new TextBox
            {
                Left = 12,
                Top = 82,
                Width = 818,
                Height = 386,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                Font = new System.Drawing.Font("Consolas", 10F),
                BackColor = System.Drawing.Color.Black,
                ForeColor = System.Drawing.Color.White
            };

            Controls.Add(_lblStatus);
            Controls.Add(_btnSync);
            Controls.Add(_btnSummary);
            Controls.Add(_txtApplicationName);
            Controls.Add(_txtM530Port);
            Controls.Add(_btnStartM530Server);
            Controls.Add(_txtM530RawHex);
            Controls.Add(_btnSendM530Raw);
            Controls.Add(_txtLog);

            _timer = new System.Windows.Forms.Timer();
            // 60000 ms, so an automatic sync runs once a minute.
            _timer.Interval = 60000;
            _timer.Tick += async (s, e) => await RunSyncAsync(manual: false);

            // Settings must load before the first sync because the sync reads the API URL,
            // credentials and SQL fields; the timer starts only after that sync finishes, and
            // never if LoadSettings throws.
            Load += async (s, e) =>
            {
                try
                {
                    LoadSettings();
                    ApplyWindowMode();
                    await RunSyncAsync(false);
                    _timer.Start();
                }
                catch (Exception ex)
                {
                    Log("BASLANGIC HATASI: " + ex.Message);
                    _lblStatus.Text = "Baslangic hatasi";
                }
            };

            // Stopping here releases the listening port and disposes any connected socket.
            FormClosing += (s, e) =>
            {
                StopM530Server();
            };
        }

        private void ApplyWindowMode()
        {
            // Any argument equal to --minimized, ignoring case, starts the window minimized.
            if (_args.Any(x => string.Equals(x, "--minimized", StringComparison.OrdinalIgnoreCase)))
                WindowState = FormWindowState.Minimized;
        }

        private void LoadSettings()
        {
            // A --config-path=... argument wins; otherwise the config file beside the executable
            // is used.
            _configPath = GetArgValue("--config-path");
            if (string.IsNullOrWhiteSpace(_configPath))
                _configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Quantum Fast Sell.exe.config");

            var map = new ExeConfigurationFileMap { ExeConfigFilename = _configPath };
            var cfg = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

            // Enabled when OdemeServisiTuru parses to 2 or when PrinonoM530OdemeAlAktif is "1" or
            // "true"; for example mode 1 with the flag "True" still enables it.
            _huginPaymentEnabled = ReadPaymentServiceMode(cfg) == 2 || ReadBool(cfg, "PrinonoM530OdemeAlAktif");
            _apiBaseUrl = ReadValue(cfg, "PrinonoWebhookApiBaseUrl");
            _username = ReadValue(cfg, "PrinonoWebhookUsername");
            _password = ReadValue(cfg, "PrinonoWebhookPassword");
            _integratorAppId = ReadValue(cfg, "PrinonoWebhookIntegratorAppId");
            _sqlServer = ReadValue(cfg, "SqlAdi");
            _sqlDatabase = ReadValue(cfg, "SqlDatabase");
            _sqlUser = ReadValue(cfg, "SqlUser");
            _sqlPass = ReadValue(cfg, "SqlUserPass");

            _m530ApplicationName = ReadValue(cfg, "PrinonoM530ApplicationName");
            if (string.IsNullOrWhiteSpace(_m530ApplicationName))
                _m530ApplicationName = "QuantumFastSell";

            int port;
            // Port fallback order is config value, then database, then 9100; for example a config
            // value "abc" and a database result of 0 give 9100.
            if (!int.TryParse(ReadValue(cfg, "PrinonoM530Port"), out port) || port <= 0)
            {
                port = TryReadM530PortFromDatabase();
                if (port <= 0)
                    port = 9100;
            }

            _m530Port = port;
            _txtApplicationName.Text = _m530ApplicationName;
            _txtM530Port.Text = _m530Port.ToString();
            _txtM530RawHex.Text = "02";

            Log("Config: " + _configPath);
            Log("ApiBaseUrl: " + _apiBaseUrl);
            Log("IntegratorAppId: " + _integratorAppId);
            Log("HuginAktif: " + (_huginPaymentEnabled ? "1" : "0"));
            Log("M530 AppName: " + _m530ApplicationName);
            Log("M530 Port: " + _m530Port);
        }

        private async Task RunSyncAsync(bool manual)
        {
            // A run already in progress makes this call a no-op instead of queuing it.
            if (_isBusy)
                return;

            _isBusy = true;
            try
            {
                // The disabled message is logged only for manual runs so the timer does not add a
                // line every minute; finally still clears _isBusy after this return.
                if (!_huginPaymentEnabled)
                {
                    _lblStatus.Text = "Prinono GMP3 odeme servisi kapali";
                    if (manual) Log("Prinono GMP3 odeme servisi kapali. Sync calismadi.");
                    return;
                }

                var items = LoadPosMaps();
                Log("Lokal cihaz sayisi: " + items.Count);
                // With no devices, neither the API post nor the summary refresh happens.
                if (items.Count == 0)
                {
                    _lblStatus.Text = "Cihaz tanimi bulunamadi";
                    return;
                }

                await SyncPosDeviceMapsAsync(items);
                // Reached only after a successful sync; if the sync throws, the catch below sets
                // the status instead.
                await RefreshSummaryAsync(false);
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Sync hatasi";
                Log("SYNC HATA: " + ex.Message);
            }
            finally
            {
                _isBusy = false;
            }
        }

        /// <summary>
        /// Reads every row of YazarKasaPoslar, derives a device key for each, drops rows with
        /// nothing usable, and removes duplicate keys.
        /// </summary>
        private List<PosDeviceMapSyncItem> LoadPosMaps()
        {
            var result = new List<PosDeviceMapSyncItem>();

            using (var conn = new SqlConnection(BuildSqlConnectionString()))
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT 
    CAST(KasaKodu AS nvarchar(50)) AS PosKodu,
    ISNULL(OkcSeriNo, '') AS OkcSeriNo,
    ISNULL(CihazId, '') AS DeviceCsn
FROM YazarKasaPoslar";
                conn.Open();

                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // The as-cast turns DBNull into null, which becomes an empty string;
                        // KasaKodu is cast to nvarchar in the query so it reads as a string.
                        var posKodu = (r["PosKodu"] as string ?? string.Empty).Trim();
                        var okcSeriNo = (r["OkcSeriNo"] as string ?? string.Empty).Trim();
                        var deviceCsn = (r["DeviceCsn"] as string ?? string.Empty).Trim();
                        // Device key fallback is CihazId, then OkcSeriNo, then PosKodu; for
                        // example CihazId '', OkcSeriNo 'AB1', KasaKodu 5 give DeviceCsn 'AB1'.
                        if (string.IsNullOrWhiteSpace(deviceCsn))
                            deviceCsn = !string.IsNullOrWhiteSpace(okcSeriNo) ? okcSeriNo : posKodu;

                        // Because deviceCsn already falls back to the other two, this holds
                        // exactly when deviceCsn is non-blank, so only rows with all three fields
                        // blank are skipped.
                        if (!string.IsNullOrWhiteSpace(deviceCsn) || !string.IsNullOrWhiteSpace(okcSeriNo) || !string.IsNullOrWhiteSpace(posKodu))
                        {
                            result.Add(new PosDeviceMapSyncItem
                            {
                                DeviceCsn = deviceCsn,
                                OkcSeriNo = okcSeriNo,
                                PosKodu = posKodu,
                                IsActive = true
                            });
                        }
                    }
                }
            }

            // Keeps the first row for each DeviceCsn, ignoring case; the query has no ORDER BY, so
            // which duplicate survives follows the order the server returns.
            return result.GroupBy(x => (x.DeviceCsn ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                         .Select(x => x.First())
                         .ToList();
        }

        /// <summary>
        /// Returns 0 when no row matches, the value is not a positive integer, or any error occurs,
        /// so LoadSettings falls through to 9100.
        /// </summary>
        private int TryReadM530PortFromDatabase()
        {
            try
            {
                using (var conn = new SqlConnection(BuildSqlConnectionString()))
                using (var cmd = conn.CreateCommand())
                {
                    // Picks the lowest-Id row with PosTuru 1 or 2, a blank Ip and a non-blank
                    // Port.
                    cmd.CommandText = @"
SELECT TOP 1 Port
FROM YazarKasaPoslar
WHERE ISNULL(PosTuru, 0) IN (1, 2)
  AND ISNULL(LTRIM(RTRIM(Ip)), '') = ''
  AND ISNULL(LTRIM(RTRIM(Port)), '') <> ''
ORDER BY Id";
                    conn.Open();
                    var value = cmd.ExecuteScalar();
                    int port;
                    if (value != null && int.TryParse(Convert.ToString(value), out port) && port > 0)
                    {
                        Log("M530 port DB'den okundu: " + port);
                        return port;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("M530 port DB okuma hatasi: " + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Throws when no token is obtained or the API answers with a failure status;
        /// RunSyncAsync's catch turns either into a status text and log line.
        /// </summary>
        private async Task SyncPosDeviceMapsAsync(List<PosDeviceMapSyncItem> items)
        {
            var token = await GetAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("Bearer token alinamadi.");

            using (var client = CreateHttpClient(token))
            {
                // Field names serialize as written, so the outer keys are camelCase while each map
                // keeps the PascalCase property names of PosDeviceMapSyncItem.
                var payload = new { integratorAppId = _integratorAppId, maps = items };
                var json = _serializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(NormalizeBaseUrl(_apiBaseUrl) + "/api/internal/syncPosDeviceMaps", content);
                var body = await response.Content.ReadAsStringAsync();
                Log("syncPosDeviceMaps => " + (int)response.StatusCode + " " + response.ReasonPhrase);
                Log(body);
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException("Cihaz eslesme sync basarisiz: " + body);

                _lblStatus.Text = "Eslesme sync tamam";
            }
        }

        /// <summary>
        /// Sends an unauthenticated GET; on failure the status label keeps its previous text and
        /// errors are logged only for manual runs.
        /// </summary>
        private async Task RefreshSummaryAsync(bool manual)
        {
            try
            {
                using (var client = CreateHttpClient(null))
                {
                    var url = NormalizeBaseUrl(_apiBaseUrl) + "/api/getOrderStatusCounts?integratorAppId=" + Uri.EscapeDataString(_integratorAppId ?? string.Empty);
                    var response = await client.GetAsync(url);
                    var body = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        if (manual) Log("getOrderStatusCounts => " + (int)response.StatusCode + " " + body);
                        return;
                    }

                    // A null deserialization result falls back to an object whose counts are all
                    // 0.
                    var parsed = _serializer.Deserialize<OrderStatusSummaryResponse>(body) ?? new OrderStatusSummaryResponse();
                    _lblStatus.Text = string.Format("Open={0} Locked={1} Closed={2}", parsed.Open, parsed.Locked, parsed.Closed);
                    if (manual) Log("Siparis Ozet => " + _lblStatus.Text);
                }
            }
            catch (Exception ex)
            {
                if (manual) Log("OZET HATA: " + ex.Message);
            }
        }

        private async Task<string> GetAccessTokenAsync()
        {
            // The cached token is reused unless it expires within the next minute.
            if (!string.IsNullOrWhiteSpace(_cachedToken) && _cachedTokenExpiresAtUtc > DateTime.UtcNow.AddMinutes(1))
                return _cachedToken;

            var payload = new { username = _username, password = _password };
            var json = _serializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(NormalizeBaseUrl(_apiBaseUrl) + "/api/login", content);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("Login basarisiz: " + body);

            var parsed = _serializer.Deserialize<LoginResponse>(body);
            // Prefers AccessToken, then Token; an empty result is cached but fails the whitespace
            // check on the next call, forcing a fresh login.
            _cachedToken = parsed == null ? string.Empty : (parsed.AccessToken ?? parsed.Token ?? string.Empty);
            // Expiry is a fixed 12 hours from now and is not read from the response.
            _cachedTokenExpiresAtUtc = DateTime.UtcNow.AddHours(12);
            Log("Bearer token alindi.");
            return _cachedToken;
        }

        /// <summary>
        /// The caller owns and disposes the returned client; a null or blank token means no
        /// Authorization header.
        /// </summary>
        private HttpClient CreateHttpClient(string token)
        {
            var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(15);
            if (!string.IsNullOrWhiteSpace(token))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        /// <summary>
        /// Acts as a toggle: a running listener is stopped; otherwise the port is taken from the
        /// text box, which may differ from the configured one.
        /// </summary>
        private async Task ToggleM530ServerAsync()
        {
            if (_m530Listener != null)
            {
                StopM530Server();
                Log("M530 server durduruldu.");
                return;
            }

            int port;
            if (!int.TryParse((_txtM530Port.Text ?? string.Empty).Trim(), out port) || port <= 0)
            {
                Log("M530 port gecersiz.");
                return;
            }

            _m530Port = port;
            _m530ServerCts = new CancellationTokenSource();
            // Listens on every local interface.
            _m530Listener = new TcpListener(IPAddress.Any, _m530Port);
            try
            {
                _m530Listener.Start();
            }
            catch (Exception ex)
            {
                // Clears the listener and token source after a failed start so the next click
                // tries again from scratch.
                StopM530Server();
                Log("M530 START ERROR: " + ex.Message);
                return;
            }
            _btnStartM530Server.Text = "M530 Server Durdur";
            Log(string.Format("M530 server basladi. AppName={0}, Port={1}", _m530ApplicationName, _m530Port));
            // The click handler stays pending until the accept loop ends, while each await yields
            // back to the UI.
            await AcceptM530ClientAsync(_m530ServerCts.Token);
        }

        private async Task AcceptM530ClientAsync(CancellationToken token)
        {
            try
            {
                // StopM530Server ends this loop by stopping the listener, which makes the pending
                // accept fail and land in the catches below.
                while (!token.IsCancellationRequested && _m530Listener != null)
                {
                    var socket = await _m530Listener.AcceptSocketAsync();
                    // A new connection disposes the previous client, so only the newest device can
                    // be sent to and the old receive loop ends.
                    ReplaceM530Client(socket);
                    Log("M530 CONNECTED: " + SafeRemoteEndPoint(socket));
                    // The receive loop runs on the thread pool, which is why Log has to marshal
                    // its writes.
                    _ = Task.Run(() => ReceiveM530LoopAsync(socket, token), token);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                Log("M530 ACCEPT ERROR: " + ex.Message);
            }
        }

        private async Task ReceiveM530LoopAsync(Socket socket, CancellationToken token)
        {
            // Each read takes at most 4096 bytes, so a longer message is logged as several RX
            // lines.
            var buffer = new byte[4096];
            try
            {
                while (!token.IsCancellationRequested && socket != null && socket.Connected)
                {
                    var len = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), SocketFlags.None);
                    // Zero bytes means the peer closed the connection.
                    if (len <= 0)
                        break;

                    var data = buffer.Take(len).ToArray();
                    Log("M530 RX: " + ToHex(data));
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                Log("M530 RECEIVE ERROR: " + ex.Message);
            }
            finally
            {
                // Clears the field only if it still holds this socket, so a replaced socket's
                // disconnect cannot wipe the newer client.
                Interlocked.CompareExchange(ref _m530Client, null, socket);
                try { socket?.Dispose(); } catch { }
                Log("M530 DISCONNECTED");
            }
        }

        private async Task SendM530RawAsync()
        {
            if (_m530Client == null || !_m530Client.Connected)
            {
                Log("M530 bagli cihaz yok.");
                return;
            }

            try
            {
                // A token that is not hex or exceeds FF makes Convert.ToByte throw; the catch
                // below logs it and nothing is sent.
                var raw = ParseHex((_txtM530RawHex.Text ?? string.Empty).Trim());
                if (raw.Length == 0)
                {
                    Log("M530 RAW bos.");
                    return;
                }

                await _m530Client.SendAsync(new ArraySegment<byte>(raw), SocketFlags.None);
                Log("M530 TX: " + ToHex(raw));
            }
            catch (Exception ex)
            {
                Log("M530 SEND ERROR: " + ex.Message);
            }
        }

        private void StopM530Server()
        {
            try { _m530ServerCts?.Cancel(); } catch { }
            // Disposing the client first makes its receive loop exit through the
            // ObjectDisposedException catch.
            ReplaceM530Client(null);
            try { _m530Listener?.Stop(); } catch { }
            _m530Listener = null;
            _m530ServerCts?.Dispose();
            _m530ServerCts = null;
            // Guarded because this also runs from FormClosing.
            if (!IsDisposed)
                _btnStartM530Server.Text = "M530 Server Baslat";
        }

        private void ReplaceM530Client(Socket socket)
        {
            var old = Interlocked.Exchange(ref _m530Client, socket);
            try
            {
                if (old != null && old != socket)
                    old.Dispose();
            }
            catch { }
        }

        private byte[] ParseHex(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return Array.Empty<byte>();

            // Tokens may be separated by spaces, commas, semicolons, dashes, tabs or newlines; for
            // example "02 1b,41" becomes 02 1B 41.
            return hex.Split(new[] { ' ', ',', ';', '-', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(x => Convert.ToByte(x, 16))
                      .ToArray();
        }

        private string ToHex(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;
            // BitConverter gives "02-1B-41", which becomes "02 1B 41" to match ParseHex input.
            return BitConverter.ToString(data).Replace("-", " ");
        }

        private string SafeRemoteEndPoint(Socket socket)
        {
            try { return socket != null && socket.RemoteEndPoint != null ? socket.RemoteEndPoint.ToString() : "unknown"; }
            catch { return "unknown"; }
        }

        private string BuildSqlConnectionString()
        {
            var sb = new SqlConnectionStringBuilder();
            sb.DataSource = _sqlServer;
            sb.InitialCatalog = _sqlDatabase;
            sb.UserID = _sqlUser;
            sb.Password = _sqlPass;
            sb.PersistSecurityInfo = true;
            sb.MultipleActiveResultSets = true;
            return sb.ToString();
        }

        private string GetArgValue(string prefix)
        {
            // Matches the first argument starting with prefix and '=', ignoring case, and strips
            // surrounding quotes; for example --config-path="a.config" gives a.config.
            var item = _args.FirstOrDefault(x => x.StartsWith(prefix + "=", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(item))
                return null;
            return item.Substring(prefix.Length + 1).Trim('"');
        }

        private string ReadValue(System.Configuration.Configuration cfg, string key)
        {
            // A missing key yields an empty string and values are trimmed, so callers can test
            // with IsNullOrWhiteSpace.
            return cfg.AppSettings.Settings[key] == null ? string.Empty : (cfg.AppSettings.Settings[key].Value ?? string.Empty).Trim();
        }

        private bool ReadBool(System.Configuration.Configuration cfg, string key)
        {
            var value = ReadValue(cfg, key);
            // Only "1" or "true" in any case count as true; "yes" or "2" are false.
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private int ReadPaymentServiceMode(System.Configuration.Configuration cfg)
        {
            int value;
            // A missing or non-numeric value yields mode 0.
            if (int.TryParse(ReadValue(cfg, "OdemeServisiTuru"), out value))
                return value;
            return 0;
        }

        private string NormalizeBaseUrl(string value)
        {
            // Trailing slashes are removed so appending a route that starts with '/' yields a
            // single slash.
            return (value ?? string.Empty).Trim().TrimEnd('/');
        }

        private void Log(string message)
        {
            var line = string.Format("[{0:HH:mm:ss}] {1}", DateTime.Now, message);
            if (_txtLog.InvokeRequired)
            {
                // Re-enters Log on the UI thread and blocks the calling thread until the line is
                // appended; the timestamp is then taken on the UI thread.
                _txtLog.Invoke(new Action<string>(Log), message);
                return;
            }

            _txtLog.AppendText(line + Environment.NewLine);
            _txtLog.SelectionStart = _txtLog.TextLength;
            _txtLog.ScrollToCaret();
        }

        /// <summary>
        /// Serialized into the sync payload; LoadPosMaps sets IsActive to true for every item.
        /// </summary>
        private sealed class PosDeviceMapSyncItem
        {
            public string OkcSeriNo { get; set; }
            public string PosKodu { get; set; }
            public string DeviceCsn { get; set; }
            public bool IsActive { get; set; }
        }

        /// <summary>
        /// The login response may carry the token under either property name; GetAccessTokenAsync
        /// tries AccessToken first.
        /// </summary>
        private sealed class LoginResponse
        {
            public string AccessToken { get; set; }
            public string Token { get; set; }
        }

        /// <summary>
        /// Properties absent from the JSON stay 0 in the status label.
        /// </summary>
        private sealed class OrderStatusSummaryResponse
        {
            public int Open { get; set; }
            public int Closed { get; set; }
            public int Locked { get; set; }
        }
    }
}
