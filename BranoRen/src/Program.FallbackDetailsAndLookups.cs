/*
 * Writes fallback sales-document detail and account-movement rows, and reads lookup values from a
 * SQL Server database over a connection the caller supplies. The detail writer replaces a
 * document's BelgeDetaylari rows. It builds one row per item, preferring prices, VAT and discounts
 * from matching RestaurantAdisyonDetay rows loaded by GetAdisyonDetayRows, and it picks a
 * warehouse code through GetPreferredAmbarKodu. The account-movement writer adds a CariHareketleri
 * row only when none exists yet for the document. The other helpers resolve warehouse codes, table
 * names and groups, tax identity from config or the Sirketler/Cariler tables, and BranoRenState
 * rows for open or recently closed tickets.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;

namespace BranoRen
{
    internal static partial class Program
    {
        /// <summary>
        /// Returns true without writing anything when belgeId is not positive, belge is null or the
        /// item list is null or empty. Otherwise it returns false only when an exception is thrown,
        /// with the message in error.
        /// </summary>
        private static bool TryInsertFallbackBelgeDetaylari(
            SqlConnection conn,
            int belgeId,
            BelgeRow belge,
            List<ItemRow> items,
            DateTime closeTime,
            int adisyonId,
            out string error)
        {
            // Set first so that every true return carries an empty error string.
            error = string.Empty;

            try
            {
                // A missing document or an empty item list counts as nothing to do, not as a
                // failure.
                if (belgeId <= 0 || belge == null || items == null || items.Count == 0)
                {
                    return true;
                }

                // All existing detail rows of the document are deleted before inserting, so a
                // repeated call replaces the lines instead of adding a second set.
                using (var del = new SqlCommand("DELETE FROM BelgeDetaylari WHERE BelgeId=@BelgeId", conn))
                {
                    del.Parameters.AddWithValue("@BelgeId", belgeId);
                    del.ExecuteNonQuery();
                }

                // Each optional column is probed on the live schema so that one INSERT statement
                // fits databases that lack some of these columns.
                bool hasBarcode = HasColumn(conn, "BelgeDetaylari", "Barkod");
                bool hasBrm = HasColumn(conn, "BelgeDetaylari", "Brm");
                bool hasAciklama = HasColumn(conn, "BelgeDetaylari", "Aciklama");
                bool hasAmbarKodu = HasColumn(conn, "BelgeDetaylari", "AmbarKodu");
                bool hasAnaMiktari = HasColumn(conn, "BelgeDetaylari", "AnaMiktari");
                bool hasBrmCarpani = HasColumn(conn, "BelgeDetaylari", "BrmCarpani");
                bool hasBrmSira = HasColumn(conn, "BelgeDetaylari", "BrmSira");
                bool hasAmbarFisAltSatiri = HasColumn(conn, "BelgeDetaylari", "AmbarFisAltSatiri");
                bool hasDovizKuru = HasColumn(conn, "BelgeDetaylari", "DovizKuru");
                bool hasDovizBirimFiyat = HasColumn(conn, "BelgeDetaylari", "DovizBirimFiyat");
                bool hasDovizGenelTutar = HasColumn(conn, "BelgeDetaylari", "DovizGenelTutar");

                // The column list and the parameter list are grown in step, so the nth extra
                // column always pairs with the nth extra parameter. Brm is fed from the @Birim
                // parameter. Example: if only Barkod and AmbarKodu exist, the lists become ",
                // Barkod, AmbarKodu" and ", @Barkod, @AmbarKodu".
                string extraColumns = string.Empty;
                string extraParams = string.Empty;
                if (hasBarcode) { extraColumns += ", Barkod"; extraParams += ", @Barkod"; }
                if (hasBrm) { extraColumns += ", Brm"; extraParams += ", @Birim"; }
                if (hasAciklama) { extraColumns += ", Aciklama"; extraParams += ", @Aciklama"; }
                if (hasAmbarKodu) { extraColumns += ", AmbarKodu"; extraParams += ", @AmbarKodu"; }
                if (hasAnaMiktari) { extraColumns += ", AnaMiktari"; extraParams += ", @AnaMiktari"; }
                if (hasBrmCarpani) { extraColumns += ", BrmCarpani"; extraParams += ", @BrmCarpani"; }
                if (hasBrmSira) { extraColumns += ", BrmSira"; extraParams += ", @BrmSira"; }
                if (hasAmbarFisAltSatiri) { extraColumns += ", AmbarFisAltSatiri"; extraParams += ", @AmbarFisAltSatiri"; }
                if (hasDovizKuru) { extraColumns += ", DovizKuru"; extraParams += ", @DovizKuru"; }
                if (hasDovizBirimFiyat) { extraColumns += ", DovizBirimFiyat"; extraParams += ", @DovizBirimFiyat"; }
                if (hasDovizGenelTutar) { extraColumns += ", DovizGenelTutar"; extraParams += ", @DovizGenelTutar"; }

                // Loaded once for the whole item loop, whose Used flags keep one detail row from
                // matching two items. With adisyonId 0 the list is empty, so every item falls back
                // to its own values.
                var adisyonDetayRows = GetAdisyonDetayRows(conn, adisyonId);
                // With an adisyon, the table's warehouse is tried first through its MasaId.
                // Without one, masaId defaults to 0, so the config override or the company default
                // decides.
                var belgeAmbarKodu = adisyonId > 0
                    ? GetPreferredAmbarKodu(conn, belge.SirketKodu, GetAdisyonMasaId(conn, adisyonId))
                    : GetPreferredAmbarKodu(conn, belge.SirketKodu);

                // The statement text is built once. Each item then gets its own command and
                // parameter set inside the loop.
                string sql = @"
INSERT INTO BelgeDetaylari
(
    BelgeId, MalzemeId, Miktar, BrmFiyati, Brut, Net, KdvOran, Kdv, GenelTutar,
    Isk1, IskTutari, Isk1Tutar, Tarih, No, Turu, SirketKodu, BolumKodu, KayitTarihi,
    GirisCikisKodu, PlasiyerId, CariHesapId, CariHesapSubeId" + extraColumns + @"
)
VALUES
(
    @BelgeId, @MalzemeId, @Miktar, @BrmFiyati, @Brut, @Net, @KdvOran, @Kdv, @GenelTutar,
    @Isk1, @IskTutari, @Isk1Tutar, @Tarih, @No, @Turu, @SirketKodu, @BolumKodu, @KayitTarihi,
    @GirisCikisKodu, @PlasiyerId, @CariHesapId, @CariHesapSubeId" + extraParams + @"
)";

                foreach (var item in items)
                {
                    // Null items and items with a zero or negative quantity are skipped and get no
                    // row.
                    if (item == null || item.Quantity <= 0)
                    {
                        continue;
                    }

                    // An exact quantity match on an unused row with the same MalzemeId is
                    // preferred, then any unused row with that MalzemeId, in the Id order of the
                    // loaded list. Example: items A×2 then A×1 against rows A×1 (Id 10) and A×2
                    // (Id 11): A×2 takes Id 11 and A×1 takes Id 10.
                    var adisyonDetayRow = adisyonDetayRows.FirstOrDefault(x => x.MalzemeId == item.MalzemeId && !x.Used && x.Miktar == item.Quantity)
                                         ?? adisyonDetayRows.FirstOrDefault(x => x.MalzemeId == item.MalzemeId && !x.Used);
                    if (adisyonDetayRow != null)
                    {
                        adisyonDetayRow.Used = true;
                    }

                    // A matched detail row overrides the item's VAT rate, price and quantity. An
                    // item's negative VAT rate is clamped to 0.
                    decimal kdvOran = adisyonDetayRow != null ? adisyonDetayRow.KdvOran : ((item.Vat < 0) ? 0 : item.Vat);
                    decimal unitPrice = adisyonDetayRow != null ? adisyonDetayRow.Fiyat : item.UnitPriceKdvHaric;
                    decimal quantity = adisyonDetayRow != null ? adisyonDetayRow.Miktar : item.Quantity;
                    // The unit price is rounded before it is multiplied, and the product is
                    // rounded again. Example: 12.345 becomes 12.35 (away from zero), and 12.35 × 3
                    // = 37.05.
                    unitPrice = Math.Round(unitPrice, 2, MidpointRounding.AwayFromZero);
                    decimal grossTutar = Math.Round(unitPrice * quantity, 2, MidpointRounding.AwayFromZero);
                    // The requested discount is treated as VAT-inclusive and capped at gross plus
                    // VAT. Example: gross 100 at 10% gives grossWithVat 110, so a discount of 150
                    // is cut to 110.
                    decimal requestedDiscount = adisyonDetayRow != null ? adisyonDetayRow.IndirimTutar : (item.DiscountAmount ?? 0m);
                    decimal grossWithVat = grossTutar * (1 + (kdvOran / 100m));
                    if (requestedDiscount > grossWithVat)
                    {
                        requestedDiscount = grossWithVat;
                    }

                    // Dividing by 1 + rate/100 turns the VAT-inclusive discount into a
                    // VAT-exclusive one. Example: 11 at 10% gives 10. With a zero rate or no
                    // discount it stays unchanged.
                    decimal discountExcludingVat = requestedDiscount;
                    if (kdvOran > 0 && requestedDiscount > 0)
                    {
                        discountExcludingVat = requestedDiscount / (1 + (kdvOran / 100m));
                    }

                    // Without a detail row, net is gross minus the VAT-exclusive discount, floored
                    // at 0. Example: 100 − 10 = 90.
                    decimal netTutar = adisyonDetayRow != null ? adisyonDetayRow.Net : Math.Max(0, grossTutar - discountExcludingVat);
                    // The detail row's Genel is used only when it is positive, otherwise the
                    // item's LineTotal. If the result is still zero or negative, the line total
                    // falls back to net.
                    decimal lineTotal = adisyonDetayRow != null && adisyonDetayRow.Genel > 0 ? adisyonDetayRow.Genel : item.LineTotal;
                    if (lineTotal <= 0) lineTotal = netTutar;
                    // Without a detail row, VAT is the line total minus net. When that is zero or
                    // negative but the rate is positive, it is recomputed as net × rate. Example:
                    // net 90 with line total 90 at 10% gives 0, which is recomputed to 9.
                    decimal kdvTutar = adisyonDetayRow != null ? adisyonDetayRow.KdvTutar : (lineTotal - netTutar);

                    if (kdvTutar <= 0 && kdvOran > 0)
                    {
                        kdvTutar = netTutar * (kdvOran / 100m);
                    }

                    // Rounding to two decimals happens only after all derived values are computed,
                    // so the division in the discount step keeps full precision until here.
                    requestedDiscount = Math.Round(requestedDiscount, 2, MidpointRounding.AwayFromZero);
                    discountExcludingVat = Math.Round(discountExcludingVat, 2, MidpointRounding.AwayFromZero);
                    netTutar = Math.Round(netTutar, 2, MidpointRounding.AwayFromZero);
                    lineTotal = Math.Round(lineTotal, 2, MidpointRounding.AwayFromZero);
                    kdvTutar = Math.Round(kdvTutar, 2, MidpointRounding.AwayFromZero);
                    // A line whose total is zero or less but that carried a discount is recorded
                    // with a 100 percent ratio. Otherwise the ratio is discount ÷ unrounded
                    // grossWithVat × 100, rounded to 4 places and capped at 100. Example: 11 on
                    // 110 gives 10.0000.
                    bool freeLine = lineTotal <= 0 && requestedDiscount > 0;
                    decimal discountRatio = 0;
                    if (freeLine)
                    {
                        discountRatio = 100m;
                    }
                    else if (grossWithVat > 0 && requestedDiscount > 0)
                    {
                        discountRatio = Math.Round((requestedDiscount / grossWithVat) * 100m, 4, MidpointRounding.AwayFromZero);
                        if (discountRatio > 100m) discountRatio = 100m;
                    }

                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@BelgeId", belgeId);
                        cmd.Parameters.AddWithValue("@MalzemeId", item.MalzemeId);
                        cmd.Parameters.AddWithValue("@Miktar", quantity);
                        cmd.Parameters.AddWithValue("@BrmFiyati", unitPrice);
                        cmd.Parameters.AddWithValue("@Brut", grossTutar);
                        cmd.Parameters.AddWithValue("@Net", netTutar);
                        cmd.Parameters.AddWithValue("@KdvOran", kdvOran);
                        cmd.Parameters.AddWithValue("@Kdv", kdvTutar);
                        cmd.Parameters.AddWithValue("@GenelTutar", lineTotal);
                        cmd.Parameters.AddWithValue("@Isk1", discountRatio);
                        cmd.Parameters.AddWithValue("@IskTutari", discountExcludingVat);
                        cmd.Parameters.AddWithValue("@Isk1Tutar", requestedDiscount);
                        // The document date and number fall back to the close time and to the
                        // adisyon id as text when the document has none.
                        cmd.Parameters.AddWithValue("@Tarih", belge.Tarih ?? closeTime);
                        cmd.Parameters.AddWithValue("@No", belge.No ?? adisyonId.ToString());
                        // Turu 7, GirisCikisKodu −1 and CariHesapSubeId 0 are written the same way
                        // for every line.
                        cmd.Parameters.AddWithValue("@Turu", 7);
                        cmd.Parameters.AddWithValue("@SirketKodu", belge.SirketKodu ?? string.Empty);
                        cmd.Parameters.AddWithValue("@BolumKodu", belge.BolumKodu ?? string.Empty);
                        cmd.Parameters.AddWithValue("@KayitTarihi", closeTime);
                        cmd.Parameters.AddWithValue("@GirisCikisKodu", -1);
                        cmd.Parameters.AddWithValue("@PlasiyerId", belge.PlasiyerId);
                        cmd.Parameters.AddWithValue("@CariHesapId", belge.CariId);
                        cmd.Parameters.AddWithValue("@CariHesapSubeId", 0);
                        if (hasBarcode) cmd.Parameters.AddWithValue("@Barkod", item.Barcode ?? string.Empty);
                        if (hasBrm) cmd.Parameters.AddWithValue("@Birim", item.Unit ?? string.Empty);
                        // The description comes from the matched row's OzellikAciklama, otherwise
                        // from the item's note, and is empty when both are null.
                        if (hasAciklama) cmd.Parameters.AddWithValue("@Aciklama", (adisyonDetayRow != null ? adisyonDetayRow.OzellikAciklama : item.Note) ?? string.Empty);
                        if (hasAmbarKodu)
                        {
                            // Per-line warehouse precedence: the matched row's own non-blank
                            // AmbarKodu, then the document-level code, then "0".
                            var ambarKodu = adisyonDetayRow != null && !string.IsNullOrWhiteSpace(adisyonDetayRow.AmbarKodu)
                                ? adisyonDetayRow.AmbarKodu
                                : belgeAmbarKodu;
                            cmd.Parameters.AddWithValue("@AmbarKodu", ambarKodu ?? "0");
                        }
                        if (hasAnaMiktari) cmd.Parameters.AddWithValue("@AnaMiktari", quantity);
                        // The unit multiplier, unit order and currency rate are fixed at 1. With a
                        // rate of 1, the currency price and total repeat the local unit price and
                        // line total.
                        if (hasBrmCarpani) cmd.Parameters.AddWithValue("@BrmCarpani", 1);
                        if (hasBrmSira) cmd.Parameters.AddWithValue("@BrmSira", 1);
                        if (hasAmbarFisAltSatiri) cmd.Parameters.AddWithValue("@AmbarFisAltSatiri", false);
                        if (hasDovizKuru) cmd.Parameters.AddWithValue("@DovizKuru", 1);
                        if (hasDovizBirimFiyat) cmd.Parameters.AddWithValue("@DovizBirimFiyat", unitPrice);
                        if (hasDovizGenelTutar) cmd.Parameters.AddWithValue("@DovizGenelTutar", Math.Round(lineTotal, 2, MidpointRounding.AwayFromZero));
                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from a query or lookup stops the loop at that item and becomes a
                // false return with a prefixed message.
                error = "Belge detay kaydı hatası: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes at most one account movement per document. It returns true without writing when
        /// belgeId is not positive, belge is null, CariId is not positive or a matching movement
        /// already exists, so repeated calls do not post twice.
        /// </summary>
        private static bool TryInsertFallbackBelgeCariHareket(
            SqlConnection conn,
            int belgeId,
            BelgeRow belge,
            int adisyonId,
            DateTime closeTime,
            out string error)
        {
            error = string.Empty;

            try
            {
                if (belgeId <= 0 || belge == null || belge.CariId <= 0)
                {
                    return true;
                }

                // The existence check uses the same HareketModul 3 and Turu 27 that the insert
                // writes, counting a null Turu as 0, so it finds rows this method wrote earlier.
                using (var existsCmd = new SqlCommand(
                    @"
SELECT TOP 1 ID
FROM CariHareketleri
WHERE HareketModul=3 AND HareketBelgeId=@BelgeId AND ISNULL(Turu,0)=27", conn))
                {
                    existsCmd.Parameters.AddWithValue("@BelgeId", belgeId);
                    var existsObj = existsCmd.ExecuteScalar();
                    if (existsObj != null && existsObj != DBNull.Value)
                    {
                        return true;
                    }
                }

                // The document's grand total, 0 when null, is rounded to two decimals (123.455
                // becomes 123.46). It is written as Tutar, Borc, DovizTutar and AcikTutar, with
                // Alacak 0 and currency rate 1.
                var amount = Math.Round(belge.GenelToplam ?? 0m, 2, MidpointRounding.AwayFromZero);
                using (var cmd = new SqlCommand(
                    @"
INSERT INTO CariHareketleri
(
    Aciklama, BolumKodu, CariId, PlasiyerId, HareketBelgeId, HareketModul, SirketKodu, Turu,
    Tutar, Tarih, KayitTarihi, No, BelgeNo, GirisCikisKodu, Alacak, Borc,
    DovizTuru, DovizKuru, DovizTutar, AcikTutar, PerakendeFisId
)
VALUES
(
    @Aciklama, @BolumKodu, @CariId, @PlasiyerId, @HareketBelgeId, 3, @SirketKodu, 27,
    @Tutar, @Tarih, @KayitTarihi, @No, @BelgeNo, -1, 0, @Borc,
    1, 1, @DovizTutar, @AcikTutar, @PerakendeFisId
)", conn))
                {
                    // The description falls back to a fixed text. BelgeNo becomes "Adisyon-" plus
                    // the id, for example "Adisyon-42", and PerakendeFisId repeats belgeId.
                    cmd.Parameters.AddWithValue("@Aciklama", belge.Aciklama ?? "PrinonoHook fallback restaurant satış");
                    cmd.Parameters.AddWithValue("@BolumKodu", belge.BolumKodu ?? string.Empty);
                    cmd.Parameters.AddWithValue("@CariId", belge.CariId);
                    cmd.Parameters.AddWithValue("@PlasiyerId", belge.PlasiyerId);
                    cmd.Parameters.AddWithValue("@HareketBelgeId", belgeId);
                    cmd.Parameters.AddWithValue("@SirketKodu", belge.SirketKodu ?? string.Empty);
                    cmd.Parameters.AddWithValue("@Tutar", amount);
                    cmd.Parameters.AddWithValue("@Tarih", belge.Tarih ?? closeTime);
                    cmd.Parameters.AddWithValue("@KayitTarihi", closeTime);
                    cmd.Parameters.AddWithValue("@No", belge.No ?? adisyonId.ToString());
                    cmd.Parameters.AddWithValue("@BelgeNo", "Adisyon-" + adisyonId);
                    cmd.Parameters.AddWithValue("@Borc", amount);
                    cmd.Parameters.AddWithValue("@DovizTutar", amount);
                    cmd.Parameters.AddWithValue("@AcikTutar", amount);
                    cmd.Parameters.AddWithValue("@PerakendeFisId", belgeId);
                    cmd.ExecuteNonQuery();
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Belge cari hareket kaydı hatası: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the adisyon's detail lines that are not flagged IadeEdildi, in Id order; that
        /// order decides match precedence in the detail writer. Returns an empty list when conn is
        /// null or adisyonId is not positive. ISNULL already replaces nulls in SQL, so the IsDBNull
        /// checks are a second guard only.
        /// </summary>
        private static List<AdisyonDetailRow> GetAdisyonDetayRows(SqlConnection conn, int adisyonId)
        {
            var rows = new List<AdisyonDetailRow>();
            if (conn == null || adisyonId <= 0)
            {
                return rows;
            }

            const string sql = @"
SELECT
    Id,
    ISNULL(MalzemeId,0),
    ISNULL(Fiyat,0),
    ISNULL(Miktar,0),
    ISNULL(KdvOran,0),
    ISNULL(Net,0),
    ISNULL(KdvTutar,0),
    ISNULL(Genel,0),
    ISNULL(IndirimTutar,0),
    ISNULL(OzellikAciklama,'')
FROM RestaurantAdisyonDetay
WHERE AdisyonId=@AdisyonId
  AND ISNULL(IadeEdildi,0)=0
ORDER BY Id";

            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        rows.Add(new AdisyonDetailRow
                        {
                            Id = Convert.ToInt32(rdr.GetValue(0)),
                            MalzemeId = Convert.ToInt32(rdr.GetValue(1)),
                            Fiyat = rdr.IsDBNull(2) ? 0m : Convert.ToDecimal(rdr.GetValue(2)),
                            Miktar = rdr.IsDBNull(3) ? 0m : Convert.ToDecimal(rdr.GetValue(3)),
                            KdvOran = rdr.IsDBNull(4) ? 0m : Convert.ToDecimal(rdr.GetValue(4)),
                            Net = rdr.IsDBNull(5) ? 0m : Convert.ToDecimal(rdr.GetValue(5)),
                            KdvTutar = rdr.IsDBNull(6) ? 0m : Convert.ToDecimal(rdr.GetValue(6)),
                            Genel = rdr.IsDBNull(7) ? 0m : Convert.ToDecimal(rdr.GetValue(7)),
                            IndirimTutar = rdr.IsDBNull(8) ? 0m : Convert.ToDecimal(rdr.GetValue(8)),
                            OzellikAciklama = Convert.ToString(rdr.GetValue(9) ?? string.Empty)
                        });
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// A non-blank OndegerAmbarKodu config value is returned untrimmed. Otherwise the code is
        /// taken from the lowest-ID MalzemeAmbarlari row of the company, with a null company code
        /// matched as empty, and "0" when no row exists.
        /// </summary>
        private static string GetDefaultAmbarKodu(SqlConnection conn, string sirketKodu)
        {
            var overrideAmbarKodu = GetConfig("OndegerAmbarKodu", string.Empty);
            if (!string.IsNullOrWhiteSpace(overrideAmbarKodu))
            {
                return overrideAmbarKodu;
            }

            const string sql = @"
SELECT TOP 1 ISNULL(AmbarKodu,'0')
FROM MalzemeAmbarlari
WHERE ISNULL(SirketKodu,'')=@SirketKodu
ORDER BY ID";

            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@SirketKodu", sirketKodu ?? string.Empty);
                var value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? "0" : Convert.ToString(value);
            }
        }

        /// <summary>
        /// Precedence: the table's warehouse (trimmed), then the OndegerAmbarKodu config value
        /// (trimmed), then GetDefaultAmbarKodu, which checks the same config key again.
        /// </summary>
        private static string GetPreferredAmbarKodu(SqlConnection conn, string sirketKodu, int masaId = 0)
        {
            var masaAmbarKodu = GetMasaAmbarKodu(conn, masaId);
            if (!string.IsNullOrWhiteSpace(masaAmbarKodu))
            {
                return masaAmbarKodu.Trim();
            }

            var overrideAmbarKodu = GetConfig("OndegerAmbarKodu", string.Empty);
            if (!string.IsNullOrWhiteSpace(overrideAmbarKodu))
            {
                return overrideAmbarKodu.Trim();
            }

            return GetDefaultAmbarKodu(conn, sirketKodu);
        }

        /// <summary>
        /// Returns 0 when conn is null, the id is not positive, no adisyon row exists or MasaId is
        /// null. A 0 makes GetMasaAmbarKodu return empty.
        /// </summary>
        private static int GetAdisyonMasaId(SqlConnection conn, int adisyonId)
        {
            if (conn == null || adisyonId <= 0)
            {
                return 0;
            }

            const string sql = @"SELECT TOP 1 ISNULL(MasaId,0) FROM RestaurantAdisyonlar WHERE Id=@Id";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@Id", adisyonId);
                var value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
            }
        }

        /// <summary>
        /// Returns empty when conn is null, masaId is not positive or the table has no row, and
        /// callers treat empty as having no table-level code.
        /// </summary>
        private static string GetMasaAmbarKodu(SqlConnection conn, int masaId)
        {
            if (conn == null || masaId <= 0)
            {
                return string.Empty;
            }

            const string sql = @"SELECT TOP 1 ISNULL(AmbarKodu,'') FROM RestaurantMasalar WHERE Id=@Id";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@Id", masaId);
                var value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
            }
        }

        /// <summary>
        /// Reads the tax number and name of an account from Cariler, or from Cari when Cariler is
        /// absent. Both outputs stay null when the id is not positive, neither table exists or no
        /// row matches; otherwise they are trimmed strings, possibly empty.
        /// </summary>
        private static void GetCariTaxInfo(SqlConnection conn, int cariId, out string taxNo, out string taxTitle)
        {
            taxNo = null;
            taxTitle = null;

            if (cariId <= 0)
            {
                return;
            }

            var tableName = HasTable(conn, "Cariler") ? "Cariler" : (HasTable(conn, "Cari") ? "Cari" : string.Empty);
            if (string.IsNullOrWhiteSpace(tableName))
            {
                return;
            }

            var sql = "SELECT TOP 1 ISNULL(VergiNo,''), ISNULL(Adi,'') FROM " + tableName + " WHERE CariId=@CariId";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@CariId", cariId);
                using (var rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        taxNo = Convert.ToString(rdr.GetValue(0) ?? string.Empty).Trim();
                        taxTitle = Convert.ToString(rdr.GetValue(1) ?? string.Empty).Trim();
                    }
                }
            }
        }

        /// <summary>
        /// Each field takes the first non-blank config value (specific key, then default key) and
        /// falls back separately to the company record. Example: a configured title without a
        /// number yields the Sirketler number with the config title. The company lookup runs even
        /// when both config values are set.
        /// </summary>
        private static void GetWebhookTaxInfo(SqlConnection conn, string sirketKodu, out string taxNo, out string taxTitle)
        {
            taxNo = FirstNonEmptyConfigValue("PrinonoWebhookTaxPayerNo", "PrinonoWebhookDefaultTaxPayerNo");
            taxTitle = FirstNonEmptyConfigValue("PrinonoWebhookTaxPayerTitle", "PrinonoWebhookDefaultTaxPayerTitle");

            string fallbackTaxNo;
            string fallbackTaxTitle;
            GetSirketTaxInfo(conn, sirketKodu, out fallbackTaxNo, out fallbackTaxTitle);

            if (string.IsNullOrWhiteSpace(taxNo))
            {
                taxNo = fallbackTaxNo;
            }
            if (string.IsNullOrWhiteSpace(taxTitle))
            {
                taxTitle = fallbackTaxTitle;
            }

            // The tax number is reduced to digits by NormalizeTaxPayerNo. A blank title becomes
            // null, otherwise it is trimmed.
            taxNo = NormalizeTaxPayerNo(taxNo);
            taxTitle = string.IsNullOrWhiteSpace(taxTitle) ? null : taxTitle.Trim();
        }

        /// <summary>
        /// Looks up the given company code (trimmed), or the SirketNo config value when the code is
        /// blank. If that fails and SirketNo differs ignoring case, it retries with SirketNo.
        /// Whatever the last attempt left, null or empty strings, stays in the outputs.
        /// </summary>
        private static void GetSirketTaxInfo(SqlConnection conn, string sirketKodu, out string taxNo, out string taxTitle)
        {
            taxNo = null;
            taxTitle = null;

            if (conn == null || !HasTable(conn, "Sirketler"))
            {
                return;
            }

            var currentSirketKodu = GetConfig("SirketNo", string.Empty);
            var targetSirketKodu = string.IsNullOrWhiteSpace(sirketKodu) ? currentSirketKodu : sirketKodu.Trim();

            if (TryGetSirketTaxInfo(conn, targetSirketKodu, out taxNo, out taxTitle))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(currentSirketKodu)
                && !string.Equals(targetSirketKodu, currentSirketKodu, StringComparison.OrdinalIgnoreCase))
            {
                TryGetSirketTaxInfo(conn, currentSirketKodu, out taxNo, out taxTitle);
            }
        }

        /// <summary>
        /// Adapts to the schema: the code column is SirketKodu, else SirketNo. The tax number comes
        /// from VNo, else VergiNo, else TckNo, and the title from TicariUnvani, else Adi, with a
        /// literal '' when none exists. All column names come from fixed literals. Returns true
        /// only for a found row with at least one non-blank value.
        /// </summary>
        private static bool TryGetSirketTaxInfo(SqlConnection conn, string sirketKodu, out string taxNo, out string taxTitle)
        {
            taxNo = null;
            taxTitle = null;

            if (conn == null || string.IsNullOrWhiteSpace(sirketKodu) || !HasTable(conn, "Sirketler"))
            {
                return false;
            }

            string codeColumn = HasColumn(conn, "Sirketler", "SirketKodu")
                ? "SirketKodu"
                : HasColumn(conn, "Sirketler", "SirketNo") ? "SirketNo" : string.Empty;

            if (string.IsNullOrWhiteSpace(codeColumn))
            {
                return false;
            }

            string taxNoColumnExpr = HasColumn(conn, "Sirketler", "VNo")
                ? "ISNULL(VNo,'')"
                : HasColumn(conn, "Sirketler", "VergiNo")
                    ? "ISNULL(VergiNo,'')"
                    : HasColumn(conn, "Sirketler", "TckNo") ? "ISNULL(TckNo,'')" : "''";

            string titleColumnExpr = HasColumn(conn, "Sirketler", "TicariUnvani")
                ? "ISNULL(TicariUnvani,'')"
                : HasColumn(conn, "Sirketler", "Adi") ? "ISNULL(Adi,'')" : "''";

            var sql = "SELECT TOP 1 " + taxNoColumnExpr + ", " + titleColumnExpr + " FROM Sirketler WHERE ISNULL(" + codeColumn + ", '')=@SirketKodu";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@SirketKodu", sirketKodu.Trim());
                using (var rdr = cmd.ExecuteReader())
                {
                    // When no row matches, false is returned with both outputs still null.
                    if (!rdr.Read())
                    {
                        return false;
                    }

                    taxNo = Convert.ToString(rdr.GetValue(0) ?? string.Empty).Trim();
                    taxTitle = Convert.ToString(rdr.GetValue(1) ?? string.Empty).Trim();
                    return !string.IsNullOrWhiteSpace(taxNo) || !string.IsNullOrWhiteSpace(taxTitle);
                }
            }
        }

        /// <summary>
        /// Returns the first non-blank value among the keys, trimmed, or null when no keys are
        /// given or all are blank.
        /// </summary>
        private static string FirstNonEmptyConfigValue(params string[] keys)
        {
            if (keys == null || keys.Length == 0)
            {
                return null;
            }

            foreach (var key in keys)
            {
                var value = GetConfig(key, null);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps only digit characters, for example "TR 123-456" becomes "123456". Input with no
        /// digits is returned trimmed, and blank input becomes null. char.IsDigit also accepts
        /// non-ASCII Unicode decimal digits.
        /// </summary>
        private static string NormalizeTaxPayerNo(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
            return string.IsNullOrWhiteSpace(digits) ? value.Trim() : digits;
        }

        /// <summary>
        /// Returns empty for a non-positive id or a missing row. Unlike GetMasaGrubu, the name is
        /// not trimmed.
        /// </summary>
        private static string GetMasaAdi(SqlConnection conn, int masaId)
        {
            if (masaId <= 0)
            {
                return string.Empty;
            }

            const string sql = @"SELECT TOP 1 ISNULL(Adi,'') FROM RestaurantMasalar WHERE Id=@Id";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@Id", masaId);
                var value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? string.Empty : value.ToString();
            }
        }

        /// <summary>
        /// Returns the table's group code trimmed, or empty for a non-positive id or a missing row.
        /// </summary>
        private static string GetMasaGrubu(SqlConnection conn, int masaId)
        {
            if (masaId <= 0)
            {
                return string.Empty;
            }

            const string sql = @"SELECT TOP 1 ISNULL(GrupKodu,'') FROM RestaurantMasalar WHERE Id=@Id";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@Id", masaId);
                var value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? string.Empty : value.ToString().Trim();
            }
        }

        /// <summary>
        /// Prefers the full name of the user who opened the adisyon and falls back to the user's
        /// code. It returns empty for a null adisyon, a non-positive user id or any exception.
        /// </summary>
        private static string GetAdisyonWaiterName(AdisyonRow adisyon)
        {
            try
            {
                if (adisyon == null || adisyon.AdisyonAcanKullaniciId <= 0)
                {
                    return string.Empty;
                }

                string kodu;
                string adiSoyadi;
                GetSystemUserInfo(adisyon.AdisyonAcanKullaniciId, out kodu, out adiSoyadi);
                return string.IsNullOrWhiteSpace(adiSoyadi) ? kodu : adiSoyadi;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Loads every BranoRenState row not marked closed, with a null IsClosed counted as open. A
        /// null LastPushAt maps to DateTime.MinValue and a null AdisyonId to 0.
        /// </summary>
        private static List<StateRow> GetOpenStates(SqlConnection conn)
        {
            var list = new List<StateRow>();
            const string sql = @"SELECT
    AdisyonId,
    ISNULL(BelgeId,0),
    ISNULL(OrderNo,0),
    ISNULL(DeviceCsn,''),
    ISNULL(LastStatus,''),
    ISNULL(IsClosed,0),
    LastPushAt,
    ISNULL(LastPayloadHash,'')
FROM BranoRenState
WHERE ISNULL(IsClosed,0)=0";

            using (var cmd = new SqlCommand(sql, conn))
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    list.Add(new StateRow
                    {
                        AdisyonId = rdr.IsDBNull(0) ? 0 : Convert.ToInt32(rdr.GetValue(0)),
                        BelgeId = rdr.IsDBNull(1) ? 0 : Convert.ToInt32(rdr.GetValue(1)),
                        OrderNo = rdr.IsDBNull(2) ? 0 : Convert.ToInt32(rdr.GetValue(2)),
                        DeviceCsn = Convert.ToString(rdr.GetValue(3) ?? string.Empty),
                        LastStatus = Convert.ToString(rdr.GetValue(4) ?? string.Empty),
                        IsClosed = !rdr.IsDBNull(5) && Convert.ToBoolean(rdr.GetValue(5)),
                        LastPushAt = rdr.IsDBNull(6) ? DateTime.MinValue : Convert.ToDateTime(rdr.GetValue(6)),
                        LastPayloadHash = rdr.IsDBNull(7) ? string.Empty : Convert.ToString(rdr.GetValue(7))
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Loads closed rows whose LastPushAt falls within lookbackDays of the server's GETDATE().
        /// A value of zero or less becomes 1. Example: 3 selects rows pushed in the last 72 hours.
        /// Rows with a null LastPushAt never satisfy the comparison. Field mapping matches
        /// GetOpenStates.
        /// </summary>
        private static List<StateRow> GetRecentlyClosedStates(SqlConnection conn, int lookbackDays)
        {
            var list = new List<StateRow>();
            const string sql = @"SELECT
    AdisyonId,
    ISNULL(BelgeId,0),
    ISNULL(OrderNo,0),
    ISNULL(DeviceCsn,''),
    ISNULL(LastStatus,''),
    ISNULL(IsClosed,0),
    LastPushAt,
    ISNULL(LastPayloadHash,'')
FROM BranoRenState
WHERE ISNULL(IsClosed,0)=1
  AND LastPushAt >= DATEADD(DAY, -@LookbackDays, GETDATE())";

            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@LookbackDays", lookbackDays <= 0 ? 1 : lookbackDays);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        list.Add(new StateRow
                        {
                            AdisyonId = rdr.IsDBNull(0) ? 0 : Convert.ToInt32(rdr.GetValue(0)),
                            BelgeId = rdr.IsDBNull(1) ? 0 : Convert.ToInt32(rdr.GetValue(1)),
                            OrderNo = rdr.IsDBNull(2) ? 0 : Convert.ToInt32(rdr.GetValue(2)),
                            DeviceCsn = Convert.ToString(rdr.GetValue(3) ?? string.Empty),
                            LastStatus = Convert.ToString(rdr.GetValue(4) ?? string.Empty),
                            IsClosed = !rdr.IsDBNull(5) && Convert.ToBoolean(rdr.GetValue(5)),
                            LastPushAt = rdr.IsDBNull(6) ? DateTime.MinValue : Convert.ToDateTime(rdr.GetValue(6)),
                            LastPayloadHash = rdr.IsDBNull(7) ? string.Empty : Convert.ToString(rdr.GetValue(7))
                        });
                    }
                }
            }

            return list;
        }
    }
}
