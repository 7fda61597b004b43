/*
 * Builds order payloads for an order webhook API, posts them over HTTP, and reads restaurant
 * check, payment-type and document rows from SQL Server. A status-only payload is built from the
 * tracked state row and the check row, with its identity chosen by a fixed order of precedence.
 * Before posting, EnsureRequiredItemsForApi makes sure the item list is not empty, and a 401
 * response leads to one retry with a new token. IsPayloadEligibleForApiPush gates the full-order
 * statuses and fills missing totals from the items first. IsSyncResponseSuccess and
 * GetResponseDeviceCsn read the returned text. The query helpers run on the connection the caller
 * passes in; GetAdisyonById probes optional columns so that one SELECT works whether or not they
 * exist.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace BranoRen
{
    internal static partial class Program
    {
        /// <summary>
        /// Builds a payload with zero totals and an empty item list, for pushing only a status
        /// change. A blank status becomes "CANCELLED"; any other status is trimmed and upper-cased,
        /// so " closed " is sent as "CLOSED".
        /// </summary>
        private static InternalUpsertOrderRequest BuildStatusOnlyPayload(SqlConnection conn, StateRow state, AdisyonRow adisyon, PaymentType paymentType, string status, string note)
        {
            // No document row is passed here, so the identity is the check's Id, then
            // state.AdisyonId, then state.BelgeId, and otherwise 1.
            int identityId = GetStableRestaurantOrderIdentity(adisyon, state, null);
            int orderNo = identityId > 0
                ? identityId
                : state != null && state.OrderNo > 0
                    ? state.OrderNo
                    : 1;
            // The device CSN tracked in the state row takes priority over the check's OkcSeriNo.
            // If both are blank, Csn and SourceOkcSeriNo are sent as empty strings.
            string csn = string.Empty;
            if (state != null && !string.IsNullOrWhiteSpace(state.DeviceCsn))
            {
                csn = state.DeviceCsn;
            }
            else if (adisyon != null && !string.IsNullOrWhiteSpace(adisyon.OkcSeriNo))
            {
                csn = adisyon.OkcSeriNo;
            }

            int adisyonIdForName = identityId > 0
                ? identityId
                : state != null
                    ? state.AdisyonId
                    : 0;
            // With an identity of 1234 the order name becomes "Adisyon 1234".
            string name = "Adisyon " + adisyonIdForName;

            string taxNo;
            string taxTitle;
            // The company code comes from the check, or is empty when there is no check. Blank tax
            // values are sent as null rather than as empty strings.
            GetWebhookTaxInfo(conn, adisyon != null ? adisyon.SirketKodu : string.Empty, out taxNo, out taxTitle);

            // SourceBelgeId and SourceAdisyonId both take identityId, which lets
            // EnsureStableRestaurantIdentity find them equal. CreatedAt uses local time, not UTC.
            InternalUpsertOrderRequest payload = new InternalUpsertOrderRequest
            {
                Id = null,
                MatchId = null,
                IntegratorAppId = GetIntegratorAppId(),
                Csn = csn,
                Name = name,
                No = orderNo,
                Status = string.IsNullOrWhiteSpace(status) ? "CANCELLED" : status.Trim().ToUpperInvariant(),
                TotalAmount = 0m,
                SubtotalAmount = 0m,
                CreatedAt = DateTime.Now,
                Note = note,
                WaiterName = null,
                Section = null,
                DiscountRate = null,
                DiscountAmount = null,
                TaxPayerNo = string.IsNullOrWhiteSpace(taxNo) ? null : taxNo,
                TaxPayerTitle = string.IsNullOrWhiteSpace(taxTitle) ? null : taxTitle,
                SourceType = "RESTAURANT",
                SourceBelgeId = identityId > 0 ? identityId : 1,
                SourceAdisyonId = identityId > 0 ? (int?)identityId : null,
                SourceBelgeTuru = null,
                SourceOkcSeriNo = csn,
                SourcePosKodu = paymentType != null ? paymentType.PosKodu : string.Empty,
                Items = new List<InternalOrderItemRequest>()
            };

            // This only logs a mismatch. The payload is returned unchanged either way.
            EnsureStableRestaurantIdentity(payload, status);
            return payload;
        }

        /// <summary>
        /// Picks the first positive value in this order: check Id, state AdisyonId, document
        /// BelgeId, state BelgeId. For example, with no check, a state AdisyonId of 0 and a
        /// document BelgeId of 88, the result is 88. When none is positive it returns 1, so the
        /// result is at least 1.
        /// </summary>
        private static int GetStableRestaurantOrderIdentity(AdisyonRow adisyon, StateRow state, BelgeRow belge)
        {
            if (adisyon != null && adisyon.Id > 0)
            {
                return adisyon.Id;
            }

            if (state != null && state.AdisyonId > 0)
            {
                return state.AdisyonId;
            }

            if (belge != null && belge.BelgeId > 0)
            {
                return belge.BelgeId;
            }

            if (state != null && state.BelgeId > 0)
            {
                return state.BelgeId;
            }

            return 1;
        }

        /// <summary>
        /// Logs a warning when the two source ids differ and changes nothing. A null
        /// SourceAdisyonId counts as 0, so SourceBelgeId 1 with a null SourceAdisyonId is logged as
        /// a mismatch of 1 against 0.
        /// </summary>
        private static void EnsureStableRestaurantIdentity(InternalUpsertOrderRequest payload, string status)
        {
            if (payload == null)
            {
                return;
            }

            int sourceAdisyonId = payload.SourceAdisyonId.GetValueOrDefault();
            if (payload.SourceBelgeId == sourceAdisyonId)
            {
                return;
            }

            WriteTrace(
                "WRN",
                "Restaurant payload identity mismatch. Status=" + (status ?? string.Empty)
                + ", No=" + payload.No.ToString()
                + ", SourceBelgeId=" + payload.SourceBelgeId.ToString()
                + ", SourceAdisyonId=" + sourceAdisyonId.ToString());
        }

        /// <summary>
        /// Returns the response body as text whether the HTTP status shows success or not. When the
        /// settings are missing or the request throws, it returns a small JSON object with an
        /// "error" key, which IsSyncResponseSuccess treats as failure. The async calls are waited
        /// on synchronously, so the caller's thread blocks for up to the client timeout.
        /// </summary>
        private static string PushOrderToWebhookApi(InternalUpsertOrderRequest payload)
        {
            // Runs before serialization so that any placeholder item it adds is included in the
            // posted JSON.
            EnsureRequiredItemsForApi(payload);

            string baseUrl = GetConfig("PrinonoWebhookApiBaseUrl", string.Empty);
            string username = GetConfig("PrinonoWebhookUsername", string.Empty);
            string password = GetConfig("PrinonoWebhookPassword", string.Empty);
            // The client is disposed when this block ends, so the retry below must reuse it inside
            // the same block.
            using (HttpClient client = CreateAuthorizedWebhookApiClient(baseUrl, username, password, true))
            {
                // Trailing slashes are trimmed so that appending "/api/internal/upsertOrder" never
                // produces a double slash.
                string normalizedBaseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
                if (client == null || string.IsNullOrWhiteSpace(normalizedBaseUrl))
                {
                    WriteTrace("ERR", "Webhook client oluşturulamadı. BaseUrl=" + normalizedBaseUrl + ", Username=" + username);
                    return "{\"error\":\"Prinono webhook API ayarları eksik.\"}";
                }

                try
                {
                    // The payload is serialized once and reused for the retry, so both attempts
                    // send the same body.
                    string payloadJson = Serializer.Serialize(payload);
                    WriteTrace("API", "POST /api/internal/upsertOrder Status=" + (payload != null ? payload.Status : string.Empty) +
                        ", No=" + (payload != null ? payload.No.ToString() : "0") +
                        ", Csn=" + (payload != null ? payload.Csn : string.Empty) +
                        ", TaxPayerNo=" + (payload != null ? payload.TaxPayerNo : string.Empty) +
                        ", BaseUrl=" + normalizedBaseUrl +
                        ", TimeoutSec=" + GetWebhookApiTimeoutSeconds().ToString(CultureInfo.InvariantCulture));
                    HttpResponseMessage httpResponse = client.PostAsync(normalizedBaseUrl + "/api/internal/upsertOrder", new StringContent(payloadJson, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                    // The body is read for every status code, because non-success bodies are
                    // logged and returned as well.
                    string responseBody = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // On 401 it asks for a token again. If a non-blank token comes back, it
                        // replaces the Authorization header and posts once more. A second 401, or
                        // a blank token, is returned to the caller as it is.
                        string refreshed = GetCachedWebhookApiToken(normalizedBaseUrl, username, password, true);
                        if (!string.IsNullOrWhiteSpace(refreshed))
                        {
                            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", refreshed);
                            WriteTrace("WRN", "upsertOrder 401 aldi. Token yenilenip tek sefer retry yapiliyor. No=" + (payload != null ? payload.No.ToString() : "0") + ", Csn=" + (payload != null ? payload.Csn : string.Empty));
                            httpResponse = client.PostAsync(normalizedBaseUrl + "/api/internal/upsertOrder", new StringContent(payloadJson, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                            responseBody = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        }
                    }

                    // The trace level follows the final response, the retried one if a retry
                    // happened. At most a 400-character snippet of the body goes to the log.
                    WriteTrace(httpResponse.IsSuccessStatusCode ? "API" : "ERR", "upsertOrder response Http=" + Convert.ToInt32(httpResponse.StatusCode).ToString(CultureInfo.InvariantCulture) +
                        ", No=" + (payload != null ? payload.No.ToString() : "0") +
                        ", Csn=" + (payload != null ? payload.Csn : string.Empty) +
                        ", Body=" + SafeSnippet(responseBody, 400));
                    return responseBody;
                }
                catch (Exception ex)
                {
                    // Any exception from the post or the body read ends up here, including those
                    // raised by the synchronous waits, and is turned into the error JSON below.
                    WriteTrace("ERR", "Webhook upsertOrder exception. BaseUrl=" + normalizedBaseUrl + ", Username=" + username + ", TimeoutSec=" + GetWebhookApiTimeoutSeconds().ToString(CultureInfo.InvariantCulture) + ", No=" + (payload != null ? payload.No.ToString() : "0") + ", Csn=" + (payload != null ? payload.Csn : string.Empty) + ", Ex=" + FormatExceptionForLog(ex));
                    return "{\"error\":\"Webhook request failed.\"}";
                }
            }
        }

        /// <summary>
        /// Mutates the payload in place: it replaces a null item list, drops null entries, and adds
        /// one placeholder item when nothing is left.
        /// </summary>
        private static void EnsureRequiredItemsForApi(InternalUpsertOrderRequest payload)
        {
            if (payload == null)
            {
                return;
            }

            if (payload.Items == null)
            {
                payload.Items = new List<InternalOrderItemRequest>();
            }

            // Webhook API requires non-empty Items list.
            payload.Items = payload.Items.Where(x => x != null).ToList();
            // When at least one real item remains, the payload is left exactly as filtered.
            if (payload.Items.Count > 0)
            {
                return;
            }

            WriteTrace(
                "WRN",
                "Payload Items bos oldugu icin otomatik placeholder item eklendi. Status=" + (payload.Status ?? string.Empty)
                + ", No=" + payload.No.ToString(CultureInfo.InvariantCulture)
                + ", Csn=" + (payload.Csn ?? string.Empty));

            // The placeholder has a unit price of 0 and a quantity of 1. Its gross is therefore 0,
            // and EnsurePayloadTotalsFromItems skips it, so totals are unchanged.
            payload.Items.Add(new InternalOrderItemRequest
            {
                Name = "Durum Guncelleme",
                UnitPrice = 0m,
                Vat = 0,
                Quantity = 1m,
                Barcode = string.Empty,
                Unit = "ADET",
                Note = "AUTO_PLACEHOLDER_ITEM",
                DiscountRate = null,
                DiscountAmount = null
            });
        }

        /// <summary>
        /// A configured app id is used as written, only trimmed. Otherwise the webhook username is
        /// used, trimmed and lower-cased, so " Kasa01 " becomes "kasa01". When neither is set, the
        /// result is an empty string.
        /// </summary>
        private static string GetIntegratorAppId()
        {
            string configured = GetConfig("PrinonoWebhookIntegratorAppId", string.Empty);
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return configured.Trim();
            }

            string username = GetConfig("PrinonoWebhookUsername", string.Empty);
            return string.IsNullOrWhiteSpace(username)
                ? string.Empty
                : username.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Returns false with a Turkish reason text when a full-order payload should not be pushed.
        /// Statuses other than OPEN, CLOSED and LOCKED always pass, including a blank status.
        /// </summary>
        private static bool IsPayloadEligibleForApiPush(InternalUpsertOrderRequest payload, out string reason)
        {
            reason = string.Empty;

            if (payload == null)
            {
                reason = "Payload boş.";
                return false;
            }

            string status = (payload.Status ?? string.Empty).Trim().ToUpperInvariant();
            bool isFullOrderStatus = status == "OPEN" || status == "CLOSED" || status == "LOCKED";
            if (!isFullOrderStatus)
            {
                // Diğer durum paketlerinde tutar/item alanları boş olabilir.
                return true;
            }

            // Has a side effect: it may overwrite TotalAmount and SubtotalAmount on the payload
            // before they are checked.
            EnsurePayloadTotalsFromItems(payload);

            // A total of 0 is accepted but the subtotal must be positive. For example, total 0
            // with subtotal 10.00 passes this check.
            decimal total = Math.Round(payload.TotalAmount, 2, MidpointRounding.AwayFromZero);
            decimal subtotal = Math.Round(payload.SubtotalAmount, 2, MidpointRounding.AwayFromZero);
            if (total < 0m || subtotal <= 0m)
            {
                reason = "Toplam/Subtotal 0 veya negatif.";
                return false;
            }

            // Items is checked after the totals, so a payload with no items fails here only when
            // its own totals were already positive.
            if (payload.Items == null || payload.Items.Count == 0)
            {
                reason = "Kalem listesi boş.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(payload.TaxPayerNo))
            {
                reason = "TaxPayerNo boş.";
                return false;
            }

            // Requires at least one non-null item with both quantity and unit price above zero.
            // Items priced only through discounts do not count.
            bool hasPositivePricedItem = payload.Items.Any(x =>
                x != null
                && x.Quantity > 0m
                && x.UnitPrice > 0m);
            if (!hasPositivePricedItem)
            {
                reason = "Pozitif tutarlı kalem yok.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Recomputes subtotal and total from the items. The payload's values are replaced only
        /// where they are zero or negative, so positive totals sent by the caller are kept.
        /// </summary>
        private static void EnsurePayloadTotalsFromItems(InternalUpsertOrderRequest payload)
        {
            if (payload == null || payload.Items == null || payload.Items.Count == 0)
            {
                return;
            }

            decimal calculatedSubtotal = 0m;
            decimal calculatedTotal = 0m;

            foreach (InternalOrderItemRequest item in payload.Items)
            {
                // Null items and items with zero or negative quantity add nothing to either sum.
                if (item == null || item.Quantity <= 0m)
                {
                    continue;
                }

                decimal quantity = item.Quantity <= 0m ? 1m : item.Quantity;
                // A negative unit price is clamped to 0, so that item's gross becomes 0 and it is
                // skipped just below.
                decimal unitPrice = item.UnitPrice < 0m ? 0m : item.UnitPrice;
                decimal gross = Math.Round(unitPrice * quantity, 2, MidpointRounding.AwayFromZero);
                if (gross <= 0m)
                {
                    continue;
                }

                // The discount is rounded and clamped to the range 0 to gross. For example, unit
                // price 12.50 × quantity 2 gives a gross of 25.00; a discount of 30 becomes 25.00,
                // so the item adds 25.00 to the subtotal and 0 to the total.
                decimal discount = Math.Round(item.DiscountAmount.GetValueOrDefault(), 2, MidpointRounding.AwayFromZero);
                if (discount < 0m)
                {
                    discount = 0m;
                }
                if (discount > gross)
                {
                    discount = gross;
                }

                calculatedSubtotal += gross;
                calculatedTotal += gross - discount;
            }

            calculatedSubtotal = Math.Round(calculatedSubtotal, 2, MidpointRounding.AwayFromZero);
            calculatedTotal = Math.Round(calculatedTotal, 2, MidpointRounding.AwayFromZero);

            // Toplam yoksa itemlerden fallback üret.
            if (payload.TotalAmount <= 0m && calculatedTotal > 0m)
            {
                payload.TotalAmount = calculatedTotal;
            }

            // Subtotal yoksa itemlerden fallback üret.
            if (payload.SubtotalAmount <= 0m && calculatedSubtotal > 0m)
            {
                payload.SubtotalAmount = calculatedSubtotal;
            }

            // Asla toplam > ara toplam kalmasın.
            if (payload.SubtotalAmount > 0m && payload.TotalAmount > payload.SubtotalAmount)
            {
                // Raises the subtotal instead of lowering the total. A total of 110 with a
                // subtotal of 100 leaves both at 110.
                payload.SubtotalAmount = payload.TotalAmount;
            }
        }

        /// <summary>
        /// A blank response is a failure. Parsed JSON counts as success only when it has no "error"
        /// key and has an "id" or "sourceBelgeId" key.
        /// </summary>
        private static bool IsSyncResponseSuccess(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return false;
            }

            // The key checks are case-sensitive, so "Id" or "Error" keys are not recognised.
            try
            {
                Dictionary<string, object> obj = Serializer.Deserialize<Dictionary<string, object>>(response);
                if (obj == null)
                {
                    return false;
                }

                if (obj.ContainsKey("error"))
                {
                    return false;
                }

                return obj.ContainsKey("id") || obj.ContainsKey("sourceBelgeId");
            }
            catch
            {
                // Parse edemezse en azından "error" var mı diye bak.
                return response.IndexOf("\"error\"", StringComparison.OrdinalIgnoreCase) < 0
                    && response.IndexOf("error", StringComparison.OrdinalIgnoreCase) < 0;
            }
        }

        /// <summary>
        /// Overwrites payload.Csn with the trimmed device CSN from the state row. When the state
        /// has no CSN, the payload's existing Csn is kept.
        /// </summary>
        private static void ApplyTrackedDeviceCsn(InternalUpsertOrderRequest payload, StateRow state)
        {
            if (payload == null || state == null || string.IsNullOrWhiteSpace(state.DeviceCsn))
            {
                return;
            }

            // Cihaz kimliğini tek otorite olarak state içindeki DeviceCsn'den üret.
            payload.Csn = state.DeviceCsn.Trim();
        }

        /// <summary>
        /// Returns the trimmed "csn" value from a JSON response when it is present and not blank.
        /// Otherwise it returns the trimmed fallback, or an empty string. For example, {"csn":" X1
        /// "} yields "X1". Parse errors are swallowed and fall back the same way.
        /// </summary>
        private static string GetResponseDeviceCsn(string fallbackCsn, string response)
        {
            string fallback = string.IsNullOrWhiteSpace(fallbackCsn) ? string.Empty : fallbackCsn.Trim();
            if (string.IsNullOrWhiteSpace(response))
            {
                return fallback;
            }

            try
            {
                Dictionary<string, object> obj = Serializer.Deserialize<Dictionary<string, object>>(response);
                object value;
                if (obj != null && obj.TryGetValue("csn", out value) && value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                {
                    return value.ToString().Trim();
                }
            }
            catch
            {
                // JSON parse failure: fallback'e devam
            }

            return fallback;
        }

        private static void EnsureStateTable(SqlConnection conn)
        {
            // Idempotent setup script that is safe to run on every start. It creates the state,
            // event and command tables if they are missing, adds LastPayloadHash to older state
            // tables, and widens LastStatus. COL_LENGTH returns bytes, and NVARCHAR uses two bytes
            // per character, so an NVARCHAR(16) column reports 32 and divides to 16. Because 16 <
            // 32, it is altered to NVARCHAR(32).
            using (SqlCommand cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.BranoRenState','U') IS NULL
BEGIN
    CREATE TABLE dbo.BranoRenState
    (
        AdisyonId INT NOT NULL PRIMARY KEY,
        BelgeId INT NULL,
        OrderNo INT NULL,
        DeviceCsn NVARCHAR(64) NULL,
        IsClosed BIT NOT NULL DEFAULT(0),
        LastStatus NVARCHAR(16) NULL,
        LastPushAt DATETIME NULL,
        LastResponse NVARCHAR(MAX) NULL,
        LastPayloadHash NVARCHAR(64) NULL
    );
END

IF COL_LENGTH('dbo.BranoRenState', 'LastPayloadHash') IS NULL
BEGIN
    ALTER TABLE dbo.BranoRenState ADD LastPayloadHash NVARCHAR(64) NULL;
END

IF COL_LENGTH('dbo.BranoRenState', 'LastStatus') IS NOT NULL
BEGIN
    DECLARE @lastStatusLen INT = COL_LENGTH('dbo.BranoRenState', 'LastStatus') / 2;
    IF @lastStatusLen < 32
    BEGIN
        ALTER TABLE dbo.BranoRenState ALTER COLUMN LastStatus NVARCHAR(32) NULL;
    END
END

IF OBJECT_ID('dbo.BranoRenEvents','U') IS NULL
BEGIN
    CREATE TABLE dbo.BranoRenEvents
    (
        EventId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        AdisyonId INT NOT NULL,
        EventType NVARCHAR(32) NULL,
        OrderNo INT NULL,
        DeviceCsn NVARCHAR(64) NULL,
        MessageText NVARCHAR(500) NULL,
        CreatedAt DATETIME NOT NULL DEFAULT(GETDATE()),
        IsConsumed BIT NOT NULL DEFAULT(0),
        ConsumedAt DATETIME NULL
    );
END

IF OBJECT_ID('dbo.BranoRenCommands','U') IS NULL
BEGIN
    CREATE TABLE dbo.BranoRenCommands
    (
        CommandId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        AdisyonId INT NOT NULL,
        CommandType NVARCHAR(16) NOT NULL,
        RequestedAt DATETIME NOT NULL DEFAULT(GETDATE()),
        RequestedBy NVARCHAR(64) NULL,
        Processed BIT NOT NULL DEFAULT(0),
        ProcessedAt DATETIME NULL,
        ResultMessage NVARCHAR(500) NULL
    );
END", conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads every payment-type row and keeps only those that IsPrinonoDevice accepts for the
        /// trimmed OKC serial number and POS code. An empty list means no matching device is
        /// configured.
        /// </summary>
        private static List<PaymentType> GetPrinonoPaymentTypes(SqlConnection conn)
        {
            List<PaymentType> list = new List<PaymentType>();
            using (SqlCommand cmd = new SqlCommand(
                "SELECT Id, ISNULL(OkcSeriNo,''), ISNULL(PosKodu,''), ISNULL(Aciklama,''), ISNULL(OdemeTipi,0), ISNULL(KasaKodu,'') FROM RestaurantOdemeTipleri", conn))
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string okc = Convert.ToString(r.GetValue(1) ?? string.Empty).Trim();
                    string pos = Convert.ToString(r.GetValue(2) ?? string.Empty).Trim();
                    if (!IsPrinonoDevice(okc, pos))
                    {
                        continue;
                    }

                    list.Add(new PaymentType
                    {
                        Id = Convert.ToInt32(r.GetValue(0)),
                        OkcSeriNo = okc,
                        PosKodu = pos,
                        Aciklama = Convert.ToString(r.GetValue(3) ?? string.Empty).Trim(),
                        OdemeTipi = r.IsDBNull(4) ? 0 : Convert.ToInt32(r.GetValue(4)),
                        KasaKodu = Convert.ToString(r.GetValue(5) ?? string.Empty).Trim()
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Returns checks that are neither flagged closed nor have a closing time. Only the five
        /// selected fields are filled on each row.
        /// </summary>
        private static List<AdisyonRow> GetOpenAdisyonlar(SqlConnection conn)
        {
            List<AdisyonRow> list = new List<AdisyonRow>();

            // Yalnizca kapanmamis adisyonlari listele.
            string sql =
                "SELECT Id, ISNULL(OkcSeriNo,''), ISNULL(MasaId,0), ISNULL(KapanisBelgeId,0), ISNULL(GizliBelge,0)\n" +
                "FROM RestaurantAdisyonlar\n" +
                "WHERE ISNULL(Kapatildi,0) = 0\n" +
                "  AND KapanisZaman IS NULL";

            // The SQL is a fixed string with no parameters, so every open check in the table is
            // returned.
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    list.Add(new AdisyonRow
                    {
                        Id = Convert.ToInt32(r.GetValue(0)),
                        OkcSeriNo = Convert.ToString(r.GetValue(1) ?? string.Empty).Trim(),
                        MasaId = Convert.ToInt32(r.GetValue(2)),
                        KapanisBelgeId = Convert.ToInt32(r.GetValue(3)),
                        GizliBelge = !r.IsDBNull(4) && Convert.ToBoolean(r.GetValue(4))
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Each HasColumn call below is a separate catalog query. A missing column is replaced by a
        /// literal '' or 0, which keeps ordinals 8 to 15 in the reader fixed whatever the schema.
        /// </summary>
        private static AdisyonRow GetAdisyonById(SqlConnection conn, int adisyonId)
        {
            string sirketColumn = HasColumn(conn, "RestaurantAdisyonlar", "SirketKodu")
                ? "ISNULL(SirketKodu,'')"
                : "''";

            string bolumColumn = HasColumn(conn, "RestaurantAdisyonlar", "BolumKodu")
                ? "ISNULL(BolumKodu,'')"
                : "''";

            string acanUseridColumn = HasColumn(conn, "RestaurantAdisyonlar", "AdisyonAcanKullaniciId")
                ? "ISNULL(AdisyonAcanKullaniciId,0)"
                : "0";

            string odemeTutariColumn = HasColumn(conn, "RestaurantAdisyonlar", "OdemeTutari")
                ? "ISNULL(OdemeTutari,0)"
                : "0";

            string odemeTutariKartColumn = HasColumn(conn, "RestaurantAdisyonlar", "OdemeTutariKart")
                ? "ISNULL(OdemeTutariKart,0)"
                : "0";

            string odemeTutariNakitColumn = HasColumn(conn, "RestaurantAdisyonlar", "OdemeTutariNakit")
                ? "ISNULL(OdemeTutariNakit,0)"
                : "0";

            string odemeTutariDigerColumn = HasColumn(conn, "RestaurantAdisyonlar", "OdemeTutariDiger")
                ? "ISNULL(OdemeTutariDiger,0)"
                : "0";

            string kapanisOdemeTipiColumn = HasColumn(conn, "RestaurantAdisyonlar", "KapanisOdemeTipi")
                ? "ISNULL(KapanisOdemeTipi,0)"
                : "0";

            // Only the id goes in as a parameter. The pieces spliced into the SQL are the fixed
            // literals chosen above.
            string sqlWithAllColumns =
                "SELECT TOP 1 Id, ISNULL(OkcSeriNo,''), ISNULL(MasaId,0), ISNULL(KapanisBelgeId,0), ISNULL(GizliBelge,0), " +
                "ISNULL(Kapatildi,0), AcilisZaman, KapanisZaman, " + sirketColumn + ", " + bolumColumn + ", " +
                acanUseridColumn + ", " + odemeTutariColumn + ", " + odemeTutariKartColumn + ", " + odemeTutariNakitColumn + ", " + odemeTutariDigerColumn + ", " +
                kapanisOdemeTipiColumn + "\n" +
                "FROM RestaurantAdisyonlar\n" +
                "WHERE Id=@Id";

            using (SqlCommand cmd = new SqlCommand(sqlWithAllColumns, conn))
            {
                cmd.Parameters.AddWithValue("@Id", adisyonId);
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    // Returns null when no check has this id.
                    if (!r.Read())
                    {
                        return null;
                    }

                    DateTime? kapanisZaman = r.IsDBNull(7) ? (DateTime?)null : Convert.ToDateTime(r.GetValue(7));
                    // A check counts as closed when its flag is set or a closing time exists,
                    // which matches the filter in GetOpenAdisyonlar.
                    bool kapatildi = !r.IsDBNull(5) && Convert.ToBoolean(r.GetValue(5));
                    return new AdisyonRow
                    {
                        Id = Convert.ToInt32(r.GetValue(0)),
                        OkcSeriNo = Convert.ToString(r.GetValue(1) ?? string.Empty).Trim(),
                        MasaId = Convert.ToInt32(r.GetValue(2)),
                        KapanisBelgeId = Convert.ToInt32(r.GetValue(3)),
                        GizliBelge = !r.IsDBNull(4) && Convert.ToBoolean(r.GetValue(4)),
                        Kapatildi = kapatildi || kapanisZaman.HasValue,
                        AcilisZaman = r.IsDBNull(6) ? (DateTime?)null : Convert.ToDateTime(r.GetValue(6)),
                        KapanisZaman = kapanisZaman,
                        SirketKodu = Convert.ToString(r.GetValue(8) ?? string.Empty),
                        BolumKodu = Convert.ToString(r.GetValue(9) ?? string.Empty),
                        AdisyonAcanKullaniciId = r.IsDBNull(10) ? 0 : Convert.ToInt32(r.GetValue(10)),
                        OdemeTutari = r.IsDBNull(11) ? 0m : Convert.ToDecimal(r.GetValue(11)),
                        OdemeTutariKart = r.IsDBNull(12) ? 0m : Convert.ToDecimal(r.GetValue(12)),
                        OdemeTutariNakit = r.IsDBNull(13) ? 0m : Convert.ToDecimal(r.GetValue(13)),
                        OdemeTutariDiger = r.IsDBNull(14) ? 0m : Convert.ToDecimal(r.GetValue(14)),
                        KapanisOdemeTipi = r.IsDBNull(15) ? 0 : Convert.ToInt32(r.GetValue(15))
                    };
                }
            }
        }

        /// <summary>
        /// Looks the table up by name only, in any schema, so a table with the same name in another
        /// schema also counts. Blank arguments or a null connection return false without running a
        /// query.
        /// </summary>
        private static bool HasColumn(SqlConnection conn, string tableName, string columnName)
        {
            if (conn == null || string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
            {
                return false;
            }

            using (SqlCommand cmd = new SqlCommand(@"
SELECT TOP 1 1
FROM sys.columns c
INNER JOIN sys.tables t ON t.object_id = c.object_id
WHERE t.name=@TableName AND c.name=@ColumnName", conn))
            {
                cmd.Parameters.AddWithValue("@TableName", tableName);
                cmd.Parameters.AddWithValue("@ColumnName", columnName);
                object result = cmd.ExecuteScalar();
                return result != null && result != DBNull.Value;
            }
        }

        /// <summary>
        /// Adds the OnlineMusteri bit column with a default of 0 to dbo.RestaurantPaketMusterileri
        /// when it is missing. Any error, including a missing table, is logged as WARN and
        /// swallowed, so the caller carries on.
        /// </summary>
        private static void EnsureOnlinePaketMusteriColumn(SqlConnection conn)
        {
            if (conn == null)
            {
                return;
            }

            try
            {
                using (SqlCommand cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.RestaurantPaketMusterileri','OnlineMusteri') IS NULL
BEGIN
    ALTER TABLE dbo.RestaurantPaketMusterileri ADD OnlineMusteri bit NOT NULL CONSTRAINT DF_RestaurantPaketMusterileri_OnlineMusteri DEFAULT(0);
END", conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                WriteTrace("WARN", "OnlineMusteri kolonu kontrol/olusturma hatasi: " + ex.Message);
            }
        }

        /// <summary>
        /// Matches by table name only, without regard to schema. Returns false for a null
        /// connection or a blank name.
        /// </summary>
        private static bool HasTable(SqlConnection conn, string tableName)
        {
            if (conn == null || string.IsNullOrWhiteSpace(tableName))
            {
                return false;
            }

            using (SqlCommand cmd = new SqlCommand(
                "SELECT TOP 1 1 FROM sys.tables WHERE name=@TableName", conn))
            {
                cmd.Parameters.AddWithValue("@TableName", tableName);
                object result = cmd.ExecuteScalar();
                return result != null && result != DBNull.Value;
            }
        }

        /// <summary>
        /// Returns the highest BelgeId recorded for the check, or 0 when the check has no document.
        /// </summary>
        private static int GetLatestBelgeId(SqlConnection conn, int adisyonId)
        {
            using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 BelgeId FROM Belgeler WHERE AdisyonId=@AdisyonId ORDER BY BelgeId DESC", conn))
            {
                cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                object val = cmd.ExecuteScalar();
                return val == null || val == DBNull.Value ? 0 : Convert.ToInt32(val);
            }
        }

        /// <summary>
        /// Returns null when no document has this id. Monetary columns keep SQL NULL as a null
        /// decimal instead of turning it into 0, so callers can tell a missing amount from a zero
        /// amount.
        /// </summary>
        private static BelgeRow GetBelge(SqlConnection conn, int belgeId)
        {
            using (SqlCommand cmd = new SqlCommand(
                "SELECT TOP 1 BelgeId, ISNULL(No,''), Brut, Net, Kdv, Isk, GenelToplam, Tarih, ISNULL(Aciklama,''), ISNULL(Turu,0), ISNULL(CariId,0), ISNULL(EAdisyon,0), ISNULL(BolumKodu,''), ISNULL(SirketKodu,''), ISNULL(PlasiyerId,0)\n" +
                "FROM Belgeler WHERE BelgeId=@BelgeId", conn))
            {
                cmd.Parameters.AddWithValue("@BelgeId", belgeId);
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                    {
                        return null;
                    }

                    return new BelgeRow
                    {
                        BelgeId = Convert.ToInt32(r.GetValue(0)),
                        No = Convert.ToString(r.GetValue(1) ?? string.Empty),
                        Brut = r.IsDBNull(2) ? (decimal?)null : r.GetDecimal(2),
                        Net = r.IsDBNull(3) ? (decimal?)null : r.GetDecimal(3),
                        Kdv = r.IsDBNull(4) ? (decimal?)null : r.GetDecimal(4),
                        Isk = r.IsDBNull(5) ? (decimal?)null : r.GetDecimal(5),
                        GenelToplam = r.IsDBNull(6) ? (decimal?)null : r.GetDecimal(6),
                        Tarih = r.IsDBNull(7) ? (DateTime?)null : Convert.ToDateTime(r.GetValue(7)),
                        Aciklama = Convert.ToString(r.GetValue(8) ?? string.Empty),
                        Turu = r.IsDBNull(9) ? 0 : Convert.ToInt32(r.GetValue(9)),
                        CariId = r.IsDBNull(10) ? 0 : Convert.ToInt32(r.GetValue(10)),
                        EAdisyon = !r.IsDBNull(11) && Convert.ToBoolean(r.GetValue(11)),
                        BolumKodu = Convert.ToString(r.GetValue(12) ?? string.Empty),
                        SirketKodu = Convert.ToString(r.GetValue(13) ?? string.Empty),
                        PlasiyerId = r.IsDBNull(14) ? 0 : Convert.ToInt32(r.GetValue(14))
                    };
                }
            }
        }
    }
}
