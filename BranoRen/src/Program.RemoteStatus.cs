/*
 * Polls the remote order service for every tracked order row and reconciles it with the local
 * adisyon record, deciding for each row whether to close, cancel, retry or only record a status
 * change. Data moves from GetOpenStates through GetAdisyonById and GetRemoteOrderStatus into
 * branch helpers. These build status payloads, send them with PushOrderToWebhookApi, persist the
 * outcome with SaveState and log it with InsertEvent. The state they share is the open
 * SqlConnection and each StateRow, whose DeviceCsn can be replaced in memory part way through an
 * iteration. After a push reports success, the helpers query the order again with
 * IsRemoteOrderStillActive and only then save a closed state. The minute and second limits come
 * from configuration getters that clamp their values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Web.Script.Serialization;
namespace BranoRen
{
    internal static partial class Program
    {
        /// <summary>
        /// Handles every row from GetOpenStates in one pass. The order of checks matters: a local
        /// closure comes first, then the remote lookup, then handling by remote status. Almost
        /// every branch ends in continue, so each row gets one outcome. The exception is a failed
        /// cancel for a missing adisyon, which falls through to the OPEN or LOCKED handling.
        /// Nothing here catches exceptions, so one that escapes any helper ends the loop for the
        /// rows that remain.
        /// </summary>
        private static void ProcessRemoteOrderStatuses(SqlConnection conn, List<PaymentType> paymentTypes)
        {
            List<StateRow> openStates = GetOpenStates(conn);
            foreach (StateRow state in openStates)
            {
                // Without a positive order number and a device CSN the remote order cannot be
                // addressed, so the row is skipped and nothing is written.
                if (state.OrderNo <= 0 || string.IsNullOrWhiteSpace(state.DeviceCsn))
                    continue;

                AdisyonRow adisyon = GetAdisyonById(conn, state.AdisyonId);
                // A locally closed adisyon is finalized without asking for the remote status
                // first. The remote side is queried only inside the finalize helpers, to check
                // their result.
                if (adisyon != null && adisyon.Kapatildi)
                {
                    string finalizeMessage;
                    if (TryFinalizeClosedAdisyonState(conn, state, adisyon, paymentTypes, out finalizeMessage))
                    {
                        InsertEvent(conn, state.AdisyonId, "CLOSED", state.OrderNo, state.DeviceCsn, finalizeMessage);
                    }
                    else
                    {
                        // On failure the output artifacts are still ensured for the closed
                        // adisyon. The state is then saved with its closed flag false, using the
                        // tracked row's own values rather than any values the helper may have
                        // saved.
                        EnsureCloseOutputArtifacts(conn, state, adisyon);
                        SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, "CLOSED_SYNC_ERROR", "{\"note\":\"Center closed manually but remote still active\"}");
                        // The event is written only when HasRecentEvent returns false for this
                        // kind with the window argument 5. The helper's message is used, with a
                        // fixed text when it is empty.
                        if (!HasRecentEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", 5))
                        {
                            InsertEvent(conn, state.AdisyonId, "CLOSED_SYNC_ERROR", state.OrderNo, state.DeviceCsn,
                                string.IsNullOrWhiteSpace(finalizeMessage) ? "Adisyon merkezde kapandı ama uzak sipariş finalize edilemedi." : finalizeMessage);
                        }
                    }

                    continue;
                }

                // The query uses the device CSN as tracked, before any update from the response
                // below.
                RemoteOrderStatusResult remote = GetRemoteOrderStatus(state.DeviceCsn, state.OrderNo);
                if (remote == null || string.IsNullOrWhiteSpace(remote.Status))
                {
                    // Here adisyon is either null or open, so this is in effect a null check. A
                    // missing adisyon whose remote order is also missing is left as it is.
                    if (adisyon != null && !adisyon.Kapatildi)
                    {
                        HandleMissingRemoteOpenOrder(conn, state, adisyon);
                    }
                    continue;
                }

                // When the remote reports a device CSN, its trimmed value replaces state.DeviceCsn
                // in memory, so every later SaveState, event and payload in this iteration uses
                // it. The change test ignores case and treats null as empty: "ab1" against "AB1"
                // is not a change.
                string oldDeviceCsn = state.DeviceCsn;
                if (!string.IsNullOrWhiteSpace(remote.DeviceCsn))
                {
                    state.DeviceCsn = remote.DeviceCsn.Trim();
                }

                bool deviceCsnChanged = !string.Equals(oldDeviceCsn ?? string.Empty, state.DeviceCsn ?? string.Empty, StringComparison.OrdinalIgnoreCase);

                string normalized = NormalizeApiStatus(remote.Status);
                // state.LastStatus still holds the value loaded by GetOpenStates, because the
                // SaveState calls below do not touch the object. So changed always means
                // "different from the last persisted status".
                bool changed = !string.Equals(state.LastStatus, normalized, StringComparison.OrdinalIgnoreCase);
                // The remote order is still active but the local adisyon is gone, so a cancel is
                // tried. On failure the error event is throttled and control falls through to the
                // OPEN or LOCKED branch, which handles the row as usual.
                if (adisyon == null && (normalized == "OPEN" || normalized == "LOCKED"))
                {
                    string cancelMessage;
                    if (TryCancelRemoteOrderBecauseLocalAdisyonMissing(conn, state, paymentTypes, out cancelMessage))
                    {
                        InsertEvent(conn, state.AdisyonId, "CANCELLED", state.OrderNo, state.DeviceCsn, cancelMessage);
                        continue;
                    }

                    if (!HasRecentEvent(conn, state.AdisyonId, "CANCELLED_ERROR", 5))
                    {
                        InsertEvent(conn, state.AdisyonId, "CANCELLED_ERROR", state.OrderNo, state.DeviceCsn,
                            string.IsNullOrWhiteSpace(cancelMessage) ? "Yerelde adisyon bulunamadı ancak uzak sipariş CANCELLED edilemedi." : cancelMessage);
                    }
                }

                if (normalized == "CLOSED")
                {
                    string autoCloseMessage;
                    // If the local adisyon is closed, the state is saved as closed and the adisyon
                    // is read again. The artifacts are then built from the closed row, and skipped
                    // if that read returns null.
                    if (TryAutoCloseAdisyon(conn, state, paymentTypes, out autoCloseMessage))
                    {
                        SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, true, "CLOSED", remote.RawResponse);
                        InsertEvent(conn, state.AdisyonId, "CLOSED", state.OrderNo, state.DeviceCsn, autoCloseMessage);

                        AdisyonRow closedAdisyon = GetAdisyonById(conn, state.AdisyonId);
                        if (closedAdisyon != null)
                        {
                            EnsureCloseOutputArtifacts(conn, state, closedAdisyon);
                        }
                    }
                    else
                    {
                        SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, "CLOSED_ERROR", remote.RawResponse);
                        // LastStatus is still the pre-save value, so the CLOSED_ERROR event is
                        // written only on the first poll that moves into CLOSED_ERROR, not on
                        // every poll after it.
                        if (!string.Equals(state.LastStatus, "CLOSED_ERROR", StringComparison.OrdinalIgnoreCase))
                        {
                            InsertEvent(conn, state.AdisyonId, "CLOSED_ERROR", state.OrderNo, state.DeviceCsn, "API CLOSED aldı ancak yerel adisyon kapatma tamamlanamadı: " + autoCloseMessage);
                        }
                    }
                    continue;
                }

                if (normalized == "OPEN")
                {
                    // ShouldAutoCancelRemoteOrders always returns true, so this holds when the
                    // adisyon is missing or closed, or is open with no items. The short-circuit
                    // reads adisyon.Id only for a non-null open adisyon. Example: an open adisyon
                    // with three items gives false, and the stale rule is skipped.
                    bool staleAutoCancelEnabled = ShouldAutoCancelRemoteOrders() && (!(adisyon != null && !adisyon.Kapatildi) || GetOpenAdisyonItems(conn, adisyon.Id).Count == 0);
                    if (staleAutoCancelEnabled)
                    {
                        int staleCancelMinutes = GetOpenOrderAutoCancelMinutes();
                        // For a stale order the payment is resolved from the adisyon's device
                        // serial, or from the tracked CSN when there is no adisyon. It falls back
                        // to the first PaymentType whose OkcSeriNo matches the tracked CSN,
                        // ignoring case, and can still be null.
                        if (IsOpenOrderStaleForAutoCancel(state, adisyon, staleCancelMinutes))
                        {
                            // Hook uptime'ı kapanmış olsa bile önceden bırakılmış OPEN kayıtları stale sayılınca
                            // bir sonraki polling turunda CANCELLED'a çeker.
                            PaymentType stalePayment = ResolvePaymentType(paymentTypes, adisyon != null ? adisyon.OkcSeriNo : state.DeviceCsn)
                                ?? paymentTypes.FirstOrDefault(x => string.Equals(x.OkcSeriNo, state.DeviceCsn, StringComparison.OrdinalIgnoreCase));

                            InternalUpsertOrderRequest staleCancelPayload = BuildStatusOnlyPayload(
                                conn,
                                state,
                                adisyon,
                                stalePayment,
                                "CANCELLED",
                                "Stale OPEN sipariş otomatik iptal edildi.");

                            string staleCancelResponse = PushOrderToWebhookApi(staleCancelPayload);
                            // Only a successful push saves the state as closed, using the
                            // payload's belge, number and CSN, which may differ from the state's.
                            // A failed push writes nothing here, and the row carries on to the
                            // normal OPEN handling.
                            if (IsSyncResponseSuccess(staleCancelResponse))
                            {
                                SaveState(conn, state.AdisyonId, staleCancelPayload.SourceBelgeId, staleCancelPayload.No, staleCancelPayload.Csn, true, "CANCELLED", staleCancelResponse);
                                InsertEvent(conn, state.AdisyonId, "CANCELLED", staleCancelPayload.No, staleCancelPayload.Csn,
                                    string.Format("Stale OPEN sipariş {0} dk kuralı ile otomatik iptal edildi.", staleCancelMinutes));
                                continue;
                            }
                        }
                    }

                    // A device change alone is enough to save the state, so the new CSN is
                    // persisted. An event is written only when the status itself changed.
                    if (changed || deviceCsnChanged)
                    {
                        // OPEN durumu eşleşmesi
                        SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, normalized, remote.RawResponse);
                        if (changed)
                        {
                            InsertEvent(conn, state.AdisyonId, normalized, state.OrderNo, state.DeviceCsn, "Ödeme bekleniyor (OPEN).");
                        }
                    }
                    continue;
                }

                if (normalized == "LOCKED")
                {
                    int lockedTimeout = GetLockedOrderTimeoutMinutes();
                    // Staleness is measured from LastPushAt, not from the first time LOCKED was
                    // seen. Example: with a timeout of 10 and the last push 12 minutes ago, the
                    // row times out even if LOCKED was only just reported.
                    if (IsLockedOrderStale(state, lockedTimeout))
                    {
                        // LOCKED_TIMEOUT is saved first. With an open adisyon a retry is queued
                        // and the state is overwritten at once with OPEN, so the persisted status
                        // ends as OPEN. With no adisyon it stays LOCKED_TIMEOUT.
                        SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, "LOCKED_TIMEOUT", remote.RawResponse);
                        if (adisyon != null && !adisyon.Kapatildi)
                        {
                            EnqueueRetryCommandIfNeeded(conn, state.AdisyonId, "LOCKED timeout: ownership release ve OPEN retry kuyruğa alındı.");
                            SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, "OPEN", remote.RawResponse);
                            if (!HasRecentEvent(conn, state.AdisyonId, "OPEN_RETRY_QUEUED", 5))
                            {
                                InsertEvent(conn, state.AdisyonId, "OPEN_RETRY_QUEUED", state.OrderNo, state.DeviceCsn,
                                    "LOCKED timeout sonrası ownership serbest bırakıldı, OPEN retry kuyruğa alındı.");
                            }
                        }
                        if (!HasRecentEvent(conn, state.AdisyonId, "LOCKED_TIMEOUT", 5))
                        {
                            InsertEvent(conn, state.AdisyonId, "LOCKED_TIMEOUT", state.OrderNo, state.DeviceCsn,
                                string.Format("Ödeme {0} dk boyunca LOCKED kaldı. Cihaz kapanmış veya şarjı bitmiş olabilir.", lockedTimeout));
                        }
                        continue;
                    }

                    if (changed || deviceCsnChanged)
                    {
                        SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, normalized, remote.RawResponse);
                        if (changed)
                        {
                            InsertEvent(conn, state.AdisyonId, "LOCKED", state.OrderNo, state.DeviceCsn, "Ödeme cihazda işlemde (LOCKED).");
                        }
                    }
                    continue;
                }

                // The remaining statuses, such as CANCELLED and ERROR, are acted on only when they
                // differ from the last persisted status, so repeated polls of the same status
                // write nothing.
                if (!changed)
                    continue;

                if (normalized == "CANCELLED")
                {
                    // When the adisyon is still open and reopening is enabled, the cancellation is
                    // not accepted: a retry is queued and the state is saved as OPEN and not
                    // closed. Otherwise the state is saved as closed with CANCELLED.
                    if (adisyon != null && !adisyon.Kapatildi && ShouldReopenCancelledActiveOrders())
                    {
                        EnqueueRetryCommandIfNeeded(conn, state.AdisyonId, "API CANCELLED döndü, açık adisyon için otomatik yeniden OPEN push kuyruğa alındı.");
                        SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, "OPEN", remote.RawResponse);
                        InsertEvent(conn, state.AdisyonId, "OPEN_RETRY_QUEUED", state.OrderNo, state.DeviceCsn,
                            "API CANCELLED aldı, adisyon açık olduğu için otomatik OPEN retry kuyruğa alındı.");
                        continue;
                    }

                    SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, true, normalized, remote.RawResponse);
                    InsertEvent(conn, state.AdisyonId, normalized, state.OrderNo, state.DeviceCsn, "Ödeme işlemi iptal edildi.");
                    continue;
                }

                // CLOSED, OPEN, LOCKED ve CANCELLED dışındaki diğer durumlar (ERROR vb.)
                SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, normalized, remote.RawResponse);
                // ERROR gets its own text. Any other status that reaches this point gets the
                // generic text with the normalized status appended, and the state is saved as not
                // closed.
                string msg = normalized == "ERROR" ? "Ödeme sırasında hata oluştu." :
                             normalized == "CANCELLED" ? "Ödeme işlemi iptal edildi." :
                             normalized == "LOCKED" ? "Ödeme cihazda işlemde (LOCKED)." :
                             ("Durum güncellendi: " + normalized);
                InsertEvent(conn, state.AdisyonId, normalized, state.OrderNo, state.DeviceCsn, msg);
            }
        }

        /// <summary>
        /// Returns true only when the CANCELLED push succeeds and a follow-up query shows the order
        /// is no longer active, and it always sets message. A failed push saves CANCELLED_ERROR
        /// with the tracked values. A failed check saves it with the payload's values. Success
        /// saves a closed CANCELLED state.
        /// </summary>
        private static bool TryCancelRemoteOrderBecauseLocalAdisyonMissing(SqlConnection conn, StateRow state, List<PaymentType> paymentTypes, out string message)
        {
            message = string.Empty;

            if (conn == null || state == null || state.OrderNo <= 0 || string.IsNullOrWhiteSpace(state.DeviceCsn))
            {
                message = "Yerelde adisyon kaydı bulunamadı ancak uzak sipariş iptali için state bilgisi eksik.";
                return false;
            }

            if (!ShouldAutoCancelRemoteOrders())
            {
                message = "Yerelde adisyon kaydı bulunamadı ancak otomatik CANCELLED kapalı.";
                return false;
            }

            // The payment lookup can end as null. It is passed with a null adisyon, because this
            // path exists only when the local record is gone.
            PaymentType payment = ResolvePaymentType(paymentTypes, state.DeviceCsn)
                ?? paymentTypes.FirstOrDefault(x => string.Equals(x.OkcSeriNo, state.DeviceCsn, StringComparison.OrdinalIgnoreCase));

            InternalUpsertOrderRequest payload = BuildStatusOnlyPayload(
                conn,
                state,
                null,
                payment,
                "CANCELLED",
                "Yerelde adisyon kaydı bulunamadığı için sipariş otomatik iptal edildi.");

            string response = PushOrderToWebhookApi(payload);
            if (!IsSyncResponseSuccess(response))
            {
                SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, "CANCELLED_ERROR", response);
                message = "Yerelde adisyon bulunamadı fakat uzak sipariş CANCELLED edilemedi. API: " + CreateResponseSnippet(response);
                return false;
            }

            // A success response on its own is not enough. The order is queried again by the
            // payload's Csn and No, and if it is still active the state stays unclosed.
            string remoteStatus;
            if (IsRemoteOrderStillActive(payload.Csn, payload.No, out remoteStatus))
            {
                SaveState(conn, state.AdisyonId, payload.SourceBelgeId, payload.No, payload.Csn, false, "CANCELLED_ERROR", response);
                message = "Yerelde adisyon yok ama CANCELLED push sonrası API siparişi hala " + remoteStatus + " görünüyor.";
                return false;
            }

            SaveState(conn, state.AdisyonId, payload.SourceBelgeId, payload.No, payload.Csn, true, "CANCELLED", response);
            message = "Yerelde adisyon kaydı bulunamadığı için uzak sipariş CANCELLED ile kapatıldı.";
            return true;
        }

        /// <summary>
        /// Decides how to finish the remote order of a locally closed adisyon by trying rules in a
        /// fixed order, and the first rule that applies decides. The rules are the online paket
        /// suppression, odenmez suppression, closure without payment, no items at all, and
        /// otherwise a full CLOSED payload. Returns true only when the remote side has been
        /// finalized.
        /// </summary>
        private static bool TryFinalizeClosedAdisyonState(
            SqlConnection conn,
            StateRow state,
            AdisyonRow adisyon,
            List<PaymentType> paymentTypes,
            out string message)
        {
            message = string.Empty;
            if (conn == null || state == null || adisyon == null || !adisyon.Kapatildi)
            {
                message = "Kapanmış adisyon bilgisi bulunamadı.";
                return false;
            }

            // When no PaymentType matches, a minimal one is built with the device serial from the
            // adisyon, or else from the tracked CSN, and an empty PosKodu. This gives the payload
            // builders a payment to use.
            PaymentType payment = ResolvePaymentType(paymentTypes, adisyon.OkcSeriNo);
            if (payment == null)
            {
                payment = new PaymentType();
                payment.OkcSeriNo = !string.IsNullOrWhiteSpace(adisyon.OkcSeriNo) ? adisyon.OkcSeriNo : state.DeviceCsn;
                payment.PosKodu = string.Empty;
            }

            // Online paket müşteri adisyonunda Siparis APIsine kapanış/ödeme post'u atma.
            if (ShouldSuppressSiparisApiForOnlinePaket(conn, adisyon))
            {
                // Both suppression rules call the same cancel helper. Online paket is checked
                // first, so an adisyon that matches both rules gets the online paket message.
                if (TryCancelWebhookOrderForSuppressedAdisyon(conn, state, adisyon, payment,
                    "Adisyon online paket müşterisi olduğu için uzak sipariş CANCELLED ile kapatıldı."))
                {
                    message = "Adisyon online paket müşterisi olduğu için uzak sipariş CANCELLED ile kapatıldı.";
                    return true;
                }

                message = "Adisyon online paket müşterisi olduğu için webhook siparişi iptal edilirken hata oluştu.";
                return false;
            }

            // "Odenmez" sipariş türü/açıklama içeren adisyonlar da aynı şekilde webhook'a gönderilmez.
            if (ShouldSuppressSiparisApiForOdenmez(conn, adisyon))
            {
                if (TryCancelWebhookOrderForSuppressedAdisyon(conn, state, adisyon, payment,
                    "Adisyonda odenmez satiri oldugu icin uzak siparis CANCELLED ile kapatildi."))
                {
                    message = "Adisyonda odenmez satiri oldugu icin uzak siparis CANCELLED ile kapatildi.";
                    return true;
                }

                message = "Adisyonda odenmez satiri oldugu icin webhook siparisi iptal edilirken hata olustu.";
                return false;
            }

            // In this branch a failed push returns false without saving state, which leaves the
            // saving to the caller. A failed check saves CLOSED_SYNC_ERROR with the payload's
            // values.
            if (ShouldCancelClosedAdisyonWithoutPayment(conn, adisyon))
            {
                if (!ShouldAutoCancelRemoteOrders())
                {
                    message = "Adisyon ödemesiz kapandı ancak otomatik CANCELLED kapalı.";
                    return false;
                }

                InternalUpsertOrderRequest cancelPayload = BuildStatusOnlyPayload(
                    conn,
                    state,
                    adisyon,
                    payment,
                    "CANCELLED",
                    "Adisyon ödeme alınmadan kapatıldığı için sipariş iptal edildi.");

                string cancelResponse = PushOrderToWebhookApi(cancelPayload);
                if (!IsSyncResponseSuccess(cancelResponse))
                {
                    message = "Adisyon ödemesiz kapandı fakat uzak sipariş CANCELLED edilemedi. API: " + CreateResponseSnippet(cancelResponse);
                    return false;
                }

                string remoteCancelStatus;
                if (IsRemoteOrderStillActive(cancelPayload.Csn, cancelPayload.No, out remoteCancelStatus))
                {
                    SaveState(conn, state.AdisyonId, cancelPayload.SourceBelgeId, cancelPayload.No, cancelPayload.Csn, false, "CLOSED_SYNC_ERROR", cancelResponse);
                    message = "CANCELLED push başarılı göründü ama API siparişi hala " + remoteCancelStatus + " görünüyor.";
                    return false;
                }

                SaveState(conn, state.AdisyonId, cancelPayload.SourceBelgeId, cancelPayload.No, cancelPayload.Csn, true, "CANCELLED", cancelResponse);
                message = "Adisyon ödemesiz kapatıldığı için uzak sipariş CANCELLED ile finalize edildi.";
                return true;
            }

            // The closing document is KapanisBelgeId when it is positive, otherwise the latest
            // belge of the adisyon. A result of 0 or less leaves belge null, and items are read
            // from a belge only when its row exists.
            int closingBelgeId = adisyon.KapanisBelgeId > 0 ? adisyon.KapanisBelgeId : GetLatestBelgeId(conn, adisyon.Id);
            BelgeRow belge = null;
            List<ItemRow> items = new List<ItemRow>();

            if (closingBelgeId > 0)
            {
                belge = GetBelge(conn, closingBelgeId);
                if (belge != null)
                {
                    items = GetBelgeItems(conn, closingBelgeId);
                }
            }

            // Example: KapanisBelgeId is 0 and GetLatestBelgeId returns 0, so no belge is read and
            // the items come only from the open adisyon items.
            if (items.Count == 0)
            {
                items = GetOpenAdisyonItems(conn, adisyon.Id);
            }

            // With no items anywhere, a CLOSED payload cannot be built, so the order is cancelled
            // instead and the result is checked the same way.
            if (items.Count == 0)
            {
                if (ShouldAutoCancelRemoteOrders())
                {
                    InternalUpsertOrderRequest cancelPayload = BuildStatusOnlyPayload(
                        conn,
                        state,
                        adisyon,
                        payment,
                        "CANCELLED",
                        "Adisyon merkezde kapandığı için sipariş iptal edildi.");

                    string cancelResponse = PushOrderToWebhookApi(cancelPayload);
                    if (IsSyncResponseSuccess(cancelResponse))
                    {
                        string remoteCancelStatus;
                        if (IsRemoteOrderStillActive(cancelPayload.Csn, cancelPayload.No, out remoteCancelStatus))
                        {
                            SaveState(conn, state.AdisyonId, cancelPayload.SourceBelgeId, cancelPayload.No, cancelPayload.Csn, false, "CLOSED_SYNC_ERROR", cancelResponse);
                            message = "Adisyon kapalı fakat uzak sipariş hala " + remoteCancelStatus + " görünüyor.";
                            return false;
                        }
                        SaveState(conn, state.AdisyonId, cancelPayload.SourceBelgeId, cancelPayload.No, cancelPayload.Csn, true, "CANCELLED", cancelResponse);
                        message = "Adisyon merkezde kapatıldı, uzak sipariş CANCELLED ile kapatıldı.";
                        return true;
                    }

                    message = "Adisyon kapalı fakat uzak sipariş CANCELLED edilemedi. API: " + CreateResponseSnippet(cancelResponse);
                    return false;
                }

                message = "Adisyon merkezde kapalı ama kapanış için gönderilecek kalem yok.";
                return false;
            }

            // Items exist but there is no belge. A fallback belge stamped with the current time is
            // created and read back, and if either step fails the method returns before any remote
            // push.
            if (belge == null)
            {
                int fallbackBelgeId;
                string fallbackMessage;
                if (!TryCreateFallbackBelge(conn, adisyon, items, DateTime.Now, out fallbackBelgeId, out fallbackMessage))
                {
                    message = "Kapanış belgesi oluşturulamadı: " + fallbackMessage;
                    return false;
                }

                belge = GetBelge(conn, fallbackBelgeId);
                if (belge == null)
                {
                    message = "Fallback kapanış belgesi okunamadı. BelgeId=" + fallbackBelgeId;
                    return false;
                }
            }
            else
            {
                // An existing belge header is brought in line with the item list and read again.
                // The ?? keeps the earlier row if that read returns null.
                SyncBelgeHeaderWithItems(conn, belge.BelgeId, adisyon, items);
                belge = GetBelge(conn, belge.BelgeId) ?? belge;
            }

            // Table, group, waiter and tax details are gathered only for the full CLOSED payload.
            // The tax lookup uses belge.SirketKodu, and belge cannot be null at this point.
            string tableName = GetMasaAdi(conn, adisyon.MasaId);
            string tableGroup = GetMasaGrubu(conn, adisyon.MasaId);
            string waiterName = GetAdisyonWaiterName(adisyon);

            string webhookTaxNo;
            string webhookTaxTitle;
            GetWebhookTaxInfo(conn, belge.SirketKodu, out webhookTaxNo, out webhookTaxTitle);

            InternalUpsertOrderRequest closePayload = BuildPayload(
                adisyon,
                payment,
                belge,
                items,
                tableName,
                tableGroup,
                waiterName,
                webhookTaxNo,
                webhookTaxTitle,
                "CLOSED");
            // This runs after BuildPayload and before the eligibility check and push, so any
            // change it makes to the payload is what gets checked and sent.
            ApplyTrackedDeviceCsn(closePayload, state);

            string payloadIneligibilityReason;
            // An ineligible payload returns false without pushing and without saving state.
            if (!IsPayloadEligibleForApiPush(closePayload, out payloadIneligibilityReason))
            {
                message = "Adisyon kapalı fakat kapanış push atlandı: " + payloadIneligibilityReason;
                return false;
            }

            string response = PushOrderToWebhookApi(closePayload);
            if (!IsSyncResponseSuccess(response))
            {
                message = "Adisyon kapalı fakat uzak sipariş CLOSED edilemedi. API: " + CreateResponseSnippet(response);
                return false;
            }

            // The device CSN is taken through GetResponseDeviceCsn from the payload Csn and the
            // response. That value is used both for the active check and for the saved state.
            string effectiveDeviceCsn = GetResponseDeviceCsn(closePayload.Csn, response);
            string remoteStatus;
            if (IsRemoteOrderStillActive(effectiveDeviceCsn, closePayload.No, out remoteStatus))
            {
                SaveState(conn, adisyon.Id, belge.BelgeId, closePayload.No, effectiveDeviceCsn, false, "CLOSED_SYNC_ERROR", response);
                message = "CLOSED push başarılı göründü ama API siparişi hala " + remoteStatus + " dönüyor.";
                return false;
            }

            // The artifacts are ensured before the state is saved as closed.
            EnsureCloseOutputArtifacts(conn, state, adisyon);
            SaveState(conn, adisyon.Id, belge.BelgeId, closePayload.No, effectiveDeviceCsn, true, "CLOSED", response);
            message = "Adisyon merkezde kapatıldığı için uzak sipariş CLOSED ile finalize edildi.";
            return true;
        }

        /// <summary>
        /// Reads the config value, uses 120 when it does not parse, and clamps the result to
        /// 10–1440. Examples: "5" gives 10, "2000" gives 1440, "x" gives 120.
        /// </summary>
        private static int GetOpenOrderAutoCancelMinutes()
        {
            int parsed;
            if (!int.TryParse(GetConfig("PrinonoOpenOrderAutoCancelMinutes", "120"), out parsed))
            {
                parsed = 120;
            }
            if (parsed < 10)
            {
                parsed = 10;
            }
            if (parsed > 1440)
            {
                parsed = 1440;
            }
            return parsed;
        }

        /// <summary>
        /// Defaults to 10 and clamps to 2–240. Examples: "1" gives 2, "300" gives 240.
        /// </summary>
        private static int GetLockedOrderTimeoutMinutes()
        {
            int parsed;
            if (!int.TryParse(GetConfig("PrinonoLockedOrderTimeoutMinutes", "10"), out parsed))
            {
                parsed = 10;
            }
            if (parsed < 2)
            {
                parsed = 2;
            }
            if (parsed > 240)
            {
                parsed = 240;
            }
            return parsed;
        }

        /// <summary>
        /// Defaults to 30 and clamps to 5–1440.
        /// </summary>
        private static int GetLocalTerminalAutoResolveMinutes()
        {
            int parsed;
            if (!int.TryParse(GetConfig("PrinonoLocalTerminalAutoResolveMinutes", "30"), out parsed))
            {
                parsed = 30;
            }
            if (parsed < 5)
            {
                parsed = 5;
            }
            if (parsed > 1440)
            {
                parsed = 1440;
            }
            return parsed;
        }

        /// <summary>
        /// Reconciles a locally open adisyon whose state row is already closed with a terminal
        /// status. All preconditions must hold, otherwise it returns false with an empty message.
        /// </summary>
        private static bool TryAutoHealLocalTerminalAdisyon(SqlConnection conn, AdisyonRow adisyon, StateRow state, List<PaymentType> paymentTypes, out string message)
        {
            message = string.Empty;
            if (conn == null || adisyon == null || state == null || adisyon.Kapatildi)
            {
                return false;
            }

            // The status is trimmed and upper-cased, so "closed " counts as CLOSED.
            string status = (state.LastStatus ?? string.Empty).Trim().ToUpperInvariant();
            if (!state.IsClosed)
            {
                return false;
            }

            bool isTerminal = status == "CANCELLED" || status == "CLOSED" || status == "PROCESSED";
            if (!isTerminal)
            {
                return false;
            }

            // Sadece gerçekten stale olan yerel adisyonları otomatik toparla.
            DateTime openedAt = adisyon.AcilisZaman ?? DateTime.MinValue;
            // A missing opening time becomes MinValue and is treated as not stale. Example: with a
            // limit of 30, an adisyon opened 45 minutes ago passes, and one opened 10 minutes ago
            // returns false.
            DateTime threshold = DateTime.Now.AddMinutes(-GetLocalTerminalAutoResolveMinutes());
            if (openedAt == DateTime.MinValue || openedAt > threshold)
            {
                return false;
            }

            string remoteStatus;
            // While the remote order still reports as active, nothing is changed locally.
            if (IsRemoteOrderStillActive(state.DeviceCsn, state.OrderNo, out remoteStatus))
            {
                return false;
            }

            // CLOSED and PROCESSED close the local adisyon. The helper's message is used, with a
            // fixed text when it is empty.
            if (status == "CLOSED" || status == "PROCESSED")
            {
                string closeMessage;
                if (TryAutoCloseAdisyon(conn, state, paymentTypes, out closeMessage))
                {
                    message = string.IsNullOrWhiteSpace(closeMessage)
                        ? "Remote terminal durumdan sonra yerel açık adisyon otomatik kapatıldı."
                        : closeMessage;
                    return true;
                }
                return false;
            }

            // For CANCELLED, items with reopening enabled queue a retry and save the state as
            // OPEN. No items, or a null list, marks the local adisyon as cancelled. Items with
            // reopening disabled return false.
            if (status == "CANCELLED")
            {
                List<ItemRow> openItems = GetOpenAdisyonItems(conn, adisyon.Id);
                if (openItems != null && openItems.Count > 0 && ShouldReopenCancelledActiveOrders())
                {
                    EnqueueRetryCommandIfNeeded(conn, adisyon.Id, "Hook self-heal: canlı adisyon remote CANCELLED durumundan otomatik OPEN retry kuyruğuna alındı.");
                    SaveState(conn, adisyon.Id, state.BelgeId, state.OrderNo, state.DeviceCsn, false, "OPEN", "{\"note\":\"Self-heal reopen after remote cancelled\"}");
                    message = "Canlı açık adisyon remote CANCELLED durumundan otomatik yeniden açıldı.";
                    return true;
                }

                if (openItems == null || openItems.Count == 0)
                {
                    return TryMarkLocalAdisyonAsCancelled(conn, adisyon, state, out message);
                }
            }

            return false;
        }

        /// <summary>
        /// Either test is enough: the adisyon opened at or before the cutoff, or the last push
        /// happened at or before it. Example with 120: opened 30 minutes ago but last pushed 150
        /// minutes ago counts as stale.
        /// </summary>
        private static bool IsOpenOrderStaleForAutoCancel(StateRow state, AdisyonRow adisyon, int staleMinutes)
        {
            DateTime now = DateTime.Now;
            DateTime cutoff = now.AddMinutes(-staleMinutes);

            if (adisyon != null && adisyon.AcilisZaman.HasValue && adisyon.AcilisZaman.Value <= cutoff)
            {
                return true;
            }

            if (state != null && state.LastPushAt <= cutoff)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A non-positive limit returns false. The caller's getter never gives less than 2.
        /// </summary>
        private static bool IsLockedOrderStale(StateRow state, int staleMinutes)
        {
            if (state == null || staleMinutes <= 0)
            {
                return false;
            }

            DateTime cutoff = DateTime.Now.AddMinutes(-staleMinutes);
            return state.LastPushAt <= cutoff;
        }

        /// <summary>
        /// Returns a constant true and reads no configuration.
        /// </summary>
        private static bool ShouldAutoCancelRemoteOrders()
        {
            // Hook siparişi oluşturduysa iptal/otomasyonu da kendisi yönetir.
            return true;
        }

        /// <summary>
        /// Each of these three flags passes true as the default to GetConfigBool.
        /// </summary>
        private static bool ShouldRequireApiPaymentForAutoClose()
        {
            return GetConfigBool("PrinonoRequireApiPaymentForAutoClose", true);
        }

        private static bool ShouldReopenCancelledActiveOrders()
        {
            return GetConfigBool("PrinonoReopenCancelledActiveOrders", true);
        }

        private static bool ShouldRetryMissingRemoteActiveOrders()
        {
            return GetConfigBool("PrinonoRetryMissingRemoteActiveOrders", true);
        }

        /// <summary>
        /// The default is twice the sync interval in whole seconds, at least 5 and at most 10.
        /// Examples: 3000 ms gives 6, 1500 ms gives 1*2=2 and so 5, 8000 ms gives 16 and so 10. The
        /// config value is then clamped to 5–30.
        /// </summary>
        private static int GetRemoteMissingRetryDelaySeconds()
        {
            int defaultDelay = Math.Max(5, GetSyncIntervalMilliseconds() / 1000 * 2);
            if (defaultDelay > 10)
            {
                defaultDelay = 10;
            }
            int parsed;
            if (!int.TryParse(GetConfig("PrinonoRemoteMissingRetryDelaySeconds", defaultDelay.ToString(CultureInfo.InvariantCulture)), out parsed))
            {
                parsed = defaultDelay;
            }
            if (parsed < 5)
            {
                parsed = 5;
            }
            if (parsed > 30)
            {
                parsed = 30;
            }
            return parsed;
        }

        /// <summary>
        /// Due once LastPushAt is at least the delay in the past. Example: with a delay of 10, a
        /// push 12 seconds ago is due.
        /// </summary>
        private static bool IsRemoteMissingRetryDue(StateRow state)
        {
            if (state == null)
            {
                return false;
            }

            int delaySeconds = GetRemoteMissingRetryDelaySeconds();
            return state.LastPushAt <= DateTime.Now.AddSeconds(-delaySeconds);
        }

        /// <summary>
        /// True only when the row is not closed, its trimmed status equals REMOTE_MISSING ignoring
        /// case, retries are enabled and the delay has passed.
        /// </summary>
        private static bool ShouldRetryRemoteMissingOpenOrder(StateRow state)
        {
            if (state == null || state.IsClosed)
            {
                return false;
            }

            string status = (state.LastStatus ?? string.Empty).Trim();
            if (!string.Equals(status, "REMOTE_MISSING", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!ShouldRetryMissingRemoteActiveOrders())
            {
                return false;
            }

            return IsRemoteMissingRetryDue(state);
        }

        /// <summary>
        /// Handles an open adisyon whose remote order was not found. It marks the state
        /// REMOTE_MISSING and, when allowed and due, queues an OPEN retry, with each event
        /// throttled through HasRecentEvent.
        /// </summary>
        private static void HandleMissingRemoteOpenOrder(SqlConnection conn, StateRow state, AdisyonRow adisyon)
        {
            if (conn == null || state == null || adisyon == null || adisyon.Kapatildi)
            {
                return;
            }

            // Remote GET side-effect riski yaşamamak için yerel state'i REMOTE_MISSING'e alıp
            // retry kuyruğuna geçiyoruz. Bir sonraki polling turunda OPEN/CANCELLED kararı verilir.
            bool retryQueued = ShouldRetryMissingRemoteActiveOrders()
                && IsRemoteMissingRetryDue(state);

            // retryQueued is decided from the state as it came in. The state is saved only when
            // its status is not already REMOTE_MISSING, so repeated polls do not rewrite it.
            string raw = "{\"note\":\"Remote order not found during status poll\"}";
            if (!string.Equals(state.LastStatus, "REMOTE_MISSING", StringComparison.OrdinalIgnoreCase))
                SaveState(conn, state.AdisyonId, state.BelgeId, state.OrderNo, state.DeviceCsn, false, "REMOTE_MISSING", raw);

            // The event text depends on whether a retry is queued in this call.
            if (!HasRecentEvent(conn, state.AdisyonId, "REMOTE_MISSING", 5))
            {
                InsertEvent(conn, state.AdisyonId, "REMOTE_MISSING", state.OrderNo, state.DeviceCsn,
                    retryQueued
                        ? "API'de sipariş bulunamadı. Yerel adisyon açık olduğu için otomatik OPEN retry kuyruğa alındı."
                        : "API'de sipariş bulunamadı. Yerel adisyon açık, yeniden gönderim için beklemeye alındı.");
            }

            // When retries are disabled or not yet due, the method stops after marking. A later
            // poll that still finds nothing checks again.
            if (!retryQueued)
            {
                return;
            }

            // The retry is queued first, then its event is written unless a recent one exists.
            EnqueueRetryCommandIfNeeded(conn, state.AdisyonId, "Remote order bulunamadi; otomatik OPEN retry kuyruga alindi.");
            if (!HasRecentEvent(conn, state.AdisyonId, "OPEN_RETRY_QUEUED", 5))
            {
                InsertEvent(conn, state.AdisyonId, "OPEN_RETRY_QUEUED", state.OrderNo, state.DeviceCsn,
                    "Remote order bulunamadı, açık adisyon için otomatik OPEN retry kuyruğa alındı.");
            }
        }
    }
}
