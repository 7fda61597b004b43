/*
 * Loads line items either from a saved document (BelgeDetaylari) or from the non-returned lines of
 * an open restaurant bill (RestaurantAdisyonDetay), and shapes each SELECT around whichever
 * optional tables and columns the database has. BuildOpenAdisyonFallbackBelge turns those items
 * into header totals: gross, discount and grand total, with the grand total split per VAT rate
 * into net and VAT. TryCreateFallbackBelge inserts a Belgeler header from those totals in a batch
 * that opens a transaction. It then passes the new id to the detail and account-movement writers
 * on the same connection, and commits only if every step succeeds; on any failure it rolls back.
 * SyncBelgeHeaderWithItems recomputes the same totals and overwrites an existing header. The
 * remaining helpers resolve the warehouse, salesperson, default account, last-used context and
 * user details, and return defaults when nothing is found.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using BranoRen;

namespace BranoRen
{
    internal static partial class Program
    {
        /// <summary>
        /// Returns one ItemRow per BelgeDetaylari row of the given document, in d.Id order; an
        /// empty list when it has no rows. The reader reads by fixed ordinals 0 to 11, so the
        /// SELECT list must keep exactly this column order.
        /// </summary>
        private static List<ItemRow> GetBelgeItems(SqlConnection conn, int belgeId)
        {
            var list = new List<ItemRow>();
            // A missing optional column is replaced by a literal ('' or NULL) rather than dropped,
            // so every later column keeps its ordinal position.
            string barkodSelect = HasColumn(conn, "BelgeDetaylari", "Barkod")
                ? "ISNULL(d.Barkod,'')"
                : "''";
            string unitSelect = HasColumn(conn, "BelgeDetaylari", "Brm")
                ? "ISNULL(d.Brm,'')"
                : "''";
            string noteSelect = HasColumn(conn, "BelgeDetaylari", "Aciklama")
                ? "ISNULL(d.Aciklama,'')"
                : "''";
            // When Isk1Tutar does not exist, ordinal 7 is always DBNull, and the discount amount
            // falls back to IskTutari below.
            string discountAmountSelect = HasColumn(conn, "BelgeDetaylari", "Isk1Tutar")
                ? "d.Isk1Tutar"
                : "NULL";
            // Only fixed literal fragments are concatenated into the SQL; the document id goes in
            // as a parameter. A line whose material has no Malzemeler row gets the name
            // 'Malzeme-<id>'.
            string query = @"
SELECT
    ISNULL(d.MalzemeId,0),
    ISNULL(m.Adi, CONCAT('Malzeme-', CAST(ISNULL(d.MalzemeId,0) AS NVARCHAR(20)))) AS Name,
    ISNULL(d.BrmFiyati,0),
    ISNULL(d.KdvOran,0),
    ISNULL(d.Miktar,0),
    d.Isk1,
    d.IskTutari,
    " + discountAmountSelect + @",
    ISNULL(d.GenelTutar,0),
    " + barkodSelect + @",
    " + unitSelect + @",
    " + noteSelect + @"
FROM BelgeDetaylari d
LEFT JOIN Malzemeler m ON m.MalzemeId = d.MalzemeId
WHERE d.BelgeId=@BelgeId
ORDER BY d.Id";
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@BelgeId", belgeId);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // DiscountAmount prefers Isk1Tutar (ordinal 7) when it is present and
                        // positive; otherwise it takes IskTutari (ordinal 6), or null. Example:
                        // Isk1Tutar 0 and IskTutari 5 gives 5. Ordinals 9 to 11 are already
                        // coalesced to '' in SQL.
                        list.Add(new ItemRow
                        {
                            MalzemeId = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0)),
                            Name = Convert.ToString(r.GetValue(1) ?? string.Empty),
                            UnitPriceKdvHaric = r.IsDBNull(2) ? 0m : Convert.ToDecimal(r.GetValue(2)),
                            Vat = r.IsDBNull(3) ? 0m : Convert.ToDecimal(r.GetValue(3)),
                            Quantity = r.IsDBNull(4) ? 0m : Convert.ToDecimal(r.GetValue(4)),
                            DiscountRate = r.IsDBNull(5) ? (decimal?)null : Convert.ToDecimal(r.GetValue(5)),
                            DiscountAmount = r.IsDBNull(7) || Convert.ToDecimal(r.GetValue(7)) <= 0 ? (r.IsDBNull(6) ? (decimal?)null : Convert.ToDecimal(r.GetValue(6))) : Convert.ToDecimal(r.GetValue(7)),
                            LineTotal = r.IsDBNull(8) ? 0m : Convert.ToDecimal(r.GetValue(8)),
                            Barcode = Convert.ToString(r.GetValue(9) ?? string.Empty),
                            Unit = Convert.ToString(r.GetValue(10) ?? string.Empty),
                            Note = Convert.ToString(r.GetValue(11) ?? string.Empty)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the lines of an open bill, skipping returned ones (IadeEdildi non-zero), with a
        /// computed discount when none is stored. The barcode comes from MalzemeBarkodlari when
        /// that table has the needed columns, and otherwise from the material's EticaretBarkod1.
        /// </summary>
        private static List<ItemRow> GetOpenAdisyonItems(SqlConnection conn, int adisyonId)
        {
            var list = new List<ItemRow>();
            // Each schema probe is separate, so the barcode subquery is built only from columns
            // that really exist.
            bool hasBarkodTable = HasTable(conn, "MalzemeBarkodlari");
            bool hasBarkodColumn = hasBarkodTable && HasColumn(conn, "MalzemeBarkodlari", "Barkod");
            bool hasBarkodMalzemeId = hasBarkodTable && HasColumn(conn, "MalzemeBarkodlari", "MalzemeId");
            bool hasBarkodSira = hasBarkodTable && HasColumn(conn, "MalzemeBarkodlari", "BirimSira");
            bool hasBarkodId = hasBarkodTable && HasColumn(conn, "MalzemeBarkodlari", "ID");
            bool hasEticaretBarkod = HasColumn(conn, "Malzemeler", "EticaretBarkod1");
            string unitSelect = HasColumn(conn, "Malzemeler", "Brm1")
                ? "ISNULL(m.Brm1,'')"
                : "''";
            string barkodSelect = hasEticaretBarkod
                ? "ISNULL(m.EticaretBarkod1,'')"
                : "''";
            string barkodJoinSelect = barkodSelect;
            string barkodApply = string.Empty;

            // The per-material barcode lookup needs both the Barkod and MalzemeId columns; without
            // them the plain e-commerce barcode expression is used.
            if (hasBarkodColumn && hasBarkodMalzemeId)
            {
                // Rows with a null BirimSira sort last (999999), and ID breaks ties, giving for
                // example "ISNULL(b.BirimSira, 999999), b.ID". With neither column the order is
                // the constant 0, and TOP 1 may return any matching row.
                string barkodOrder = hasBarkodSira ? "ISNULL(b.BirimSira, 999999)" : "0";
                if (hasBarkodId)
                {
                    barkodOrder += ", b.ID";
                }
                barkodApply = @"
OUTER APPLY
(
    SELECT TOP 1 ISNULL(b.Barkod,'') AS Barkod
    FROM MalzemeBarkodlari b
    WHERE b.MalzemeId = d.MalzemeId
    ORDER BY " + barkodOrder + @"
) mb";
                // NULLIF turns an empty table barcode into NULL, so ISNULL falls through to the
                // e-commerce barcode or ''.
                barkodJoinSelect = "ISNULL(NULLIF(mb.Barkod,''), " + barkodSelect + ")";
            }

            // Ordinal map for the reader below: 0 id, 1 name, 2 price, 3 VAT, 4 quantity, 5
            // discount rate, 6 discount amount, 7 Genel (line total), 8 Net, 9 unit, 10 barcode.
            string q = @"
SELECT
    ISNULL(d.MalzemeId,0) AS MalzemeId,
    ISNULL(m.Adi,'Malzeme') AS Name,
    ISNULL(d.Fiyat,0) AS UnitPriceKdvHaric,
    ISNULL(d.KdvOran,0) AS Vat,
    ISNULL(d.Miktar,0) AS Quantity,
    d.IndirimOran,
    d.IndirimTutar,
    d.Genel,
    d.Net,
    " + unitSelect + @" AS Unit,
    " + barkodJoinSelect + @" AS Barcode
FROM RestaurantAdisyonDetay d
LEFT JOIN Malzemeler m ON m.MalzemeId = d.MalzemeId
" + barkodApply + @"
WHERE d.AdisyonId=@AdisyonId
  AND ISNULL(d.IadeEdildi,0)=0
ORDER BY d.Id";

            using (var cmd = new SqlCommand(q, conn))
            {
                cmd.Parameters.AddWithValue("@AdisyonId", adisyonId);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        decimal unitPrice = r.IsDBNull(2) ? 0m : Convert.ToDecimal(r.GetValue(2));
                        decimal vat = r.IsDBNull(3) ? 0m : Convert.ToDecimal(r.GetValue(3));
                        decimal quantity = r.IsDBNull(4) ? 0m : Convert.ToDecimal(r.GetValue(4));
                        decimal? discountRate = r.IsDBNull(5) ? (decimal?)null : Convert.ToDecimal(r.GetValue(5));
                        decimal? discountAmount = r.IsDBNull(6) ? (decimal?)null : Convert.ToDecimal(r.GetValue(6));
                        decimal lineTotal = r.IsDBNull(7) ? 0m : Convert.ToDecimal(r.GetValue(7));
                        decimal lineNet = r.IsDBNull(8) ? 0m : Convert.ToDecimal(r.GetValue(8));
                        // Gross is recomputed from price, quantity and VAT rate, rounded to 2
                        // places with midpoints away from zero.
                        decimal hesaplananBrut = Math.Round(unitPrice * quantity * (1m + (vat / 100m)), 2, MidpointRounding.AwayFromZero);
                        // A discount is inferred only when none is stored and the recomputed gross
                        // exceeds a non-negative line total. Example: price 100, quantity 2, VAT
                        // 10 gives 220.00; with Genel 200 the discount becomes 20.00.
                        if ((!discountAmount.HasValue || discountAmount.Value <= 0m) &&
                            hesaplananBrut > lineTotal &&
                            lineTotal >= 0m)
                        {
                            discountAmount = Math.Round(hesaplananBrut - lineTotal, 2, MidpointRounding.AwayFromZero);
                        }

                        // Unit is read from ordinal 9 and Barcode from ordinal 10, matching the
                        // SELECT order above. Notes are not read for open bills.
                        list.Add(new ItemRow
                        {
                            MalzemeId = r.GetInt32(0),
                            Name = r.IsDBNull(1) ? "Malzeme" : Convert.ToString(r.GetValue(1)),
                            UnitPriceKdvHaric = unitPrice,
                            Vat = vat,
                            Quantity = quantity,
                            DiscountRate = discountRate,
                            DiscountAmount = discountAmount,
                            Barcode = r.IsDBNull(10) ? string.Empty : Convert.ToString(r.GetValue(10)),
                            Unit = r.IsDBNull(9) ? string.Empty : Convert.ToString(r.GetValue(9)),
                            Note = string.Empty,
                            LineTotal = lineTotal,
                            LineNet = lineNet
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Builds an unsaved header from items without touching the database. Each line's gross
        /// includes VAT; its discount is deducted, and the remaining VAT-inclusive amount is
        /// grouped by VAT rate. Each group is then split into net and VAT. Example: a group at 20%
        /// holding 120.00 gives net 100.00 and VAT 20.00.
        /// </summary>
        private static BelgeRow BuildOpenAdisyonFallbackBelge(AdisyonRow adisyon, List<ItemRow> items)
        {
            decimal gross = 0m;
            decimal disc = 0m;
            decimal gen = 0m;
            // Keyed by the effective VAT rate (negative rates count as 0); NetBase collects the
            // VAT-inclusive amount after discount.
            var vatGroups = new Dictionary<decimal, (decimal GrossSum, decimal DiscSum, decimal NetBase)>();

            foreach (ItemRow item in items)
            {
                // Null items and lines with zero or negative quantity add nothing to any total.
                if (item == null || item.Quantity <= 0m)
                {
                    continue;
                }

                decimal vatRate = item.Vat < 0m ? 0m : item.Vat;
                decimal unitPrice = item.UnitPriceKdvHaric;
                decimal quantity = item.Quantity;

                decimal lineGross = Math.Round(unitPrice * quantity * (1m + (vatRate / 100m)), 2, MidpointRounding.AwayFromZero);
                gross += lineGross;

                decimal lineDisc = 0m;
                // A stored positive amount takes precedence over a rate, matching the order used
                // when items are read.
                if (item.DiscountAmount.HasValue && item.DiscountAmount.Value > 0m)
                {
                    lineDisc = item.DiscountAmount.Value;
                }
                else if (item.DiscountRate.HasValue && item.DiscountRate.Value > 0m)
                {
                    // The rate is a percentage of the VAT-inclusive line gross. Example: gross
                    // 50.00 at 10% gives 5.00.
                    lineDisc = Math.Round(lineGross * (item.DiscountRate.Value / 100m), 2, MidpointRounding.AwayFromZero);
                }

                // Capping means a discount never exceeds the line gross. Example: gross 30.00 with
                // a stored discount of 45.00 counts as 30.00.
                if (lineDisc > lineGross)
                {
                    lineDisc = lineGross;
                }

                disc += lineDisc;

                decimal lineNet = lineGross - lineDisc;
                gen += lineNet;

                if (!vatGroups.ContainsKey(vatRate))
                {
                    vatGroups[vatRate] = (0m, 0m, 0m);
                }

                var group = vatGroups[vatRate];
                vatGroups[vatRate] = (group.GrossSum, group.DiscSum, group.NetBase + lineNet);
            }

            decimal net = 0m;
            decimal kdv = 0m;
            // Dictionary order does not matter here because the groups are only summed.
            foreach (var kv in vatGroups)
            {
                decimal vatRate = kv.Key;
                decimal netBase = kv.Value.NetBase;
                decimal groupNet;
                decimal groupKdv;

                if (vatRate > 0m)
                {
                    // Net is taken out of the VAT-inclusive base and VAT is the exact remainder,
                    // so each group's net plus VAT equals its base. Example: 10.01 at 8% gives
                    // 10.01 / 1.08 = 9.2685, rounded to 9.27, with VAT 0.74.
                    groupNet = Math.Round(netBase / (1m + (vatRate / 100m)), 2, MidpointRounding.AwayFromZero);
                    groupKdv = netBase - groupNet;
                }
                else
                {
                    groupNet = netBase;
                    groupKdv = 0m;
                }

                net += groupNet;
                kdv += groupKdv;
            }

            // Any difference between the grand total and net plus VAT is added to VAT, so the
            // header keeps GenelToplam = Net + Kdv.
            decimal netDrift = gen - (net + kdv);
            kdv += netDrift;

            // A null bill or a non-positive id yields BelgeId 1 and No "0".
            int belgeId = adisyon?.Id > 0 ? adisyon.Id : 1;

            return new BelgeRow
            {
                BelgeId = belgeId,
                No = adisyon?.Id > 0 ? adisyon.Id.ToString() : "0",
                Tarih = DateTime.Now,
                Aciklama = string.Empty,
                Turu = 7,
                CariId = 0,
                EAdisyon = false,
                BolumKodu = adisyon?.BolumKodu ?? string.Empty,
                SirketKodu = adisyon?.SirketKodu ?? string.Empty,
                PlasiyerId = adisyon?.AdisyonAcanKullaniciId ?? 0,
                Brut = Math.Round(gross, 2, MidpointRounding.AwayFromZero),
                Isk = Math.Round(disc, 2, MidpointRounding.AwayFromZero),
                GenelToplam = Math.Round(gen, 2, MidpointRounding.AwayFromZero),
                Net = Math.Round(net, 2, MidpointRounding.AwayFromZero),
                Kdv = Math.Round(kdv, 2, MidpointRounding.AwayFromZero),
            };
        }

        /// <summary>
        /// Returns true only after the header, its details and its account movement are all written
        /// and committed. On false, error holds the message and the transaction has been rolled
        /// back. createdBelgeId may still hold an inserted id even when a later step failed.
        /// </summary>
        private static bool TryCreateFallbackBelge(
            SqlConnection conn,
            AdisyonRow adisyon,
            List<ItemRow> items,
            DateTime closeTime,
            out int createdBelgeId,
            out string error)
        {
            createdBelgeId = 0;
            error = string.Empty;

            try
            {
                // These checks return before any SQL runs, so nothing needs rolling back.
                if (adisyon == null || adisyon.Id <= 0)
                {
                    error = "Geçerli adisyon bulunamadı.";
                    return false;
                }
                if (items == null || items.Count == 0)
                {
                    error = "Adisyon kalemleri bulunamadı.";
                    return false;
                }

                BelgeRow belge = BuildOpenAdisyonFallbackBelge(adisyon, items);
                if (belge == null)
                {
                    error = "Belge verisi üretilemedi.";
                    return false;
                }

                belge.Aciklama = BuildPrinonoBelgeAciklama(adisyon, "Prinono bekleyen kapanis");

                string lastSirket;
                string lastBolum;
                int lastPlasiyer;
                int lastCari;
                // Values from the most recent bill-linked document fill any company, department,
                // salesperson or account that the bill does not supply.
                TryGetLastBelgeContext(conn, out lastSirket, out lastBolum, out lastPlasiyer, out lastCari);

                string sirket = !string.IsNullOrWhiteSpace(belge.SirketKodu) ? belge.SirketKodu : lastSirket;
                bool isEAdisyon = IsEAdisyonUser(conn, sirket);
                string no = belge.No;
                // The builder sets No to the bill id for any valid bill, so this branch runs here.
                // E-bill companies get a number from GetNextNumber; other companies keep the bill
                // id.
                if (string.IsNullOrWhiteSpace(no) || no == adisyon.Id.ToString())
                {
                    if (isEAdisyon)
                    {
                        no = GetNextNumber(conn, 16, 15);
                    }
                    else
                    {
                        no = adisyon.Id.ToString();
                    }
                }

                string bolum = !string.IsNullOrWhiteSpace(belge.BolumKodu) ? belge.BolumKodu : lastBolum;
                int plasiyer = ResolvePlasiyerId(conn, adisyon, lastPlasiyer, sirket);
                int configuredCariId = ResolveConfiguredDefaultCariId(conn, sirket);
                // Account priority: the header's own CariId (0 from the builder), then the
                // configured default account, then the last document's account.
                int cari = belge.CariId > 0 ? belge.CariId : (configuredCariId > 0 ? configuredCariId : lastCari);
                DateTime tarih = closeTime;
                string ozelKod = GetMasaAdi(conn, adisyon.MasaId);

                // The builder fills every total, so the ?? fallbacks apply only when a total is
                // null. Each fallback derives the missing figure from the others.
                decimal gross = Math.Round(belge.Brut ?? belge.GenelToplam ?? 0m, 2, MidpointRounding.AwayFromZero);
                int ambarId = ResolveDefaultAmbarId(conn, sirket, adisyon != null ? adisyon.MasaId : 0);
                decimal gen = Math.Round(belge.GenelToplam ?? gross, 2, MidpointRounding.AwayFromZero);
                decimal disc = Math.Round(belge.Isk ?? Math.Max(0m, gross - gen), 2, MidpointRounding.AwayFromZero);
                decimal net = Math.Round(belge.Net ?? (gen - (belge.Kdv ?? 0m)), 2, MidpointRounding.AwayFromZero);
                decimal kdv = Math.Round(belge.Kdv ?? (gen - net), 2, MidpointRounding.AwayFromZero);
                // The grand total is clamped only after disc, net and kdv are computed, so those
                // still reflect any negative value.
                if (gen < 0m) gen = 0m;

                bool hasBelgeNoColumn = HasColumn(conn, "Belgeler", "BelgeNo");
                string belgeNoRef = GetBelgeNoReference(adisyon);
                // BEGIN TRANSACTION runs in this batch and stays open on the connection after the
                // command returns. Every later step, and the commit or rollback, must use this
                // same conn. SCOPE_IDENTITY returns the id of this insert.
                string insertQ = @"
BEGIN TRANSACTION;
INSERT INTO Belgeler
(
    No, Turu, Tarih, Vade, Aciklama, SirketKodu, BolumKodu, PlasiyerId, CariId,
    Brut, Net, Kdv, Isk, GenelIskTutar1, GenelToplam, Masraf, DovizTuru, DovizKuru, DovizGenelToplam,
    Durumu, EAdisyon, GibeGonderildi, AdisyonId, EklemeZamani, EkleyenKullaniciAdiSoyadi, EkleyenKullaniciId,
    Ozelkod, PerakendeDurumu, AmbarId" + (hasBelgeNoColumn ? ", BelgeNo" : string.Empty) + @"
)
VALUES
(
    @No, 7, @Tarih, @Vade, @Aciklama, @SirketKodu, @BolumKodu, @PlasiyerId, @CariId,
    @Brut, @Net, @Kdv, @Isk, @GenelIskTutar1, @GenelToplam, 0, 1, 1, @DovizGenelToplam,
    0, @EAdisyon, 0, @AdisyonId, @EklemeZamani, @EkleyenKullaniciAdiSoyadi, 0,
    @Ozelkod, 1, @AmbarId" + (hasBelgeNoColumn ? ", @BelgeNo" : string.Empty) + @"
);
SELECT CAST(SCOPE_IDENTITY() AS INT);";

                using (var cmd = new SqlCommand(insertQ, conn))
                {
                    cmd.Parameters.AddWithValue("@No", no);
                    cmd.Parameters.AddWithValue("@Tarih", tarih);
                    cmd.Parameters.AddWithValue("@Vade", tarih);
                    cmd.Parameters.AddWithValue("@Aciklama", belge.Aciklama ?? string.Empty);
                    cmd.Parameters.AddWithValue("@SirketKodu", sirket ?? string.Empty);
                    cmd.Parameters.AddWithValue("@BolumKodu", bolum ?? string.Empty);
                    cmd.Parameters.AddWithValue("@PlasiyerId", plasiyer);
                    cmd.Parameters.AddWithValue("@CariId", cari);
                    cmd.Parameters.AddWithValue("@Brut", gross);
                    cmd.Parameters.AddWithValue("@Net", net);
                    cmd.Parameters.AddWithValue("@Kdv", kdv);
                    cmd.Parameters.AddWithValue("@Isk", disc);
                    cmd.Parameters.AddWithValue("@GenelIskTutar1", disc);
                    cmd.Parameters.AddWithValue("@GenelToplam", gen);
                    cmd.Parameters.AddWithValue("@DovizGenelToplam", gen);
                    cmd.Parameters.AddWithValue("@EAdisyon", isEAdisyon ? 1 : 0);
                    cmd.Parameters.AddWithValue("@AdisyonId", adisyon.Id);
                    cmd.Parameters.AddWithValue("@EklemeZamani", closeTime);
                    cmd.Parameters.AddWithValue("@EkleyenKullaniciAdiSoyadi", "Prinono Otonom");
                    cmd.Parameters.AddWithValue("@Ozelkod", ozelKod ?? string.Empty);
                    cmd.Parameters.AddWithValue("@AmbarId", ambarId);
                    if (hasBelgeNoColumn)
                    {
                        cmd.Parameters.AddWithValue("@BelgeNo", belgeNoRef);
                    }

                    // Running the batch as a scalar returns the single value from the final
                    // SELECT.
                    object scalar = cmd.ExecuteScalar();
                    createdBelgeId = scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar);
                }

                // Without an id the detail rows could not be linked, so the open transaction is
                // undone.
                if (createdBelgeId <= 0)
                {
                    error = "Belge insert sonrası BelgeId alınamadı.";
                    RollbackFallbackBelge(conn);
                    return false;
                }
                // Re-reading the stored header lets the next steps see database-side values; the
                // computed header is kept if GetBelge returns null.
                belge = GetBelge(conn, createdBelgeId) ?? belge;

                string detayError;
                // Runs inside the still-open transaction; its failure message becomes this
                // method's error.
                if (!TryInsertFallbackBelgeDetaylari(conn, createdBelgeId, belge, items, closeTime, adisyon.Id, out detayError))
                {
                    error = detayError;
                    RollbackFallbackBelge(conn);
                    return false;
                }

                string carihareketError;
                if (!TryInsertFallbackBelgeCariHareket(conn, createdBelgeId, belge, adisyon.Id, closeTime, out carihareketError))
                {
                    error = carihareketError;
                    RollbackFallbackBelge(conn);
                    return false;
                }

                // The commit runs only once the header, details and account movement have all
                // succeeded.
                using (var commit = new SqlCommand("COMMIT TRANSACTION", conn))
                {
                    commit.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from a helper, rolls back whatever was written in
                // this transaction.
                error = ex.Message;
                RollbackFallbackBelge(conn);
                return false;
            }
        }

        // Belge başlığı, detayları ve cari hareketi birlikte yazılır; biri olmazsa hiçbiri kalmaz.
        private static void RollbackFallbackBelge(SqlConnection conn)
        {
            // Errors are swallowed so that a failed rollback does not replace the caller's
            // original error message.
            try
            {
                // The @@TRANCOUNT check avoids an error when no transaction is open, for example
                // when a failure happened before BEGIN ran.
                using (var cmd = new SqlCommand("IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION", conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overwrites only the totals and the description of an existing header, using the same
        /// calculation as the fallback builder. It does nothing on a null connection, a
        /// non-positive id, an empty item list or any error, and reports nothing.
        /// </summary>
        private static void SyncBelgeHeaderWithItems(SqlConnection conn, int belgeId, AdisyonRow adisyon, List<ItemRow> items)
        {
            try
            {
                if (conn == null || belgeId <= 0 || items == null || items.Count == 0)
                {
                    return;
                }

                BelgeRow calc = BuildOpenAdisyonFallbackBelge(adisyon, items);
                if (calc == null)
                {
                    return;
                }
                // Unlike creation, the description here uses the bill's closing-style text.
                calc.Aciklama = BuildPrinonoBelgeAciklama(adisyon, GetAdisyonKapanisSekliText(adisyon));

                const string q = @"
UPDATE Belgeler
SET
    Brut = @Brut,
    Net = @Net,
    Kdv = @Kdv,
    Isk = @Isk,
    GenelIskTutar1 = @GenelIskTutar1,
    GenelToplam = @GenelToplam,
    DovizGenelToplam = @DovizGenelToplam,
    Aciklama = @Aciklama
WHERE BelgeId = @BelgeId";
                using (var cmd = new SqlCommand(q, conn))
                {
                    cmd.Parameters.AddWithValue("@BelgeId", belgeId);
                    cmd.Parameters.AddWithValue("@Brut", Math.Round(calc.Brut ?? 0m, 2, MidpointRounding.AwayFromZero));
                    cmd.Parameters.AddWithValue("@Net", Math.Round(calc.Net ?? 0m, 2, MidpointRounding.AwayFromZero));
                    cmd.Parameters.AddWithValue("@Kdv", Math.Round(calc.Kdv ?? 0m, 2, MidpointRounding.AwayFromZero));
                    cmd.Parameters.AddWithValue("@Isk", Math.Round(calc.Isk ?? 0m, 2, MidpointRounding.AwayFromZero));
                    cmd.Parameters.AddWithValue("@GenelIskTutar1", Math.Round(calc.Isk ?? 0m, 2, MidpointRounding.AwayFromZero));
                    cmd.Parameters.AddWithValue("@GenelToplam", Math.Round(calc.GenelToplam ?? 0m, 2, MidpointRounding.AwayFromZero));
                    cmd.Parameters.AddWithValue("@DovizGenelToplam", Math.Round(calc.GenelToplam ?? 0m, 2, MidpointRounding.AwayFromZero));
                    cmd.Parameters.AddWithValue("@Aciklama", calc.Aciklama ?? string.Empty);
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matches on company and preferred warehouse code. Failing that, it takes the company's
        /// warehouse whose code is '0', or else its lowest ID. Failing both, it returns 1. Null
        /// codes compare as ''.
        /// </summary>
        private static int ResolveDefaultAmbarId(SqlConnection conn, string sirketKodu, int masaId = 0)
        {
            string ambarKodu = GetPreferredAmbarKodu(conn, sirketKodu, masaId);
            const string q = @"
SELECT TOP 1 ID
FROM MalzemeAmbarlari
WHERE ISNULL(SirketKodu,'')=@SirketKodu AND ISNULL(AmbarKodu,'')=@AmbarKodu";
            using (var cmd = new SqlCommand(q, conn))
            {
                cmd.Parameters.AddWithValue("@SirketKodu", sirketKodu ?? string.Empty);
                cmd.Parameters.AddWithValue("@AmbarKodu", ambarKodu ?? string.Empty);
                object scalar = cmd.ExecuteScalar();
                if (scalar != null && scalar != DBNull.Value)
                {
                    return Convert.ToInt32(scalar);
                }
            }

            // The CASE sorts the code-'0' warehouse first; ID then picks among the rest.
            const string fallbackQ = @"
SELECT TOP 1 ID
FROM MalzemeAmbarlari
WHERE ISNULL(SirketKodu,'')=@SirketKodu
ORDER BY CASE WHEN ISNULL(AmbarKodu,'')='0' THEN 0 ELSE 1 END, ID";
            using (var cmd = new SqlCommand(fallbackQ, conn))
            {
                cmd.Parameters.AddWithValue("@SirketKodu", sirketKodu ?? string.Empty);
                object scalar = cmd.ExecuteScalar();
                if (scalar != null && scalar != DBNull.Value)
                {
                    return Convert.ToInt32(scalar);
                }
            }

            return 1;
        }

        /// <summary>
        /// Outputs stay empty or 0 when no document matches or the query fails.
        /// </summary>
        private static void TryGetLastBelgeContext(SqlConnection conn, out string sirketKodu, out string bolumKodu, out int plasiyerId, out int cariId)
        {
            sirketKodu = string.Empty;
            bolumKodu = string.Empty;
            plasiyerId = 0;
            cariId = 0;

            try
            {
                // Only documents of type 7 linked to a bill count; the highest BelgeId is the most
                // recent.
                const string q = @"
SELECT TOP 1 ISNULL(SirketKodu,''), ISNULL(BolumKodu,''), ISNULL(PlasiyerId,0), ISNULL(CariId,0)
FROM Belgeler
WHERE ISNULL(Turu,0)=7
  AND ISNULL(AdisyonId,0) > 0
ORDER BY BelgeId DESC";
                using (var cmd = new SqlCommand(q, conn))
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                    {
                        return;
                    }

                    sirketKodu = Convert.ToString(r.GetValue(0) ?? string.Empty);
                    bolumKodu = Convert.ToString(r.GetValue(1) ?? string.Empty);
                    plasiyerId = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2));
                    cariId = r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps the bill opener to a Plasiyer row whose Kodu is the user's login name within the
        /// company, and inserts that row when it is missing. If no login name is found or the
        /// lookup fails, it returns the opener's user id itself; with no opener it returns the
        /// fallback.
        /// </summary>
        private static int ResolvePlasiyerId(SqlConnection conn, AdisyonRow adisyon, int fallbackPlasiyerId, string sirketKodu)
        {
            try
            {
                if (conn != null && adisyon != null && adisyon.AdisyonAcanKullaniciId > 0)
                {
                    string kullaniciAdi;
                    string kullaniciTamAdi;
                    GetSystemUserInfo(adisyon.AdisyonAcanKullaniciId, out kullaniciAdi, out kullaniciTamAdi);
                    if (!string.IsNullOrWhiteSpace(kullaniciAdi))
                    {
                        const string q = @"
SELECT TOP 1 PlasiyerId
FROM Plasiyer
WHERE ISNULL(SirketKodu,'')=@SirketKodu
  AND ISNULL(Kodu,'')=@Kodu";
                        using (var cmd = new SqlCommand(q, conn))
                        {
                            cmd.Parameters.AddWithValue("@SirketKodu", sirketKodu ?? string.Empty);
                            cmd.Parameters.AddWithValue("@Kodu", kullaniciAdi.Trim());
                            object scalar = cmd.ExecuteScalar();
                            if (scalar != null && scalar != DBNull.Value)
                            {
                                return Convert.ToInt32(scalar);
                            }
                        }

                        // Reached only when no salesperson matched; this query adds a row as a
                        // side effect. The full name is used as Adi, or the login name when the
                        // full name is blank.
                        const string createQ = @"
INSERT INTO Plasiyer (Kodu, Adi, SirketKodu, Aktif)
VALUES (@Kodu, @Adi, @SirketKodu, 1);
SELECT CAST(SCOPE_IDENTITY() AS INT);";
                        using (var createCmd = new SqlCommand(createQ, conn))
                        {
                            createCmd.Parameters.AddWithValue("@Kodu", kullaniciAdi.Trim());
                            createCmd.Parameters.AddWithValue("@Adi", string.IsNullOrWhiteSpace(kullaniciTamAdi) ? kullaniciAdi.Trim() : kullaniciTamAdi.Trim());
                            createCmd.Parameters.AddWithValue("@SirketKodu", sirketKodu ?? string.Empty);
                            object createScalar = createCmd.ExecuteScalar();
                            if (createScalar != null && createScalar != DBNull.Value)
                            {
                                return Convert.ToInt32(createScalar);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            if (adisyon != null && adisyon.AdisyonAcanKullaniciId > 0)
            {
                return adisyon.AdisyonAcanKullaniciId;
            }
            return fallbackPlasiyerId;
        }

        /// <summary>
        /// Returns 0 when the OnTanimliCari setting is blank, when no account matches, or on any
        /// error.
        /// </summary>
        private static int ResolveConfiguredDefaultCariId(SqlConnection conn, string sirketKodu)
        {
            try
            {
                string kod = GetConfig("OnTanimliCari", string.Empty);
                if (string.IsNullOrWhiteSpace(kod))
                {
                    return 0;
                }

                // An empty company code matches accounts of any company.
                const string q = @"
SELECT TOP 1 ISNULL(CariId,0)
FROM Cariler
WHERE Kodu=@Kodu
  AND (@SirketKodu='' OR ISNULL(SirketKodu,'')=@SirketKodu)";
                using (var cmd = new SqlCommand(q, conn))
                {
                    cmd.Parameters.AddWithValue("@Kodu", kod.Trim());
                    cmd.Parameters.AddWithValue("@SirketKodu", sirketKodu ?? string.Empty);
                    object scalar = cmd.ExecuteScalar();
                    int cariId;
                    if (scalar != null && scalar != DBNull.Value && int.TryParse(scalar.ToString(), out cariId) && cariId > 0)
                    {
                        return cariId;
                    }
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Reads the login and full name from Kullanicilar in a separate system database named in
        /// configuration, on its own short-lived connection. The outputs stay empty for a
        /// non-positive id, missing settings, no row, or any error.
        /// </summary>
        private static void GetSystemUserInfo(int kullaniciId, out string kullaniciAdi, out string kullaniciTamAdi)
        {
            kullaniciAdi = string.Empty;
            kullaniciTamAdi = string.Empty;
            if (kullaniciId <= 0)
            {
                return;
            }

            try
            {
                string dbSistem = GetConfig("SqlDatabaseSistem", string.Empty);
                string server = GetConfig("SqlAdi", string.Empty);
                string user = GetConfig("SqlUser", string.Empty);
                string pass = GetConfig("SqlUserPass", string.Empty);
                if (string.IsNullOrWhiteSpace(dbSistem) || string.IsNullOrWhiteSpace(server))
                {
                    return;
                }

                var csb = new SqlConnectionStringBuilder
                {
                    DataSource = server,
                    InitialCatalog = dbSistem,
                    MultipleActiveResultSets = true
                };
                // SQL authentication is used only when a user name is configured; otherwise
                // Windows integrated security is used.
                if (!string.IsNullOrWhiteSpace(user))
                {
                    csb.UserID = user;
                    csb.Password = pass ?? string.Empty;
                    csb.IntegratedSecurity = false;
                }
                else
                {
                    csb.IntegratedSecurity = true;
                }

                using (var conn = new SqlConnection(csb.ConnectionString))
                {
                    conn.Open();
                    const string q = "SELECT TOP 1 ISNULL(KullaniciAdi,''), ISNULL(AdiSoyadi,'') FROM Kullanicilar WHERE ID=@ID";
                    using (var cmd = new SqlCommand(q, conn))
                    {
                        cmd.Parameters.AddWithValue("@ID", kullaniciId);
                        using (var r = cmd.ExecuteReader())
                        {
                            if (r.Read())
                            {
                                kullaniciAdi = Convert.ToString(r.GetValue(0) ?? string.Empty);
                                kullaniciTamAdi = Convert.ToString(r.GetValue(1) ?? string.Empty);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
