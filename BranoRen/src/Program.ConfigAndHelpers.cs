/*
 * Shared helpers for the sync code. Settings are read from an in-memory cache before AppSettings
 * and clamped where they are numeric, and SQL and webhook HTTP clients are built from them. The
 * webhook bearer token is obtained through /api/login and kept in the shared CachedApiAccessToken
 * field until a login fails or a refresh is forced. State and event rows for each bill are written
 * to BranoRenState and BranoRenEvents. SHA-256 fingerprints of the outgoing payload and of the
 * item lines let callers skip pushes when nothing changed. Discount math and the completion of a
 * closed bill's document and e-Adisyon outputs are also here.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BranoRen
{
    internal static partial class Program
    {
        /// <summary>
        /// Consulted before AppSettings, with case-insensitive keys; reads go through SettingsLock.
        /// </summary>
        private static readonly Dictionary<string, string> SettingsCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object SettingsLock = new object();
        /// <summary>
        /// One shared instance builds the login body, parses the token response and produces hash
        /// fingerprints.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>
        /// Example: a cached "  5 " returns "5". A cached whitespace string is not null, so
        /// AppSettings is not consulted and defaultValue is returned.
        /// </summary>
        private static string GetConfig(string key, string defaultValue)
        {
            string value;
            lock (SettingsLock)
            {
                // Only the cache lookup is locked; the AppSettings fallback runs outside the lock.
                SettingsCache.TryGetValue(key, out value);
            }

            if (value == null)
            {
                value = ConfigurationManager.AppSettings[key];
            }

            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }

        private static bool GetConfigBool(string key, bool defaultValue)
        {
            var value = GetConfig(key, null);
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            // Only "1" or "true" in any case counts as true; any other non-blank text, such as
            // "yes", gives false rather than defaultValue.
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The value is in seconds, clamped to 1..300 and returned in milliseconds. Examples: "0"
        /// gives 1000, "abc" gives 3000 and "500" gives 300000.
        /// </summary>
        private static int GetSyncIntervalMilliseconds()
        {
            int parsed;
            if (!int.TryParse(GetConfig("PrinonoSyncIntervalSeconds", "3"), out parsed))
            {
                parsed = 3;
            }
            if (parsed < 1)
            {
                parsed = 1;
            }
            if (parsed > 300)
            {
                parsed = 300;
            }
            return parsed * 1000;
        }

        /// <summary>
        /// Returns seconds clamped to 5..120, with 15 used when the value is unparsable; both the
        /// login client and the API client use it.
        /// </summary>
        private static int GetWebhookApiTimeoutSeconds()
        {
            int parsed;
            if (!int.TryParse(GetConfig("PrinonoWebhookApiTimeoutSeconds", "15"), out parsed))
            {
                parsed = 15;
            }
            if (parsed < 5)
            {
                parsed = 5;
            }
            if (parsed > 120)
            {
                parsed = 120;
            }
            return parsed;
        }

        /// <summary>
        /// A blank SqlUser switches to integrated security and ignores SqlUserPass.
        /// MultipleActiveResultSets lets several readers stay open on one connection.
        /// </summary>
        private static string BuildConnectionString()
        {
            var csb = new SqlConnectionStringBuilder
            {
                DataSource = GetConfig("SqlAdi", string.Empty),
                InitialCatalog = GetConfig("SqlDatabase", string.Empty),
                MultipleActiveResultSets = true
            };
            var user = GetConfig("SqlUser", string.Empty);
            if (!string.IsNullOrWhiteSpace(user))
            {
                csb.UserID = user;
                csb.Password = GetConfig("SqlUserPass", string.Empty) ?? string.Empty;
                csb.IntegratedSecurity = false;
            }
            else
            {
                csb.IntegratedSecurity = true;
            }

            return csb.ConnectionString;
        }

        // requireToken: token alınamazsa istemci üretilmez (upsert için zorunlu).
        private static HttpClient CreateAuthorizedWebhookApiClient(string baseUrl, string username, string password, bool requireToken)
        {
            var normalizedBaseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            if (string.IsNullOrWhiteSpace(normalizedBaseUrl))
            {
                return null;
            }

            // forceRefresh is false, so a cached token is reused without calling /api/login.
            var token = GetCachedWebhookApiToken(normalizedBaseUrl, username, password, false);
            if (requireToken && string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(GetWebhookApiTimeoutSeconds());
            if (!string.IsNullOrWhiteSpace(token))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return client;
        }

        /// <summary>
        /// Once a non-blank token is cached, it is returned for any arguments until forceRefresh is
        /// passed. A failed login or an exception clears the cache and returns an empty string.
        /// </summary>
        private static string GetCachedWebhookApiToken(string baseUrl, string username, string password, bool forceRefresh)
        {
            if (!forceRefresh && !string.IsNullOrWhiteSpace(CachedApiAccessToken))
            {
                return CachedApiAccessToken;
            }

            var normalizedBaseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(GetWebhookApiTimeoutSeconds());
                    var json = Serializer.Serialize(new { username = username, password = password });
                    // Blocks on the async calls. A timeout or network error surfaces as an
                    // exception and is handled by the catch below.
                    var response = client.PostAsync(normalizedBaseUrl + "/api/login", new StringContent(json, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                    var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        WriteTrace("ERR", "Webhook login başarısız. BaseUrl=" + normalizedBaseUrl + ", Username=" + username + ", Http=" + Convert.ToInt32(response.StatusCode).ToString(CultureInfo.InvariantCulture) + ", Body=" + SafeSnippet(body, 400));
                        CachedApiAccessToken = null;
                        return string.Empty;
                    }

                    var parsed = Serializer.Deserialize<Dictionary<string, object>>(body);
                    object value;
                    string token = string.Empty;
                    // "accessToken" is tried first. If that key exists with a null value, the ||
                    // short-circuits and "token" is not tried, so the token stays empty.
                    if (parsed != null && (parsed.TryGetValue("accessToken", out value) || parsed.TryGetValue("token", out value)) && value != null)
                    {
                        token = value.ToString();
                    }

                    // A successful response without either key caches an empty string, which the
                    // next call treats as missing, so it logs in again.
                    CachedApiAccessToken = token;
                    return token;
                }
            }
            catch (Exception ex)
            {
                WriteTrace("ERR", "Webhook login exception. BaseUrl=" + normalizedBaseUrl + ", Username=" + username + ", Ex=" + FormatExceptionForLog(ex));
                CachedApiAccessToken = null;
                return string.Empty;
            }
        }

        /// <summary>
        /// The row is inserted unconsumed with the database server's time; null strings are stored
        /// as empty.
        /// </summary>
        private static void InsertEvent(SqlConnection conn, int adisyonId, string eventType, int orderNo, string deviceCsn, string message)
        {
            const string sql = @"
INSERT INTO BranoRenEvents (AdisyonId, EventType, OrderNo, DeviceCsn, MessageText, CreatedAt, IsConsumed)
VALUES (@AdisyonId, @EventType, @OrderNo, @DeviceCsn, @MessageText, GETDATE(), 0)";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                cmd.Parameters.AddWithValue("@EventType", eventType ?? string.Empty);
                cmd.Parameters.AddWithValue("@OrderNo", orderNo);
                cmd.Parameters.AddWithValue("@DeviceCsn", deviceCsn ?? string.Empty);
                cmd.Parameters.AddWithValue("@MessageText", SafeDbMessage(message));
                cmd.ExecuteNonQuery();
            }
        }

        // payloadHash null ise mevcut hash korunur, boş ise temizlenir.
        private static void SaveState(SqlConnection conn, int adisyonId, int belgeId, int orderNo, string deviceCsn, bool isClosed, string status, string rawResponse, string payloadHash = null)
        {
            // Upserts by AdisyonId, and LastPushAt is set to the server time on every save.
            const string sql = @"
IF EXISTS (SELECT 1 FROM BranoRenState WHERE AdisyonId=@AdisyonId)
BEGIN
    UPDATE BranoRenState
    SET BelgeId=@BelgeId, OrderNo=@OrderNo, DeviceCsn=@DeviceCsn, IsClosed=@IsClosed, LastStatus=@LastStatus,
        LastPushAt=GETDATE(), LastResponse=@LastResponse, LastPayloadHash=ISNULL(@LastPayloadHash, LastPayloadHash)
    WHERE AdisyonId=@AdisyonId
END
ELSE
BEGIN
    INSERT INTO BranoRenState (AdisyonId, BelgeId, OrderNo, DeviceCsn, IsClosed, LastStatus, LastPushAt, LastResponse, LastPayloadHash)
    VALUES (@AdisyonId, @BelgeId, @OrderNo, @DeviceCsn, @IsClosed, @LastStatus, GETDATE(), @LastResponse, @LastPayloadHash)
END";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                cmd.Parameters.AddWithValue("@BelgeId", belgeId);
                cmd.Parameters.AddWithValue("@OrderNo", orderNo);
                cmd.Parameters.AddWithValue("@DeviceCsn", deviceCsn ?? string.Empty);
                cmd.Parameters.AddWithValue("@IsClosed", isClosed);
                cmd.Parameters.AddWithValue("@LastStatus", status ?? string.Empty);
                cmd.Parameters.AddWithValue("@LastResponse", rawResponse ?? string.Empty);
                // Null becomes DBNull, so ISNULL keeps the stored hash on update and inserts NULL
                // on a new row.
                cmd.Parameters.AddWithValue("@LastPayloadHash", (object)payloadHash ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// True when at least one matching event was created within the last minutes on the
        /// database server's clock; for example, 10 looks back ten minutes from GETDATE().
        /// </summary>
        private static bool HasRecentEvent(SqlConnection conn, int adisyonId, string eventType, int minutes)
        {
            const string sql = @"
SELECT TOP 1 1
FROM BranoRenEvents
WHERE AdisyonId=@AdisyonId
  AND EventType=@EventType
  AND CreatedAt >= DATEADD(MINUTE, -@Minutes, GETDATE())";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                cmd.Parameters.AddWithValue("@EventType", eventType ?? string.Empty);
                cmd.Parameters.AddWithValue("@Minutes", minutes);
                var value = cmd.ExecuteScalar();
                // ExecuteScalar returns null when the query yields no row.
                return value != null && value != DBNull.Value;
            }
        }

        /// <summary>
        /// Same check as HasRecentEvent without the time window.
        /// </summary>
        private static bool HasAnyEvent(SqlConnection conn, int adisyonId, string eventType)
        {
            const string sql = @"SELECT TOP 1 1 FROM BranoRenEvents WHERE AdisyonId=@AdisyonId AND EventType=@EventType";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                cmd.Parameters.AddWithValue("@EventType", eventType ?? string.Empty);
                var value = cmd.ExecuteScalar();
                return value != null && value != DBNull.Value;
            }
        }

        private static PaymentType ResolvePaymentType(List<PaymentType> paymentTypes, string okcSeriNo)
        {
            if (paymentTypes == null || paymentTypes.Count == 0)
            {
                return null;
            }

            // Adisyonda ÖKC seri no yoksa ilk Prinono cihazı kullanılır.
            if (string.IsNullOrWhiteSpace(okcSeriNo))
            {
                return paymentTypes.FirstOrDefault();
            }

            // When a serial is given but no entry matches, this returns null rather than falling
            // back to the first entry.
            return paymentTypes.FirstOrDefault(x => string.Equals(x.OkcSeriNo, okcSeriNo.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // Prinono cihazı ÖKC seri numarası ile tanınır (API'deki csn).
        private static bool IsPrinonoDevice(string okcSeriNo, string posKodu)
        {
            return !string.IsNullOrWhiteSpace(okcSeriNo);
        }

        // CreatedAt her turda değiştiği için hash'e girmez.
        private static string ComputePayloadHash(InternalUpsertOrderRequest payload)
        {
            // A null payload yields an empty string, not the hash of an empty fingerprint.
            if (payload == null)
            {
                return string.Empty;
            }

            // The anonymous type fixes the property order, so equal field values always serialize
            // to the same text and give the same hash.
            var fingerprint = Serializer.Serialize(new
            {
                payload.Csn,
                payload.Name,
                payload.No,
                payload.Status,
                payload.TotalAmount,
                payload.SubtotalAmount,
                payload.DiscountRate,
                payload.DiscountAmount,
                payload.Note,
                payload.WaiterName,
                payload.Section,
                payload.TaxPayerNo,
                payload.TaxPayerTitle,
                payload.SourceBelgeId,
                payload.SourcePosKodu,
                payload.Items
            });
            return ComputeSha256Hex(fingerprint);
        }

        /// <summary>
        /// Builds "MalzemeId|Quantity|Price|Vat|LineTotal;" for each item and hashes the result, so
        /// item order matters. The "0.####" invariant format makes 2.5000 and 2.5 both "2.5". Null
        /// items are skipped, and a null list hashes an empty string.
        /// </summary>
        private static string BuildItemStructureHash(List<ItemRow> items)
        {
            var sb = new StringBuilder();
            foreach (var item in items ?? new List<ItemRow>())
            {
                if (item == null)
                {
                    continue;
                }

                sb.Append(item.MalzemeId.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(item.Quantity.ToString("0.####", CultureInfo.InvariantCulture)).Append('|')
                  .Append(item.UnitPriceKdvHaric.ToString("0.####", CultureInfo.InvariantCulture)).Append('|')
                  .Append(item.Vat.ToString("0.####", CultureInfo.InvariantCulture)).Append('|')
                  .Append(item.LineTotal.ToString("0.####", CultureInfo.InvariantCulture)).Append(';');
            }
            return ComputeSha256Hex(sb.ToString());
        }

        private static string ComputeSha256Hex(string text)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                // Produces 64 uppercase hex characters.
                return string.Concat(bytes.Select(b => b.ToString("X2")));
            }
        }

        // Hash aynı olsa da uzak sipariş aktif (OPEN/LOCKED) bilinmiyorsa yeniden push edilir; cihazın kapattığı
        // (CLOSED_ERROR: yerel kapanış bekliyor) sipariş yeniden OPEN gönderilmez.
        private static bool ShouldForceRepushForOpenOrder(StateRow state, InternalUpsertOrderRequest payload)
        {
            if (state == null || payload == null)
            {
                return false;
            }

            if (state.OrderNo != payload.No)
            {
                return true;
            }

            // Example: "open " becomes "OPEN" and returns false, while "" or "CLOSED" returns
            // true. An OrderNo mismatch above returns true whatever the status.
            var status = (state.LastStatus ?? string.Empty).Trim().ToUpperInvariant();
            return status != "OPEN" && status != "LOCKED" && status != "REMOTE_MISSING" && status != "CLOSED_ERROR";
        }

        private static string SafeSnippet(string text, int maxLength)
        {
            var snippet = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            // The "..." is appended after the cut, so a trimmed snippet can be up to maxLength + 3
            // characters long.
            return snippet.Length <= maxLength ? snippet : snippet.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Null or non-positive rates give null, rates are capped at 100 and then rounded to 2
        /// places away from zero; for example, 12.345 becomes 12.35 and 150 becomes 100.
        /// </summary>
        private static decimal? NormalizeDiscountRate(decimal? discountRate)
        {
            if (!discountRate.HasValue || discountRate.Value <= 0m)
            {
                return null;
            }

            return Math.Round(Math.Min(discountRate.Value, 100m), 2, MidpointRounding.AwayFromZero);
        }

        // KDV dahil satır tutarı üzerinden indirim tutarı.
        private static decimal? CalculateDiscountAmount(ItemRow item)
        {
            if (item == null)
            {
                return null;
            }

            if (item.DiscountAmount.HasValue && item.DiscountAmount.Value > 0m)
            {
                return Math.Round(item.DiscountAmount.Value, 2, MidpointRounding.AwayFromZero);
            }

            var rate = NormalizeDiscountRate(item.DiscountRate);
            if (!rate.HasValue)
            {
                return null;
            }

            // Example: UnitPriceKdvHaric 10, Vat 20, Quantity 3 and rate 10 give a unit of 12.00,
            // a line of 36.00 and a discount of 3.60. Each step is rounded to 2 places.
            var unit = Math.Round(item.UnitPriceKdvHaric * (1m + (item.Vat / 100m)), 2, MidpointRounding.AwayFromZero);
            // A zero or negative quantity is treated as 1.
            var lineSubtotal = Math.Round(unit * (item.Quantity <= 0m ? 1m : item.Quantity), 2, MidpointRounding.AwayFromZero);
            return Math.Round(lineSubtotal * rate.Value / 100m, 2, MidpointRounding.AwayFromZero);
        }

        // Kapanmış adisyonun kapanış belgesi, çekirdek kayıtları ve e-Adisyon kaydı/yazdırması eksikse tamamlanır.
        private static void EnsureCloseOutputArtifacts(SqlConnection conn, StateRow state, AdisyonRow adisyon)
        {
            // The steps run in order: get or create the closing document, ensure its core records,
            // link it to the bill, then prepare e-Adisyon. The first failure logs a warning and
            // stops, and exceptions are logged rather than thrown.
            if (conn == null || state == null || adisyon == null || !adisyon.Kapatildi)
            {
                return;
            }

            try
            {
                string message;
                var belge = TryGetOrCreateBelgeForClosing(conn, state, adisyon, out _, out message);
                if (belge == null)
                {
                    WriteTrace("WRN", "Kapanış çıktıları tamamlanamadı. AdisyonId=" + adisyon.Id + ", " + message);
                    return;
                }

                string coreError;
                if (!EnsureBelgeCoreRecordsForClosing(conn, adisyon, belge, out coreError))
                {
                    WriteTrace("WRN", "Kapanış çıktıları tamamlanamadı. AdisyonId=" + adisyon.Id + ", " + coreError);
                    return;
                }

                // The ISNULL(...)=0 condition means an existing link is never overwritten, so
                // repeated runs leave it unchanged.
                using (var cmd = new SqlCommand("UPDATE RestaurantAdisyonlar SET KapanisBelgeId=@BelgeId WHERE Id=@AdisyonId AND ISNULL(KapanisBelgeId,0)=0", conn))
                {
                    cmd.Parameters.AddWithValue("@BelgeId", belge.BelgeId);
                    cmd.Parameters.AddWithValue("@AdisyonId", adisyon.Id);
                    cmd.ExecuteNonQuery();
                }

                if (ShouldPrepareEAdisyon(conn, adisyon, belge))
                {
                    // The current local time is used when the bill has no KapanisZaman.
                    var closeTime = adisyon.KapanisZaman ?? DateTime.Now;
                    var warning = string.Empty;
                    EnsureEAdisyonRecord(conn, adisyon, belge, closeTime);
                    TryEnsureEAdisyonPrinted(conn, adisyon.Id, state, closeTime, ref warning);
                }
            }
            catch (Exception ex)
            {
                WriteTrace("WRN", "Kapanış çıktıları tamamlanamadı. AdisyonId=" + adisyon.Id + ", " + ex.Message);
            }
        }
    }
}
