// Stands in for the Prinono GMP3 device SDK (vendor code, PrinonoExt.Net.dll) and the GMP3 cash register behind it:
// one simulated device, kept in this process across Initialize/Close. Sections 1-4 carry VAT 0/1/10/20; a receipt's
// total comes from its items; payments reduce what is left to pay and close the receipt at zero (an invoice sale then
// waits in the invoice menu for the invoice data); receipt numbers run within the open Z period, which a Z report
// closes. What the device prints (receipts, X/Z reports, receipt copies) is appended to "PrinonoGmp3Yazici.txt" in
// the program's folder; the last slip number of the open Z is handed to the native inposext.dll (inposext.c).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace Prinono
{
    public static class PrinonoExt
    {
        private sealed class Line
        {
            public string Name;
            public ulong UnitPrice;
            public uint Multiplier;
            public byte Section;
            public ulong Amount;
        }

        private sealed class Document
        {
            public uint No;
            public uint ZNo;
            public DateTime Time;
            public bool Invoice;
            public bool Cancelled;
            public bool Return;
            public string InvoiceInfo;
            public readonly List<Line> Lines = new List<Line>();
            public ulong Total;
            public ulong Cash;
            public ulong Card;
            public ulong ToPay { get { return Total - Cash - Card; } }
            public bool PaidUp { get { return Lines.Count > 0 && Cash + Card >= Total; } }
        }

        private sealed class ZPeriod
        {
            public uint No;
            public DateTime? ClosedAt;
            public readonly List<Document> Documents = new List<Document>();
        }

        private static readonly uint[] SectionVatRates = { 0, 1, 10, 20 };
        private const uint EruNo = 1;
        private const uint AcquirerId = 67;

        private static readonly object Sync = new object();
        private static readonly List<ZPeriod> Periods = new List<ZPeriod> { new ZPeriod { No = 1 } };
        private static Document Sale;
        private static Document LastDocument;
        private static bool Connected;

        private static ZPeriod Current { get { return Periods[Periods.Count - 1]; } }

        [DllImport("inposext.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void inposext_set_slip_no(uint no);

        public static PrinonoExtError Initialize(uint applicationNo, string serialNo, string ipAddress, ushort port, uint timeout)
        {
            lock (Sync)
            {
                IPAddress address;
                if (applicationNo == 0 || (serialNo ?? string.Empty).Length != 12 || !IPAddress.TryParse(ipAddress, out address) || port == 0)
                    return PrinonoExtError.PrinonoInvalidParameterError;

                Connected = true;
                inposext_set_slip_no((uint)Current.Documents.Count);
                return PrinonoExtError.PrinonoNoError;
            }
        }

        public static void Close()
        {
            lock (Sync)
                Connected = false;
        }

        public static PrinonoExtError Login(uint timeout)
        {
            lock (Sync)
                return Connected ? PrinonoExtError.PrinonoNoError : PrinonoExtError.PrinonoConnectionError;
        }

        public static PrinonoExtError CheckPrinterPaper(uint timeout)
        {
            lock (Sync)
                return Connected ? PrinonoExtError.PrinonoNoError : PrinonoExtError.PrinonoConnectionError;
        }

        public static PrinonoExtError EcrState(uint timeout, out PrinonoEcrState state)
        {
            lock (Sync)
            {
                state = PrinonoEcrState.MainMenu;
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;

                if (Sale != null)
                    state = Sale.Invoice && Sale.PaidUp ? PrinonoEcrState.SaleInvoiceMenu : PrinonoEcrState.SaleMenu;
                return PrinonoExtError.PrinonoNoError;
            }
        }

        public static PrinonoExtError SaleState(uint timeout, out PrinonoEcrSaleState state, ref PrinonoEcrSaleTotals totals, ref PrinonoSaleReceipt receipt)
        {
            lock (Sync)
            {
                state = PrinonoEcrSaleState.None;
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;

                var document = Sale ?? LastDocument;
                if (document == null)
                    return PrinonoExtError.PrinonoNoError;

                state = Sale != null ? PrinonoEcrSaleState.SaleStarted : document.Cancelled ? PrinonoEcrSaleState.SaleCancelled : PrinonoEcrSaleState.None;
                totals = TotalsOf(document);
                receipt = ReceiptOf(document);
                return PrinonoExtError.PrinonoNoError;
            }
        }

        public static PrinonoExtError StartSale(uint timeout)
        {
            return Start(false);
        }

        public static PrinonoExtError StartSaleWithInvoice(uint timeout)
        {
            return Start(true);
        }

        public static PrinonoExtError SectionData(uint timeout, ref PrinonoEcrSaleItem item)
        {
            lock (Sync)
            {
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;
                if (item.section < 1 || item.section > SectionVatRates.Length)
                    return PrinonoExtError.PrinonoInvalidParameterError;

                item.name = "KISIM " + item.section;
                item.multiplier = SectionVatRates[item.section - 1] * 100;
                item.unit = Unit.PrinonoPiece;
                return PrinonoExtError.PrinonoNoError;
            }
        }

        public static PrinonoExtError AddSaleItem(uint timeout, ref PrinonoEcrSaleItem item, ref PrinonoEcrSaleTotals totals)
        {
            lock (Sync)
            {
                var result = AddItem(item);
                if (Sale != null)
                    totals = TotalsOf(Sale);
                return result;
            }
        }

        public static PrinonoExtError AddMultipleSaleItems(uint timeout, ref PrinonoEcrMultipleSaleItems items, ref PrinonoEcrSaleTotals totals)
        {
            lock (Sync)
            {
                if (items.items == null || items.count > items.items.Length)
                    return PrinonoExtError.PrinonoInvalidParameterError;

                var result = PrinonoExtError.PrinonoNoError;
                for (ushort i = 0; i < items.count; i++)
                {
                    result = AddItem(items.items[i]);
                    if (result != PrinonoExtError.PrinonoNoError)
                    {
                        items.count = i;
                        break;
                    }
                }

                if (Sale != null)
                    totals = TotalsOf(Sale);
                return result;
            }
        }

        public static PrinonoExtError AddPayment(PaymentType type, ulong amount)
        {
            lock (Sync)
            {
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;
                if (Sale == null || Sale.Lines.Count == 0 || Sale.PaidUp)
                    return PrinonoExtError.PrinonoInvalidOperationError;
                if (amount == 0 || (type == PaymentType.PrinonoCreditCardPaymentType && amount > Sale.ToPay))
                    return PrinonoExtError.PrinonoInvalidParameterError;

                if (type == PaymentType.PrinonoCreditCardPaymentType)
                    Sale.Card += amount;
                else
                    Sale.Cash += Math.Min(amount, Sale.ToPay);

                if (Sale.PaidUp && !Sale.Invoice)
                    Finish();
                return PrinonoExtError.PrinonoNoError;
            }
        }

        public static PrinonoExtError EndSale(PaymentType type)
        {
            lock (Sync)
                return AddPayment(type, Sale == null ? 0 : Sale.ToPay);
        }

        public static PrinonoExtError EndSaleWithInvoice(ref PrinonoInvoiceData invoice)
        {
            lock (Sync)
            {
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;
                if (Sale == null || !Sale.Invoice || !Sale.PaidUp)
                    return PrinonoExtError.PrinonoInvalidOperationError;

                string customerNo = invoice.customerNo ?? string.Empty;
                if (string.IsNullOrWhiteSpace(invoice.invoiceNo) || invoice.invoiceNo.Length > 16 || !customerNo.All(char.IsDigit) ||
                    customerNo.Length != (invoice.noType == CustomerNoType.Vkn ? 10 : 11))
                    return PrinonoExtError.PrinonoInvalidParameterError;

                Sale.InvoiceInfo = invoice.invoiceType.ToString().ToUpperInvariant() + " FATURA NO: " + invoice.invoiceNo + "  " + invoice.noType.ToString().ToUpperInvariant() + ": " + customerNo;
                Finish();
                return PrinonoExtError.PrinonoNoError;
            }
        }

        public static PrinonoExtError EndSaleWithReturnedItemsSlip(PaymentType type)
        {
            lock (Sync)
            {
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;
                if (Sale == null || Sale.Invoice || Sale.Lines.Count == 0 || Sale.Cash + Sale.Card > 0)
                    return PrinonoExtError.PrinonoInvalidOperationError;

                Sale.Return = true;
                if (type == PaymentType.PrinonoCreditCardPaymentType)
                    Sale.Card = Sale.Total;
                else
                    Sale.Cash = Sale.Total;
                Finish();
                return PrinonoExtError.PrinonoNoError;
            }
        }

        public static PrinonoExtError CancelSale(uint timeout)
        {
            lock (Sync)
            {
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;
                if (Sale == null)
                    return PrinonoExtError.PrinonoInvalidOperationError;

                Sale.Cancelled = true;
                Finish();
                return PrinonoExtError.PrinonoNoError;
            }
        }

        public static PrinonoExtError ReceiptData(uint timeout, ref PrinonoSaleReceipt receipt, ref PrinonoEcrSaleTotals totals)
        {
            lock (Sync)
            {
                Document document;
                var result = FindDocument(receipt.zNo, receipt.receiptNo, out document);
                if (result != PrinonoExtError.PrinonoNoError)
                    return result;

                receipt = ReceiptOf(document);
                totals = TotalsOf(document);
                return PrinonoExtError.PrinonoNoError;
            }
        }

        public static PrinonoExtError ReceiptData(uint timeout, ref PrinonoSaleReceipt receipt, ref PrinonoEcrSaleTotalsExt totals)
        {
            lock (Sync)
            {
                Document document;
                var result = FindDocument(receipt.zNo, receipt.receiptNo, out document);
                if (result != PrinonoExtError.PrinonoNoError)
                    return result;

                receipt = ReceiptOf(document);
                totals = new PrinonoEcrSaleTotalsExt();
                totals.creditCardPayment.acquires = new PrinonoAcquirerPayment[8];
                if (document.Card > 0)
                {
                    totals.creditCardPayment.totalCount = 1;
                    totals.creditCardPayment.totalAmount = document.Card;
                    totals.creditCardPayment.acquires[0] = new PrinonoAcquirerPayment { id = AcquirerId, amount = document.Card };
                }
                return PrinonoExtError.PrinonoNoError;
            }
        }

        public static PrinonoExtError CurrentZ(uint timeout, out uint zNo)
        {
            lock (Sync)
            {
                zNo = 0;
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;

                zNo = Current.No;
                return PrinonoExtError.PrinonoNoError;
            }
        }

        public static PrinonoExtError LastZDateTime(uint timeout, ref int time)
        {
            lock (Sync)
            {
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;

                var lastClosed = Periods.LastOrDefault(p => p.ClosedAt.HasValue);
                time = lastClosed == null ? 0 : ToUnixTime(lastClosed.ClosedAt.Value);
                return PrinonoExtError.PrinonoNoError;
            }
        }

        public static PrinonoExtError EcrDateTime(uint timeout, ref int time)
        {
            lock (Sync)
            {
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;

                time = ToUnixTime(DateTime.Now);
                return PrinonoExtError.PrinonoNoError;
            }
        }

        public static DateTime FromUnixTime(int time)
        {
            return DateTimeOffset.FromUnixTimeSeconds(time).LocalDateTime;
        }

        public static PrinonoExtError XReport()
        {
            lock (Sync)
            {
                var result = CheckIdle();
                if (result == PrinonoExtError.PrinonoNoError)
                    Print(ReportText("X RAPORU", Current));
                return result;
            }
        }

        public static PrinonoExtError ZReport()
        {
            lock (Sync)
            {
                var result = CheckIdle();
                if (result != PrinonoExtError.PrinonoNoError)
                    return result;

                Current.ClosedAt = DateTime.Now;
                Print(ReportText("Z RAPORU", Current));
                Periods.Add(new ZPeriod { No = Current.No + 1 });
                inposext_set_slip_no(0);
                return PrinonoExtError.PrinonoNoError;
            }
        }

        public static PrinonoExtError XData(uint timeout, ushort zNo, out string data, ref int size)
        {
            lock (Sync)
            {
                data = string.Empty;
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;

                var period = Periods.FirstOrDefault(p => p.No == zNo);
                if (period == null)
                    return PrinonoExtError.PrinonoInvalidParameterError;

                return Output(ReportText("X RAPORU", period), out data, ref size);
            }
        }

        public static PrinonoExtError ZData(uint timeout, ushort zNo, out string data, ref int size)
        {
            lock (Sync)
            {
                data = string.Empty;
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;

                var period = Periods.FirstOrDefault(p => p.No == zNo && p.ClosedAt.HasValue);
                if (period == null)
                    return PrinonoExtError.PrinonoInvalidParameterError;

                return Output(ReportText("Z RAPORU", period), out data, ref size);
            }
        }

        public static PrinonoExtError FMDataZNo(uint timeout, ushort startZNo, ushort endZNo, out string data, ref int size)
        {
            lock (Sync)
            {
                data = string.Empty;
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;
                if (startZNo > endZNo)
                    return PrinonoExtError.PrinonoInvalidParameterError;

                return FiscalMemory(Periods.Where(p => p.ClosedAt.HasValue && p.No >= startZNo && p.No <= endZNo).ToList(), out data, ref size);
            }
        }

        public static PrinonoExtError FMDataDate(uint timeout, uint startYmd, uint endYmd, out string data, ref int size)
        {
            lock (Sync)
            {
                data = string.Empty;
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;
                if (startYmd > endYmd)
                    return PrinonoExtError.PrinonoInvalidParameterError;

                return FiscalMemory(Periods.Where(p => p.ClosedAt.HasValue && ToYmd(p.ClosedAt.Value) >= startYmd && ToYmd(p.ClosedAt.Value) <= endYmd).ToList(), out data, ref size);
            }
        }

        public static PrinonoExtError PrintERUCopy(uint timeout, uint eruNo, uint zNo, uint receiptNo)
        {
            lock (Sync)
            {
                var result = CheckIdle();
                if (result != PrinonoExtError.PrinonoNoError)
                    return result;
                if (eruNo != 0 && eruNo != EruNo)
                    return PrinonoExtError.PrinonoInvalidParameterError;

                Document document;
                result = FindDocument(zNo, receiptNo, out document);
                if (result == PrinonoExtError.PrinonoNoError)
                    Print("EKU KOPYASI" + Environment.NewLine + ReceiptText(document));
                return result;
            }
        }

        private static PrinonoExtError Start(bool invoice)
        {
            lock (Sync)
            {
                if (!Connected)
                    return PrinonoExtError.PrinonoConnectionError;
                if (Sale != null)
                    return PrinonoExtError.PrinonoSaleInProgress;

                Sale = new Document { No = (uint)Current.Documents.Count + 1, ZNo = Current.No, Time = DateTime.Now, Invoice = invoice };
                return PrinonoExtError.PrinonoNoError;
            }
        }

        private static PrinonoExtError AddItem(PrinonoEcrSaleItem item)
        {
            if (!Connected)
                return PrinonoExtError.PrinonoConnectionError;
            if (Sale == null || Sale.Cash + Sale.Card > 0)
                return PrinonoExtError.PrinonoInvalidOperationError;
            if (item.section < 1 || item.section > SectionVatRates.Length || item.unitPrice == 0 || item.multiplier == 0)
                return PrinonoExtError.PrinonoInvalidParameterError;

            ulong amount = (item.unitPrice * item.multiplier + 500) / 1000;
            ulong discount = amount * item.discountRate / 100 + item.discountAmount;
            if (discount >= amount)
                return PrinonoExtError.PrinonoInvalidParameterError;

            Sale.Lines.Add(new Line { Name = item.name ?? string.Empty, UnitPrice = item.unitPrice, Multiplier = item.multiplier, Section = item.section, Amount = amount - discount });
            Sale.Total += amount - discount;
            return PrinonoExtError.PrinonoNoError;
        }

        private static void Finish()
        {
            Current.Documents.Add(Sale);
            LastDocument = Sale;
            Sale = null;
            Print(ReceiptText(LastDocument));
            inposext_set_slip_no(LastDocument.No);
        }

        private static PrinonoExtError CheckIdle()
        {
            if (!Connected)
                return PrinonoExtError.PrinonoConnectionError;
            return Sale != null ? PrinonoExtError.PrinonoSaleInProgress : PrinonoExtError.PrinonoNoError;
        }

        private static PrinonoExtError FindDocument(uint zNo, uint receiptNo, out Document document)
        {
            document = null;
            if (!Connected)
                return PrinonoExtError.PrinonoConnectionError;

            var period = Periods.FirstOrDefault(p => p.No == zNo);
            document = period == null ? null : period.Documents.FirstOrDefault(d => d.No == receiptNo);
            return document == null ? PrinonoExtError.PrinonoInvalidParameterError : PrinonoExtError.PrinonoNoError;
        }

        private static PrinonoEcrSaleTotals TotalsOf(Document document)
        {
            return new PrinonoEcrSaleTotals
            {
                totalAmount = document.Total,
                amountToPay = document.ToPay,
                cashPaymentAmount = document.Cash,
                creditCardPaymentAmount = document.Card,
                itemCount = (uint)document.Lines.Count
            };
        }

        private static PrinonoSaleReceipt ReceiptOf(Document document)
        {
            return new PrinonoSaleReceipt(document.No, document.ZNo, EruNo, ToUnixTime(document.Time));
        }

        private static PrinonoExtError Output(string text, out string data, ref int size)
        {
            data = text.Length > size ? text.Substring(0, Math.Max(0, size)) : text;
            size = data.Length;
            return PrinonoExtError.PrinonoNoError;
        }

        private static PrinonoExtError FiscalMemory(List<ZPeriod> periods, out string data, ref int size)
        {
            data = string.Empty;
            if (periods.Count == 0)
                return PrinonoExtError.PrinonoInvalidParameterError;

            var sb = new StringBuilder();
            sb.AppendLine("MALI HAFIZA RAPORU");
            ulong total = 0, vat = 0;
            foreach (var period in periods)
            {
                var lines = SalesOf(period).SelectMany(d => d.Lines).ToList();
                ulong periodTotal = SumOf(lines, l => l.Amount), periodVat = SumOf(lines, VatOf);
                total += periodTotal;
                vat += periodVat;
                sb.AppendLine("Z NO: " + period.No + "  " + period.ClosedAt.Value.ToString("dd.MM.yyyy HH:mm") + "  FIS: " + SalesOf(period).Count() + "  TOPLAM: " + Tl(periodTotal) + "  TOPKDV: " + Tl(periodVat));
            }
            sb.AppendLine("GENEL TOPLAM: " + Tl(total) + "  TOPKDV: " + Tl(vat));
            return Output(sb.ToString(), out data, ref size);
        }

        private static string ReportText(string title, ZPeriod period)
        {
            var sales = SalesOf(period).ToList();
            var returns = period.Documents.Where(d => d.Return).ToList();
            var lines = sales.SelectMany(d => d.Lines).ToList();
            var sb = new StringBuilder();
            sb.AppendLine(title);
            sb.AppendLine("Z NO: " + period.No + "  TARIH: " + (period.ClosedAt ?? DateTime.Now).ToString("dd.MM.yyyy HH:mm"));
            for (byte section = 1; section <= SectionVatRates.Length; section++)
            {
                var sectionLines = lines.Where(l => l.Section == section).ToList();
                sb.AppendLine("KISIM " + section + " %" + SectionVatRates[section - 1] + "  TOPLAM: " + Tl(SumOf(sectionLines, l => l.Amount)) + "  KDV: " + Tl(SumOf(sectionLines, VatOf)));
            }
            sb.AppendLine("FIS SAYISI: " + sales.Count + "  IPTAL: " + period.Documents.Count(d => d.Cancelled) + "  IADE: " + returns.Count + " (" + Tl(SumOf(returns, d => d.Total)) + ")");
            sb.AppendLine("TOPLAM: " + Tl(SumOf(lines, l => l.Amount)) + "  TOPKDV: " + Tl(SumOf(lines, VatOf)));
            sb.AppendLine("NAKIT: " + Tl(SumOf(sales, d => d.Cash)) + "  KREDI KARTI: " + Tl(SumOf(sales, d => d.Card)));
            return sb.ToString();
        }

        private static string ReceiptText(Document document)
        {
            var sb = new StringBuilder();
            sb.AppendLine(document.Cancelled ? "IPTAL FIS" : document.Return ? "GIDER PUSULASI (IADE)" : document.Invoice ? "FATURA BILGI FISI" : "SATIS FISI");
            if (document.InvoiceInfo != null)
                sb.AppendLine(document.InvoiceInfo);
            sb.AppendLine(document.Time.ToString("dd.MM.yyyy HH:mm") + "  FIS NO: " + document.No + "  Z NO: " + document.ZNo + "  EKU NO: " + EruNo);
            foreach (var line in document.Lines)
                sb.AppendLine(line.Name + "  " + (line.Multiplier / 1000m).ToString("0.###") + " AD x " + Tl(line.UnitPrice) + "  %" + SectionVatRates[line.Section - 1] + "  " + Tl(line.Amount));
            sb.AppendLine("TOPLAM: " + Tl(document.Total) + "  TOPKDV: " + Tl(SumOf(document.Lines, VatOf)));
            sb.AppendLine("NAKIT: " + Tl(document.Cash) + "  KREDI KARTI: " + Tl(document.Card));
            return sb.ToString();
        }

        private static IEnumerable<Document> SalesOf(ZPeriod period)
        {
            return period.Documents.Where(d => !d.Cancelled && !d.Return);
        }

        private static ulong VatOf(Line line)
        {
            uint rate = SectionVatRates[line.Section - 1];
            return (ulong)Math.Round(line.Amount * (decimal)rate / (100 + rate), MidpointRounding.AwayFromZero);
        }

        private static ulong SumOf<T>(IEnumerable<T> items, Func<T, ulong> amount)
        {
            return items.Aggregate(0UL, (sum, item) => sum + amount(item));
        }

        private static string Tl(ulong kurus)
        {
            return (kurus / 100m).ToString("N2");
        }

        private static void Print(string text)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrinonoGmp3Yazici.txt"), text + "----" + Environment.NewLine);
        }

        private static int ToUnixTime(DateTime time)
        {
            return (int)new DateTimeOffset(time).ToUnixTimeSeconds();
        }

        private static uint ToYmd(DateTime date)
        {
            return (uint)(date.Year * 10000 + date.Month * 100 + date.Day);
        }
    }
}
