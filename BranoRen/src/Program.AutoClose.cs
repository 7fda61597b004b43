/*
 * Closes an adisyon automatically from a remote order service's data. It reads local state and
 * pending command rows from SQL Server, and it queries the remote order API over HTTP using a
 * configured base URL and credentials. TryAutoCloseAdisyon is the central flow: fetch remote
 * payments, validate the local adisyon, complete missing belge records, reconcile totals, update
 * the adisyon and belge, then write payment records and either e-adisyon or print steps, in that
 * order. Payment-type selection matches device serial numbers and a normalized bank key taken from
 * the card acquirer name. Every HTTP call blocks on .Result, and remote failures mostly collapse
 * to null.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;

namespace BranoRen
{
    internal static partial class Program
    {
        /// <summary>
        /// Returns the state row for one adisyon, or null when no row exists. ISNULL covers every
        /// column except LastPushAt, so a NULL LastPushAt is turned into DateTime.MinValue by the
        /// reader code below. TOP 1 has no ORDER BY, so if rows were duplicated for one AdisyonId,
        /// which one comes back is not defined.
        /// </summary>
        private static StateRow GetStateByAdisyonId(SqlConnection conn, int adisyonId)
        {
            const string sql = @"SELECT TOP 1
    AdisyonId,
    ISNULL(BelgeId,0),
    ISNULL(OrderNo,0),
    ISNULL(DeviceCsn,''),
    ISNULL(LastStatus,''),
    ISNULL(IsClosed,0),
    LastPushAt,
    ISNULL(LastPayloadHash,'')
FROM BranoRenState
WHERE AdisyonId=@AdisyonId";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                using (var rdr = cmd.ExecuteReader())
                {
                    if (!rdr.Read()) return null;
                    // Reader ordinals follow the SELECT list position by position, so any change
                    // to the column order in the SQL must be mirrored here. The IsDBNull checks
                    // are a second guard on top of the SQL ISNULL defaults.
                    return new StateRow
                    {
                        AdisyonId = rdr.IsDBNull(0) ? 0 : Convert.ToInt32(rdr.GetValue(0)),
                        BelgeId = rdr.IsDBNull(1) ? 0 : Convert.ToInt32(rdr.GetValue(1)),
                        OrderNo = rdr.IsDBNull(2) ? 0 : Convert.ToInt32(rdr.GetValue(2)),
                        DeviceCsn = Convert.ToString(rdr.GetValue(3) ?? string.Empty),
                        LastStatus = Convert.ToString(rdr.GetValue(4) ?? string.Empty),
                        IsClosed = !rdr.IsDBNull(5) && Convert.ToBoolean(rdr.GetValue(5)),
                        LastPushAt = rdr.IsDBNull(6) ? DateTime.MinValue : Convert.ToDateTime(rdr.GetValue(6)),
                        LastPayloadHash = rdr.IsDBNull(7) ? string.Empty : Convert.ToString(rdr.GetValue(7))
                    };
                }
            }
        }

        /// <summary>
        /// Fetches at most 20 unprocessed commands in ascending CommandId order, so a larger
        /// backlog drains over several calls. A NULL Processed counts as unprocessed. A NULL
        /// RequestedAt is replaced with the current local time instead of failing.
        /// </summary>
        private static List<CommandRow> GetPendingCommands(SqlConnection conn)
        {
            var list = new List<CommandRow>();
            const string sql = @"
SELECT TOP 20 CommandId, AdisyonId, ISNULL(CommandType,''), RequestedAt, ISNULL(RequestedBy,'')
FROM BranoRenCommands
WHERE ISNULL(Processed,0)=0
ORDER BY CommandId";
            using (var cmd = new SqlCommand(sql, conn))
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    list.Add(new CommandRow
                    {
                        CommandId = rdr.IsDBNull(0) ? 0 : Convert.ToInt32(rdr.GetValue(0)),
                        AdisyonId = rdr.IsDBNull(1) ? 0 : Convert.ToInt32(rdr.GetValue(1)),
                        CommandType = Convert.ToString(rdr.GetValue(2) ?? string.Empty),
                        RequestedAt = rdr.IsDBNull(3) ? DateTime.Now : Convert.ToDateTime(rdr.GetValue(3)),
                        RequestedBy = Convert.ToString(rdr.GetValue(4) ?? string.Empty)
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Flags one command as processed with the local time and the result text, storing a null
        /// message as an empty string. The affected-row count is ignored, so an unknown CommandId
        /// passes silently.
        /// </summary>
        private static void MarkCommandProcessed(SqlConnection conn, int commandId, string resultMessage)
        {
            const string sql = @"
UPDATE BranoRenCommands
SET Processed=1, ProcessedAt=@ProcessedAt, ResultMessage=@ResultMessage
WHERE CommandId=@CommandId";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@ProcessedAt", DateTime.Now);
                cmd.Parameters.AddWithValue("@ResultMessage", resultMessage ?? string.Empty);
                cmd.Parameters.AddWithValue("@CommandId", commandId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Looks up an order's status by device serial and order number. It runs an unfiltered
        /// query first, then LOCKED, CLOSED, ERROR and CANCELLED filters in that order, and returns
        /// the first result with a non-blank status. It returns null for a blank base URL, a blank
        /// serial, orderNo &lt;= 0, or when the client factory returns null. The worst case is five
        /// GET requests. The last query's result is returned as-is, so it may be null.
        /// </summary>
        private static RemoteOrderStatusResult GetRemoteOrderStatus(string deviceCsn, int orderNo)
        {
            var configuredBaseUrl = GetConfig("PrinonoWebhookApiBaseUrl", "");
            // The trailing slash is trimmed so that appending "/api/..." does not yield a double
            // slash. The untrimmed configured value is what goes to
            // CreateAuthorizedWebhookApiClient.
            var baseUrl = (configuredBaseUrl ?? string.Empty).TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(deviceCsn) || orderNo <= 0)
                return null;

            var apiUser = GetConfig("PrinonoWebhookUsername", "");
            var apiPass = GetConfig("PrinonoWebhookPassword", "");

            using (var client = CreateAuthorizedWebhookApiClient(configuredBaseUrl, apiUser, apiPass, false))
            {
                if (client == null) return null;

                // Each filtered query runs only when the one before it gave no item or a blank
                // status. Every request asks for page 1 with size 1, so only the first matching
                // order is examined.
                var directResult = TryReadRemoteOrderStatus(
                    client,
                    baseUrl + "/api/getOrders?csn=" + Uri.EscapeDataString(deviceCsn) + "&no=" + orderNo + "&pageNumber=1&pageSize=1");
                if (directResult != null && !string.IsNullOrWhiteSpace(directResult.Status))
                    return directResult;

                var lockedResult = TryReadRemoteOrderStatus(
                    client,
                    baseUrl + "/api/getOrders?csn=" + Uri.EscapeDataString(deviceCsn) + "&no=" + orderNo + "&status=LOCKED&pageNumber=1&pageSize=1");
                if (lockedResult != null && !string.IsNullOrWhiteSpace(lockedResult.Status))
                    return lockedResult;

                var closedResult = TryReadRemoteOrderStatus(
                    client,
                    baseUrl + "/api/getOrders?csn=" + Uri.EscapeDataString(deviceCsn) + "&no=" + orderNo + "&status=CLOSED&pageNumber=1&pageSize=1");
                if (closedResult != null && !string.IsNullOrWhiteSpace(closedResult.Status))
                    return closedResult;

                var errorResult = TryReadRemoteOrderStatus(
                    client,
                    baseUrl + "/api/getOrders?csn=" + Uri.EscapeDataString(deviceCsn) + "&no=" + orderNo + "&status=ERROR&pageNumber=1&pageSize=1");
                if (errorResult != null && !string.IsNullOrWhiteSpace(errorResult.Status))
                    return errorResult;

                return TryReadRemoteOrderStatus(
                    client,
                    baseUrl + "/api/getOrders?csn=" + Uri.EscapeDataString(deviceCsn) + "&no=" + orderNo + "&status=CANCELLED&pageNumber=1&pageSize=1");
            }
        }

        /// <summary>
        /// Performs one GET and maps the first item of the paginated response. A non-success code,
        /// an empty body, no items, a blank status, or any exception (network, timeout, bad JSON)
        /// all yield null, which lets the caller move on to the next filter. The catch also absorbs
        /// the AggregateException that blocking on .Result raises.
        /// </summary>
        private static RemoteOrderStatusResult TryReadRemoteOrderStatus(HttpClient client, string url)
        {
            try
            {
                var response = client.GetAsync(url).Result;
                var body = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body))
                    return null;

                var apiResult = Serializer.Deserialize<PaginatedOrdersApiResponse>(body);
                var apiItem = apiResult?.Items?.FirstOrDefault();
                if (apiItem == null || string.IsNullOrWhiteSpace(apiItem.Status))
                    return null;

                // The status is normalized here, so callers see LOCKED for in-progress payment
                // states. A blank Csn becomes empty, and any other Csn is trimmed.
                return new RemoteOrderStatusResult
                {
                    DeviceCsn = string.IsNullOrWhiteSpace(apiItem.Csn) ? string.Empty : apiItem.Csn.Trim(),
                    Status = NormalizeApiStatus(apiItem.Status),
                    RawResponse = body
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Trims and upper-cases the status with the invariant culture, then folds PROCESSING,
        /// PAYING, PAYMENT_IN_PROGRESS, PENDING and APPROVED into LOCKED. Any other value passes
        /// through upper-cased, and null gives an empty string. Example: " approved " becomes
        /// "APPROVED", then "LOCKED"; "closed" becomes "CLOSED". Applying it twice gives the same
        /// result, so IsRemoteOrderStillActive re-normalizing an already normalized status is
        /// harmless.
        /// </summary>
        private static string NormalizeApiStatus(string status)
        {
            var normalized = (status ?? string.Empty).Trim().ToUpperInvariant();
            if (normalized == "PROCESSING" || normalized == "PAYING" || normalized == "PAYMENT_IN_PROGRESS" || normalized == "PENDING" || normalized == "APPROVED")
                return "LOCKED";

            return normalized;
        }

        /// <summary>
        /// Returns true only when the normalized remote status is OPEN or LOCKED, and then copies
        /// it into activeStatus. A failed lookup yields a null status, which normalizes to empty,
        /// so unreachable or unknown orders count as not active.
        /// </summary>
        private static bool IsRemoteOrderStillActive(string deviceCsn, int orderNo, out string activeStatus)
        {
            activeStatus = string.Empty;
            if (orderNo <= 0 || string.IsNullOrWhiteSpace(deviceCsn))
                return false;

            var remote = GetRemoteOrderStatus(deviceCsn, orderNo);
            var status = NormalizeApiStatus(remote?.Status);
            if (status == "OPEN" || status == "LOCKED")
            {
                activeStatus = status;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the order with the same five list filters in the same order as
        /// GetRemoteOrderStatus, but stops at the first list item whatever its status. It then
        /// fetches full details by that item's Id. Here a non-success list response moves on to the
        /// next filter, while any exception ends the whole search and returns null through the
        /// outer catch.
        /// </summary>
        private static OrderDetailsApiResponse GetRemoteOrderDetails(string orderNo, string deviceCsn)
        {
            var configuredBaseUrl = GetConfig("PrinonoWebhookApiBaseUrl", string.Empty);
            var baseUrl = (configuredBaseUrl ?? string.Empty).TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(deviceCsn) || string.IsNullOrWhiteSpace(orderNo))
                return null;

            try
            {
                var apiUser = GetConfig("PrinonoWebhookUsername", string.Empty);
                var apiPass = GetConfig("PrinonoWebhookPassword", string.Empty);
                using (var client = CreateAuthorizedWebhookApiClient(configuredBaseUrl, apiUser, apiPass, false))
                {
                    if (client == null) return null;

                    OrderStatusApiItem apiItem = null;
                    foreach (var statusFilter in new[] { string.Empty, "LOCKED", "CLOSED", "ERROR", "CANCELLED" })
                    {
                        var listUrl = string.IsNullOrWhiteSpace(statusFilter)
                            ? baseUrl + "/api/getOrders?csn=" + Uri.EscapeDataString(deviceCsn) + "&no=" + orderNo + "&pageNumber=1&pageSize=1"
                            : baseUrl + "/api/getOrders?csn=" + Uri.EscapeDataString(deviceCsn) + "&no=" + orderNo + "&status=" + Uri.EscapeDataString(statusFilter) + "&pageNumber=1&pageSize=1";
                        var listResponse = client.GetAsync(listUrl).Result;
                        // A successful response with an empty Items list also falls through to the
                        // next filter, because apiItem stays null.
                        if (!listResponse.IsSuccessStatusCode)
                            continue;

                        var listJson = listResponse.Content.ReadAsStringAsync().Result;
                        var listResult = Serializer.Deserialize<PaginatedOrdersApiResponse>(listJson);
                        apiItem = listResult?.Items?.FirstOrDefault();
                        if (apiItem != null)
                            break;
                    }

                    if (apiItem == null) return null;
                    // If the details request is not successful, control leaves the using block and
                    // the method returns null at its end.
                    var detailsResponse = client.GetAsync(baseUrl + "/api/getOrderById?id=" + Uri.EscapeDataString(apiItem.Id.ToString())).Result;
                    if (detailsResponse.IsSuccessStatusCode)
                    {
                        var detailsJson = detailsResponse.Content.ReadAsStringAsync().Result;
                        return Serializer.Deserialize<OrderDetailsApiResponse>(detailsJson);
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries to close the adisyon from the remote order's payments, and always sets message to
        /// the outcome text. It returns false only when closing did not happen: invalid state, no
        /// API payment when one is required, adisyon not found, no belge, core records failed, or a
        /// zero total. It returns true when the adisyon is or was already closed, including when
        /// payment records partly failed.
        /// </summary>
        private static bool TryAutoCloseAdisyon(SqlConnection conn, StateRow state, List<PaymentType> paymentTypes, out string message)
        {
            message = string.Empty;
            if (state == null || state.AdisyonId <= 0)
            {
                message = "Geçersiz durum bilgisi.";
                return false;
            }

            // An OrderNo of 0 becomes the non-blank string "0", so the remote lookup still runs.
            // If details is null, all four amounts stay 0.
            var details = GetRemoteOrderDetails(state.OrderNo.ToString(), state.DeviceCsn);
            decimal cashAmount = 0m;
            decimal cardAmount = 0m;
            decimal moneyTransferAmount = 0m;
            decimal otherAmount = 0m;
            // The filtered list is never null, since GetEffectivePrinonoPayments returns either a
            // new empty list or a ToList result.
            var prinonoPayments = GetEffectivePrinonoPayments(details?.Payments);
            if (prinonoPayments != null)
            {
                // Each positive payment goes into a bucket by ResolveApiPaymentKind, and
                // unrecognized types collect in otherAmount. Example: Cash 50, CreditCard 30 and a
                // type matching nothing at 20 give cash 50, card 30, other 20, and an apiTotal of
                // 100.
                foreach (var payment in prinonoPayments)
                {
                    if (payment == null || payment.Amount <= 0m) continue;
                    var apiPaymentKind = ResolveApiPaymentKind(payment.Type);
                    if (apiPaymentKind == ApiPaymentKind.Cash) cashAmount += payment.Amount;
                    else if (apiPaymentKind == ApiPaymentKind.Card) cardAmount += payment.Amount;
                    else if (apiPaymentKind == ApiPaymentKind.MoneyTransfer) moneyTransferAmount += payment.Amount;
                    else otherAmount += payment.Amount;
                }
            }
            decimal apiTotal = Math.Round(cashAmount + cardAmount + moneyTransferAmount + otherAmount, 2, MidpointRounding.AwayFromZero);
            // When configuration requires API payment data and the API total is not positive, the
            // method stops here, before any database reads or writes.
            if (ShouldRequireApiPaymentForAutoClose() && apiTotal <= 0m)
            {
                message = "API ödeme detayı gelmediği için adisyon kapatılmadı.";
                return false;
            }

            var adisyon = GetAdisyonById(conn, state.AdisyonId);
            if (adisyon == null)
            {
                message = "Adisyon bulunamadı.";
                return false;
            }

            // An adisyon that is already closed returns true, so callers treat it as done instead
            // of retrying.
            if (adisyon.Kapatildi)
            {
                message = "Adisyon zaten başka bir işlemle/manuel olarak kapatılmış.";
                return true;
            }

            int odemeTipi;
            string odemeTipiStr;
            // On a null belge, the out message from TryGetOrCreateBelgeForClosing is the returned
            // error. On success, message keeps whatever text it set, and payment errors are later
            // appended to it.
            var belge = TryGetOrCreateBelgeForClosing(conn, state, adisyon, out _, out message);
            if (belge == null)
            {
                return false;
            }

            // Önce eksiği tamamla, sonra ödeme/kapanış kayıtlarına geç.
            string coreRecordError;
            // This runs before the item and total reads below, so GenelToplam is computed from
            // lines that are known to exist.
            if (!EnsureBelgeCoreRecordsForClosing(conn, adisyon, belge, out coreRecordError))
            {
                message = coreRecordError;
                return false;
            }

            // The belge's own lines are preferred, with open adisyon items as the fallback. After
            // syncing the header, the belge is reloaded so GenelToplam reflects the lines; if the
            // reload returns null, the in-memory belge is kept.
            var belgeItems = GetBelgeItems(conn, belge.BelgeId);
            if (belgeItems == null || belgeItems.Count == 0)
            {
                belgeItems = GetOpenAdisyonItems(conn, adisyon.Id);
            }

            if (belgeItems != null && belgeItems.Count > 0)
            {
                SyncBelgeHeaderWithItems(conn, belge.BelgeId, adisyon, belgeItems);
                belge = GetBelge(conn, belge.BelgeId) ?? belge;
            }

            // The local belge total wins, and the API total is used only when the local total
            // rounds to zero. Example: a GenelToplam of 120.004 gives 120.00, even when the API
            // reports 100.
            var totalToUse = Math.Round(belge.GenelToplam.GetValueOrDefault(), 2, MidpointRounding.AwayFromZero);
            if (totalToUse <= 0m)
            {
                totalToUse = apiTotal;
            }

            if (totalToUse <= 0m)
            {
                message = "Toplam tutar 0 olduğu için adisyon kapatılmadı.";
                return false;
            }

            // The payment type is resolved before the amounts are redistributed. It drives the
            // no-known-kind branch below and is passed on to the update and record-creation calls.
            var selectedPaymentType = ResolveClosingPaymentType(paymentTypes, adisyon.OkcSeriNo, state.DeviceCsn, prinonoPayments);
            bool hasCash = cashAmount > 0m;
            bool hasCard = cardAmount > 0m;
            bool hasMoneyTransfer = moneyTransferAmount > 0m;
            // otherAmount does not count here. More than one kind gives 3, cash only gives 1, card
            // only gives 2, and transfer only gives 6. Example: cash 50 with card 30 gives 3. With
            // no known kind, the selected type's OdemeTipi is used, or 2 by default, and the whole
            // total goes to cash when that value is 1, otherwise to card.
            int paymentKindCount = (hasCash ? 1 : 0) + (hasCard ? 1 : 0) + (hasMoneyTransfer ? 1 : 0);

            if (paymentKindCount > 1)
            {
                odemeTipi = 3;
                odemeTipiStr = "Parçalı Ödeme";
            }
            else if (hasCash)
            {
                odemeTipi = 1;
                odemeTipiStr = "Nakit";
            }
            else if (hasCard)
            {
                odemeTipi = 2;
                odemeTipiStr = "Kart";
            }
            else if (hasMoneyTransfer)
            {
                odemeTipi = 6;
                odemeTipiStr = "Havale/EFT";
            }
            else
            {
                odemeTipi = (selectedPaymentType != null && selectedPaymentType.OdemeTipi > 0) ? selectedPaymentType.OdemeTipi : 2;
                odemeTipiStr = (selectedPaymentType != null && selectedPaymentType.OdemeTipi == 1) ? "Nakit" : "Kart";

                if (odemeTipi == 1) cashAmount = totalToUse;
                else cardAmount = totalToUse;
            }

            // Amounts of unrecognized kind are booked as card.
            if (otherAmount > 0m)
            {
                cardAmount += otherAmount;
            }
            moneyTransferAmount = hasMoneyTransfer ? moneyTransferAmount : 0m;
            // Reconciles the split whenever it differs from totalToUse by more than 0.01. With
            // cash and card, card becomes the remainder, floored at 0. Example: total 120, cash
            // 50, card 30 gives card 120 - 50 - 0 = 70. With cash but no card, cash takes the
            // whole total and transfer is zeroed. Example: cash 50, transfer 30, total 120 gives
            // cash 120, transfer 0. Otherwise transfer, and failing that card, takes the whole
            // total.
            var distributedTotal = Math.Round(cashAmount + cardAmount + moneyTransferAmount, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(distributedTotal - totalToUse) > 0.01m)
            {
                if (cashAmount > 0m && cardAmount > 0m)
                {
                    cardAmount = Math.Max(0m, Math.Round(totalToUse - cashAmount - moneyTransferAmount, 2, MidpointRounding.AwayFromZero));
                }
                else if (cashAmount > 0m)
                {
                    cashAmount = totalToUse;
                    cardAmount = 0m;
                    moneyTransferAmount = 0m;
                }
                else if (moneyTransferAmount > 0m)
                {
                    moneyTransferAmount = totalToUse;
                    cardAmount = 0m;
                    cashAmount = 0m;
                }
                else
                {
                    cardAmount = totalToUse;
                    cashAmount = 0m;
                    moneyTransferAmount = 0m;
                }
            }

            // One timestamp is shared by every write that follows, so the adisyon, belge, print
            // queue and payment records all carry the same closing time.
            var kapanisZamani = DateTime.Now;
            var suppressEAdisyon = ShouldSuppressEAdisyonForOdenmez(conn, adisyon);
            var isEAdisyonUser = IsEAdisyonUser(conn, adisyon.SirketKodu);
            // For e-adisyon users who are not suppressed, a blank belge number, or one that does
            // not pass LooksLikeEAdisyonNumber, is replaced before the updates. That way both
            // UpdateAdisyonForClosing and UpdateBelgeForClosing see the new number.
            if (isEAdisyonUser && !suppressEAdisyon && (string.IsNullOrWhiteSpace(belge.No) || !LooksLikeEAdisyonNumber(belge.No)))
            {
                belge.No = GetNextNumber(conn, 16, 15);
                belge.EAdisyon = true;
            }

            // When UpdateAdisyonForClosing reports no update, the adisyon is treated as already
            // closed. The method returns true without updating the belge, queueing a print or
            // creating payment records.
            var wasUpdated = UpdateAdisyonForClosing(conn, state, belge, totalToUse, cashAmount, cardAmount, moneyTransferAmount, odemeTipi, odemeTipiStr, kapanisZamani, selectedPaymentType);
            if (!wasUpdated)
            {
                message = "Adisyon zaten kapalı olduğu için tekrar kapatma uygulanmadı.";
                return true;
            }
            // The new number is passed only in the e-adisyon case; otherwise null is passed.
            UpdateBelgeForClosing(conn, belge.BelgeId, odemeTipi, odemeTipiStr, adisyon, isEAdisyonUser && !suppressEAdisyon ? belge.No : null);
            // Exactly one of two paths runs: e-adisyon record preparation, or marking the adisyon
            // as printed and queueing a print.
            var shouldPrepareEAdisyon = ShouldPrepareEAdisyon(conn, adisyon, belge);
            if (shouldPrepareEAdisyon)
            {
                EnsureEAdisyonRecord(conn, adisyon, belge, kapanisZamani);
            }
            if (!shouldPrepareEAdisyon)
            {
                MarkAdisyonPrintedAndQueuePrint(conn, adisyon.Id, adisyon.MasaId, kapanisZamani);
            }

            // Payment record failures do not undo the closing: their error text accumulates in
            // message, and the method still returns true. Only cash and card amounts produce
            // payment records here, while the transfer amount reaches storage only through
            // UpdateAdisyonForClosing.
            bool allSucceeded = true;
            string finalError;

            if (cashAmount > 0m)
            {
                allSucceeded &= TryCreateNakitPaymentRecords(conn, adisyon, belge, cashAmount, kapanisZamani, selectedPaymentType, out finalError);
                if (!allSucceeded) message += "Nakit Kaydı Hatası: " + finalError;
            }

            if (cardAmount > 0m)
            {
                bool kartSucceeded = TryCreateKartPaymentRecordsByAcquirer(conn, adisyon, belge, cardAmount, kapanisZamani, paymentTypes, state.DeviceCsn, prinonoPayments, selectedPaymentType, out finalError);
                allSucceeded &= kartSucceeded;
                if (!kartSucceeded) message += " Kart Kaydı Hatası: " + finalError;
            }


            // The e-adisyon print attempt runs after the payment records, and any problem it
            // reports only adds warning text to the result.
            var eAdisyonWarning = string.Empty;
            if (shouldPrepareEAdisyon)
            {
                TryEnsureEAdisyonPrinted(conn, adisyon.Id, state, kapanisZamani, ref eAdisyonWarning);
            }

            // There are three success messages: one with an accounting warning (plus any e-adisyon
            // warning), one with only an e-adisyon warning, and a plain one. All of them return
            // true, and none shows the transfer amount.
            if (!allSucceeded)
            {
                var warningMessage = message;
                if (!string.IsNullOrWhiteSpace(eAdisyonWarning))
                {
                    warningMessage = string.IsNullOrWhiteSpace(warningMessage)
                        ? eAdisyonWarning
                        : warningMessage + " " + eAdisyonWarning;
                }

                message = string.Format(
                    "Ödeme Alındı: {0:N2} TL (Nakit: {1:N2}, Kart: {2:N2}) | Adisyon: {3} ({4}) kapatıldı. Muhasebe kayıtlarında uyarı var: {5}",
                    totalToUse, cashAmount, cardAmount, state.AdisyonId, state.DeviceCsn, warningMessage);
                return true;
            }

            if (!string.IsNullOrWhiteSpace(eAdisyonWarning))
            {
                message = string.Format(
                    "Ödeme Alındı: {0:N2} TL (Nakit: {1:N2}, Kart: {2:N2}) | Adisyon: {3} ({4}) kapatıldı. E-Adisyon uyarısı: {5}",
                    totalToUse, cashAmount, cardAmount, state.AdisyonId, state.DeviceCsn, eAdisyonWarning);
                return true;
            }

            message = string.Format(
                "Ödeme Alındı: {0:N2} TL (Nakit: {1:N2}, Kart: {2:N2}) | Adisyon: {3} ({4}) otonom olarak kapatıldı.",
                totalToUse, cashAmount, cardAmount, state.AdisyonId, state.DeviceCsn);
            return true;
        }

        /// <summary>
        /// Makes sure the belge has detail lines and a CariHareketleri row matching the
        /// HareketModul and Turu filter below, inserting fallback rows from open adisyon items when
        /// either is missing. It returns false with error text when no items exist anywhere, when
        /// an insert fails, or on any exception.
        /// </summary>
        private static bool EnsureBelgeCoreRecordsForClosing(
            SqlConnection conn,
            AdisyonRow adisyon,
            BelgeRow belge,
            out string error)
        {
            error = string.Empty;

            if (adisyon == null || belge == null || belge.BelgeId <= 0)
            {
                error = "Belge/adisyon bilgisi eksik.";
                return false;
            }

            try
            {
                var belgeItems = GetBelgeItems(conn, belge.BelgeId);
                if (belgeItems == null || belgeItems.Count == 0)
                {
                    var adisyonItems = GetOpenAdisyonItems(conn, adisyon.Id);
                    if (adisyonItems == null || adisyonItems.Count == 0)
                    {
                        error = "Belge detayları yok ve adisyondan ürün okunamadı.";
                        return false;
                    }

                    if (!TryInsertFallbackBelgeDetaylari(conn, belge.BelgeId, belge, adisyonItems, DateTime.Now, adisyon.Id, out string detailError))
                    {
                        error = detailError;
                        return false;
                    }
                }

                bool hasCariHareket;
                // Only the presence of a row matters. Because of ISNULL(Turu,0), a NULL Turu never
                // matches.
                using (var cmd = new SqlCommand("\nSELECT TOP 1 1\nFROM CariHareketleri\nWHERE HareketModul=3 AND HareketBelgeId=@BelgeId AND ISNULL(Turu,0)=27", conn))
                {
                    cmd.Parameters.AddWithValue("@BelgeId", belge.BelgeId);
                    var result = cmd.ExecuteScalar();
                    hasCariHareket = result != null && result != DBNull.Value;
                }

                if (!hasCariHareket)
                {
                    if (!TryInsertFallbackBelgeCariHareket(conn, belge.BelgeId, belge, adisyon.Id, DateTime.Now, out string cariError))
                    {
                        error = cariError;
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Belge çekirdek kayıt kontrol hatası: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Strips every character that is not a letter or digit, upper-cases the rest, then tests
        /// substrings in the order cash, card, transfer; the first match wins. Examples:
        /// "credit_card" becomes "CREDITCARD", which is Card; "Bank Transfer" becomes
        /// "BANKTRANSFER", which is MoneyTransfer; "Havale" contains "HAVAL", which is
        /// MoneyTransfer. A value containing both CASH and CARD resolves to Cash.
        /// </summary>
        private static ApiPaymentKind ResolveApiPaymentKind(string paymentType)
        {
            if (string.IsNullOrWhiteSpace(paymentType)) return ApiPaymentKind.Unknown;

            var normalized = new string(paymentType.Where(ch => char.IsLetterOrDigit(ch)).ToArray()).ToUpperInvariant();
            if (normalized.Contains("CASH") || normalized.Contains("NAKIT"))
                return ApiPaymentKind.Cash;

            if (normalized.Contains("CREDITCARD") || normalized.Contains("DEBITCARD") || normalized.Contains("KREDIKART") || normalized == "KART" || normalized.EndsWith("CARD", StringComparison.Ordinal))
                return ApiPaymentKind.Card;

            if (normalized.Contains("MONEYTRANSFER") || normalized.Contains("BANKTRANSFER") || normalized.Contains("WIRETRANSFER") || normalized.Contains("HAVAL") || normalized.Contains("EFT") || normalized.Contains("TRANSFER"))
                return ApiPaymentKind.MoneyTransfer;

            return ApiPaymentKind.Unknown;
        }

        /// <summary>
        /// Null input gives an empty list. Null entries and non-positive amounts are dropped, and
        /// the result is a fresh list that callers can enumerate more than once.
        /// </summary>
        private static List<OrderPaymentApiResponse> GetEffectivePrinonoPayments(IEnumerable<OrderPaymentApiResponse> payments)
        {
            if (payments == null) return new List<OrderPaymentApiResponse>();

            return payments
                .Where(p => p != null && p.Amount > 0m)
                .ToList();
        }

        /// <summary>
        /// The base type comes from ResolvePaymentType on the adisyon serial, falling back to the
        /// first type whose serial equals the device CSN. Among types for either serial
        /// (deduplicated by Id, first kept), the preference order is: a card type matching the bank
        /// key of the largest card payment, any type matching that bank, any card type when a card
        /// payment exists, a type with OdemeTipi 1 when a cash payment exists, the base type, then
        /// the first available type.
        /// </summary>
        private static PaymentType ResolveClosingPaymentType(
            List<PaymentType> paymentTypes,
            string adisyonOkc,
            string deviceCsn,
            IEnumerable<OrderPaymentApiResponse> payments)
        {
            var baseType = ResolvePaymentType(paymentTypes, adisyonOkc)
                           ?? paymentTypes.FirstOrDefault(x => string.Equals(x.OkcSeriNo, deviceCsn, StringComparison.OrdinalIgnoreCase));
            if (paymentTypes == null || paymentTypes.Count == 0) return baseType;

            var availableTypes = paymentTypes
                .Where(x => (!string.IsNullOrWhiteSpace(adisyonOkc) && string.Equals(x.OkcSeriNo, adisyonOkc, StringComparison.OrdinalIgnoreCase))
                         || (!string.IsNullOrWhiteSpace(deviceCsn) && string.Equals(x.OkcSeriNo, deviceCsn, StringComparison.OrdinalIgnoreCase)))
                .GroupBy(x => x.Id)
                .Select(x => x.First())
                .ToList();
            if (availableTypes.Count == 0) return baseType;

            var preferredCardPayment = GetPreferredCardPayment(payments);
            var bankKey = GetKnownBankKey(preferredCardPayment != null ? preferredCardPayment.AcquirerName : null);
            if (!string.IsNullOrWhiteSpace(bankKey))
            {
                var exactCardMatch = availableTypes.FirstOrDefault(x => IsCardPaymentType(x) && PaymentTypeMatchesBank(x, bankKey));
                if (exactCardMatch != null) return exactCardMatch;

                var exactMatch = availableTypes.FirstOrDefault(x => PaymentTypeMatchesBank(x, bankKey));
                if (exactMatch != null) return exactMatch;
            }

            if (preferredCardPayment != null)
            {
                var cardFallback = availableTypes.FirstOrDefault(IsCardPaymentType);
                if (cardFallback != null) return cardFallback;
            }

            var hasCash = payments != null && payments.Any(x => x != null && ResolveApiPaymentKind(x.Type) == ApiPaymentKind.Cash && x.Amount > 0m);
            if (hasCash)
            {
                var cashPaymentType = availableTypes.FirstOrDefault(x => x.OdemeTipi == 1);
                if (cashPaymentType != null) return cashPaymentType;
            }

            return baseType ?? availableTypes.FirstOrDefault();
        }

        /// <summary>
        /// Picks the largest positive card payment. Ties go to the later CreatedAt, with a null
        /// CreatedAt ranked as oldest.
        /// </summary>
        private static OrderPaymentApiResponse GetPreferredCardPayment(IEnumerable<OrderPaymentApiResponse> payments)
        {
            if (payments == null) return null;

            return payments
                .Where(x => x != null && x.Amount > 0m && ResolveApiPaymentKind(x.Type) == ApiPaymentKind.Card)
                .OrderByDescending(x => x.Amount)
                .ThenByDescending(x => x.CreatedAt ?? DateTime.MinValue)
                .FirstOrDefault();
        }

        /// <summary>
        /// OdemeTipi 2 counts as card, the same value TryAutoCloseAdisyon assigns for a card-only
        /// closing.
        /// </summary>
        private static bool IsCardPaymentType(PaymentType paymentType)
        {
            return paymentType != null && paymentType.OdemeTipi == 2;
        }

        /// <summary>
        /// Matches when Aciklama, PosKodu or KasaKodu reduces to the same bank key, compared
        /// case-insensitively. A blank key never matches.
        /// </summary>
        private static bool PaymentTypeMatchesBank(PaymentType paymentType, string bankKey)
        {
            if (paymentType == null || string.IsNullOrWhiteSpace(bankKey)) return false;

            return string.Equals(GetKnownBankKey(paymentType.Aciklama), bankKey, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(GetKnownBankKey(paymentType.PosKodu), bankKey, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(GetKnownBankKey(paymentType.KasaKodu), bankKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps free text to a canonical bank key through Contains checks on the normalized text,
        /// in a fixed order, and returns empty when nothing matches. Text holding two known
        /// fragments gets the key of the earlier check.
        /// </summary>
        private static string GetKnownBankKey(string text)
        {
            var normalized = NormalizeBankMatcherText(text);
            if (string.IsNullOrWhiteSpace(normalized)) return string.Empty;

            if (normalized.Contains("ZIRAAT")) return "ZIRAAT";
            if (normalized.Contains("HALK")) return "HALK";
            if (normalized.Contains("VAKIF")) return "VAKIF";
            if (normalized.Contains("ISBANK") || normalized.Contains("ISBANKASI")) return "ISBANK";
            if (normalized.Contains("AKBANK")) return "AKBANK";
            if (normalized.Contains("GARANTI")) return "GARANTI";
            if (normalized.Contains("YAPIKREDI")) return "YAPIKREDI";
            if (normalized.Contains("FINANSBANK") || normalized.Contains("QNB")) return "QNB";
            if (normalized.Contains("DENIZ")) return "DENIZ";
            if (normalized.Contains("TEB")) return "TEB";
            if (normalized.Contains("KUVEYT")) return "KUVEYT";

            return string.Empty;
        }

        private static string NormalizeBankMatcherText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            return text.Trim()
                .ToUpperInvariant()
                .Replace("İ", "I")
                .Replace("Ş", "S")
                .Replace("Ğ", "G")
                .Replace("Ü", "U")
                .Replace("Ö", "O")
                .Replace("Ç", "C")
                .Replace("Â", "A")
                .Replace("Ê", "E")
                .Replace("Î", "I")
                .Replace("Û", "U")
                .Replace(" ", string.Empty)
                .Replace("-", string.Empty)
                .Replace("_", string.Empty)
                .Replace(".", string.Empty)
                .Replace(",", string.Empty);
        }
    }
}
