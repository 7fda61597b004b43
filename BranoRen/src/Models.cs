/*
 * Plain data carriers with no behaviour of their own. The Row classes hold values read from the
 * restaurant and state tables named in their comments. The request classes are turned into upsert
 * bodies and hashed to detect changes, and the response classes receive the JSON the remote order
 * API returns. Helper code compares these fields to decide whether an order is pushed again,
 * whether a closed bill still needs its outputs, and how discounts are computed.
 */
using System;
using System.Collections.Generic;

namespace BranoRen
{
    // RestaurantOdemeTipleri satırı (Prinono cihazına bağlı ödeme tipi).
    internal sealed class PaymentType
    {
        public int Id { get; set; }
        public string OkcSeriNo { get; set; }
        public string PosKodu { get; set; }
        public string Aciklama { get; set; }
        public int OdemeTipi { get; set; }
        public string KasaKodu { get; set; }
    }

    // BranoRenState satırı.
    internal sealed class StateRow
    {
        public int AdisyonId { get; set; }
        public int BelgeId { get; set; }
        public int OrderNo { get; set; }
        public string DeviceCsn { get; set; }
        /// <summary>
        /// Compared case-insensitively after trimming in ShouldForceRepushForOpenOrder; OPEN,
        /// LOCKED, REMOTE_MISSING and CLOSED_ERROR suppress a forced re-push, and any other value,
        /// blank included, allows it.
        /// </summary>
        public string LastStatus { get; set; }
        public bool IsClosed { get; set; }
        public DateTime LastPushAt { get; set; }
        /// <summary>
        /// SaveState keeps this value when it is given a null hash and overwrites it otherwise, so
        /// it only changes when the caller supplies one.
        /// </summary>
        public string LastPayloadHash { get; set; }
    }

    // RestaurantAdisyonlar satırı.
    internal sealed class AdisyonRow
    {
        public int Id { get; set; }
        public string OkcSeriNo { get; set; }
        public int MasaId { get; set; }
        /// <summary>
        /// Zero means no closing document is linked yet; the close-out update only fills it while
        /// it is still zero or NULL.
        /// </summary>
        public int KapanisBelgeId { get; set; }
        public bool GizliBelge { get; set; }
        /// <summary>
        /// EnsureCloseOutputArtifacts does nothing unless this is true.
        /// </summary>
        public bool Kapatildi { get; set; }
        public DateTime? AcilisZaman { get; set; }
        public DateTime? KapanisZaman { get; set; }
        public string SirketKodu { get; set; }
        public string BolumKodu { get; set; }
        public int AdisyonAcanKullaniciId { get; set; }
        public decimal OdemeTutari { get; set; }
        public decimal OdemeTutariKart { get; set; }
        public decimal OdemeTutariNakit { get; set; }
        public decimal OdemeTutariDiger { get; set; }
        public int KapanisOdemeTipi { get; set; }
    }

    // Belgeler satırı.
    internal sealed class BelgeRow
    {
        public int BelgeId { get; set; }
        public string No { get; set; }
        public decimal? Brut { get; set; }
        public decimal? Net { get; set; }
        public decimal? Kdv { get; set; }
        public decimal? Isk { get; set; }
        public decimal? GenelToplam { get; set; }
        public DateTime? Tarih { get; set; }
        public string Aciklama { get; set; }
        public int Turu { get; set; }
        public int CariId { get; set; }
        public bool EAdisyon { get; set; }
        public string BolumKodu { get; set; }
        public string SirketKodu { get; set; }
        public int PlasiyerId { get; set; }
    }

    // Adisyon/belge kalemi (UnitPriceKdvHaric KDV hariç birim fiyat).
    internal sealed class ItemRow
    {
        public int MalzemeId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Multiplied by 1 + Vat/100 and rounded to 2 places in CalculateDiscountAmount to get the
        /// unit price that discounts are based on.
        /// </summary>
        public decimal UnitPriceKdvHaric { get; set; }
        public decimal Vat { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>
        /// Only used when DiscountAmount is missing or not positive; it is capped at 100 and
        /// rounded before use.
        /// </summary>
        public decimal? DiscountRate { get; set; }
        /// <summary>
        /// A positive value takes precedence over DiscountRate and is only rounded to 2 places.
        /// </summary>
        public decimal? DiscountAmount { get; set; }
        /// <summary>
        /// Part of the item structure hash together with MalzemeId, Quantity, UnitPriceKdvHaric and
        /// Vat; Name, discounts, Barcode, Unit and Note are not.
        /// </summary>
        public decimal LineTotal { get; set; }
        public decimal LineNet { get; set; }
        public string Barcode { get; set; }
        public string Unit { get; set; }
        public string Note { get; set; }
    }

    // RestaurantAdisyonDetay satırı (belge detayı yazılırken eşleştirilir).
    internal sealed class AdisyonDetailRow
    {
        public int Id { get; set; }
        public int MalzemeId { get; set; }
        public decimal Fiyat { get; set; }
        public decimal Miktar { get; set; }
        public decimal KdvOran { get; set; }
        public decimal Net { get; set; }
        public decimal KdvTutar { get; set; }
        public decimal Genel { get; set; }
        public decimal IndirimTutar { get; set; }
        public string OzellikAciklama { get; set; }
        public string AmbarKodu { get; set; }
        /// <summary>
        /// A flag kept per detail row alongside the matching data.
        /// </summary>
        public bool Used { get; set; }
    }

    // BranoRenCommands satırı.
    internal sealed class CommandRow
    {
        public int CommandId { get; set; }
        public int AdisyonId { get; set; }
        public string CommandType { get; set; }
        public DateTime RequestedAt { get; set; }
        public string RequestedBy { get; set; }
    }

    // POST /api/internal/upsertOrder gövdesi.
    internal sealed class InternalUpsertOrderRequest
    {
        public Guid? Id { get; set; }
        public Guid? MatchId { get; set; }
        public string IntegratorAppId { get; set; }
        public string Csn { get; set; }
        public string Name { get; set; }
        public int No { get; set; }
        /// <summary>
        /// Id, MatchId, IntegratorAppId, SourceType, SourceAdisyonId, SourceBelgeTuru and
        /// SourceOkcSeriNo are also left out of the payload hash, so changing only these does not
        /// change the hash.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public string Status { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal SubtotalAmount { get; set; }
        public decimal? DiscountRate { get; set; }
        public decimal? DiscountAmount { get; set; }
        public string Note { get; set; }
        public string WaiterName { get; set; }
        public string Section { get; set; }
        public string TaxPayerNo { get; set; }
        public string TaxPayerTitle { get; set; }
        public string SourceType { get; set; }
        public int SourceBelgeId { get; set; }
        public int? SourceAdisyonId { get; set; }
        public int? SourceBelgeTuru { get; set; }
        public string SourceOkcSeriNo { get; set; }
        public string SourcePosKodu { get; set; }
        /// <summary>
        /// Serialized whole into the payload hash, so any change to any item property changes the
        /// hash.
        /// </summary>
        public List<InternalOrderItemRequest> Items { get; set; }
    }

    internal sealed class InternalOrderItemRequest
    {
        public string Name { get; set; }
        public decimal UnitPrice { get; set; }
        public int Vat { get; set; }
        public decimal Quantity { get; set; }
        public string Barcode { get; set; }
        public string Unit { get; set; }
        public string Note { get; set; }
        public decimal? DiscountRate { get; set; }
        public decimal? DiscountAmount { get; set; }
    }

    internal sealed class RemoteOrderStatusResult
    {
        public string DeviceCsn { get; set; }
        public string Status { get; set; }
        public string RawResponse { get; set; }
    }

    // GET /api/getOrders yanıtı.
    internal sealed class PaginatedOrdersApiResponse
    {
        public List<OrderStatusApiItem> Items { get; set; }
    }

    internal sealed class OrderStatusApiItem
    {
        public Guid Id { get; set; }
        public string Csn { get; set; }
        public string Status { get; set; }
    }

    // GET /api/getOrderById yanıtı.
    internal sealed class OrderDetailsApiResponse
    {
        public List<OrderPaymentApiResponse> Payments { get; set; }
    }

    internal sealed class OrderPaymentApiResponse
    {
        public string Type { get; set; }
        public decimal Amount { get; set; }
        public string AcquirerName { get; set; }
        public DateTime? CreatedAt { get; set; }
    }

    /// <summary>
    /// Unknown is the first member, so default(ApiPaymentKind) is Unknown.
    /// </summary>
    internal enum ApiPaymentKind
    {
        Unknown,
        Cash,
        Card,
        MoneyTransfer
    }
}
