/*
 * Closes a restaurant bill (adisyon) in the database and writes the accounting rows for its
 * payment. It first finds or creates the document (belge) the close refers to. It then marks the
 * adisyon closed with its payment split and rewrites the belge's payment and e-adisyon fields.
 * Finally it writes cash or card ledger rows, splitting card amounts by acquiring bank where
 * payment details exist. Every method works on the one SqlConnection passed in and checks optional
 * columns with HasColumn, so the same SQL fits schemas with or without them. The payment writers
 * need a BelgeRow with a positive BelgeId, which TryGetOrCreateBelgeForClosing supplies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;

namespace BranoRen
{
    internal static partial class Program
    {
        /// <summary>
        /// Looks for an existing belge in a fixed order: state.BelgeId, then
        /// adisyon.KapanisBelgeId, then the newest belge of the adisyon. A new fallback belge is
        /// built from the open items only when all three lookups find nothing. On failure it
        /// returns null and explains why in message. If creation worked but the re-read failed,
        /// belgeId still holds the new id.
        /// </summary>
        private static BelgeRow TryGetOrCreateBelgeForClosing(SqlConnection conn, StateRow state, AdisyonRow adisyon, out int belgeId, out string message)
        {
            // Sets both out values first, so every early return leaves them defined.
            belgeId = 0;
            message = string.Empty;

            BelgeRow belge = null;
            // Each lookup runs only if the one before it found nothing, and a non-positive id
            // skips the query entirely.
            if (state.BelgeId > 0) belge = GetBelge(conn, state.BelgeId);
            if (belge == null && adisyon.KapanisBelgeId > 0) belge = GetBelge(conn, adisyon.KapanisBelgeId);
            if (belge == null)
            {
                int latestBelgeId = GetLatestBelgeId(conn, state.AdisyonId);
                if (latestBelgeId > 0) belge = GetBelge(conn, latestBelgeId);
            }

            if (belge != null)
            {
                belgeId = belge.BelgeId;
                return belge;
            }

            // No existing belge and no open items leaves nothing to bill, so the close cannot go
            // ahead.
            List<ItemRow> items = GetOpenAdisyonItems(conn, state.AdisyonId);
            if (items.Count == 0)
            {
                message = "Kapanış için geçerli belge veya adisyon kalemi bulunamadı.";
                return null;
            }

            string error;
            // The fallback belge is stamped with the current local time, not with the caller's
            // close time.
            if (!TryCreateFallbackBelge(conn, adisyon, items, DateTime.Now, out belgeId, out error))
            {
                message = "Kapanış için fallback belge oluşturulamadı: " + error;
                return null;
            }

            // The new belge is read back, so the returned row holds what the database actually
            // stored.
            belge = GetBelge(conn, belgeId);
            if (belge == null)
            {
                message = "Fallback belge oluşturuldu ancak okunamadı. BelgeId: " + belgeId;
                return null;
            }

            // state.BelgeId changes only on this fallback path. A belge found through
            // KapanisBelgeId or the latest-belge lookup leaves state.BelgeId as it was, for
            // example 0.
            state.BelgeId = belgeId;
            return belge;
        }

        /// <summary>
        /// Marks the adisyon closed with the total, the cash/card/other split and the belge
        /// reference. It returns true only when a row changed. Because of the ISNULL(Kapatildi,0)=0
        /// filter, a second call on an already closed adisyon changes nothing and returns false.
        /// </summary>
        private static bool UpdateAdisyonForClosing(SqlConnection conn, StateRow state, BelgeRow belge, decimal totalAmount, decimal odemeNakit, decimal odemeKart, decimal odemeDiger, int kapanisTipi, string odemeTipiAdi, DateTime closeTime, PaymentType paymentType)
        {
            // The RestOdemeTipId SET clause and its parameter depend on the same flag, so the SQL
            // and the parameters always match.
            bool hasRestOdemeTipIdColumn = HasColumn(conn, "RestaurantAdisyonlar", "RestOdemeTipId");

            // In the e-adisyon CASEs the fill branch comes first. UseEAdisyon writes the belge
            // number and session only into empty fields, and otherwise ClearEAdisyonInfo blanks
            // them. With both flags true, an empty field gets filled and a non-empty one gets
            // cleared. GibeGonderildi is always reset to 0.
            string sql = @"
UPDATE RestaurantAdisyonlar
SET
    Kapatildi = 1,
    KapanisZaman = @KapanisZaman,
    AdisyonKapatanKullaniciAdi = @Kapatan,
    AdisyonKapatanKullaniciIId = @KapatanId,
    OdemeTutari = @OdemeTutari,
    KapanisBelgeId = @BelgeId,
    GibeGonderildi = 0,
    KapanisOdemeTipi = @KapanisOdemeTipi,
    KapanisOdemeTipiAdi = @KapanisOdemeTipiAdi,
    OdemeTutariKart = @OdemeTutariKart,
    OdemeTutariNakit = @OdemeTutariNakit,
    OdemeTutariDiger = @OdemeTutariDiger,"
                + (hasRestOdemeTipIdColumn ? @"
    RestOdemeTipId = @RestOdemeTipId," : string.Empty) + @"
    OkcSeriNo = @OkcSeriNo,
    EAdsiyonNo = CASE
        WHEN @UseEAdisyon = 1 AND ISNULL(EAdsiyonNo,'') = '' THEN @BelgeNo
        WHEN @ClearEAdisyonInfo = 1 THEN ''
        ELSE EAdsiyonNo
    END,
    EAdisyonSession = CASE
        WHEN @UseEAdisyon = 1 AND ISNULL(EAdisyonSession,'') = '' THEN @EAdisyonSession
        WHEN @ClearEAdisyonInfo = 1 THEN ''
        ELSE EAdisyonSession
    END
WHERE Id = @AdisyonId AND ISNULL(Kapatildi,0)=0";

            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                // The adisyon is re-read from the database, so both e-adisyon decisions use its
                // current row rather than a copy the caller may hold.
                AdisyonRow currentAdisyon = GetAdisyonById(conn, state.AdisyonId);
                bool clearEAdisyonInfo = ShouldSuppressEAdisyonForOdenmez(conn, currentAdisyon);
                bool useEAdisyon = ShouldPrepareEAdisyon(conn, currentAdisyon, belge);
                cmd.Parameters.AddWithValue("@KapanisZaman", closeTime);
                // A fixed closer name and user id 0 mark the close as automatic, not done by a
                // logged-in user.
                cmd.Parameters.AddWithValue("@Kapatan", "Prinono Otonom");
                cmd.Parameters.AddWithValue("@KapatanId", 0);
                cmd.Parameters.AddWithValue("@OdemeTutari", totalAmount);
                cmd.Parameters.AddWithValue("@BelgeId", belge.BelgeId);
                cmd.Parameters.AddWithValue("@KapanisOdemeTipi", kapanisTipi);
                cmd.Parameters.AddWithValue("@KapanisOdemeTipiAdi", odemeTipiAdi);
                cmd.Parameters.AddWithValue("@OdemeTutariKart", odemeKart);
                cmd.Parameters.AddWithValue("@OdemeTutariNakit", odemeNakit);
                cmd.Parameters.AddWithValue("@OdemeTutariDiger", odemeDiger);
                if (hasRestOdemeTipIdColumn)
                {
                    // When no payment type is resolved, 0 is stored in RestOdemeTipId.
                    cmd.Parameters.AddWithValue("@RestOdemeTipId", paymentType != null ? paymentType.Id : 0);
                }
                cmd.Parameters.AddWithValue("@OkcSeriNo", state.DeviceCsn ?? string.Empty);
                cmd.Parameters.AddWithValue("@UseEAdisyon", useEAdisyon);
                cmd.Parameters.AddWithValue("@ClearEAdisyonInfo", clearEAdisyonInfo);
                cmd.Parameters.AddWithValue("@BelgeNo", belge.No ?? string.Empty);
                // A fresh upper-case GUID is sent on every call. The CASE stores it only when
                // UseEAdisyon is set and the adisyon has no session yet.
                cmd.Parameters.AddWithValue("@EAdisyonSession", Guid.NewGuid().ToString().ToUpperInvariant());
                cmd.Parameters.AddWithValue("@AdisyonId", state.AdisyonId);
                int rows = cmd.ExecuteNonQuery();
                return rows > 0;
            }
        }

        /// <summary>
        /// Force-closes a local adisyon that is still open and marks it cancelled. The message it
        /// returns says the remote status was CANCELLED. It returns false without saving state for
        /// null or invalid input, or when no open row matched. Cancel fields are written only for
        /// the columns that exist.
        /// </summary>
        private static bool TryMarkLocalAdisyonAsCancelled(SqlConnection conn, AdisyonRow adisyon, StateRow state, out string message)
        {
            message = string.Empty;
            if (conn == null || adisyon == null || adisyon.Id <= 0) return false;

            bool hasIptalEdildi = HasColumn(conn, "RestaurantAdisyonlar", "IptalEdildi");
            bool hasIptalNedeni = HasColumn(conn, "RestaurantAdisyonlar", "IptalNedeni");
            bool hasIptalEden = HasColumn(conn, "RestaurantAdisyonlar", "IptalEden");
            bool hasKapatanId = HasColumn(conn, "RestaurantAdisyonlar", "AdisyonKapatanKullaniciIId");

            // Every field except Kapatildi and IptalEdildi is filled only when empty or NULL. A
            // partly closed row therefore keeps its existing time, closer name, reason and payment
            // type.
            string sql = @"
UPDATE RestaurantAdisyonlar
SET
    Kapatildi = 1,
    KapanisZaman = ISNULL(KapanisZaman, @KapanisZaman),
    AdisyonKapatanKullaniciAdi = CASE WHEN ISNULL(AdisyonKapatanKullaniciAdi,'')='' THEN @Kapatan ELSE AdisyonKapatanKullaniciAdi END,"
                + (hasKapatanId ? @"
    AdisyonKapatanKullaniciIId = CASE WHEN ISNULL(AdisyonKapatanKullaniciIId,0)=0 THEN 0 ELSE AdisyonKapatanKullaniciIId END," : string.Empty)
                + (hasIptalEdildi ? @"
    IptalEdildi = 1," : string.Empty)
                + (hasIptalNedeni ? @"
    IptalNedeni = CASE WHEN ISNULL(IptalNedeni,'')='' THEN @IptalNedeni ELSE IptalNedeni END," : string.Empty)
                + (hasIptalEden ? @"
    IptalEden = CASE WHEN ISNULL(IptalEden,'')='' THEN @Kapatan ELSE IptalEden END," : string.Empty)
                + @"
    KapanisOdemeTipi = CASE WHEN ISNULL(KapanisOdemeTipi,0)=0 THEN 0 ELSE KapanisOdemeTipi END,
    KapanisOdemeTipiAdi = CASE WHEN ISNULL(KapanisOdemeTipiAdi,'')='' THEN 'Prinono Oto Temizleme' ELSE KapanisOdemeTipiAdi END
WHERE Id=@AdisyonId AND ISNULL(Kapatildi,0)=0";

            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                // The cancel time is the current local time, and the ISNULL above uses it only
                // when KapanisZaman is NULL.
                cmd.Parameters.AddWithValue("@KapanisZaman", DateTime.Now);
                cmd.Parameters.AddWithValue("@Kapatan", "Prinono Otonom");
                cmd.Parameters.AddWithValue("@IptalNedeni", "Prinono terminal durumda kaldigi icin yerel acik kayit otomatik temizlendi");
                cmd.Parameters.AddWithValue("@AdisyonId", adisyon.Id);
                int rows = cmd.ExecuteNonQuery();
                if (rows <= 0) return false;
            }

            // State is saved as CANCELLED only after the update changed a row. With no state
            // object, belge id 0, the adisyon id as order number and an empty device serial are
            // stored.
            SaveState(
                conn,
                adisyon.Id,
                state != null ? state.BelgeId : 0,
                state != null ? state.OrderNo : adisyon.Id,
                state != null ? state.DeviceCsn : string.Empty,
                true,
                "CANCELLED",
                "{\"note\":\"Local stale adisyon auto-resolved\"}",
                null);

            message = "Remote CANCELLED oldugu icin yerel acik adisyon otomatik temizlendi.";
            return true;
        }

        /// <summary>
        /// Writes the closing payment type, description, e-adisyon flags and, where available, the
        /// BelgeNo and No fields onto a belge. It returns quietly, with no error, when the belge
        /// cannot be read or adisyon is null. The number of affected rows is not checked.
        /// </summary>
        private static void UpdateBelgeForClosing(SqlConnection conn, int belgeId, int odemeTipi, string odemeTipiYazi, AdisyonRow adisyon, string newNo = null)
        {
            BelgeRow mevcutBelge = GetBelge(conn, belgeId);
            if (mevcutBelge == null || adisyon == null) return;

            // In this belge CASE, ClearEAdisyonInfo is tested before UseEAdisyon, so with both
            // true the belge ends up with EAdisyon 0. The adisyon update above orders its branches
            // the other way.
            bool clearEAdisyonInfo = ShouldSuppressEAdisyonForOdenmez(conn, adisyon);
            bool useEAdisyon = ShouldPrepareEAdisyon(conn, adisyon, mevcutBelge);
            bool hasBelgeNo = HasColumn(conn, "Belgeler", "BelgeNo");
            // The description builder below returns an empty string, so Aciklama is overwritten
            // with an empty value.
            string aciklama = BuildPrinonoBelgeAciklama(adisyon, odemeTipiYazi);
            // BelgeNo is set to the adisyon id as text when that column exists.
            string belgeNoRef = GetBelgeNoReference(adisyon);

            string sql = @"
UPDATE Belgeler
SET
    OdemeTipi = @OdemeTipi,
    OdemeTipiYazi = @OdemeTipiYazi,
    Aciklama = @Aciklama,
    EAdisyon = CASE
        WHEN @ClearEAdisyonInfo = 1 THEN 0
        WHEN @UseEAdisyon = 1 THEN 1
        ELSE ISNULL(EAdisyon,0)
    END,
    GibeGonderildi = CASE
        WHEN @ClearEAdisyonInfo = 1 THEN 0
        WHEN @UseEAdisyon = 1 THEN 0
        ELSE GibeGonderildi
    END";

            // The BelgeNo clause and its parameter are both tied to hasBelgeNo, so the SQL and the
            // parameters stay matched.
            if (hasBelgeNo)
            {
                sql += ", BelgeNo = @BelgeNo";
            }

            // No changes only when a non-blank newNo is given. Null or whitespace keeps the
            // belge's current number.
            if (!string.IsNullOrWhiteSpace(newNo))
            {
                sql += ", No = @NewNo";
            }

            // The WHERE goes last because the optional SET clauses are appended before it.
            sql += " WHERE BelgeId = @BelgeId";

            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@OdemeTipi", odemeTipi);
                cmd.Parameters.AddWithValue("@OdemeTipiYazi", odemeTipiYazi);
                cmd.Parameters.AddWithValue("@Aciklama", aciklama);
                cmd.Parameters.AddWithValue("@UseEAdisyon", useEAdisyon);
                cmd.Parameters.AddWithValue("@ClearEAdisyonInfo", clearEAdisyonInfo);
                cmd.Parameters.AddWithValue("@BelgeId", belgeId);
                if (hasBelgeNo)
                {
                    cmd.Parameters.AddWithValue("@BelgeNo", belgeNoRef);
                }

                if (!string.IsNullOrWhiteSpace(newNo))
                    cmd.Parameters.AddWithValue("@NewNo", newNo);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Gives the adisyon id as text, for example 1523 becomes "1523". A null adisyon or a
        /// non-positive id gives an empty string.
        /// </summary>
        private static string GetBelgeNoReference(AdisyonRow adisyon)
        {
            return adisyon != null && adisyon.Id > 0 ? adisyon.Id.ToString() : string.Empty;
        }

        /// <summary>
        /// Maps KapanisOdemeTipi codes 1 to 6 to display text. Any other value, including 0, gives
        /// an empty string.
        /// </summary>
        private static string GetAdisyonKapanisSekliText(AdisyonRow adisyon)
        {
            if (adisyon == null)
                return string.Empty;

            switch (adisyon.KapanisOdemeTipi)
            {
                case 1: return "Nakit";
                case 2: return "Kart";
                case 3: return "Parcali Odeme";
                case 4: return "Serbest Odeme";
                case 5: return "Paket Virmani";
                case 6: return "Havale/EFT";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Ignores both arguments and returns an empty string.
        /// </summary>
        private static string BuildPrinonoBelgeAciklama(AdisyonRow adisyon, string kapanisSekli)
        {
            return string.Empty;
        }


        /// <summary>
        /// Writes a cash-box slip (KasaFisleri) for the amount. When the belge has a customer
        /// account, it also writes a matching credit row in CariHareketleri that points at the
        /// slip. Without a belge or with a non-positive amount it writes nothing and returns true.
        /// Any exception is caught, and its message comes back in error with false.
        /// </summary>
        private static bool TryCreateNakitPaymentRecords(SqlConnection conn, AdisyonRow adisyon, BelgeRow belge, decimal totalAmount, DateTime closeTime, PaymentType paymentType, out string error)
        {
            error = string.Empty;

            try
            {
                if (belge == null || belge.BelgeId <= 0 || totalAmount <= 0m)
                {
                    return true;
                }

                // Uses the payment type's KasaKodu for the belge's company when given, otherwise
                // the company's default cash box.
                int kasaId = ResolveKasaId(conn, belge.SirketKodu, paymentType != null ? paymentType.KasaKodu : string.Empty);
                // The slip number from GetNextNumber is reused as No on the customer movement, so
                // both rows carry the same number.
                string kasaNo = GetNextNumber(conn, 4, 1);
                // The belge date is used when present, otherwise the close time.
                DateTime tarih = belge.Tarih.GetValueOrDefault(closeTime);
                int cariId = belge.CariId > 0 ? belge.CariId : 0;
                int kasaFisId;

                using (SqlCommand cmd = new SqlCommand(@"
INSERT INTO KasaFisleri
(
    Aciklama, Alacak, BankaHesapId, BelgeNo, BolumKodu, Borc, CariFisId, CekSenId,
    DovizToplami, DovizTuru, DovizKuru, Durumu, EkAciklama, EklemeZamani, EkleyenKullaniciAdiSoyadi, EkleyenKullaniciId,
    KasaId, No, Ozelkod, PerakendeFisId, PlasiyerId, SirketKodu, Tarih, Toplam, Turu, CariId
)
VALUES
(
    @Aciklama, 0, 0, @BelgeNo, @BolumKodu, @Borc, 0, 0,
    @DovizToplami, 1, 1, 0, '',
    @EklemeZamani, @EkleyenKullaniciAdiSoyadi, @EkleyenId,
    @KasaId, @No, 'Restaurant Satış', @PerakendeFisId, @PlasiyerId, @SirketKodu, @Tarih, @Toplam, 1, @CariId
);
SELECT CAST(SCOPE_IDENTITY() AS INT);", conn))
                {
                    cmd.Parameters.AddWithValue("@Aciklama", "Restaurant Nakit " + (belge.No ?? string.Empty) + " Nolu Restaurant Satış Fişi");
                    cmd.Parameters.AddWithValue("@BelgeNo", "Restaurant");
                    cmd.Parameters.AddWithValue("@BolumKodu", belge.BolumKodu ?? string.Empty);
                    cmd.Parameters.AddWithValue("@Borc", totalAmount);
                    cmd.Parameters.AddWithValue("@DovizToplami", totalAmount);
                    cmd.Parameters.AddWithValue("@EklemeZamani", closeTime);
                    cmd.Parameters.AddWithValue("@EkleyenKullaniciAdiSoyadi", "Prinono Otonom");
                    // The adding user id is the user who opened the adisyon, even though the name
                    // column holds the fixed automatic name.
                    cmd.Parameters.AddWithValue("@EkleyenId", adisyon.AdisyonAcanKullaniciId);
                    cmd.Parameters.AddWithValue("@KasaId", kasaId);
                    cmd.Parameters.AddWithValue("@No", kasaNo);
                    cmd.Parameters.AddWithValue("@PerakendeFisId", belge.BelgeId);
                    cmd.Parameters.AddWithValue("@PlasiyerId", belge.PlasiyerId);
                    cmd.Parameters.AddWithValue("@SirketKodu", belge.SirketKodu ?? string.Empty);
                    cmd.Parameters.AddWithValue("@Tarih", tarih);
                    cmd.Parameters.AddWithValue("@Toplam", totalAmount);
                    cmd.Parameters.AddWithValue("@CariId", cariId);

                    object scalar = cmd.ExecuteScalar();
                    // SCOPE_IDENTITY returns the id created by this INSERT. A NULL result is
                    // turned into 0.
                    kasaFisId = scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar);
                }

                // A walk-in sale with no customer account, or a slip id of 0, ends here with only
                // the cash slip and still counts as success.
                if (kasaFisId <= 0 || cariId <= 0)
                {
                    return true;
                }

                using (SqlCommand cmd = new SqlCommand(@"
INSERT INTO CariHareketleri
(
    Aciklama, BolumKodu, CariId, Tarih, No, HareketBelgeId, HareketModul, SirketKodu,
    KayitTarihi, PlasiyerId, BelgeNo, Turu, GirisCikisKodu, Borc, Alacak, Tutar,
    DovizTuru, DovizKuru, DovizTutar, AcikTutar, PerakendeFisId
)
VALUES
(
    @Aciklama, @BolumKodu, @CariId, @Tarih, @No, @HareketBelgeId, 4, @SirketKodu,
    @KayitTarihi, @PlasiyerId, @BelgeNo, 1, 1, 0, @Alacak, @Tutar,
    1, 1, @DovizTutar, @AcikTutar, @PerakendeFisId
);", conn))
                {
                    cmd.Parameters.AddWithValue("@Aciklama", "Kasa Tahsilat");
                    cmd.Parameters.AddWithValue("@BolumKodu", belge.BolumKodu ?? string.Empty);
                    cmd.Parameters.AddWithValue("@CariId", cariId);
                    cmd.Parameters.AddWithValue("@Tarih", tarih);
                    cmd.Parameters.AddWithValue("@No", kasaNo);
                    // HareketBelgeId links the customer movement to the cash slip just inserted.
                    cmd.Parameters.AddWithValue("@HareketBelgeId", kasaFisId);
                    cmd.Parameters.AddWithValue("@SirketKodu", belge.SirketKodu ?? string.Empty);
                    cmd.Parameters.AddWithValue("@KayitTarihi", closeTime);
                    cmd.Parameters.AddWithValue("@PlasiyerId", belge.PlasiyerId);
                    // Customer movements carry "Adisyon-" plus the adisyon id, for example
                    // "Adisyon-1523".
                    cmd.Parameters.AddWithValue("@BelgeNo", "Adisyon-" + adisyon.Id);
                    cmd.Parameters.AddWithValue("@Alacak", totalAmount);
                    cmd.Parameters.AddWithValue("@Tutar", totalAmount);
                    cmd.Parameters.AddWithValue("@DovizTutar", totalAmount);
                    cmd.Parameters.AddWithValue("@AcikTutar", totalAmount);
                    cmd.Parameters.AddWithValue("@PerakendeFisId", belge.BelgeId);
                    cmd.ExecuteNonQuery();
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sets NULL discount rates and discount amounts to 0 on every detail line of the belge and
        /// keeps non-NULL values. It does nothing when the connection is null or belgeId is not
        /// positive.
        /// </summary>
        private static void NormalizeBelgeDetayNullFields(SqlConnection conn, int belgeId)
        {
            if (conn == null || belgeId <= 0) return;

            using (SqlCommand cmd = new SqlCommand(@"
UPDATE BelgeDetaylari
SET
    Isk1 = ISNULL(Isk1, 0),
    Isk2 = ISNULL(Isk2, 0),
    Isk3 = ISNULL(Isk3, 0),
    Isk4 = ISNULL(Isk4, 0),
    Isk5 = ISNULL(Isk5, 0),
    Isk6 = ISNULL(Isk6, 0),
    Isk7 = ISNULL(Isk7, 0),
    Isk8 = ISNULL(Isk8, 0),
    IskTutari = ISNULL(IskTutari, 0),
    Isk1Tutar = ISNULL(Isk1Tutar, 0),
    Isk2Tutar = ISNULL(Isk2Tutar, 0),
    Isk3Tutar = ISNULL(Isk3Tutar, 0),
    Isk4Tutar = ISNULL(Isk4Tutar, 0),
    Isk5Tutar = ISNULL(Isk5Tutar, 0),
    Isk6Tutar = ISNULL(Isk6Tutar, 0),
    Isk7Tutar = ISNULL(Isk7Tutar, 0),
    Isk8Tutar = ISNULL(Isk8Tutar, 0)
WHERE BelgeId = @BelgeId", conn))
            {
                cmd.Parameters.AddWithValue("@BelgeId", belgeId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes card payment records as a chain. A customer-movement slip (CariHareketFisleri) is
        /// written first. A customer movement follows only when the belge has an account, and a
        /// bank movement only when a POS and bank are resolved. Unlike the cash path, it fails when
        /// the slip id cannot be read. Exceptions come back as false with their message in error.
        /// </summary>
        private static bool TryCreateKartPaymentRecords(SqlConnection conn, AdisyonRow adisyon, BelgeRow belge, decimal totalAmount, DateTime closeTime, PaymentType paymentType, out string error)
        {
            error = string.Empty;

            try
            {
                if (belge == null || belge.BelgeId <= 0 || totalAmount <= 0m)
                {
                    return true;
                }

                int cariId = belge.CariId > 0 ? belge.CariId : 0;
                // One number from GetNextNumber is shared by the slip, the customer movement and
                // the bank movement.
                string no = GetNextNumber(conn, 2, 2);
                DateTime tarih = belge.Tarih.GetValueOrDefault(closeTime);
                int cariHareketFisId;

                using (SqlCommand cmd = new SqlCommand(@"
INSERT INTO CariHareketFisleri
(
    Aciklama, Durumu, No, SirketKodu, Tarih, Turu, Tutar, BelgeNo, BolumKodu,
    EklemeZamani, EkleyenKullaniciAdiSoyadi, EkleyenKullaniciId, CariId, PlasiyerId, Ozelkod
)
VALUES
(
    @Aciklama, 0, @No, @SirketKodu, @Tarih, 2, @Tutar, @BelgeNo, @BolumKodu,
    @EklemeZamani, @EkleyenKullaniciAdiSoyadi, @EkleyenId, @CariId, @PlasiyerId, ''
);
SELECT CAST(SCOPE_IDENTITY() AS INT);", conn))
                {
                    cmd.Parameters.AddWithValue("@Aciklama", "Restaurant Kredi Kartı Pos " + (belge.No ?? string.Empty) + " Nolu Restaurant Fişi");
                    cmd.Parameters.AddWithValue("@No", no);
                    cmd.Parameters.AddWithValue("@SirketKodu", belge.SirketKodu ?? string.Empty);
                    cmd.Parameters.AddWithValue("@Tarih", tarih);
                    cmd.Parameters.AddWithValue("@Tutar", totalAmount);
                    cmd.Parameters.AddWithValue("@BelgeNo", "Restaurant");
                    cmd.Parameters.AddWithValue("@BolumKodu", belge.BolumKodu ?? string.Empty);
                    cmd.Parameters.AddWithValue("@EklemeZamani", closeTime);
                    cmd.Parameters.AddWithValue("@EkleyenKullaniciAdiSoyadi", "Prinono Otonom");
                    cmd.Parameters.AddWithValue("@EkleyenId", adisyon.AdisyonAcanKullaniciId);
                    cmd.Parameters.AddWithValue("@CariId", cariId);
                    cmd.Parameters.AddWithValue("@PlasiyerId", belge.PlasiyerId);

                    object scalar = cmd.ExecuteScalar();
                    cariHareketFisId = scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar);
                }

                if (cariHareketFisId <= 0)
                {
                    error = "Cari hareket fişi oluşturulamadı.";
                    return false;
                }

                int posId = 0;
                int bankaId = 0;
                decimal posKomisyon = 0m;
                // ResolveDefaultPos picks the POS by the payment type's PosKodu for this company
                // and also returns its bank and commission rate.
                ResolveDefaultPos(conn, belge.SirketKodu, paymentType != null ? paymentType.PosKodu : string.Empty, out posId, out bankaId, out posKomisyon);

                int cariHareketId = 0;
                // Without a customer account no customer movement is written, but the bank
                // movement below can still be written.
                if (cariId > 0)
                {
                    using (SqlCommand cmd = new SqlCommand(@"
INSERT INTO CariHareketleri
(
    Aciklama, BolumKodu, CariId, HareketBelgeId, HareketModul, SirketKodu, BelgeNo, No,
    KayitTarihi, Tarih, PlasiyerId, DovizKuru, Turu, GirisCikisKodu, Borc, Alacak, Tutar,
    DovizTuru, DovizTutar, AcikTutar, PosId, PerakendeFisId
)
VALUES
(
    @Aciklama, @BolumKodu, @CariId, @HareketBelgeId, 2, @SirketKodu, @BelgeNo, @No,
    @KayitTarihi, @Tarih, @PlasiyerId, 1, 2, 1, 0, @Alacak, @Tutar,
    1, @DovizTutar, @AcikTutar, @PosId, @PerakendeFisId
);
SELECT CAST(SCOPE_IDENTITY() AS INT);", conn))
                    {
                        cmd.Parameters.AddWithValue("@Aciklama", "Cari Fiş Tahsilat");
                        cmd.Parameters.AddWithValue("@BolumKodu", belge.BolumKodu ?? string.Empty);
                        cmd.Parameters.AddWithValue("@CariId", cariId);
                        cmd.Parameters.AddWithValue("@HareketBelgeId", cariHareketFisId);
                        cmd.Parameters.AddWithValue("@SirketKodu", belge.SirketKodu ?? string.Empty);
                        cmd.Parameters.AddWithValue("@BelgeNo", "Adisyon-" + adisyon.Id);
                        cmd.Parameters.AddWithValue("@No", no);
                        cmd.Parameters.AddWithValue("@KayitTarihi", closeTime);
                        cmd.Parameters.AddWithValue("@Tarih", tarih);
                        cmd.Parameters.AddWithValue("@PlasiyerId", belge.PlasiyerId);
                        cmd.Parameters.AddWithValue("@Alacak", totalAmount);
                        cmd.Parameters.AddWithValue("@Tutar", totalAmount);
                        cmd.Parameters.AddWithValue("@DovizTutar", totalAmount);
                        cmd.Parameters.AddWithValue("@AcikTutar", totalAmount);
                        cmd.Parameters.AddWithValue("@PosId", posId);
                        cmd.Parameters.AddWithValue("@PerakendeFisId", belge.BelgeId);

                        object scalar = cmd.ExecuteScalar();
                        cariHareketId = scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar);
                    }
                }

                // A bank movement needs both a POS id and a bank id. If either is 0, the card
                // close is recorded without one.
                if (posId > 0 && bankaId > 0)
                {
                    using (SqlCommand cmd = new SqlCommand(@"
INSERT INTO BankaHareketleri
(
    Aciklama, Alacak, Borc, BankaId, BolumKodu, CariHesapNo, CariIban, CariId,
    DovizKuru, DovizTuru, DovizTutar, GirisCikisKodu, HareketBelgeId, HareketModul,
    KasaId, KayitTarihi, Komisyon, No, PlasiyerId, SirketKodu, Tarih, Turu, Tutar,
    VisaPosId, BankaFisId, VirmanSatirHareketi
)
VALUES
(
    @Aciklama, 0, @Borc, @BankaId, @BolumKodu, '', '', @CariId,
    1, 1, 0, 1, @HareketBelgeId, 2,
    0, @KayitTarihi, @Komisyon, @No, @PlasiyerId, @SirketKodu, @Tarih, 22, @Tutar,
    @VisaPosId, 0, 0
);", conn))
                    {
                        // With a PosKodu the description is that code followed by a fixed suffix
                        // that ends in a space. Otherwise a generic POS text is used.
                        string aciklama = !string.IsNullOrWhiteSpace(paymentType != null ? paymentType.PosKodu : null)
                            ? paymentType.PosKodu + " Pos Tahsilatı "
                            : "POS Tahsilatı";

                        cmd.Parameters.AddWithValue("@Aciklama", aciklama);
                        cmd.Parameters.AddWithValue("@Borc", totalAmount);
                        cmd.Parameters.AddWithValue("@BankaId", bankaId);
                        cmd.Parameters.AddWithValue("@BolumKodu", belge.BolumKodu ?? string.Empty);
                        cmd.Parameters.AddWithValue("@CariId", cariId);
                        // The bank row points to the slip header id, not to the customer movement.
                        cmd.Parameters.AddWithValue("@HareketBelgeId", cariHareketFisId);
                        cmd.Parameters.AddWithValue("@KayitTarihi", closeTime);
                        // Commission is the amount times the rate percent, rounded to 2 places
                        // with midpoint values going away from zero. For example, 250.00 at 1.79
                        // gives 4.475, which becomes 4.48.
                        cmd.Parameters.AddWithValue("@Komisyon", Math.Round(totalAmount * posKomisyon / 100m, 2, MidpointRounding.AwayFromZero));
                        cmd.Parameters.AddWithValue("@No", no);
                        cmd.Parameters.AddWithValue("@PlasiyerId", belge.PlasiyerId);
                        cmd.Parameters.AddWithValue("@SirketKodu", belge.SirketKodu ?? string.Empty);
                        cmd.Parameters.AddWithValue("@Tarih", tarih);
                        cmd.Parameters.AddWithValue("@Tutar", totalAmount);
                        cmd.Parameters.AddWithValue("@VisaPosId", posId);
                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Splits card payments by acquiring bank and writes one record set per bank group. Null,
        /// non-positive and non-card payments are dropped first. With no card payments left, the
        /// whole totalAmount is recorded under the fallback payment type. Otherwise totalAmount is
        /// ignored and each group's own sum is used.
        /// </summary>
        private static bool TryCreateKartPaymentRecordsByAcquirer(SqlConnection conn, AdisyonRow adisyon, BelgeRow belge, decimal totalAmount, DateTime closeTime, List<PaymentType> paymentTypes, string deviceCsn, IEnumerable<OrderPaymentApiResponse> payments, PaymentType fallbackPaymentType, out string error)
        {
            error = string.Empty;

            List<OrderPaymentApiResponse> cardPayments = payments == null
                ? new List<OrderPaymentApiResponse>()
                : payments.Where(p => p != null && p.Amount > 0m && ResolveApiPaymentKind(p.Type) == ApiPaymentKind.Card).ToList();

            if (cardPayments.Count == 0)
            {
                return TryCreateKartPaymentRecords(conn, adisyon, belge, totalAmount, closeTime, fallbackPaymentType, out error);
            }

            bool success = true;

            // Payments whose acquirer names map to the same bank key form one group. For example,
            // 100.00 and 50.255 add up to 150.255, which rounds to 150.26.
            foreach (IGrouping<string, OrderPaymentApiResponse> group in cardPayments.GroupBy(p => GetKnownBankKey(p.AcquirerName)))
            {
                decimal amount = Math.Round(group.Sum(p => p.Amount), 2, MidpointRounding.AwayFromZero);
                if (amount <= 0m) continue;

                // The payment type is matched from the adisyon's device serial, the given device
                // serial and the group. When no match is found, the fallback type is used.
                PaymentType paymentType = ResolveClosingPaymentType(paymentTypes, adisyon != null ? adisyon.OkcSeriNo : string.Empty, deviceCsn, group) ?? fallbackPaymentType;
                string partError;
                // A failed group does not stop the loop. Errors are joined with " | ", the method
                // returns false if any group failed, and groups already written stay in the
                // database.
                if (!TryCreateKartPaymentRecords(conn, adisyon, belge, amount, closeTime, paymentType, out partError))
                {
                    success = false;
                    error = string.IsNullOrWhiteSpace(error) ? partError : error + " | " + partError;
                }
            }

            return success;
        }

        /// <summary>
        /// Looks up a cash box by the trimmed preferred code and the company code, where a NULL
        /// company in the table matches an empty code. When no code is given or nothing matches, it
        /// uses the company's default cash box.
        /// </summary>
        private static int ResolveKasaId(SqlConnection conn, string sirketKodu, string preferredKasaKodu)
        {
            if (!string.IsNullOrWhiteSpace(preferredKasaKodu))
            {
                using (SqlCommand idCmd = new SqlCommand("SELECT TOP 1 ID FROM KasaKartlari WHERE KasaKodu=@KasaKodu AND ISNULL(SirketKodu,'')=@SirketKodu", conn))
                {
                    idCmd.Parameters.AddWithValue("@KasaKodu", preferredKasaKodu.Trim());
                    idCmd.Parameters.AddWithValue("@SirketKodu", sirketKodu ?? string.Empty);
                    object scalar = idCmd.ExecuteScalar();
                    if (scalar != null && scalar != DBNull.Value)
                    {
                        return Convert.ToInt32(scalar);
                    }
                }
            }

            return ResolveDefaultKasaId(conn, sirketKodu);
        }
    }
}
