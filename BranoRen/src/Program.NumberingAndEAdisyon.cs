/*
 * Resolves per-company defaults (cash box, POS terminal, settings), generates document numbers,
 * and decides whether a closed restaurant order gets an electronic receipt record, is kept out of
 * the order API, or is cancelled remotely. Most methods take an open SqlConnection and run
 * parameterized queries against it; lookups that may fail on missing tables or columns swallow the
 * error and return empty, false or zero. The printing path checks the E-Adisyon printed flag, the
 * event log and recent events before loading the client executable by reflection to print.
 * Afterwards it writes printed flags back to both the order and the E-Adisyon rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Web.Script.Serialization;

namespace BranoRen
{
    internal static partial class Program
    {
        /// <summary>
        /// Returns the cash box ID for the company, preferring the code stored in the
        /// OnTanimliTLKasa setting and otherwise the lowest ID; 0 means no cash box exists for that
        /// company. A null company code is compared as empty, so it matches rows whose SirketKodu
        /// is null or empty.
        /// </summary>
        private static int ResolveDefaultKasaId(SqlConnection conn, string sirketKodu)
        {
            string preferredKasaKodu = GetSetting(conn, "OnTanimliTLKasa");
            // A blank or missing setting skips straight to the lowest-ID fallback.
            if (!string.IsNullOrWhiteSpace(preferredKasaKodu))
            {
                const string sqlByCode = @"SELECT TOP 1 ID FROM KasaKartlari WHERE KasaKodu=@Kodu AND ISNULL(SirketKodu,'')=@SirketKodu";
                using (var cmd = new SqlCommand(sqlByCode, conn))
                {
                    cmd.Parameters.AddWithValue("@Kodu", preferredKasaKodu.Trim());
                    cmd.Parameters.AddWithValue("@SirketKodu", sirketKodu ?? string.Empty);
                    object o = cmd.ExecuteScalar();
                    // A configured code that matches no row falls through to the fallback instead
                    // of returning 0.
                    if (o != null && o != DBNull.Value) return Convert.ToInt32(o);
                }
            }

            const string sqlFallback = @"
SELECT TOP 1 ID
FROM KasaKartlari
WHERE ISNULL(SirketKodu,'')=@SirketKodu
ORDER BY ID";
            using (var cmd = new SqlCommand(sqlFallback, conn))
            {
                cmd.Parameters.AddWithValue("@SirketKodu", sirketKodu ?? string.Empty);
                object o = cmd.ExecuteScalar();
                return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
            }
        }

        /// <summary>
        /// Fills the POS ID, bank account ID and commission rate for the company. The
        /// preferredPosKodu argument wins over the OnTanimliTLPos setting, and the setting wins
        /// over the lowest PosId. All three outputs stay 0 when the company has no POS rows.
        /// </summary>
        private static void ResolveDefaultPos(SqlConnection conn, string sirketKodu, string preferredPosKodu, out int posId, out int bankaHesapId, out decimal komisyonOrani)
        {
            // Outputs are zeroed first so every early or empty path leaves defined values.
            posId = 0;
            bankaHesapId = 0;
            komisyonOrani = 0m;

            string preferredCode = preferredPosKodu;
            if (string.IsNullOrWhiteSpace(preferredCode))
            {
                preferredCode = GetSetting(conn, "OnTanimliTLPos");
            }

            string sqlByCode = @"
SELECT TOP 1 PosId, ISNULL(BankaHesapId,0), ISNULL(KomisyonOrani,0)
FROM VisaPoslar
WHERE ISNULL(SirketKodu,'')=@SirketKodu";
            // The code filter and its parameter are added together, so the SQL and the parameter
            // list stay in step.
            if (!string.IsNullOrWhiteSpace(preferredCode))
            {
                sqlByCode += " AND ISNULL(Kodu,'')=@Kodu";
            }
            sqlByCode += " ORDER BY PosId";
            using (var cmd = new SqlCommand(sqlByCode, conn))
            {
                cmd.Parameters.AddWithValue("@SirketKodu", sirketKodu ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(preferredCode))
                {
                    cmd.Parameters.AddWithValue("@Kodu", preferredCode.Trim());
                }

                using (var rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        posId = rdr.GetInt32(0);
                        bankaHesapId = rdr.GetInt32(1);
                        // Convert.ToDecimal accepts whatever numeric type the column holds, while
                        // the first two columns must be int for GetInt32 to succeed.
                        komisyonOrani = Convert.ToDecimal(rdr.GetValue(2));
                    }
                }
            }

            // posId is only set from a row, so 0 here means the coded lookup found nothing and the
            // unfiltered query below is tried.
            if (posId > 0) return;

            string sqlFallback = @"
SELECT TOP 1 PosId, ISNULL(BankaHesapId,0), ISNULL(KomisyonOrani,0)
FROM VisaPoslar
WHERE ISNULL(SirketKodu,'')=@SirketKodu
ORDER BY PosId";
            using (var cmd = new SqlCommand(sqlFallback, conn))
            {
                cmd.Parameters.AddWithValue("@SirketKodu", sirketKodu ?? string.Empty);
                using (var rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        posId = rdr.GetInt32(0);
                        bankaHesapId = rdr.GetInt32(1);
                        komisyonOrani = Convert.ToDecimal(rdr.GetValue(2));
                    }
                }
            }
        }

        /// <summary>
        /// Reads one value from the Ayarlar table by name. Empty string stands for "not set" in
        /// every failure case: null connection, blank name, missing table, missing row, NULL value
        /// or any exception. Callers only need a blank check.
        /// </summary>
        private static string GetSetting(SqlConnection conn, string name)
        {
            if (conn == null || string.IsNullOrWhiteSpace(name)) return string.Empty;
            try
            {
                if (!HasTable(conn, "Ayarlar"))
                {
                    return string.Empty;
                }

                const string sql = "SELECT TOP 1 AyarDegeri FROM Ayarlar WHERE AyarAdi=@Name";
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@Name", name);
                    object o = cmd.ExecuteScalar();
                    return o == null || o == DBNull.Value ? string.Empty : o.ToString();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Issues the next document number for a module and transaction type from NumaraSablonu, or
        /// a time-based 'HK' number when no template with a positive length exists. Example: prefix
        /// 'AB', length 8, stored No 41. No becomes 42, RIGHT of the zero-padded '42' to 8-2=6
        /// characters gives '000042', and the result is 'AB000042'.
        /// </summary>
        private static string GetNextNumber(SqlConnection conn, int module, int type)
        {
            // When no template row exists, the SELECT assigns nothing and @uzunluk stays NULL, so
            // the IF fails and the ELSE branch runs. The UPDATE both increments the column and
            // captures the new value in @no in one statement. Style 112 gives the date as 8 digits
            // and style 114 gives hh:mi:ss:mmm, so after removing colons the fallback is 'HK' plus
            // 17 digits.
            using (var cmd = new SqlCommand(@"
DECLARE @onek nvarchar(50), @uzunluk int, @no int;
SELECT TOP 1 @onek=ISNULL(Onek,''), @uzunluk=ISNULL(Uzunluk,0) FROM NumaraSablonu WHERE ModulNo=@Modul AND Islemtipi=@Type;
IF @uzunluk > 0
BEGIN
    UPDATE NumaraSablonu SET @no=No=ISNULL(No,0)+1 WHERE ModulNo=@Modul AND Islemtipi=@Type;
    SELECT @onek + RIGHT('000000000000000000000000000000000' + CAST(@no as nvarchar), @uzunluk - LEN(@onek));
END
ELSE
BEGIN
    SELECT 'HK' + REPLACE(CONVERT(nvarchar, GETDATE(), 112) + CONVERT(nvarchar, GETDATE(), 114), ':', '');
END", conn))
            {
                cmd.Parameters.AddWithValue("@Modul", module);
                cmd.Parameters.AddWithValue("@Type", type);
                object o = cmd.ExecuteScalar();
                string value = o != null ? o.ToString() : null;
                // The C# fallback applies only when the batch returns no value at all.
                return value ?? BuildUniqueFisNo("HK");
            }
        }

        /// <summary>
        /// Reads the EAdisyonKullanicisi flag for the company. It matches on SirketKodu when that
        /// column exists and on SirketNo otherwise. Only the column name varies in the SQL text,
        /// and it comes from one of two constants, while the company code is always passed as a
        /// parameter. Any error yields false.
        /// </summary>
        private static bool IsEAdisyonUser(SqlConnection conn, string sirketKodu)
        {
            if (string.IsNullOrWhiteSpace(sirketKodu)) return false;
            try
            {
                string where = HasColumn(conn, "Sirketler", "SirketKodu")
                    ? "ISNULL(SirketKodu,'') = @SirketKodu"
                    : "ISNULL(SirketNo,'') = @SirketKodu";
                string sql = "SELECT TOP 1 CAST(ISNULL(EAdisyonKullanicisi, 0) AS BIT) FROM Sirketler WHERE " + where;
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@SirketKodu", sirketKodu);
                    object o = cmd.ExecuteScalar();
                    return o != null && o != DBNull.Value && Convert.ToBoolean(o);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds prefix plus a 15-digit local timestamp down to milliseconds. Example: prefix ' ab
        /// ' gives 'AB' followed by yyMMddHHmmssfff, 17 characters. A blank prefix becomes 'HK'.
        /// </summary>
        private static string BuildUniqueFisNo(string prefix)
        {
            string safePrefix = string.IsNullOrWhiteSpace(prefix) ? "HK" : prefix.Trim().ToUpperInvariant();
            return safePrefix + DateTime.Now.ToString("yyMMddHHmmssfff");
        }

        /// <summary>
        /// Checks in order: missing rows, hidden document, and complimentary "Ödenmez" suppression
        /// all return false. Then an explicit EAdisyon flag on the document returns true. Only
        /// after that is the number-length heuristic used.
        /// </summary>
        private static bool ShouldPrepareEAdisyon(SqlConnection conn, AdisyonRow adisyon, BelgeRow belge)
        {
            if (adisyon == null || belge == null)
            {
                return false;
            }

            if (adisyon.GizliBelge)
            {
                return false;
            }

            if (ShouldSuppressEAdisyonForOdenmez(conn, adisyon))
            {
                return false;
            }

            if (belge.EAdisyon)
            {
                return true;
            }

            return LooksLikeEAdisyonNumber(belge.No);
        }

        /// <summary>
        /// Unlike the E-Adisyon variant, this check has no configuration switch, so any
        /// complimentary "Ödenmez" line keeps the order out of the order API.
        /// </summary>
        private static bool ShouldSuppressSiparisApiForOdenmez(SqlConnection conn, AdisyonRow adisyon)
        {
            if (conn == null || adisyon == null || adisyon.Id <= 0)
            {
                return false;
            }

            return HasOdenmezLine(conn, adisyon.Id);
        }

        /// <summary>
        /// True when the order is a package order whose package customer is flagged as an online
        /// customer.
        /// </summary>
        private static bool ShouldSuppressSiparisApiForOnlinePaket(SqlConnection conn, AdisyonRow adisyon)
        {
            if (conn == null || adisyon == null || adisyon.Id <= 0)
            {
                return false;
            }

            // The column is checked first so the query below is not run against a schema without
            // OnlineMusteri; in that case the result is false.
            if (!HasColumn(conn, "RestaurantPaketMusterileri", "OnlineMusteri"))
            {
                return false;
            }

            try
            {
                const string sql = @"
SELECT TOP 1 1
FROM RestaurantAdisyonlar a
JOIN RestaurantPaketMusterileri p ON p.Id = a.PaketMusteriId
WHERE a.Id = @AdisyonId
  AND ISNULL(a.PaketMusterisi,0) = 1
  AND ISNULL(p.OnlineMusteri,0) = 1";
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@AdisyonId", adisyon.Id);
                    object value = cmd.ExecuteScalar();
                    return value != null && value != DBNull.Value;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as WARN and treated as "not an online package", so the order
                // is not suppressed.
                WriteTrace("WARN", "Online paket kontrol hatasi. AdisyonId=" + adisyon.Id.ToString(CultureInfo.InvariantCulture) + " Hata=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Only the trimmed length is checked. Example: a 15-character number returns false, while
        /// 'HK' plus 15 timestamp digits (17) returns true.
        /// </summary>
        private static bool LooksLikeEAdisyonNumber(string belgeNo)
        {
            string normalized = (belgeNo ?? string.Empty).Trim();
            return normalized.Length >= 16;
        }

        private static bool ShouldSuppressEAdisyonForOdenmez(SqlConnection conn, AdisyonRow adisyon)
        {
            if (conn == null || adisyon == null || adisyon.Id <= 0)
            {
                return false;
            }

            // The setting defaults to true, meaning E-Adisyon stays active for such orders. Only
            // an explicit false lets the line check below suppress it.
            if (GetConfigBool("RestaurantOdenmezAdisyonlardaEAdisyonAktif", true))
            {
                return false;
            }

            return HasOdenmezLine(conn, adisyon.Id);
        }

        /// <summary>
        /// True when the order has a line that is not returned, is marked complimentary, and whose
        /// note or feature description contains "Ödenmez" or its unaccented spelling "Odenmez".
        /// Query errors count as false.
        /// </summary>
        private static bool HasOdenmezLine(SqlConnection conn, int adisyonId)
        {
            if (conn == null || adisyonId <= 0)
            {
                return false;
            }

            try
            {
                const string sql = @"
SELECT TOP 1 1
FROM RestaurantAdisyonDetay
WHERE AdisyonId = @AdisyonId
  AND ISNULL(IadeEdildi,0) = 0
  AND ISNULL(IkramEdildi,0) = 1
  AND
  (
      ISNULL(IkramNotu,N'') LIKE N'%Ödenmez%'
      OR ISNULL(IkramNotu,N'') LIKE N'%Odenmez%'
      OR ISNULL(OzellikAciklama,N'') LIKE N'%Ödenmez%'
      OR ISNULL(OzellikAciklama,N'') LIKE N'%Odenmez%'
  )";
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                    object value = cmd.ExecuteScalar();
                    return value != null && value != DBNull.Value;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The complement of HasOdenmezLine among complimentary lines: a non-returned complimentary
        /// line whose note and description contain neither spelling. An order with both kinds of
        /// lines makes both methods return true.
        /// </summary>
        private static bool HasNonOdenmezIkramLine(SqlConnection conn, int adisyonId)
        {
            if (conn == null || adisyonId <= 0)
            {
                return false;
            }

            try
            {
                const string sql = @"
SELECT TOP 1 1
FROM RestaurantAdisyonDetay
WHERE AdisyonId = @AdisyonId
  AND ISNULL(IadeEdildi,0) = 0
  AND ISNULL(IkramEdildi,0) = 1
  AND
  (
      ISNULL(IkramNotu,N'') NOT LIKE N'%Ödenmez%'
      AND ISNULL(IkramNotu,N'') NOT LIKE N'%Odenmez%'
      AND ISNULL(OzellikAciklama,N'') NOT LIKE N'%Ödenmez%'
      AND ISNULL(OzellikAciklama,N'') NOT LIKE N'%Odenmez%'
  )";
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                    object value = cmd.ExecuteScalar();
                    return value != null && value != DBNull.Value;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves the remote webhook order for this order to CANCELLED and returns true only when
        /// the remote order ends up not active. Each outcome is written with SaveState, and an
        /// event is added unless an event of the same type was recorded recently for the order (the
        /// 5 passed to HasRecentEvent). The stored state uses the state row's BelgeId when one
        /// exists and the payload's source document ID otherwise.
        /// </summary>
        private static bool TryCancelWebhookOrderForSuppressedAdisyon(SqlConnection conn, StateRow state, AdisyonRow adisyon, PaymentType paymentType, string note)
        {
            if (conn == null || adisyon == null || adisyon.Id <= 0)
            {
                return false;
            }

            InternalUpsertOrderRequest statusPayload = BuildStatusOnlyPayload(conn, state, adisyon, paymentType, "CANCELLED", note);
            // Without a positive order number there is no remote order to address, so nothing is
            // saved or logged.
            if (statusPayload == null || statusPayload.No <= 0)
            {
                return false;
            }

            // The device serial number identifies the remote order, so a missing one is logged as
            // CANCELLED_ERROR and the push is skipped.
            if (string.IsNullOrWhiteSpace(statusPayload.Csn))
            {
                if (!HasRecentEvent(conn, adisyon.Id, "CANCELLED_ERROR", 5))
                {
                    InsertEvent(conn, adisyon.Id, "CANCELLED_ERROR", statusPayload.No, string.Empty, "Siparis API disina alinacak adisyon icin cihaz seri no bulunamadigi icin webhook siparisi iptal edilemedi.");
                }
                return false;
            }

            string activeStatusBefore;
            // An order that is already inactive remotely is recorded as CANCELLED locally without
            // pushing anything.
            if (!IsRemoteOrderStillActive(statusPayload.Csn, statusPayload.No, out activeStatusBefore))
            {
                SaveState(conn, adisyon.Id, state != null ? state.BelgeId : statusPayload.SourceBelgeId, statusPayload.No, statusPayload.Csn, true, "CANCELLED", "{\"note\":\"Siparis API disina alindi\"}", null);
                if (!HasRecentEvent(conn, adisyon.Id, "CANCELLED", 5))
                {
                    InsertEvent(conn, adisyon.Id, "CANCELLED", statusPayload.No, statusPayload.Csn, string.IsNullOrWhiteSpace(note) ? "Siparis API disina alinacak adisyon CANCELLED olarak kapatildi." : note);
                }
                return true;
            }

            string pushResponse = PushOrderToWebhookApi(statusPayload);
            // A failed push stores the API response as the state payload, so the error can be
            // inspected later.
            if (!IsSyncResponseSuccess(pushResponse))
            {
                SaveState(conn, adisyon.Id, state != null ? state.BelgeId : statusPayload.SourceBelgeId, statusPayload.No, statusPayload.Csn, false, "CANCELLED_ERROR", pushResponse, null);
                if (!HasRecentEvent(conn, adisyon.Id, "CANCELLED_ERROR", 5))
                {
                    InsertEvent(conn, adisyon.Id, "CANCELLED_ERROR", statusPayload.No, statusPayload.Csn, "Siparis API disina alinacak adisyon icin CANCELLED push basarisiz. API: " + CreateResponseSnippet(pushResponse));
                }
                return false;
            }

            string activeStatusAfter;
            // A push can be accepted while the order still shows as active, so the status is read
            // again. Success is only recorded when the order is no longer active.
            if (IsRemoteOrderStillActive(statusPayload.Csn, statusPayload.No, out activeStatusAfter))
            {
                SaveState(conn, adisyon.Id, state != null ? state.BelgeId : statusPayload.SourceBelgeId, statusPayload.No, statusPayload.Csn, false, "CANCELLED_ERROR", pushResponse, null);
                if (!HasRecentEvent(conn, adisyon.Id, "CANCELLED_ERROR", 5))
                {
                    InsertEvent(conn, adisyon.Id, "CANCELLED_ERROR", statusPayload.No, statusPayload.Csn, "Siparis API disina alinacak adisyon icin CANCELLED push sonrasinda siparis hala " + activeStatusAfter + " gorunuyor.");
                }
                return false;
            }

            SaveState(conn, adisyon.Id, state != null ? state.BelgeId : statusPayload.SourceBelgeId, statusPayload.No, statusPayload.Csn, true, "CANCELLED", pushResponse, null);
            if (!HasRecentEvent(conn, adisyon.Id, "CANCELLED", 5))
            {
                InsertEvent(conn, adisyon.Id, "CANCELLED", statusPayload.No, statusPayload.Csn, string.IsNullOrWhiteSpace(note) ? "Siparis API disina alinacak adisyon CANCELLED olarak kapatildi." : note);
            }
            return true;
        }

        /// <summary>
        /// Inserts or updates the E-Adisyon row keyed by document number and profile 'EARSIVBELGE',
        /// and resets GibeGonderildi to 0 in both cases. On update, the existing UUID and TypeCode
        /// are kept once set. Buyer name and tax number are replaced only by non-empty values, and
        /// amounts only by positive ones, so a later call with zero totals does not erase earlier
        /// amounts.
        /// </summary>
        private static void EnsureEAdisyonRecord(SqlConnection conn, AdisyonRow adisyon, BelgeRow belge, DateTime closeTime)
        {
            if (adisyon == null || belge == null || string.IsNullOrWhiteSpace(belge.No))
            {
                return;
            }

            string cariVkno;
            string cariUnvan;
            GetCariTaxInfo(conn, belge.CariId, out cariVkno, out cariUnvan);

            const string sql = @"
IF EXISTS (SELECT 1 FROM EAdisyon WHERE No = @No AND ISNULL(ProfileID,'') = @ProfileID)
BEGIN
    UPDATE EAdisyon
    SET
        UUID = CASE WHEN ISNULL(UUID,'') = '' THEN @UUID ELSE UUID END,
        AliciUnvani = CASE WHEN ISNULL(@AliciUnvani,'') = '' THEN AliciUnvani ELSE @AliciUnvani END,
        AliciVkno = CASE WHEN ISNULL(@AliciVkno,'') = '' THEN AliciVkno ELSE @AliciVkno END,
        IssueDate = ISNULL(@IssueDate, IssueDate),
        TarihSaat = ISNULL(@TarihSaat, TarihSaat),
        TypeCode = CASE WHEN ISNULL(TypeCode,'') = '' THEN @TypeCode ELSE TypeCode END,
        TaxInclusiveAmount = CASE WHEN @TaxInclusiveAmount > 0 THEN @TaxInclusiveAmount ELSE TaxInclusiveAmount END,
        PayableAmount = CASE WHEN @PayableAmount > 0 THEN @PayableAmount ELSE PayableAmount END,
        TaxExclusiveAmount = CASE WHEN @TaxExclusiveAmount > 0 THEN @TaxExclusiveAmount ELSE TaxExclusiveAmount END,
        SirketKodu = CASE WHEN ISNULL(@SirketKodu,'') = '' THEN SirketKodu ELSE @SirketKodu END,
        GibeGonderildi = 0
    WHERE No = @No AND ISNULL(ProfileID,'') = @ProfileID;
END
ELSE
BEGIN
    INSERT INTO EAdisyon
    (
        ProfileID,
        UUID,
        TarihSaat,
        IssueDate,
        TypeCode,
        AliciVkno,
        No,
        AliciUnvani,
        TaxInclusiveAmount,
        PayableAmount,
        TaxExclusiveAmount,
        SirketKodu,
        GibeGonderildi
    )
    VALUES
    (
        @ProfileID,
        @UUID,
        @TarihSaat,
        @IssueDate,
        @TypeCode,
        @AliciVkno,
        @No,
        @AliciUnvani,
        @TaxInclusiveAmount,
        @PayableAmount,
        @TaxExclusiveAmount,
        @SirketKodu,
        0
    );
END";

            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@ProfileID", "EARSIVBELGE");
                // A fresh GUID is generated on each call, but the SQL only uses it for a new row
                // or for an existing row whose UUID is empty.
                cmd.Parameters.AddWithValue("@UUID", Guid.NewGuid().ToString());
                cmd.Parameters.AddWithValue("@TarihSaat", closeTime);
                // The document date is preferred, and the close time is used when the document has
                // none.
                cmd.Parameters.AddWithValue("@IssueDate", belge.Tarih.GetValueOrDefault(closeTime));
                cmd.Parameters.AddWithValue("@TypeCode", "ADISYON");
                cmd.Parameters.AddWithValue("@AliciVkno", cariVkno ?? string.Empty);
                cmd.Parameters.AddWithValue("@No", belge.No);
                cmd.Parameters.AddWithValue("@AliciUnvani", cariUnvan ?? string.Empty);
                cmd.Parameters.AddWithValue("@TaxInclusiveAmount", decimal.Round(belge.GenelToplam.GetValueOrDefault(), 2, MidpointRounding.AwayFromZero));
                cmd.Parameters.AddWithValue("@PayableAmount", decimal.Round(belge.GenelToplam.GetValueOrDefault(), 2, MidpointRounding.AwayFromZero));
                // Net is used when present, otherwise GenelToplam minus Kdv, clamped at 0.
                // Example: Net null, GenelToplam 118.005, Kdv 18 gives 100.005, which AwayFromZero
                // rounding makes 100.01.
                cmd.Parameters.AddWithValue("@TaxExclusiveAmount", decimal.Round(belge.Net.GetValueOrDefault(Math.Max(0m, belge.GenelToplam.GetValueOrDefault() - belge.Kdv.GetValueOrDefault())), 2, MidpointRounding.AwayFromZero));
                cmd.Parameters.AddWithValue("@SirketKodu", belge.SirketKodu ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Makes sure the order's E-Adisyon has been printed. It first trusts the E-Adisyon row,
        /// then an existing EADISYON_PRINTED event, and only then prints through the client
        /// executable. A print error is appended to the ref message, separated by a space, and
        /// logged as an EADISYON_PRINT_ERROR event.
        /// </summary>
        private static void TryEnsureEAdisyonPrinted(SqlConnection conn, int adisyonId, StateRow state, DateTime closeTime, ref string message)
        {
            if (conn == null || adisyonId <= 0)
            {
                return;
            }

            if (IsEAdisyonAlreadyPrinted(conn, adisyonId))
            {
                // The E-Adisyon row already says printed, so only the order flag, the printed flag
                // and a missing event are brought in line.
                SyncPrintedArtifactsFromLocalState(conn, adisyonId, state, closeTime, "E-Adisyon yazdırma durumu E-Adisyon kaydından senkronlandı.");
                return;
            }

            if (HasAnyEvent(conn, adisyonId, "EADISYON_PRINTED"))
            {
                // The event shows a print happened earlier, so only the E-Adisyon printed flag is
                // set.
                MarkEAdisyonPrintedFlagByAdisyon(conn, adisyonId, "Matbu yazdırıldı");
                return;
            }

            if (HasRecentEvent(conn, adisyonId, "EADISYON_PRINTED", 5))
            {
                return;
            }

            string error;
            if (TryPrintEAdisyonMatbu(adisyonId, out error))
            {
                // After a successful print, both the order and the E-Adisyon rows are flagged. The
                // event uses the state's order number and device serial, or the order ID and an
                // empty serial when there is no state row.
                MarkAdisyonPrintedFlagOnly(conn, adisyonId, closeTime);
                MarkEAdisyonPrintedFlagByAdisyon(conn, adisyonId, "Matbu yazdırıldı");
                InsertEvent(conn, adisyonId, "EADISYON_PRINTED", state != null ? state.OrderNo : adisyonId, state != null ? state.DeviceCsn : string.Empty, "E-Adisyon matbu yazdırma tetiklendi.");
                return;
            }

            // A failure that reports no message adds nothing to the message and logs no event.
            if (string.IsNullOrWhiteSpace(error))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(message))
            {
                message += " ";
            }
            message += "E-Adisyon yazdırma hatası: " + error;
            InsertEvent(conn, adisyonId, "EADISYON_PRINT_ERROR", state != null ? state.OrderNo : adisyonId, state != null ? state.DeviceCsn : string.Empty, error);
        }

        /// <summary>
        /// Writes both printed flags and adds the EADISYON_PRINTED event only if none exists. The
        /// flag updates keep earlier values, so repeated calls leave the same data.
        /// </summary>
        private static void SyncPrintedArtifactsFromLocalState(SqlConnection conn, int adisyonId, StateRow state, DateTime closeTime, string syncMessage)
        {
            if (conn == null || adisyonId <= 0)
            {
                return;
            }

            MarkAdisyonPrintedFlagOnly(conn, adisyonId, closeTime);
            MarkEAdisyonPrintedFlagByAdisyon(conn, adisyonId, "Matbu yazdırıldı (yerel senkron)");
            if (!HasAnyEvent(conn, adisyonId, "EADISYON_PRINTED"))
            {
                InsertEvent(conn, adisyonId, "EADISYON_PRINTED", state != null ? state.OrderNo : adisyonId, state != null ? state.DeviceCsn : string.Empty, string.IsNullOrWhiteSpace(syncMessage) ? "E-Adisyon yazdırma durumu senkronlandı." : syncMessage);
            }
        }

        /// <summary>
        /// Follows the order to its closing document and then to the EARSIVBELGE E-Adisyon row with
        /// the same number, reading the newest row's Yazdirildi flag. No match, or a NULL flag,
        /// means not printed.
        /// </summary>
        private static bool IsEAdisyonAlreadyPrinted(SqlConnection conn, int adisyonId)
        {
            const string sql = @"
SELECT TOP 1
    ISNULL(ea.Yazdirildi,0) AS Yazdirildi
FROM RestaurantAdisyonlar a
INNER JOIN Belgeler b ON b.BelgeId = a.KapanisBelgeId
INNER JOIN EAdisyon ea ON ea.No = b.No
WHERE a.Id = @AdisyonId
  AND ISNULL(ea.ProfileID,'') = 'EARSIVBELGE'
ORDER BY ea.Id DESC";

            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    if (!rdr.Read())
                    {
                        return false;
                    }
                    return !rdr.IsDBNull(0) && Convert.ToInt32(rdr.GetValue(0)) != 0;
                }
            }
        }

        /// <summary>
        /// Sets the printed flag on every call but keeps an existing printer name and print time.
        /// Unlike MarkAdisyonPrintedAndQueuePrint, it does not require the flag to be unset first.
        /// </summary>
        private static void MarkAdisyonPrintedFlagOnly(SqlConnection conn, int adisyonId, DateTime closeTime)
        {
            const string sql = @"
UPDATE RestaurantAdisyonlar
SET
    AdisyonYazildi = 1,
    AdisyonYazdiran = CASE WHEN ISNULL(AdisyonYazdiran,'') = '' THEN @Yazdiran ELSE AdisyonYazdiran END,
    AdisyonYazmaZamani = ISNULL(AdisyonYazmaZamani, @YazmaZamani)
WHERE Id = @AdisyonId";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@Yazdiran", "BranoRen");
                cmd.Parameters.AddWithValue("@YazmaZamani", closeTime);
                cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only unprinted EARSIVBELGE rows linked through the order's closing document are changed.
        /// An existing status text is kept, and the given text is written only when the status is
        /// empty.
        /// </summary>
        private static void MarkEAdisyonPrintedFlagByAdisyon(SqlConnection conn, int adisyonId, string durumYazi)
        {
            const string sql = @"
UPDATE ea
SET
    Yazdirildi = 1,
    DurumYazi = CASE
        WHEN ISNULL(ea.DurumYazi,'') = '' THEN @DurumYazi
        ELSE ea.DurumYazi
    END
FROM EAdisyon ea
INNER JOIN Belgeler b ON b.No = ea.No
INNER JOIN RestaurantAdisyonlar a ON a.KapanisBelgeId = b.BelgeId
WHERE a.Id = @AdisyonId
  AND ISNULL(ea.ProfileID,'') = 'EARSIVBELGE'
  AND ISNULL(ea.Yazdirildi,0) = 0";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                cmd.Parameters.AddWithValue("@DurumYazi", durumYazi ?? "Matbu yazdırıldı");
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Prints through the client executable in the application base directory by reflection,
        /// passing (adisyonId, false, false) to MakbuzBasMatbu on a new instance. It returns false
        /// with a message when the file, type or method is missing or the call throws.
        /// </summary>
        private static bool TryPrintEAdisyonMatbu(int adisyonId, out string error)
        {
            error = string.Empty;
            try
            {
                string assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Quantum Fast Sell.exe");
                if (!File.Exists(assemblyPath))
                {
                    error = "Quantum Fast Sell.exe bulunamadı.";
                    return false;
                }

                // An assembly already loaded from the same path is reused, compared
                // case-insensitively, instead of being loaded again.
                var existingAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(x => string.Equals(x.Location, assemblyPath, StringComparison.OrdinalIgnoreCase));
                var clientAssembly = existingAssembly ?? Assembly.LoadFrom(assemblyPath);
                // The true argument makes GetType throw when the type is missing, and the general
                // catch below turns that into an error message.
                var eDonusumType = clientAssembly.GetType("Quantum_Fast_Cell.ModulEdevlet.EDonusum", true);
                var instance = Activator.CreateInstance(eDonusumType);
                var makbuz = eDonusumType.GetMethod("MakbuzBasMatbu", BindingFlags.Instance | BindingFlags.Public);
                if (makbuz == null)
                {
                    error = "EDonusum.MakbuzBasMatbu metodu bulunamadı.";
                    return false;
                }

                makbuz.Invoke(instance, new object[] { adisyonId, false, false });
                return true;
            }
            catch (TargetInvocationException tex)
            {
                // Reflection wraps exceptions thrown by the invoked method, so the inner message
                // is reported when there is one.
                error = tex.InnerException != null ? tex.InnerException.Message : tex.Message;
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Marks the order printed only if it was not already, keeping any earlier printer name and
        /// time. It then queues a print job of document type 1 for the order.
        /// </summary>
        private static void MarkAdisyonPrintedAndQueuePrint(SqlConnection conn, int adisyonId, int masaId, DateTime closeTime)
        {
            const string updateSql = @"
UPDATE RestaurantAdisyonlar
SET
    AdisyonYazildi = 1,
    AdisyonYazdiran = CASE WHEN ISNULL(AdisyonYazdiran,'') = '' THEN @Yazdiran ELSE AdisyonYazdiran END,
    AdisyonYazmaZamani = ISNULL(AdisyonYazmaZamani, @YazmaZamani)
WHERE Id = @AdisyonId AND ISNULL(AdisyonYazildi,0)=0";
            using (var cmd = new SqlCommand(updateSql, conn))
            {
                cmd.Parameters.AddWithValue("@Yazdiran", "BranoRen");
                cmd.Parameters.AddWithValue("@YazmaZamani", closeTime);
                cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                cmd.ExecuteNonQuery();
            }

            // The insert is skipped when an unsuccessful job for the same order exists with a time
            // at or after closeTime minus 2 minutes. Example: with closeTime 12:10, a pending job
            // from 12:09 blocks a new row, while one from 12:07 does not. The printer name is left
            // NULL.
            const string queueSql = @"
IF NOT EXISTS
(
    SELECT 1
    FROM RestaurantYazdirmalari
    WHERE ISNULL(Basarili,0)=0
      AND ISNULL(YazdirilacakBelgeTuru,0)=1
      AND ISNULL(YazdirilacakBelgeId,0)=@AdisyonId
      AND YazdirmaZamani >= DATEADD(MINUTE,-2,@YazdirmaZamani)
)
BEGIN
    INSERT INTO RestaurantYazdirmalari
    (
        YaziciAdi,
        YazdirilacakBelgeTuru,
        YazdirilacakBelgeId,
        Yazdiran,
        YazdirmaZamani,
        Basarili
    )
    VALUES
    (
        NULL,
        1,
        @AdisyonId,
        @Yazdiran,
        @YazdirmaZamani,
        0
    );
END";
            using (var cmd = new SqlCommand(queueSql, conn))
            {
                cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                cmd.Parameters.AddWithValue("@MasaId", masaId);
                cmd.Parameters.AddWithValue("@Yazdiran", "BranoRen");
                cmd.Parameters.AddWithValue("@YazdirmaZamani", closeTime);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
