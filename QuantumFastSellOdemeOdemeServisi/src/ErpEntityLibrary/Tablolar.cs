/*
 * Entity classes that Erp_EntitiyEntities maps to ERP tables of the same names. Most columns are
 * nullable types, so rows with NULL values can be read into them. Belgeler and Malzemeler get
 * their keys from the context's model setup, and the other classes use their Id or ID property.
 * The payment form reads YazarKasaPoslar and updates RestaurantOdemeGorevleri.
 */
using System;

namespace ErpEntityLibrary
{
    /// <summary>
    /// The form loads one row by the Id in the YazarKasaPosId setting and shows its Adi, OkcSeriNo,
    /// Ip and Port.
    /// </summary>
    public class YazarKasaPoslar
    {
        public int Id { get; set; }
        public string Adi { get; set; }
        public int? KasaKodu { get; set; }
        public string OkcSeriNo { get; set; }
        public string CihazId { get; set; }
        public string Ip { get; set; }
        public string Port { get; set; }
    }

    /// <summary>
    /// A row stays pending while neither Basarili nor Hatali is true; the form sets one of them
    /// after a device run.
    /// </summary>
    public class RestaurantOdemeGorevleri
    {
        public int Id { get; set; }
        public int? BelgeId { get; set; }
        /// <summary>
        /// The form only picks up rows whose PosId equals the active POS Id.
        /// </summary>
        public int? PosId { get; set; }
        public bool? Nakit { get; set; }
        public bool? SadeceIptal { get; set; }
        public bool? Basarili { get; set; }
        public bool? Hatali { get; set; }
        /// <summary>
        /// Read into the form's success log line after processing.
        /// </summary>
        public decimal? BasariliTutar { get; set; }
        public bool? Efatura { get; set; }
        public int? FaturaTipi { get; set; }
        public string FaturaNo { get; set; }
        public string TckVkno { get; set; }
    }

    /// <summary>
    /// BelgeId is declared as the key in OnModelCreating.
    /// </summary>
    public class Belgeler
    {
        public int BelgeId { get; set; }
        public int? Turu { get; set; }
        public string SirketKodu { get; set; }
        public int? AmbarId { get; set; }
        public decimal? GenelToplam { get; set; }
        public int? DovizTuru { get; set; }
        public decimal? DovizKuru { get; set; }
        public decimal? DovizGenelToplam { get; set; }
        public DateTime? EklemeZamani { get; set; }
    }

    public class BelgeDetaylari
    {
        public int ID { get; set; }
        public int? BelgeId { get; set; }
        public int? MalzemeId { get; set; }
        public string Aciklama { get; set; }
        public decimal? Miktar { get; set; }
        public decimal? BrmFiyati { get; set; }
        public decimal? KdvOran { get; set; }
        public decimal? GenelTutar { get; set; }
        public int? DovizTuru { get; set; }
        public decimal? DovizGenelTutar { get; set; }
    }

    /// <summary>
    /// MalzemeId is declared as the key in OnModelCreating.
    /// </summary>
    public class Malzemeler
    {
        public int MalzemeId { get; set; }
        public string Adi { get; set; }
        public string Kategorikodu { get; set; }
        public string AltKategorikodu { get; set; }
        public string GrupKodu { get; set; }
        public decimal? Kdv { get; set; }
        public decimal? FiyatS5 { get; set; }
    }

    public class BelgeParcaliTahsilatlari
    {
        public int ID { get; set; }
        public int? BelgeId { get; set; }
        public string SirketKodu { get; set; }
        public int? OdemeTipi { get; set; }
        public string OdemeTipiYazi { get; set; }
        public int? DovizTuru { get; set; }
        public string DovizTuruYazi { get; set; }
        public decimal? DovizKuru { get; set; }
        public decimal? DovizTutar { get; set; }
        public string CariKasaKodu { get; set; }
        public string CariPosKodu { get; set; }
    }

    public class MalzemeAmbarlari
    {
        public int ID { get; set; }
        public string AmbarKodu { get; set; }
    }

    public class PerakendeOdemeTipleri
    {
        public int Id { get; set; }
        public int? OdemeTipi { get; set; }
        public int? DovizTipi { get; set; }
        public string AmbarKodu { get; set; }
        public string Aciklama { get; set; }
        public string KasaKodu { get; set; }
        public string PosKodu { get; set; }
    }
}
