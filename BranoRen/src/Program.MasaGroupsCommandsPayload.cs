/*
 * Closes groups of open adisyon rows that share a MasaId once the remote payments cover the table,
 * runs queued manual commands, and builds the order payload sent to the webhook API.
 * ProcessMasaGroupClosures adds up the local open totals with GetAdisyonOpenTotal and the remote
 * paid amounts with GetRemotePaidTotalForState. The two status filters then pick one of two paths:
 * propagating a sibling's finalized close, or closing the whole group. ProcessManualCommands sends
 * each pending command through ExecuteManualCommand and always records a result for it.
 * ExecuteManualRetry rebuilds the payload with BuildPayload, which reconciles document, item and
 * payment totals through ApplyItemDrivenTotalsIfNeeded and GetAdisyonClosingPaidTotal. No state is
 * held between calls; everything flows through the SqlConnection argument and the database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace BranoRen
{
    internal static partial class Program
    {
        private static void ProcessMasaGroupClosures(SqlConnection conn, List<PaymentType> paymentTypes)
        {
            // With no connection the whole pass is a no-op, so a caller without a database gets no
            // events and no closes.
            if (conn == null) return;

            List<AdisyonRow> openAdisyonlar = GetOpenAdisyonlar(conn);
            if (openAdisyonlar == null || openAdisyonlar.Count == 0) return;

            // Rows that are null or have MasaId of zero or less are dropped before grouping, so
            // only rows attached to a real table take part.
            foreach (var group in openAdisyonlar
                .Where(x => x != null && x.MasaId > 0)
                .GroupBy(x => x.MasaId))
            {
                List<AdisyonRow> groupRows = group.ToList();
                // A table with a single adisyon has nothing to propagate or group, so only tables
                // with two or more open rows are handled here.
                if (groupRows.Count <= 1) continue;

                // Runs one item query per adisyon and adds the rounded open totals; a table whose
                // items sum to zero or less is skipped on the next line.
                decimal masaTotal = groupRows.Sum(x => GetAdisyonOpenTotal(conn, x.Id));
                if (masaTotal <= 0m) continue;

                // The state is read once per adisyon and kept next to its row, so both paths below
                // reuse the same lookup instead of querying again.
                var projectedRows = groupRows
                    .Select(x => new
                    {
                        Adisyon = x,
                        State = GetStateByAdisyonId(conn, x.Id)
                    })
                    .ToList();

                // A row qualifies only if its state has a positive OrderNo and a non-blank
                // DeviceCsn, because those two values are what the remote payment lookup needs.
                var eligibleRows = projectedRows
                    .Where(x => x.State != null &&
                                x.State.OrderNo > 0 &&
                                !string.IsNullOrWhiteSpace(x.State.DeviceCsn))
                    .ToList();

                if (eligibleRows.Count == 0) continue;

                // Only still-active states add to the remote paid total; finalized or cancelled
                // ones are left out, so a sibling that is already closed does not contribute its
                // payments here.
                decimal registeredPaidTotal = eligibleRows
                    .Where(x => IsStateEligibleForRemotePaymentAggregation(x.State))
                    .Sum(x => GetRemotePaidTotalForState(x.State));

                // The first finalized sibling decides the propagation path; its DeviceCsn is also
                // used as the device value on events for rows that have no state.
                StateRow finalizedCloseRow = eligibleRows
                    .Select(x => x.State)
                    .FirstOrDefault(x => IsStateFinalizedForMasaPropagation(x));

                // The 0.01 tolerance absorbs rounding: with masaTotal 150.00 and
                // registeredPaidTotal 149.99, 149.99 + 0.01 = 150.00 passes, while 149.98 does
                // not.
                if (finalizedCloseRow != null &&
                    (registeredPaidTotal + 0.01m) >= masaTotal)
                {
                    // This loop walks every projected row, not just the eligible ones, so adisyons
                    // whose state is missing still get an event instead of being silently passed
                    // over.
                    foreach (var projected in projectedRows)
                    {
                        AdisyonRow adisyon = projected.Adisyon;
                        // Adisyons already marked Kapatildi, or whose state is already closed, are
                        // left alone so a repeated pass does not close them twice.
                        if (adisyon == null || adisyon.Kapatildi) continue;
                        if (projected.State != null && projected.State.IsClosed)
                        {
                            continue;
                        }

                        string closeMessage;
                        bool processed = false;
                        if (projected.State != null)
                        {
                            processed = TryAutoCloseAdisyon(
                                conn,
                                projected.State,
                                paymentTypes,
                                out closeMessage);
                        }
                        else
                        {
                            // Without a state there is nothing to close against, so the row is
                            // only logged and processed stays false.
                            closeMessage = "State bulunmadığı için sibling propagate güvenli modda atlandı.";
                            InsertEvent(
                                conn,
                                adisyon.Id,
                                "MASA_PROPAGATE_MISSING_STATE",
                                adisyon.Id,
                                finalizedCloseRow.DeviceCsn,
                                closeMessage);
                        }

                        // The propagation event is written only after a successful auto close; the
                        // message from TryAutoCloseAdisyon takes precedence over the generic text.
                        if (processed)
                        {
                            InsertEvent(
                                conn,
                                adisyon.Id,
                                "MASA_PROPAGATE_FROM_CLOSED",
                                projected.State != null ? projected.State.OrderNo : adisyon.Id,
                                projected.State != null ? projected.State.DeviceCsn : finalizedCloseRow.DeviceCsn,
                                string.IsNullOrWhiteSpace(closeMessage)
                                    ? string.Format("Masa {0} kapanan sibling uzerinden propagate edildi.", adisyon.MasaId)
                                    : closeMessage);
                        }
                    }

                    // Once the propagation path has run, the group-close path below is skipped for
                    // this table.
                    continue;
                }

                // With no finalized sibling, the group path needs the active remote payments alone
                // to cover the table total, using the same 0.01 tolerance.
                if ((registeredPaidTotal + 0.01m) < masaTotal) continue;
                // If some adisyons lack a usable state, each open one with no state at all is
                // logged, and the eligible ones below are still closed.
                if (eligibleRows.Count != groupRows.Count)
                {
                    foreach (var missingStateRow in projectedRows.Where(x => x.Adisyon != null &&
                                                                            !x.Adisyon.Kapatildi &&
                                                                            x.State == null))
                    {
                        InsertEvent(
                            conn,
                            missingStateRow.Adisyon.Id,
                            "MASA_GROUP_MISSING_STATE",
                            missingStateRow.Adisyon.Id,
                            string.Empty,
                            "Remote toplam yeterli ama sibling state eksik olduğu için otomatik kapatma güvenli modda atlandı.");
                    }
                }

                // Each eligible row is closed on its own; a failed close writes no event and does
                // not stop the others.
                foreach (var eligible in eligibleRows)
                {
                    string closeMessage;
                    if (TryAutoCloseAdisyon(conn, eligible.State, paymentTypes, out closeMessage))
                    {
                        InsertEvent(
                            conn,
                            eligible.Adisyon.Id,
                            "MASA_GROUP_AUTO_CLOSE",
                            eligible.State.OrderNo,
                            eligible.State.DeviceCsn,
                            string.IsNullOrWhiteSpace(closeMessage)
                                ? string.Format("Masa {0} grup kapanisi uygulandi.", eligible.Adisyon.MasaId)
                                : closeMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Each line is rounded to two decimals before summing, and null lines count as zero. For
        /// example, three lines of 0.335 give 0.34 + 0.34 + 0.34 = 1.02, not round(1.005) = 1.01.
        /// </summary>
        private static decimal GetAdisyonOpenTotal(SqlConnection conn, int adisyonId)
        {
            List<ItemRow> items = GetOpenAdisyonItems(conn, adisyonId);
            if (items == null || items.Count == 0) return 0m;

            decimal total = items.Sum(x => Math.Round(x != null ? x.LineTotal : 0m, 2, MidpointRounding.AwayFromZero));
            return Math.Round(total, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Returns zero without calling the remote service when the state lacks an order number or
        /// device. Otherwise it makes one remote order-details request and adds the filtered
        /// payment amounts, rounded to two decimals.
        /// </summary>
        private static decimal GetRemotePaidTotalForState(StateRow state)
        {
            if (state == null || state.OrderNo <= 0 || string.IsNullOrWhiteSpace(state.DeviceCsn))
            {
                return 0m;
            }

            OrderDetailsApiResponse details = GetRemoteOrderDetails(state.OrderNo.ToString(), state.DeviceCsn);
            List<OrderPaymentApiResponse> effectivePayments = GetEffectivePrinonoPayments(details != null ? details.Payments : null);
            if (effectivePayments == null || effectivePayments.Count == 0) return 0m;

            return Math.Round(effectivePayments.Sum(x => x != null ? x.Amount : 0m), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// LastStatus is trimmed and compared case-insensitively, and null counts as empty. A state
        /// counts as finalized if its IsClosed flag is set or its status is CLOSED or PROCESSED.
        /// </summary>
        private static bool IsStateFinalizedForMasaPropagation(StateRow state)
        {
            if (state == null) return false;

            string status = (state.LastStatus ?? string.Empty).Trim();
            return state.IsClosed
                || string.Equals(status, "CLOSED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "PROCESSED", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is the counterpart to the finalized check: IsClosed, CLOSED, PROCESSED, CANCELLED
        /// and LOCKED_TIMEOUT all exclude a state. A null or blank LastStatus on an unclosed state
        /// counts as eligible.
        /// </summary>
        private static bool IsStateEligibleForRemotePaymentAggregation(StateRow state)
        {
            if (state == null) return false;

            string status = (state.LastStatus ?? string.Empty).Trim();
            if (state.IsClosed) return false;

            return !string.Equals(status, "CLOSED", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(status, "PROCESSED", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(status, "CANCELLED", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(status, "LOCKED_TIMEOUT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing for a missing connection or a non-positive adisyon id. The SQL batch checks
        /// first, so a new RETRY row is added only when no unprocessed RETRY row exists for that
        /// adisyon.
        /// </summary>
        private static void EnqueueRetryCommandIfNeeded(SqlConnection conn, int adisyonId, string reason)
        {
            if (conn == null || adisyonId <= 0) return;

            // Manuel komut altyapısı üzerinden otomatik retry üretir.
            // Böylece mevcut manuel komut işleme akışı yeniden kullanılır.
            using (var cmd = new SqlCommand(@"
IF NOT EXISTS
(
    SELECT 1
    FROM BranoRenCommands
    WHERE AdisyonId=@AdisyonId
      AND CommandType='RETRY'
      AND Processed=0
)
BEGIN
    INSERT INTO BranoRenCommands (AdisyonId, CommandType, RequestedAt, RequestedBy, Processed, ResultMessage)
    VALUES (@AdisyonId, 'RETRY', GETDATE(), 'BranoRen-Auto', 0, @Reason);
END", conn))
            {
                // The reason is stored in ResultMessage; a null reason becomes an empty string so
                // the parameter is never null.
                cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                cmd.Parameters.AddWithValue("@Reason", reason ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Commands are handled one after another on the same connection. Each one is marked
        /// processed whether it succeeds, fails or throws, so a failing command is recorded once
        /// instead of being picked up again on every pass.
        /// </summary>
        private static void ProcessManualCommands(SqlConnection conn, List<PaymentType> paymentTypes)
        {
            List<CommandRow> pending = GetPendingCommands(conn);
            foreach (var command in pending)
            {
                string resultMessage;
                try
                {
                    resultMessage = ExecuteManualCommand(conn, paymentTypes, command);
                }
                catch (Exception ex)
                {
                    // Only the exception message is kept, prefixed, and it becomes the stored
                    // result text.
                    resultMessage = "Komut işlenemedi: " + ex.Message;
                }

                MarkCommandProcessed(conn, command.CommandId, resultMessage);
            }
        }

        /// <summary>
        /// Rejects missing commands, non-positive adisyon ids and blank types with a fixed message.
        /// The type is trimmed and upper-cased, so " retry " runs RETRY, and unknown types are
        /// echoed back as they were written.
        /// </summary>
        private static string ExecuteManualCommand(SqlConnection conn, List<PaymentType> paymentTypes, CommandRow command)
        {
            if (command == null || command.AdisyonId <= 0 || string.IsNullOrWhiteSpace(command.CommandType))
            {
                return "Geçersiz komut.";
            }

            string commandType = command.CommandType.Trim().ToUpperInvariant();

            if (commandType == "RETRY")
            {
                return ExecuteManualRetry(conn, paymentTypes, command);
            }

            if (commandType == "RESET")
            {
                return ExecuteManualReset(conn, command);
            }

            if (commandType == "BACKFILL")
            {
                return ExecuteManualBackfill(conn, command);
            }

            return "Bilinmeyen komut: " + command.CommandType;
        }

        /// <summary>
        /// Re-pushes an adisyon as an OPEN order. The order is: payment type lookup, the two
        /// suppression checks, payload build, eligibility check, push, and saving state only after
        /// the push succeeds.
        /// </summary>
        private static string ExecuteManualRetry(SqlConnection conn, List<PaymentType> paymentTypes, CommandRow command)
        {
            AdisyonRow adisyon = GetAdisyonById(conn, command.AdisyonId);
            if (adisyon == null) return "Adisyon bulunamadı.";

            StateRow state = GetStateByAdisyonId(conn, command.AdisyonId);

            // If no payment type matches the adisyon's OkcSeriNo, it retries with the tracked
            // state's DeviceCsn, compared case-insensitively.
            PaymentType pt = ResolvePaymentType(paymentTypes, adisyon.OkcSeriNo);
            if (pt == null && state != null && !string.IsNullOrWhiteSpace(state.DeviceCsn))
            {
                pt = paymentTypes.FirstOrDefault(x => string.Equals(x.OkcSeriNo, state.DeviceCsn, StringComparison.OrdinalIgnoreCase));
            }

            // The online-package suppression runs before the payment-type check, so it can cancel
            // the remote order even when pt is still null.
            if (ShouldSuppressSiparisApiForOnlinePaket(conn, adisyon))
            {
                if (TryCancelWebhookOrderForSuppressedAdisyon(
                        conn,
                        state,
                        adisyon,
                        pt,
                        "Manuel retry yerine online paket müşterisi nedeniyle sipariş CANCELLED edildi."))
                {
                    return "Online paket müşterisi olduğu için sipariş webhook API'ye yeniden itilmedi; mevcut kayıt CANCELLED edildi.";
                }

                return "Online paket müşterisi olduğu için sipariş webhook API'ye yeniden itilmedi.";
            }

            // Past this point a payment type is required, because BuildPayload reads pt.OkcSeriNo
            // and pt.PosKodu.
            if (pt == null) return "Prinono ödeme tipi bulunamadı.";

            if (ShouldSuppressSiparisApiForOdenmez(conn, adisyon))
            {
                if (TryCancelWebhookOrderForSuppressedAdisyon(
                        conn,
                        state,
                        adisyon,
                        pt,
                        "Manuel retry yerine odenmez satiri nedeniyle siparis CANCELLED edildi."))
                {
                    return "Odenmez satiri oldugu icin siparis webhook API'ye yeniden itilmedi; mevcut kayit CANCELLED edildi.";
                }

                return "Odenmez satiri oldugu icin siparis webhook API'ye yeniden itilmedi.";
            }

            List<ItemRow> kalemler = GetOpenAdisyonItems(conn, adisyon.Id);
            // With no open items there is nothing to send, so the command ends here with a
            // message.
            if (kalemler.Count == 0) return "Adisyon kalemleri bulunamadı.";

            BelgeRow belge = BuildOpenAdisyonFallbackBelge(adisyon, kalemler);
            if (belge == null) return "Açık adisyon için geçici payload belgesi üretilemedi.";

            // An existing tracked BelgeId is reused, or 0 when there is none. No is set to the
            // adisyon id so the fallback document is keyed to this adisyon.
            belge.BelgeId = state != null && state.BelgeId > 0 ? state.BelgeId : 0;
            belge.EAdisyon = false;
            belge.No = adisyon.Id.ToString();

            string masaAdi = GetMasaAdi(conn, adisyon.MasaId);
            string masaGrubu = GetMasaGrubu(conn, adisyon.MasaId);
            string waiterName = GetAdisyonWaiterName(adisyon);
            string taxNo;
            string taxTitle;
            GetWebhookTaxInfo(conn, belge.SirketKodu, out taxNo, out taxTitle);

            InternalUpsertOrderRequest req = BuildPayload(adisyon, pt, belge, kalemler, masaAdi, masaGrubu, waiterName, taxNo, taxTitle, "OPEN");
            // The request's Csn is adjusted from the tracked state before the eligibility check,
            // so the skip and error events record the device the push will actually target.
            ApplyTrackedDeviceCsn(req, state);

            string skipReason;
            if (!IsPayloadEligibleForApiPush(req, out skipReason))
            {
                InsertEvent(conn, command.AdisyonId, "MANUAL_RETRY_SKIPPED", req.No, req.Csn, "Manuel push atlandı: " + skipReason);
                return "Manuel push atlandı: " + skipReason;
            }

            string pushResponse = PushOrderToWebhookApi(req);

            if (!IsSyncResponseSuccess(pushResponse))
            {
                string snippet = CreateResponseSnippet(pushResponse);
                InsertEvent(conn, command.AdisyonId, "MANUAL_RETRY_ERROR", req.No, req.Csn, "Adisyon " + command.AdisyonId + " için manuel yeniden push başarısız. API: " + snippet);
                return "Manuel yeniden push başarısız. API: " + snippet;
            }

            // State is saved only on success, with status OPEN, closed set to false, the device
            // CSN taken from the response and the payload hash. A failed push leaves the previous
            // state untouched.
            SaveState(conn, command.AdisyonId, state != null ? state.BelgeId : 0, req.No, GetResponseDeviceCsn(req.Csn, pushResponse), false, "OPEN", pushResponse, ComputePayloadHash(req));
            InsertEvent(conn, command.AdisyonId, "MANUAL_RETRY", req.No, req.Csn, "Adisyon " + command.AdisyonId + " manuel olarak yeniden push edildi.");
            return "Manuel yeniden push başarılı.";
        }

        /// <summary>
        /// Blank responses become a fixed placeholder. Line breaks are turned into spaces so the
        /// snippet fits on one event line, and anything over 400 characters is cut to 400 with
        /// "..." appended.
        /// </summary>
        private static string CreateResponseSnippet(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return "boş yanıt";
            }

            string snippet = response.Replace("\r", " ").Replace("\n", " ").Trim();
            if (snippet.Length > 400)
            {
                return snippet.Substring(0, 400) + "...";
            }

            return snippet;
        }

        /// <summary>
        /// Keeps BelgeId, OrderNo and DeviceCsn but sets the state back to open with status OPEN.
        /// It passes an empty string where the retry path passes the payload hash, so the next push
        /// is not compared with an old hash.
        /// </summary>
        private static string ExecuteManualReset(SqlConnection conn, CommandRow command)
        {
            StateRow state = GetStateByAdisyonId(conn, command.AdisyonId);
            if (state == null) return "Takip kaydı bulunamadı.";

            SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, "OPEN", "MANUAL_RESET", string.Empty);
            InsertEvent(conn, state.AdisyonId, "MANUAL_RESET", state.OrderNo, state.DeviceCsn, "Adisyon " + state.AdisyonId + " için takip durumu manuel olarak temizlendi.");
            return "Takip durumu temizlendi.";
        }

        /// <summary>
        /// Backfill applies only to adisyons already marked Kapatildi; open ones are refused before
        /// any write.
        /// </summary>
        private static string ExecuteManualBackfill(SqlConnection conn, CommandRow command)
        {
            AdisyonRow adisyon = GetAdisyonById(conn, command.AdisyonId);
            if (adisyon == null)
            {
                return "Adisyon bulunamadı.";
            }

            if (!adisyon.Kapatildi)
            {
                return "Adisyon kapalı değil, backfill uygulanmadı.";
            }

            StateRow state = GetStateByAdisyonId(conn, command.AdisyonId);
            // When no tracking row exists, a closed state is built in memory from the adisyon
            // itself, with OrderNo set to the adisyon id and DeviceCsn taken from OkcSeriNo (empty
            // if null).
            if (state == null)
            {
                state = new StateRow
                {
                    AdisyonId = command.AdisyonId,
                    BelgeId = adisyon.KapanisBelgeId,
                    OrderNo = adisyon.Id,
                    DeviceCsn = adisyon.OkcSeriNo ?? string.Empty,
                    IsClosed = true,
                    LastStatus = "CLOSED",
                    LastPushAt = DateTime.Now
                };
            }

            // Null fields in the closing document's detail rows are normalized only when a closing
            // document id is already known.
            if (adisyon.KapanisBelgeId > 0)
            {
                NormalizeBelgeDetayNullFields(conn, adisyon.KapanisBelgeId);
            }

            EnsureCloseOutputArtifacts(conn, state, adisyon);

            // The adisyon is read again so the reported KapanisBelgeId comes from the database
            // after the artifact step, not from the row loaded at the start.
            AdisyonRow refreshed = GetAdisyonById(conn, command.AdisyonId);
            if (refreshed != null && refreshed.KapanisBelgeId > 0)
            {
                return "Backfill tamamlandı. KapanışBelgeId=" + refreshed.KapanisBelgeId;
            }

            return "Backfill çalıştı ancak kapanış belgesi bulunamadı.";
        }

        /// <summary>
        /// Builds the webhook request. Item prices are computed from the VAT-exclusive unit price,
        /// header totals start from the document and are then overridden by item, discount,
        /// transfer-close or CLOSED fallbacks in that order, and the header discount is whatever
        /// the line discounts do not already cover.
        /// </summary>
        private static InternalUpsertOrderRequest BuildPayload(AdisyonRow adisyon, PaymentType pt, BelgeRow belge, List<ItemRow> kalemler, string masaAdi, string masaGrubu, string waiterName, string taxNo, string taxTitle, string status)
        {
            // The adisyon's own OkcSeriNo wins, and the payment type's serial number is used only
            // when that is blank.
            string csn = !string.IsNullOrWhiteSpace(adisyon.OkcSeriNo) ? adisyon.OkcSeriNo : pt.OkcSeriNo;
            int restaurantIdentity = GetStableRestaurantOrderIdentity(adisyon, null, belge);
            bool isPackageVirmanClose = IsPackageVirmanClose(adisyon, status);

            List<InternalOrderItemRequest> items = kalemler.Select(x =>
            {
                // Gross unit price is the VAT-exclusive price times (1 + Vat/100), rounded: 10.00
                // at Vat 18 gives 11.80. A quantity of zero or less is treated as 1 when computing
                // the line subtotal.
                decimal unit = Math.Round(x.UnitPriceKdvHaric * (1m + (x.Vat / 100m)), 2, MidpointRounding.AwayFromZero);
                decimal lineSubtotal = Math.Round(unit * (x.Quantity <= 0m ? 1m : x.Quantity), 2, MidpointRounding.AwayFromZero);
                // A line whose stored total is zero but which has a positive computed subtotal and
                // any discount is sent as fully discounted. Its discount amount equals the whole
                // line subtotal, so the line nets to zero.
                bool syntheticZeroLine = x.LineTotal <= 0m && lineSubtotal > 0m && (x.DiscountAmount.GetValueOrDefault() > 0m || x.DiscountRate.GetValueOrDefault() > 0m);
                decimal? discountAmount = syntheticZeroLine ? lineSubtotal : CalculateDiscountAmount(x);
                decimal? discountRate = NormalizeDiscountRate(x.DiscountRate);

                // For a package transfer close, such fully discounted lines carry no discount at
                // all, because the header total is taken from the paid amount instead.
                if (isPackageVirmanClose && syntheticZeroLine)
                {
                    discountAmount = null;
                    discountRate = null;
                }

                // When a positive amount discount exists the rate is dropped, so each line carries
                // at most one form of discount.
                if (discountAmount.GetValueOrDefault() > 0m)
                {
                    discountRate = null;
                }

                return new InternalOrderItemRequest
                {
                    Name = x.Name,
                    UnitPrice = unit,
                    Vat = Convert.ToInt32(x.Vat),
                    Quantity = x.Quantity,
                    Barcode = x.Barcode,
                    Unit = x.Unit,
                    Note = x.Note,
                    DiscountRate = discountRate,
                    DiscountAmount = discountAmount
                };
            }).ToList();

            // itemSubtotal is the gross sum of the outgoing lines, and itemNetTotal is the same
            // sum minus each line's discount. A discount larger than its line is capped at the
            // line subtotal, so no line goes negative.
            decimal itemSubtotal = Math.Round(items.Sum(i => i != null ? Math.Round(i.UnitPrice * (i.Quantity <= 0m ? 1m : i.Quantity), 2, MidpointRounding.AwayFromZero) : 0m), 2, MidpointRounding.AwayFromZero);
            decimal itemNetTotal = Math.Round(items.Sum(i =>
            {
                if (i == null) return 0m;
                decimal lineSubtotal = Math.Round(i.UnitPrice * (i.Quantity <= 0m ? 1m : i.Quantity), 2, MidpointRounding.AwayFromZero);
                decimal lineDiscount = Math.Round(i.DiscountAmount.GetValueOrDefault(), 2, MidpointRounding.AwayFromZero);
                if (lineDiscount > lineSubtotal) lineDiscount = lineSubtotal;
                return lineSubtotal - lineDiscount;
            }), 2, MidpointRounding.AwayFromZero);

            // The subtotal starts from Brut and falls back to GenelToplam and then zero; the total
            // starts from GenelToplam.
            decimal subtotal = Math.Round(belge.Brut ?? belge.GenelToplam ?? 0m, 2, MidpointRounding.AwayFromZero);
            decimal total = Math.Round(belge.GenelToplam ?? 0m, 2, MidpointRounding.AwayFromZero);

            ApplyItemDrivenTotalsIfNeeded(kalemler, status, ref subtotal, ref total);

            // The subtotal is never allowed below the total, which keeps the derived header
            // discount from going negative.
            if (total > subtotal)
            {
                subtotal = total;
            }

            // If any line carries a discount, outside transfer closes, the item-based net and
            // gross sums replace the document totals, so the header matches the discounted lines.
            if (items.Any(i => i != null && (i.DiscountAmount.GetValueOrDefault() > 0m || i.DiscountRate.GetValueOrDefault() > 0m)) && !isPackageVirmanClose)
            {
                total = itemNetTotal;
                subtotal = itemSubtotal > 0m ? itemSubtotal : itemNetTotal;
            }

            // For a transfer close the paid amount becomes the total and, if needed, the subtotal.
            // Without a paid amount, zero or negative values fall back to itemSubtotal.
            if (isPackageVirmanClose)
            {
                decimal closingPaidTotal = GetAdisyonClosingPaidTotal(adisyon);
                if (closingPaidTotal > 0m)
                {
                    total = closingPaidTotal;

                    // Virman kapanışlarında ödeme tüm adisyon için yapılır.
                    // Bu yüzden mevcut belge ara toplamı masa satırının altında kalsa bile
                    // remote API'ye aktif ödeme tutarını ve kapsayıcı adisyon toplamını gönder.
                    if (subtotal <= 0m || subtotal < closingPaidTotal)
                    {
                        subtotal = closingPaidTotal;
                    }
                }
                else
                {
                    if (total <= 0m) total = itemSubtotal;
                    if (subtotal <= 0m) subtotal = itemSubtotal;
                }
            }

            // A CLOSED order is never sent with a zero total or subtotal. The paid amount is tried
            // first, then the item net sum, then the item gross sum.
            if (string.Equals((status ?? string.Empty).Trim(), "CLOSED", StringComparison.OrdinalIgnoreCase) && (total <= 0m || subtotal <= 0m))
            {
                decimal closePaidTotal = GetAdisyonClosingPaidTotal(adisyon);
                decimal fallback = itemNetTotal > 0m ? itemNetTotal : itemSubtotal;
                decimal baseline = closePaidTotal > 0m ? closePaidTotal : fallback;
                if (total <= 0m) total = baseline;
                if (subtotal <= 0m) subtotal = total > 0m ? total : baseline;
            }

            // Example: subtotal 100.00, total 90.00 and line discounts of 4.00 give a header
            // discount of 10.00 - 4.00 = 6.00. If the line discounts reach or exceed 10.00, the
            // header discount becomes 0 and is sent as null.
            decimal calculatedDiscount = Math.Round(subtotal - total, 2, MidpointRounding.AwayFromZero);
            if (calculatedDiscount < 0m) calculatedDiscount = 0m;
            decimal lineDiscountTotal = Math.Round(items.Sum(i => i.DiscountAmount.GetValueOrDefault()), 2, MidpointRounding.AwayFromZero);
            decimal finalDiscount = Math.Round(calculatedDiscount - lineDiscountTotal, 2, MidpointRounding.AwayFromZero);
            if (finalDiscount < 0m) finalDiscount = 0m;

            // The display name falls back to "Adisyon " plus the id when there is no table name.
            // When both a group and a table name exist, it becomes "group - table", trimmed.
            string displayName = string.IsNullOrWhiteSpace(masaAdi) ? "Adisyon " + adisyon.Id : masaAdi;
            if (!string.IsNullOrWhiteSpace(masaGrubu) && !string.IsNullOrWhiteSpace(masaAdi))
            {
                displayName = masaGrubu.Trim() + " - " + masaAdi.Trim();
            }

            InternalUpsertOrderRequest payload = new InternalUpsertOrderRequest
            {
                Id = null,
                MatchId = null,
                IntegratorAppId = GetIntegratorAppId(),
                Csn = csn,
                Name = displayName,
                No = restaurantIdentity,
                CreatedAt = belge.Tarih ?? DateTime.Now,
                Status = status,
                TotalAmount = total,
                SubtotalAmount = subtotal,
                DiscountRate = null,
                DiscountAmount = finalDiscount > 0m ? (decimal?)finalDiscount : null,
                Note = string.IsNullOrWhiteSpace(belge.Aciklama) ? null : belge.Aciklama,
                WaiterName = string.IsNullOrWhiteSpace(waiterName) ? null : waiterName,
                Section = string.IsNullOrWhiteSpace(masaGrubu) ? null : masaGrubu,
                TaxPayerNo = string.IsNullOrWhiteSpace(taxNo) ? null : taxNo,
                TaxPayerTitle = string.IsNullOrWhiteSpace(taxTitle) ? null : taxTitle,
                SourceType = "RESTAURANT",
                SourceBelgeId = restaurantIdentity,
                SourceAdisyonId = restaurantIdentity > 0 ? restaurantIdentity : (int?)null,
                SourceBelgeTuru = belge.Turu,
                SourceOkcSeriNo = csn,
                SourcePosKodu = pt.PosKodu,
                Items = items
            };

            // The identity fields are finalized only after the request object is filled.
            EnsureStableRestaurantIdentity(payload, status);

            return payload;
        }

        /// <summary>
        /// True only for status CLOSED, trimmed and case-insensitive, together with a
        /// KapanisOdemeTipi value of 5; BuildPayload uses this flag to switch to paid-amount
        /// totals.
        /// </summary>
        private static bool IsPackageVirmanClose(AdisyonRow adisyon, string status)
        {
            return adisyon != null &&
                   adisyon.KapanisOdemeTipi == 5 &&
                   string.Equals((status ?? string.Empty).Trim(), "CLOSED", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for a closed adisyon with no positive paid total and no line that
        /// HasNonOdenmezIkramLine finds. With a null connection the line check is skipped and the
        /// result depends on payment alone.
        /// </summary>
        private static bool ShouldCancelClosedAdisyonWithoutPayment(SqlConnection conn, AdisyonRow adisyon)
        {
            if (adisyon == null || !adisyon.Kapatildi || GetAdisyonClosingPaidTotal(adisyon) > 0m)
            {
                return false;
            }

            if (conn != null && HasNonOdenmezIkramLine(conn, adisyon.Id))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The cash, card and other split amounts are summed first. The single OdemeTutari is used
        /// only when that sum is zero or less, so 0 + 0 + 0 with OdemeTutari 75.5 returns 75.50.
        /// </summary>
        private static decimal GetAdisyonClosingPaidTotal(AdisyonRow adisyon)
        {
            if (adisyon == null) return 0m;

            decimal splitTotals = Math.Round(adisyon.OdemeTutariNakit + adisyon.OdemeTutariKart + adisyon.OdemeTutariDiger, 2, MidpointRounding.AwayFromZero);
            if (splitTotals > 0m) return splitTotals;

            return Math.Round(adisyon.OdemeTutari, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Items with zero or negative quantity are ignored here, unlike BuildPayload, which treats
        /// them as quantity 1. A negative Vat is treated as 0.
        /// </summary>
        private static void ApplyItemDrivenTotalsIfNeeded(List<ItemRow> items, string status, ref decimal sourceSubtotal, ref decimal sourceTotal)
        {
            if (items == null || items.Count == 0) return;

            decimal itemsSubtotal = 0m;
            decimal itemsTotal = 0m;

            foreach (ItemRow item in items)
            {
                if (item == null || item.Quantity <= 0m) continue;

                decimal vat = item.Vat < 0m ? 0m : item.Vat;
                decimal lineGross = Math.Round(item.UnitPriceKdvHaric * item.Quantity * (1m + (vat / 100m)), 2, MidpointRounding.AwayFromZero);
                // A stored line total is used when it is positive; otherwise the computed gross
                // value is used, so undiscounted lines without a stored total still count.
                decimal lineTotal = item.LineTotal > 0m ? item.LineTotal : lineGross;

                itemsSubtotal += lineGross;
                itemsTotal += lineTotal;
            }

            itemsSubtotal = Math.Round(itemsSubtotal, 2, MidpointRounding.AwayFromZero);
            itemsTotal = Math.Round(itemsTotal, 2, MidpointRounding.AwayFromZero);

            // OPEN orders always take the item sums. Other statuses take them only when either
            // total differs by at least 0.01, so 99.995 against 100.00 keeps the document values.
            bool isOpen = string.Equals((status ?? string.Empty).Trim(), "OPEN", StringComparison.OrdinalIgnoreCase);
            bool hasMeaningfulDifference =
                Math.Abs(itemsTotal - sourceTotal) >= 0.01m ||
                Math.Abs(itemsSubtotal - sourceSubtotal) >= 0.01m;

            if (isOpen || hasMeaningfulDifference)
            {
                // A zero item sum never replaces a source value, so documents with no usable items
                // keep their original totals.
                sourceSubtotal = itemsSubtotal > 0m ? itemsSubtotal : sourceSubtotal;
                sourceTotal = itemsTotal > 0m ? itemsTotal : sourceTotal;
            }
        }

        /// <summary>
        /// A null list on either side means no comparison is possible and returns false. Different
        /// counts are an immediate difference; otherwise the structure hashes are compared
        /// ordinally and case-sensitively.
        /// </summary>
        private static bool HasMeaningfulItemDifference(List<ItemRow> leftItems, List<ItemRow> rightItems)
        {
            if (leftItems == null || rightItems == null) return false;
            if (leftItems.Count != rightItems.Count) return true;

            string leftHash = BuildItemStructureHash(leftItems);
            string rightHash = BuildItemStructureHash(rightItems);
            return !string.Equals(leftHash, rightHash, StringComparison.Ordinal);
        }
    }
}
