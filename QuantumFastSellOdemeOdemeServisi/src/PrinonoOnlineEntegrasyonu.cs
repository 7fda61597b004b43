/*
 * Drives a Prinono GMP3 fiscal cash register through the PrinonoExt SDK to print sales,
 * returned-item slips, invoice sales, reports and receipt copies for ERP documents, then writes
 * the payments the device reports back into the ERP. Every device entry point takes one shared
 * lock, initializes the device with retries, runs its commands and calls Close in a finally block,
 * so only one SDK session is open at a time. A payment task moves through these stages: load the
 * document, adjust line prices, look up VAT sections, send the items, poll for payment, and write
 * split-payment rows. Short test and report commands share one wrapper for the initialize and
 * close cycle.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ErpEntityLibrary;
using Quantum_Fast_Sell_Odeme.OdemeServisi.Ortak;

namespace Quantum_Fast_Sell_Odeme.OdemeServisi.PrinonoGmp3
{
    internal static class PrinonoOnlineEntegrasyonu
    {
        /// <summary>
        /// Monitor that guards every SDK session. Public methods and ExecuteDeviceCommand lock it.
        /// Because a C# lock is reentrant, PrintLastReceiptCopy can hold it while calling
        /// ExecuteDeviceCommand, which locks it again.
        /// </summary>
        private static readonly object PrinonoSdkSync = new object();
        /// <summary>
        /// Last VAT-rate-to-section map read from the device and merged with the configured map.
        /// Callers always receive a separate dictionary, so entries they add during one sale never
        /// reach this cache.
        /// </summary>
        private static Dictionary<decimal, byte> CachedSectionByVatRate;
        /// <summary>
        /// Time the cache was filled. While the map is null the first lookup queries the device,
        /// and a map older than 60 minutes is read again.
        /// </summary>
        private static DateTime CachedSectionByVatRateAt = DateTime.MinValue;

        /// <summary>
        /// One line as it will be sent to the register. UnitPriceTl is the VAT-inclusive unit price
        /// in lira, converted to kuruş only when the device item is built, and VatRate selects the
        /// device section. The total adjustment and round-up steps change UnitPriceTl in place.
        /// </summary>
        private sealed class ReceiptLine
        {
            public string Name { get; set; }
            public decimal UnitPriceTl { get; set; }
            public decimal Quantity { get; set; }
            public decimal VatRate { get; set; }
        }

        /// <summary>
        /// Card amount of one acquirer, read from the final receipt. BankHint is the hint string
        /// derived from AcquirerId and is used to pick a matching retail payment type.
        /// </summary>
        private sealed class CardPaymentDetail
        {
            public int AcquirerId { get; set; }
            public decimal AmountTl { get; set; }
            public string BankHint { get; set; }
        }

        /// <summary>
        /// Material fields needed to name a line and to decide the cigarette split. VatRate and
        /// CigaretteBasePriceTl become 0 when the database value is null.
        /// </summary>
        private sealed class MaterialReceiptInfo
        {
            public string Name { get; set; }
            public string CategoryCode { get; set; }
            public string SubCategoryCode { get; set; }
            public string GroupCode { get; set; }
            public decimal VatRate { get; set; }
            public decimal CigaretteBasePriceTl { get; set; }
        }

        /// <summary>
        /// Native call that returns the current slip number. The caller casts its int result to
        /// PrinonoExtError and compares it with PrinonoNoError.
        /// </summary>
        [DllImport("inposext.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int inposext_current_slip_no(uint timeout, out uint no);

        private const ushort DefaultListenPort = 7000;
        /// <summary>
        /// Timeout in milliseconds passed to the short device queries and commands, such as state
        /// reads, sale start, cancel and section reads.
        /// </summary>
        private const int CommandTimeoutMs = 5000;
        /// <summary>
        /// Upper bound for payment polling, in seconds. WaitPaymentCompletionCore also uses it when
        /// it is given a timeout of zero or less.
        /// </summary>
        private const int PaymentTimeoutSeconds = 120;
        /// <summary>
        /// Application number used by Initialize when the PrinonoGmp3UygulamaNo app setting is
        /// missing, not a number, or zero.
        /// </summary>
        private const uint DefaultPrinonoGmp3UygulamaNo = 77317;

        /// <summary>
        /// Checks the SDK files, the POS and the CSN, initializes the device and reads the register
        /// state, returning that state in errorMessage on success. The finally block pauses 1.2 s
        /// after Close while still holding the lock, so a following caller cannot initialize again
        /// until that pause ends.
        /// </summary>
        public static bool TestConnection(YazarKasaPoslar aktifpos, out string errorMessage)
        {
            lock (PrinonoSdkSync)
            {
                errorMessage = string.Empty;
                Log("Baglanti testi basladi.");

                if (!ValidateSdkFiles(out errorMessage))
                {
                    Log("SDK dosya kontrolu basarisiz: " + errorMessage);
                    return false;
                }

                if (aktifpos == null)
                {
                    errorMessage = "Aktif POS bulunamadi.";
                    Log(errorMessage);
                    return false;
                }

                string deviceSerial = ResolvePrinonoCsn(aktifpos);
                // After trimming, the CSN must be exactly 12 characters. A KasaKodu fallback such
                // as 105 yields only 3 characters and is rejected here, before any SDK call.
                if (string.IsNullOrWhiteSpace(deviceSerial) || deviceSerial.Trim().Length != 12)
                {
                    errorMessage = "Prinono cihaz seri/CSN 12 karakter olmali. Mevcut: " + (deviceSerial ?? string.Empty);
                    Log(errorMessage);
                    return false;
                }

                string listenIp = ResolveListenIp(aktifpos);
                ushort listenPort = ResolveListenPort(aktifpos);
                uint applicationNo = ResolveApplicationNo();

                try
                {
                    Log("Initialize deneniyor. PosId=" + aktifpos.Id + ", KasaKodu=" + aktifpos.KasaKodu + ", UygulamaNo=" + applicationNo + ", CSN=" + deviceSerial + ", UygulamaIP=" + listenIp + ", Port=" + listenPort);
                    var result = InitializeDevice(deviceSerial, listenIp, listenPort);
                    Log("Initialize sonucu: " + result);

                    if (result != Prinono.PrinonoExtError.PrinonoNoError)
                    {
                        errorMessage = "Prinono initialize hatasi: " + result;
                        return false;
                    }

                    Prinono.PrinonoEcrState state;
                    result = Prinono.PrinonoExt.EcrState(CommandTimeoutMs, out state);
                    Log("EcrState sonucu: " + result + ", State=" + state);

                    if (result != Prinono.PrinonoExtError.PrinonoNoError)
                    {
                        errorMessage = "Prinono cihaz durum sorgu hatasi: " + result;
                        return false;
                    }

                    errorMessage = "Prinono baglanti basarili. Cihaz durumu: " + state;
                    Log(errorMessage);

                    return true;
                }
                catch (Exception ex)
                {
                    errorMessage = "Prinono baglanti testi hatasi: " + ex.Message;
                    Log(errorMessage + Environment.NewLine + ex);
                    return false;
                }
                finally
                {
                    // Close is attempted even after a failed Initialize. Its exceptions are
                    // swallowed so they cannot replace the result already chosen.
                    try { Prinono.PrinonoExt.Close(); }
                    catch { }

                    Thread.Sleep(1200);
                    Log("Baglanti testi bitti.");
                }
            }
        }

        /// <summary>
        /// Test helper that makes the register ready and opens a plain sale. If a sale is already
        /// open it is reused, because EnsureSaleStarted returns success for an active sale.
        /// </summary>
        public static bool StartTestSale(YazarKasaPoslar aktifpos, out string errorMessage)
        {
            return ExecuteDeviceCommand(aktifpos, "Test belge baslat", () =>
            {
                var readyResult = EnsureReadyForSale();
                if (readyResult != Prinono.PrinonoExtError.PrinonoNoError)
                    return readyResult;

                return EnsureSaleStarted();
            }, out errorMessage);
        }

        /// <summary>
        /// Test helper that sends one item. With a null list, SendSaleItems builds its fallback
        /// line 'FastSell Satis' at VAT 20 for amountTl, so the device or the configured map must
        /// provide a section for rate 20. Non-positive amounts become 0.01 so the line is not
        /// skipped.
        /// </summary>
        public static bool AddTestSaleItem(YazarKasaPoslar aktifpos, decimal amountTl, out string errorMessage)
        {
            if (amountTl <= 0) amountTl = 0.01m;

            return ExecuteDeviceCommand(aktifpos, "Test satis kalemi", () =>
            {
                var readyResult = EnsureReadyForSale();
                if (readyResult != Prinono.PrinonoExtError.PrinonoNoError)
                    return readyResult;

                var saleStartResult = EnsureSaleStarted();
                if (saleStartResult != Prinono.PrinonoExtError.PrinonoNoError)
                    return saleStartResult;

                ulong amountToPayKurus;
                string addItemsError;
                var result = SendSaleItems(null, amountTl, out amountToPayKurus, out addItemsError);
                if (!string.IsNullOrWhiteSpace(addItemsError))
                    Log(addItemsError);
                return result;
            }, out errorMessage);
        }

        /// <summary>
        /// Test payment: the amount is sent in kuruş (12.50 becomes 1250), then the result is
        /// polled with taskId 0, which turns off the cancel check in WaitPaymentCompletionCore. A
        /// polling failure or timeout is reported as PrinonoConnectionError.
        /// </summary>
        public static bool AddTestPayment(YazarKasaPoslar aktifpos, decimal amountTl, bool creditCard, out string errorMessage)
        {
            if (amountTl <= 0) amountTl = 0.01m;

            return ExecuteDeviceCommand(aktifpos, "Test odeme al", () =>
            {
                var paymentType = creditCard ? Prinono.PaymentType.PrinonoCreditCardPaymentType : Prinono.PaymentType.PrinonoCashPaymentType;
                var result = Prinono.PrinonoExt.AddPayment(paymentType, ToKurus(amountTl));
                Log("Test odeme sonucu: " + result + ", Tip=" + paymentType + ", TutarKurus=" + ToKurus(amountTl));
                if (result != Prinono.PrinonoExtError.PrinonoNoError)
                    return result;

                Prinono.PrinonoEcrSaleTotals paymentTotals;
                if (!WaitPaymentCompletion(PaymentTimeoutSeconds, 0, out paymentTotals))
                    return Prinono.PrinonoExtError.PrinonoConnectionError;

                return Prinono.PrinonoExtError.PrinonoNoError;
            }, out errorMessage);
        }

        /// <summary>
        /// Closes the test sale with EndSale and the chosen payment type. The device result is
        /// returned unchanged.
        /// </summary>
        public static bool CompleteTestSale(YazarKasaPoslar aktifpos, bool creditCard, out string errorMessage)
        {
            return ExecuteDeviceCommand(aktifpos, "Test belge tamamla", () =>
            {
                var paymentType = creditCard ? Prinono.PaymentType.PrinonoCreditCardPaymentType : Prinono.PaymentType.PrinonoCashPaymentType;
                var result = Prinono.PrinonoExt.EndSale(paymentType);
                Log("Test belge tamamlama sonucu: " + result + ", Tip=" + paymentType);
                return result;
            }, out errorMessage);
        }

        /// <summary>
        /// PrinonoSaleInProgress from CancelSale counts as success here, as it does in
        /// CancelActiveSale and in the pre-sale cleanup.
        /// </summary>
        public static bool CancelTestSale(YazarKasaPoslar aktifpos, out string errorMessage)
        {
            return ExecuteDeviceCommand(aktifpos, "Test belge iptal", () =>
            {
                var result = Prinono.PrinonoExt.CancelSale(CommandTimeoutMs);
                if (result == Prinono.PrinonoExtError.PrinonoSaleInProgress)
                    return Prinono.PrinonoExtError.PrinonoNoError;
                return result;
            }, out errorMessage);
        }

        /// <summary>
        /// Only 'X' and 'Z' are valid, in any letter case. Any other name returns
        /// PrinonoInvalidParameterError after the wrapper has already initialized the device.
        /// </summary>
        public static bool RunReport(YazarKasaPoslar aktifpos, string reportName, out string errorMessage)
        {
            return ExecuteDeviceCommand(aktifpos, "Rapor: " + reportName, () =>
            {
                if (string.Equals(reportName, "Z", StringComparison.OrdinalIgnoreCase))
                    return Prinono.PrinonoExt.ZReport();

                if (string.Equals(reportName, "X", StringComparison.OrdinalIgnoreCase))
                    return Prinono.PrinonoExt.XReport();

                return Prinono.PrinonoExtError.PrinonoInvalidParameterError;
            }, out errorMessage);
        }

        /// <summary>
        /// The range check runs before locking or touching the device. Both numbers must be
        /// positive and the start must not be after the end, so a range of 5..3 fails at once.
        /// </summary>
        public static bool PrintFiscalMemoryReportByZNo(YazarKasaPoslar aktifpos, int startZNo, int endZNo, out string errorMessage)
        {
            if (startZNo <= 0 || endZNo <= 0 || startZNo > endZNo)
            {
                errorMessage = "Z rapor araligi gecersiz. Baslangic ve bitis Z no dolu olmali.";
                return false;
            }

            return ExecuteDeviceCommand(aktifpos, "Mali hafiza Z raporu", () =>
            {
                string reportData = string.Empty;
                // size starts at 10240 and is passed by ref, so after the call it holds the size
                // the SDK reports. The 120000 ms timeout allows a long fiscal-memory read.
                int size = 10240;
                var result = Prinono.PrinonoExt.FMDataZNo(120000, (ushort)startZNo, (ushort)endZNo, out reportData, ref size);
                Log("Mali hafiza Z raporu sonucu: " + result + ", BaslangicZ=" + startZNo + ", BitisZ=" + endZNo + ", Boyut=" + size);
                LogReportPreview("Mali hafiza Z raporu", reportData);
                return result;
            }, out errorMessage);
        }

        public static bool PrintFiscalMemoryReportByDate(YazarKasaPoslar aktifpos, DateTime startDate, DateTime endDate, out string errorMessage)
        {
            // Times are dropped so the range covers whole days. Equal start and end dates are
            // allowed and request a single day.
            var start = startDate.Date;
            var end = endDate.Date;
            if (end < start)
            {
                errorMessage = "Tarih araligi gecersiz. Bitis tarihi baslangictan once olamaz.";
                return false;
            }

            // Both dates are packed as year*10000 + month*100 + day before the lambda captures
            // them; see ToYmd.
            uint startYmd = ToYmd(start);
            uint endYmd = ToYmd(end);

            return ExecuteDeviceCommand(aktifpos, "Mali hafiza tarih raporu", () =>
            {
                string reportData = string.Empty;
                int size = 10240;
                var result = Prinono.PrinonoExt.FMDataDate(120000, startYmd, endYmd, out reportData, ref size);
                Log("Mali hafiza tarih raporu sonucu: " + result + ", Baslangic=" + startYmd + ", Bitis=" + endYmd + ", Boyut=" + size);
                LogReportPreview("Mali hafiza tarih raporu", reportData);
                return result;
            }, out errorMessage);
        }

        /// <summary>
        /// X and Z data reads share ReadReportData, which rejects a zNo of zero or less before
        /// contacting the device.
        /// </summary>
        public static bool ReadXReportData(YazarKasaPoslar aktifpos, int zNo, out string errorMessage)
        {
            return ReadReportData(aktifpos, "X", zNo, out errorMessage);
        }

        public static bool ReadZReportData(YazarKasaPoslar aktifpos, int zNo, out string errorMessage)
        {
            return ReadReportData(aktifpos, "Z", zNo, out errorMessage);
        }

        /// <summary>
        /// Prints a copy of the most recent slip. It reads the current Z number, reads the last
        /// slip number through the native call, resolves the ERU number from the receipt data, and
        /// asks the device to print that copy. The locals are written inside the lambda and read
        /// after ExecuteDeviceCommand returns. On success the message shows the ERU, Z and slip
        /// numbers; on failure a step-specific detailMessage replaces the wrapper's generic text.
        /// </summary>
        public static bool PrintLastReceiptCopy(YazarKasaPoslar aktifpos, out string errorMessage)
        {
            lock (PrinonoSdkSync)
            {
                uint currentZ = 0;
                uint slipNo = 0;
                uint eruNo = 0;
                string detailMessage = string.Empty;

                var result = ExecuteDeviceCommand(aktifpos, "Son fis kopyasi", () =>
                {
                    var stepResult = Prinono.PrinonoExt.CurrentZ(CommandTimeoutMs, out currentZ);
                    Log("Son fis kopyasi CurrentZ sonucu: " + stepResult + ", ZNo=" + currentZ);
                    if (stepResult != Prinono.PrinonoExtError.PrinonoNoError)
                    {
                        detailMessage = "Z numarasi okunamadi: " + stepResult;
                        return stepResult;
                    }

                    stepResult = (Prinono.PrinonoExtError)inposext_current_slip_no(CommandTimeoutMs, out slipNo);
                    Log("Son fis kopyasi CurrentSlipNo sonucu: " + stepResult + ", SlipNo=" + slipNo);
                    if (stepResult != Prinono.PrinonoExtError.PrinonoNoError)
                    {
                        detailMessage = "Son slip/fiş numarasi okunamadi: " + stepResult;
                        return stepResult;
                    }

                    // Both numbers must be non-zero. As the message notes, the device can report
                    // slip 0 right after a Z report; that case is returned as an invalid
                    // parameter.
                    if (currentZ == 0 || slipNo == 0)
                    {
                        detailMessage = "Son belge kopyasi icin Z/fiş numarasi bulunamadi. Z raporundan hemen sonra cihaz son slip no 0 dondurebilir.";
                        Log(detailMessage);
                        return Prinono.PrinonoExtError.PrinonoInvalidParameterError;
                    }

                    // The boolean result is not checked. When ReceiptData fails or reports no ERU,
                    // eruNo stays 0 and the copy request is still sent with ERU 0.
                    TryResolveEruNo(currentZ, slipNo, out eruNo);

                    stepResult = Prinono.PrinonoExt.PrintERUCopy(60000, eruNo, currentZ, slipNo);
                    Log("Son fis kopyasi PrintERUCopy sonucu: " + stepResult + ", ERUNo=" + eruNo + ", ZNo=" + currentZ + ", SlipNo=" + slipNo);
                    if (stepResult != Prinono.PrinonoExtError.PrinonoNoError)
                    {
                        detailMessage = "Son fis kopyasi basma hatasi: " + stepResult + " (ERU=" + eruNo + ", Z=" + currentZ + ", Slip=" + slipNo + ")";
                    }
                    return stepResult;
                }, out errorMessage);

                // On success the wrapper's success text is replaced with the numbers that were
                // used. On failure, detailMessage is used only if a step set it; otherwise the
                // wrapper's own message stays.
                if (result)
                    errorMessage = "Son fis kopyasi basildi. ERU=" + eruNo + ", Z=" + currentZ + ", Slip=" + slipNo;
                else if (!string.IsNullOrWhiteSpace(detailMessage))
                    errorMessage = detailMessage;

                return result;
            }
        }

        /// <summary>
        /// Runs one ERP payment task end to end under the SDK lock. After validation and
        /// initialization it prepares the register, then takes one of three paths: cancel only;
        /// print a returned-items slip; or run a sale, with an optional invoice close, wait for
        /// payment and write the device's cash/card split back to the document. Each numbered
        /// LogTaskStep marks progress in the log. Every return inside the try still reaches the
        /// finally, which closes the SDK session.
        /// </summary>
        public static bool ProcessPaymentTask(RestaurantOdemeGorevleri task, YazarKasaPoslar aktifpos, out string errorMessage)
        {
            lock (PrinonoSdkSync)
            {
                errorMessage = string.Empty;
                Log("Odeme gorevi basladi. GorevId=" + (task == null ? "null" : task.Id.ToString()));
                var totalStart = DateTime.Now;

                // The null check comes before the try, so the finally block, which reads task.Id,
                // never runs with a null task.
                if (task == null)
                {
                    errorMessage = "Odeme gorevi bos.";
                    Log(errorMessage);
                    return false;
                }

                if (!ValidateSdkFiles(out errorMessage))
                {
                    Log("SDK dosya kontrolu basarisiz: " + errorMessage);
                    return false;
                }

                if (aktifpos == null)
                {
                    errorMessage = "Aktif POS bulunamadi.";
                    Log(errorMessage);
                    return false;
                }

                string deviceSerial = ResolvePrinonoCsn(aktifpos);
                if (string.IsNullOrWhiteSpace(deviceSerial) || deviceSerial.Trim().Length != 12)
                {
                    errorMessage = "Prinono cihaz seri/CSN 12 karakter olmali. Mevcut: " + (deviceSerial ?? string.Empty);
                    Log(errorMessage);
                    return false;
                }

                string listenIp = ResolveListenIp(aktifpos);
                ushort listenPort = ResolveListenPort(aktifpos);

                decimal totalAmountTl = 0;
                var details = new List<ReceiptLine>();
                Log("Odeme gorevi parametreleri. GorevId=" + task.Id + ", PosId=" + aktifpos.Id + ", UygulamaNo=" + ResolveApplicationNo() + ", CSN=" + deviceSerial + ", UygulamaIP=" + listenIp + ", Port=" + listenPort);

                try
                {
                    LogTaskStep(task, "01", "Initialize basliyor");
                    var initializeResult = InitializeDevice(deviceSerial, listenIp, listenPort);
                    Log("Initialize sonucu: " + initializeResult);

                    if (initializeResult != Prinono.PrinonoExtError.PrinonoNoError)
                    {
                        errorMessage = "Prinono initialize hatasi: " + initializeResult;
                        Log(errorMessage);
                        return false;
                    }
                    LogTaskStep(task, "01", "Initialize tamam");

                    LogTaskStep(task, "02", "Satis hazirlik kontrolu basliyor");
                    var readyResult = EnsureReadyForSale();
                    Log("Satis hazirlik sonucu: " + readyResult);
                    // A register that is not ready stops the task unless the task is cancel-only.
                    // A cancel request must still reach CancelSale even when EcrState or Login
                    // fails.
                    if (readyResult != Prinono.PrinonoExtError.PrinonoNoError)
                    {
                        if (!(task.SadeceIptal ?? false))
                        {
                            errorMessage = "Prinono cihaz durumu satisa uygun degil: " + readyResult;
                            Log(errorMessage);
                            return false;
                        }
                    }
                    LogTaskStep(task, "02", "Satis hazirlik kontrolu tamam");

                    // Cancel-only tasks end here. Their success depends on the sale state being
                    // confirmed as settled, not just on CancelSale returning.
                    if (task.SadeceIptal ?? false)
                    {
                        return CancelActiveSale(out errorMessage);
                    }

                    LogTaskStep(task, "03", "Aktif satis temizleme basliyor");
                    // Clears any sale left open by an earlier task. PrinonoInvalidOperationError
                    // and PrinonoConnectionError are both treated as success, so a cleanup
                    // timeout, which EnsureNoActiveSaleBeforeNewTask reports as ConnectionError,
                    // does not block the new sale. Only other errors stop the task here.
                    var preSaleCleanupResult = EnsureNoActiveSaleBeforeNewTask();
                    if (preSaleCleanupResult == Prinono.PrinonoExtError.PrinonoInvalidOperationError)
                    {
                        Log("Aktif satis temizleme sonucu PrinonoInvalidOperationError. Aktif satis yok kabul edilerek devam ediliyor.");
                        preSaleCleanupResult = Prinono.PrinonoExtError.PrinonoNoError;
                    }
                    if (preSaleCleanupResult == Prinono.PrinonoExtError.PrinonoConnectionError)
                    {
                        Log("Aktif satis temizleme sonucu PrinonoConnectionError. Temizleme adimi atlanip satis akisina devam ediliyor.");
                        preSaleCleanupResult = Prinono.PrinonoExtError.PrinonoNoError;
                    }
                    if (preSaleCleanupResult != Prinono.PrinonoExtError.PrinonoNoError)
                    {
                        errorMessage = "Aktif satis temizleme hatasi: " + preSaleCleanupResult;
                        Log(errorMessage);
                        return false;
                    }
                    LogTaskStep(task, "03", "Aktif satis temizleme tamam");

                    LogTaskStep(task, "04", "Belge yukleme basliyor");
                    // LoadReceiptData may already have adjusted line prices and rounded the total
                    // up to whole lira. totalAmountTl is that final figure and is later compared
                    // with what the device collected.
                    if (!LoadReceiptData(task, out totalAmountTl, out details, out errorMessage))
                    {
                        Log("Fis/veri yukleme basarisiz: " + errorMessage);
                        return false;
                    }
                    LogTaskStep(task, "04", "Belge yukleme tamam. ToplamTL=" + totalAmountTl.ToString("N2"));

                    if (totalAmountTl <= 0)
                    {
                        errorMessage = "Belge tutari sifir veya gecersiz.";
                        Log(errorMessage);
                        return false;
                    }

                    Log("Belge tutari: " + totalAmountTl.ToString("N2") + ", Kalem sayisi: " + (details == null ? 0 : details.Count));

                    // Documents of Turu 3 skip the sale and payment flow and are printed as a
                    // returned-items slip. The invoice fields are not used on that path.
                    if (IsRetailReturnTask(task))
                        return ProcessReturnedItemsSlip(task, details, totalAmountTl, out errorMessage);

                    // Efatura selects StartSaleWithInvoice, and during polling the
                    // EndSaleWithInvoice close. Its invoice number and customer number are
                    // validated before the sale is opened.
                    bool invoiceSale = task.Efatura ?? false;
                    if (invoiceSale && !ValidateInvoiceTask(task, out errorMessage))
                    {
                        Log(errorMessage);
                        return false;
                    }

                    LogTaskStep(task, "05", invoiceSale ? "Faturali satis baslatma basliyor" : "Satis baslatma basliyor");
                    var saleStartResult = EnsureSaleStarted(invoiceSale);
                    Log("Satis baslatma sonucu: " + saleStartResult);
                    if (saleStartResult != Prinono.PrinonoExtError.PrinonoNoError)
                    {
                        errorMessage = "Prinono satis baslatma hatasi: " + saleStartResult;
                        Log(errorMessage);
                        return false;
                    }
                    LogTaskStep(task, "05", invoiceSale ? "Faturali satis baslatma tamam" : "Satis baslatma tamam");

                    LogTaskStep(task, "06", "Urun gonderimi basliyor");
                    ulong amountToPayKurus;
                    string addItemsError;
                    // amountToPayKurus comes from the device totals after the last item batch. It
                    // is the amount the device still expects, which can differ from totalAmountTl.
                    var addItemsResult = SendSaleItems(details, totalAmountTl, out amountToPayKurus, out addItemsError);
                    Log("Urun gonderim sonucu: " + addItemsResult + ", CihazOdemeKurus=" + amountToPayKurus + ", CihazOdemeTL=" + ToTl(amountToPayKurus).ToString("N2"));
                    if (addItemsResult != Prinono.PrinonoExtError.PrinonoNoError)
                    {
                        errorMessage = !string.IsNullOrWhiteSpace(addItemsError) ? addItemsError : "Prinono urun gonderim hatasi: " + addItemsResult;
                        Log(errorMessage);
                        return false;
                    }
                    LogTaskStep(task, "06", "Urun gonderimi tamam. CihazKalanTL=" + ToTl(amountToPayKurus).ToString("N2"));

                    // When Nakit has a value the payment is pushed: true means cash, false means
                    // credit card. When Nakit is null nothing is sent, and the operator chooses
                    // the payment on the device while polling runs.
                    if (task.Nakit.HasValue)
                    {
                        var paymentType = task.Nakit.Value ? Prinono.PaymentType.PrinonoCashPaymentType : Prinono.PaymentType.PrinonoCreditCardPaymentType;
                        // If the device reported 0 remaining after the items, the document total
                        // is sent instead; for example, 35.00 becomes 3500 kuruş.
                        var paymentAmountKurus = amountToPayKurus > 0 ? amountToPayKurus : ToKurus(totalAmountTl);
                        var paymentResult = Prinono.PrinonoExt.AddPayment(paymentType, paymentAmountKurus);
                        Log("Odeme gonderim sonucu: " + paymentResult + ", Tip=" + paymentType + ", TutarKurus=" + paymentAmountKurus + ", BelgeTL=" + totalAmountTl.ToString("N2"));
                        if (paymentResult != Prinono.PrinonoExtError.PrinonoNoError)
                        {
                            errorMessage = "Prinono odeme hatasi: " + paymentResult;
                            Log(errorMessage);
                            return false;
                        }
                        LogTaskStep(task, "07", "Odeme gonderildi. Tip=" + paymentType + ", TutarTL=" + ToTl(paymentAmountKurus).ToString("N2"));
                    }
                    else
                    {
                        Log("Odeme tipi bos. Cihaz uzerinden manuel odeme secimi beklenecek. TutarKurus=" + amountToPayKurus + ", BelgeTL=" + totalAmountTl.ToString("N2"));
                        LogTaskStep(task, "07", "Manuel odeme secimi bekleniyor");
                    }

                    LogTaskStep(task, "08", "Odeme sonucu bekleniyor");
                    Prinono.PrinonoEcrSaleTotals paymentTotals;
                    List<CardPaymentDetail> cardPayments;
                    // The task is passed in so an invoice sale can be closed when the device
                    // reaches the invoice menu. A false result is reported as cancelled when a
                    // cancel request exists for this task or document; otherwise it is reported as
                    // not completed or timed out.
                    if (!WaitPaymentCompletion(PaymentTimeoutSeconds, task.Id, task.BelgeId ?? 0, task, out paymentTotals, out cardPayments))
                    {
                        if (IsCancelRequested(task.Id, task.BelgeId ?? 0))
                            errorMessage = "Prinono odeme islemi iptal edildi.";
                        else
                            errorMessage = "Prinono odeme tamamlanmadi/zaman asimi.";
                        Log(errorMessage);
                        return false;
                    }
                    LogTaskStep(task, "08", "Odeme sonucu alindi");

                    decimal paidAmountTl;
                    // Payments reach the ERP only after the device reports completion. A mismatch
                    // between the paid and expected amounts fails the task even though the device
                    // has already finished the receipt.
                    if (!UpdateReceiptPaymentsFromDevice(task, paymentTotals, cardPayments, totalAmountTl, out paidAmountTl, out errorMessage))
                    {
                        Log(errorMessage);
                        return false;
                    }

                    // BasariliTutar records the amount the device actually collected, which has
                    // already been checked to be within 0.01 of totalAmountTl.
                    task.BasariliTutar = paidAmountTl;

                    Log("Odeme gorevi basarili. GorevId=" + task.Id);
                    LogTaskStep(task, "99", "Gorev tamamlandi. ToplamSureMs=" + (int)(DateTime.Now - totalStart).TotalMilliseconds);
                    return true;
                }
                catch (Exception ex)
                {
                    errorMessage = "Prinono GMP3 islem hatasi: " + ex.Message;
                    Log(errorMessage + Environment.NewLine + ex);
                    return false;
                }
                finally
                {
                    // Close runs on every path past the checks before the try, including failures
                    // and exceptions, so the next task can initialize again.
                    try { Prinono.PrinonoExt.Close(); }
                    catch { }
                    Log("Odeme gorevi bitti. GorevId=" + task.Id);
                }
            }
        }

        /// <summary>
        /// Prints a returned-items slip for a return document. It opens a plain sale (or reuses an
        /// open one), sends the same lines a sale would, then ends with
        /// EndSaleWithReturnedItemsSlip and a single payment type. No payment is sent or polled and
        /// no split-payment rows are written. BasariliTutar is set to the whole document total.
        /// </summary>
        private static bool ProcessReturnedItemsSlip(RestaurantOdemeGorevleri task, List<ReceiptLine> detaylar, decimal totalAmountTl, out string errorMessage)
        {
            errorMessage = string.Empty;
            LogTaskStep(task, "05R", "Iade/gider pusulasi basliyor");

            var saleStartResult = EnsureSaleStarted();
            Log("Iade satis baslatma sonucu: " + saleStartResult);
            if (saleStartResult != Prinono.PrinonoExtError.PrinonoNoError)
            {
                errorMessage = "Prinono iade baslatma hatasi: " + saleStartResult;
                return false;
            }

            ulong amountToPayKurus;
            string addItemsError;
            var addItemsResult = SendSaleItems(detaylar, totalAmountTl, out amountToPayKurus, out addItemsError);
            Log("Iade urun gonderim sonucu: " + addItemsResult + ", TutarKurus=" + amountToPayKurus);
            if (addItemsResult != Prinono.PrinonoExtError.PrinonoNoError)
            {
                errorMessage = !string.IsNullOrWhiteSpace(addItemsError) ? addItemsError : "Prinono iade urun gonderim hatasi: " + addItemsResult;
                return false;
            }

            var paymentType = ResolveReturnedSlipPaymentType(task);
            var result = Prinono.PrinonoExt.EndSaleWithReturnedItemsSlip(paymentType);
            Log("Iade/gider pusulasi sonlandirma sonucu: " + result + ", Tip=" + paymentType);
            if (result != Prinono.PrinonoExtError.PrinonoNoError)
            {
                errorMessage = "Prinono iade/gider pusulasi hatasi: " + result;
                return false;
            }

            // Once the slip command succeeds, the task counts as done even if the main menu is not
            // seen within about 30 seconds, so a printed slip is not reported as a failure.
            if (!WaitMainMenuAfterReturnedSlip())
                Log("Prinono iade/gider pusulasi basildi, ancak ana menu teyidi alinamadi. Belge geri alinmamasi icin gorev basarili kabul ediliyor.");

            task.BasariliTutar = totalAmountTl;
            LogTaskStep(task, "99R", "Iade/gider pusulasi tamamlandi. TutarTL=" + totalAmountTl.ToString("N2"));
            return true;
        }

        /// <summary>
        /// A document of Turu 3 counts as a retail return. A missing BelgeId, a missing document or
        /// any database exception yields false, and the task then runs as a normal sale.
        /// </summary>
        private static bool IsRetailReturnTask(RestaurantOdemeGorevleri task)
        {
            try
            {
                if (task == null || task.BelgeId == null || task.BelgeId <= 0)
                    return false;

                using (var erp = new Erp_EntitiyEntities())
                {
                    var belge = erp.Belgeler.FirstOrDefault(b => b.BelgeId == task.BelgeId.Value);
                    return belge != null && belge.Turu == 3;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Chooses the single payment type the returned slip accepts. The task's Nakit flag takes
        /// priority. Otherwise the document's existing split payments decide: any card amount
        /// (OdemeTipi 2) gives credit card, so 30 cash and 20 card gives card, while cash only or
        /// no rows gives cash. A database error also falls back to cash.
        /// </summary>
        private static Prinono.PaymentType ResolveReturnedSlipPaymentType(RestaurantOdemeGorevleri task)
        {
            if (task != null && task.Nakit.HasValue)
            {
                var paymentType = task.Nakit.Value ? Prinono.PaymentType.PrinonoCashPaymentType : Prinono.PaymentType.PrinonoCreditCardPaymentType;
                Log("Iade odeme tipi gorevden alindi. GorevId=" + task.Id + ", Nakit=" + task.Nakit.Value + ", PrinonoTip=" + paymentType);
                return paymentType;
            }

            try
            {
                int belgeId = task == null || task.BelgeId == null ? 0 : task.BelgeId.Value;
                using (var erp = new Erp_EntitiyEntities())
                {
                    var tahsilatlar = erp.BelgeParcaliTahsilatlari.Where(t => t.BelgeId == belgeId).ToList();
                    var nakit = tahsilatlar.Where(t => t.OdemeTipi == 1).Sum(t => (decimal?)t.DovizTutar) ?? 0;
                    var kart = tahsilatlar.Where(t => t.OdemeTipi == 2).Sum(t => (decimal?)t.DovizTutar) ?? 0;

                    if (nakit > 0 && kart > 0)
                        Log("Iade odemesi karma gorundu. Prinono returned slip tek odeme tipi aldigi icin kart tipi kullanilacak. BelgeId=" + belgeId);

                    return kart > 0 ? Prinono.PaymentType.PrinonoCreditCardPaymentType : Prinono.PaymentType.PrinonoCashPaymentType;
                }
            }
            catch
            {
                Log("Iade odeme tipi okunamadi, nakit varsayildi.");
                return Prinono.PaymentType.PrinonoCashPaymentType;
            }
        }

        /// <summary>
        /// Polls EcrState every 500 ms, up to 60 times (about 30 seconds), until MainMenu appears.
        /// Query errors and exceptions simply count as another attempt.
        /// </summary>
        private static bool WaitMainMenuAfterReturnedSlip()
        {
            for (int i = 0; i < 60; i++)
            {
                Thread.Sleep(500);
                try
                {
                    Prinono.PrinonoEcrState state;
                    var result = Prinono.PrinonoExt.EcrState(CommandTimeoutMs, out state);
                    Log("Iade/gider pusulasi durum deneme=" + (i + 1) + ", Sonuc=" + result + ", State=" + state);
                    if (result == Prinono.PrinonoExtError.PrinonoNoError && state == Prinono.PrinonoEcrState.MainMenu)
                        return true;
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Requires the m530_gmp3_entegre folder containing inposgmp3.exe, plus PrinonoExt.Net.dll
        /// and inposext.dll, each looked up first in the startup folder and then in its dll
        /// subfolder. Only existence is checked; nothing is loaded here.
        /// </summary>
        private static bool ValidateSdkFiles(out string errorMessage)
        {
            errorMessage = string.Empty;
            string entegreDir = Path.Combine(Application.StartupPath, "m530_gmp3_entegre");
            string loaderPath = Path.Combine(entegreDir, "inposgmp3.exe");
            string managedDll = File.Exists(Path.Combine(Application.StartupPath, "PrinonoExt.Net.dll"))
                ? Path.Combine(Application.StartupPath, "PrinonoExt.Net.dll")
                : Path.Combine(Application.StartupPath, "dll", "PrinonoExt.Net.dll");
            string nativeDll = File.Exists(Path.Combine(Application.StartupPath, "inposext.dll"))
                ? Path.Combine(Application.StartupPath, "inposext.dll")
                : Path.Combine(Application.StartupPath, "dll", "inposext.dll");

            if (Directory.Exists(entegreDir) && File.Exists(loaderPath) && File.Exists(managedDll) && File.Exists(nativeDll))
            {
                Log("SDK dosyalari bulundu. Runtime=" + entegreDir);
                return true;
            }

            errorMessage = "Prinono GMP3 dosyalari eksik. Beklenen: m530_gmp3_entegre/inposgmp3.exe, PrinonoExt.Net.dll, inposext.dll";
            return false;
        }

        /// <summary>
        /// Builds the receipt lines and the amount the register must collect for task.BelgeId.
        /// Detail rows are read in ID order, their materials are fetched in one query, and each row
        /// becomes zero, one or two lines through BuildReceiptLinesForPos. The lines are then
        /// fitted to the document total and, if enabled, rounded up to whole lira, so the line sum
        /// sent to the device matches the total used for the payment check.
        /// </summary>
        private static bool LoadReceiptData(RestaurantOdemeGorevleri task, out decimal totalAmountTl, out List<ReceiptLine> detaylar, out string errorMessage)
        {
            totalAmountTl = 0;
            detaylar = new List<ReceiptLine>();
            errorMessage = string.Empty;

            if (task.BelgeId == null || task.BelgeId <= 0)
            {
                errorMessage = "BelgeId gecersiz.";
                return false;
            }

            using (var erp = new Erp_EntitiyEntities())
            {
                var belge = erp.Belgeler.FirstOrDefault(b => b.BelgeId == task.BelgeId.Value);
                if (belge == null)
                {
                    errorMessage = "Belge bulunamadi.";
                    return false;
                }

                var belgeDetayi = erp.BelgeDetaylari
                    .Where(d => d.BelgeId == task.BelgeId.Value)
                    .OrderBy(d => d.ID)
                    .ToList();

                // Distinct material ids feed a single Contains query instead of one lookup per
                // row. Rows without a material get null info and are named from their description.
                var malzemeIdleri = belgeDetayi
                    .Where(d => d.MalzemeId.HasValue)
                    .Select(d => d.MalzemeId.Value)
                    .Distinct()
                    .ToList();

                var malzemeBilgileri = erp.Malzemeler
                    .Where(m => malzemeIdleri.Contains(m.MalzemeId))
                    .Select(m => new
                    {
                        m.MalzemeId,
                        m.Adi,
                        m.Kategorikodu,
                        m.AltKategorikodu,
                        m.GrupKodu,
                        m.Kdv,
                        m.FiyatS5
                    })
                    .ToDictionary(
                        x => x.MalzemeId,
                        x => new MaterialReceiptInfo
                        {
                            Name = x.Adi,
                            CategoryCode = x.Kategorikodu,
                            SubCategoryCode = x.AltKategorikodu,
                            GroupCode = x.GrupKodu,
                            VatRate = x.Kdv ?? 0,
                            CigaretteBasePriceTl = x.FiyatS5 ?? 0
                        });

                foreach (var d in belgeDetayi)
                {
                    // A material id missing from the dictionary leaves material null, which turns
                    // off the cigarette split for that row.
                    MaterialReceiptInfo material = null;
                    if (d.MalzemeId.HasValue)
                        malzemeBilgileri.TryGetValue(d.MalzemeId.Value, out material);
                    detaylar.AddRange(BuildReceiptLinesForPos(d, material));
                }

                // Both totals are rounded to 2 decimals away from zero, so 12.345 becomes 12.35.
                decimal grossTotalTl = Math.Round(belge.GenelToplam ?? 0, 2, MidpointRounding.AwayFromZero);
                decimal detailGrossTotalTl = Math.Round(detaylar.Sum(x => x.UnitPriceTl * x.Quantity), 2, MidpointRounding.AwayFromZero);

                // For a return document (Turu 3) with a positive line sum, that sum is used as-is
                // and the lines are not adjusted. Otherwise GenelToplam is used when positive and
                // the lines are adjusted toward it; a zero GenelToplam falls back to the line sum.
                if (belge.Turu == 3 && detailGrossTotalTl > 0)
                {
                    totalAmountTl = detailGrossTotalTl;
                }
                else
                {
                    totalAmountTl = grossTotalTl > 0 ? grossTotalTl : detailGrossTotalTl;
                    if (grossTotalTl > 0 && detailGrossTotalTl > 0)
                    {
                        ApplyReceiptTotalAdjustment(detaylar, grossTotalTl);
                        detailGrossTotalTl = Math.Round(detaylar.Sum(x => x.UnitPriceTl * x.Quantity), 2, MidpointRounding.AwayFromZero);
                    }
                }

                // Whole-lira rounding depends on runtime settings. When it is on, a total of 34.40
                // becomes 35 and one line absorbs the 0.60; see ApplyReceiptRoundingUp.
                if (PaymentServiceRuntimeSettings.ShouldApplyPosWholeLiraRounding())
                {
                    decimal roundedTotalAmountTl = RoundTlUpToWholeLira(totalAmountTl);
                    ApplyReceiptRoundingUp(detaylar, roundedTotalAmountTl);
                    totalAmountTl = roundedTotalAmountTl;
                }
                else
                {
                    Log("POS tam lira yuvarlamasi atlandi. SatisModu=" + PaymentServiceRuntimeSettings.GetSatisModu());
                }

                Log("Belge doviz bilgisi. BelgeId=" + task.BelgeId +
                    ", DovizTuru=" + belge.DovizTuru +
                    ", DovizKuru=" + (belge.DovizKuru.HasValue ? belge.DovizKuru.Value.ToString("N4") : "") +
                    ", DovizGenel=" + (belge.DovizGenelToplam.HasValue ? belge.DovizGenelToplam.Value.ToString("N2") : "") +
                    ", TLGenel=" + grossTotalTl.ToString("N2") +
                    ", KalemTLGenel=" + detailGrossTotalTl.ToString("N2") +
                    ", PosTLGenel=" + totalAmountTl.ToString("N2"));
            }

            return true;
        }

        private static void ApplyReceiptTotalAdjustment(List<ReceiptLine> details, decimal targetTotalAmountTl)
        {
            if (details == null || details.Count == 0 || targetTotalAmountTl <= 0)
                return;

            decimal currentTotal = Math.Round(details.Sum(x => x.UnitPriceTl * x.Quantity), 2, MidpointRounding.AwayFromZero);
            decimal remaining = Math.Round(targetTotalAmountTl - currentTotal, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(remaining) <= 0.01m)
                return;

            // Only lines with positive quantity and price can change. Reverse makes the last
            // receipt lines absorb the difference first.
            var adjustableItems = details
                .Where(x => x != null && x.Quantity > 0 && x.UnitPriceTl > 0)
                .Reverse()
                .ToList();

            foreach (var item in adjustableItems)
            {
                if (Math.Abs(remaining) <= 0.01m)
                    break;

                decimal oldLineTotal = Math.Round(item.UnitPriceTl * item.Quantity, 2, MidpointRounding.AwayFromZero);
                decimal adjustmentAmount = remaining;

                // A decrease is capped so the line keeps at least 0.01 per unit. For 5.00×1 at
                // most 4.99 can come off that line, and the rest of the difference moves on to
                // earlier lines.
                if (adjustmentAmount < 0)
                {
                    decimal minimumLineTotal = Math.Round(0.01m * item.Quantity, 2, MidpointRounding.AwayFromZero);
                    decimal maximumDecrease = Math.Round(oldLineTotal - minimumLineTotal, 2, MidpointRounding.AwayFromZero);
                    if (maximumDecrease <= 0)
                        continue;

                    adjustmentAmount = -Math.Min(Math.Abs(adjustmentAmount), maximumDecrease);
                }

                // The change is split per unit and rounded to cents, so a line moves by a multiple
                // of its quantity. With quantity 3 and 0.05 remaining, 0.02 per unit adds 0.06 and
                // leaves -0.01, which ends the loop. A line whose per-unit change rounds to 0 is
                // skipped.
                decimal adjustmentPerUnit = Math.Round(adjustmentAmount / item.Quantity, 2, MidpointRounding.AwayFromZero);
                if (adjustmentPerUnit == 0)
                    continue;

                item.UnitPriceTl = Math.Round(Math.Max(0.01m, item.UnitPriceTl + adjustmentPerUnit), 2, MidpointRounding.AwayFromZero);
                decimal newLineTotal = Math.Round(item.UnitPriceTl * item.Quantity, 2, MidpointRounding.AwayFromZero);
                // remaining is reduced by the line total's real change, not by the requested
                // amount, so any rounding overshoot is carried on to the earlier lines that follow
                // in the loop.
                remaining = Math.Round(remaining - (newLineTotal - oldLineTotal), 2, MidpointRounding.AwayFromZero);
            }

            decimal totalAfterAdjust = Math.Round(details.Sum(x => x.UnitPriceTl * x.Quantity), 2, MidpointRounding.AwayFromZero);
            Log("Fis kalem toplami belge toplamına dengelendi. HedefTL=" + targetTotalAmountTl.ToString("N2") +
                ", EskiTL=" + currentTotal.ToString("N2") +
                ", YeniTL=" + totalAfterAdjust.ToString("N2") +
                ", KalanFarkTL=" + Math.Round(targetTotalAmountTl - totalAfterAdjust, 2, MidpointRounding.AwayFromZero).ToString("N2"));
        }

        /// <summary>
        /// Prefers the row's gross total divided by its quantity: GenelTutar 30.00 over Miktar 4
        /// gives 7.50. Without both, it grosses up the net unit price by the VAT rate: BrmFiyati
        /// 10.00 at KdvOran 20 gives 12.00. A null row or a non-positive net price returns 0, which
        /// later drops the row.
        /// </summary>
        private static decimal ResolveGrossUnitPriceTl(BelgeDetaylari detay)
        {
            if (detay == null)
                return 0;

            decimal quantity = detay.Miktar ?? 0;
            decimal grossAmount = detay.GenelTutar ?? 0;
            if (quantity > 0 && grossAmount > 0)
                return Math.Round(grossAmount / quantity, 2, MidpointRounding.AwayFromZero);

            decimal unitNet = detay.BrmFiyati ?? 0;
            if (unitNet <= 0)
                return 0;

            decimal vatRate = detay.KdvOran ?? 0;
            return Math.Round(unitNet * (1 + (vatRate / 100m)), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Sends CancelSale. If the device answers with success, SaleInProgress or
        /// InvalidOperation, it waits for the sale to settle, and the result is whether settling
        /// was confirmed, not whether CancelSale succeeded. Any other answer is returned as a
        /// cancel error without waiting.
        /// </summary>
        private static bool CancelActiveSale(out string errorMessage)
        {
            errorMessage = string.Empty;
            var result = Prinono.PrinonoExt.CancelSale(CommandTimeoutMs);

            if (result == Prinono.PrinonoExtError.PrinonoNoError || result == Prinono.PrinonoExtError.PrinonoSaleInProgress || result == Prinono.PrinonoExtError.PrinonoInvalidOperationError)
            {
                bool settled = WaitCancelSettled();
                errorMessage = "Prinono iptal sonucu: " + result + ", DurumOnay=" + (settled ? "OK" : "BEKLENIYOR");
                Log(errorMessage);
                return settled;
            }

            errorMessage = "Prinono iptal hatasi: " + result;
            return false;
        }

        /// <summary>
        /// Polls up to 15 times, 250 ms apart, plus the time of each query. The sale counts as
        /// settled on SaleState None or SaleCancelled, on a SaleState InvalidOperation answer, or
        /// on EcrState MainMenu. Exceptions from either query are ignored for that round.
        /// </summary>
        private static bool WaitCancelSettled()
        {
            for (int i = 0; i < 15; i++)
            {
                Thread.Sleep(250);

                try
                {
                    Prinono.PrinonoEcrSaleState saleState;
                    var totals = new Prinono.PrinonoEcrSaleTotals();
                    var receipt = new Prinono.PrinonoSaleReceipt();
                    var saleStateResult = Prinono.PrinonoExt.SaleState(CommandTimeoutMs, out saleState, ref totals, ref receipt);
                    if (saleStateResult == Prinono.PrinonoExtError.PrinonoNoError)
                    {
                        if (saleState == Prinono.PrinonoEcrSaleState.None || saleState == Prinono.PrinonoEcrSaleState.SaleCancelled)
                        {
                            Log("Iptal durum onayi: SaleState=" + saleState + ", deneme=" + (i + 1));
                            return true;
                        }
                    }
                    else if (saleStateResult == Prinono.PrinonoExtError.PrinonoInvalidOperationError)
                    {
                        Log("Iptal durum onayi: SaleState InvalidOperation, deneme=" + (i + 1));
                        return true;
                    }
                }
                catch { }

                try
                {
                    Prinono.PrinonoEcrState ecrState;
                    var ecrResult = Prinono.PrinonoExt.EcrState(CommandTimeoutMs, out ecrState);
                    if (ecrResult == Prinono.PrinonoExtError.PrinonoNoError && ecrState == Prinono.PrinonoEcrState.MainMenu)
                    {
                        Log("Iptal durum onayi: EcrState=MainMenu, deneme=" + (i + 1));
                        return true;
                    }
                }
                catch { }
            }

            Log("Iptal durum onayi zaman asimi.");
            return false;
        }

        /// <summary>
        /// Calls Initialize up to 13 times with rising timeouts: six at 700 ms, four at 1200 ms,
        /// then three at 1800 ms. Only PrinonoConnectionError is retried, after a 500 ms pause;
        /// success or any other error returns at once. If every attempt fails, the last connection
        /// error is returned. The serial is trimmed and upper-cased on each attempt.
        /// </summary>
        private static Prinono.PrinonoExtError InitializeDevice(string serialNo, string listenIp, ushort listenPort)
        {
            Prinono.PrinonoExtError lastResult = Prinono.PrinonoExtError.PrinonoConnectionError;
            uint applicationNo = ResolveApplicationNo();

            var attempts = new[]
            {
                new { timeoutMs = 700, count = 6 },
                new { timeoutMs = 1200, count = 4 },
                new { timeoutMs = 1800, count = 3 }
            };

            int attemptIndex = 0;
            int totalAttempts = attempts.Sum(x => x.count);

            foreach (var attempt in attempts)
            {
                for (int i = 0; i < attempt.count; i++)
                {
                    attemptIndex++;
                    Log("Initialize deneme " + attemptIndex + "/" + totalAttempts + " (Timeout=" + attempt.timeoutMs + "ms)");
                    lastResult = Prinono.PrinonoExt.Initialize(applicationNo, (serialNo ?? string.Empty).Trim().ToUpperInvariant(), listenIp, listenPort, (uint)Math.Max(0, attempt.timeoutMs));
                    if (lastResult == Prinono.PrinonoExtError.PrinonoNoError)
                        return lastResult;

                    // Baglanti hatasinda kisa bekleyip tekrar dene.
                    if (lastResult == Prinono.PrinonoExtError.PrinonoConnectionError)
                    {
                        Thread.Sleep(500);
                        continue;
                    }

                    // Baglanti kurulamadi haricindeki hatalari hemen don.
                    return lastResult;
                }
            }

            return lastResult;
        }

        /// <summary>
        /// Shared wrapper for single device operations. Under the SDK lock it checks the SDK files,
        /// the POS and the 12-character CSN, initializes, runs the operation, and closes the
        /// session in finally. A null operation counts as PrinonoInvalidParameterError. Only
        /// PrinonoNoError counts as success; exceptions are caught and reported with their message.
        /// </summary>
        private static bool ExecuteDeviceCommand(YazarKasaPoslar aktifpos, string operationName, Func<Prinono.PrinonoExtError> operation, out string errorMessage)
        {
            lock (PrinonoSdkSync)
            {
                errorMessage = string.Empty;
                Log(operationName + " basladi.");

                if (!ValidateSdkFiles(out errorMessage))
                {
                    Log("SDK dosya kontrolu basarisiz: " + errorMessage);
                    return false;
                }

                if (aktifpos == null)
                {
                    errorMessage = "Aktif POS bulunamadi.";
                    Log(errorMessage);
                    return false;
                }

                string deviceSerial = ResolvePrinonoCsn(aktifpos);
                if (string.IsNullOrWhiteSpace(deviceSerial) || deviceSerial.Trim().Length != 12)
                {
                    errorMessage = "Prinono cihaz seri/CSN 12 karakter olmali. Mevcut: " + (deviceSerial ?? string.Empty);
                    Log(errorMessage);
                    return false;
                }

                try
                {
                    var initializeResult = InitializeDevice(deviceSerial, ResolveListenIp(aktifpos), ResolveListenPort(aktifpos));
                    Log(operationName + " initialize sonucu: " + initializeResult);
                    if (initializeResult != Prinono.PrinonoExtError.PrinonoNoError)
                    {
                        errorMessage = operationName + " initialize hatasi: " + initializeResult;
                        return false;
                    }

                    var result = operation == null ? Prinono.PrinonoExtError.PrinonoInvalidParameterError : operation();
                    Log(operationName + " sonucu: " + result);
                    if (result != Prinono.PrinonoExtError.PrinonoNoError)
                    {
                        errorMessage = operationName + " hatasi: " + result;
                        return false;
                    }

                    errorMessage = operationName + " basarili.";
                    return true;
                }
                catch (Exception ex)
                {
                    errorMessage = operationName + " istisna: " + ex.Message;
                    Log(errorMessage + Environment.NewLine + ex);
                    return false;
                }
                finally
                {
                    try { Prinono.PrinonoExt.Close(); }
                    catch { }

                    Log(operationName + " bitti.");
                }
            }
        }

        /// <summary>
        /// Reads X or Z data for one Z number, with a starting size of 8192 and a 30 s timeout; any
        /// name other than 'X' reads Z data. Only a preview of the text reaches the log, and the
        /// text is not returned to the caller.
        /// </summary>
        private static bool ReadReportData(YazarKasaPoslar aktifpos, string reportName, int zNo, out string errorMessage)
        {
            if (zNo <= 0)
            {
                errorMessage = "Rapor bilgisi icin Z no dolu olmali.";
                return false;
            }

            return ExecuteDeviceCommand(aktifpos, reportName + " rapor bilgisi", () =>
            {
                string reportData = string.Empty;
                int size = 8192;
                var result = string.Equals(reportName, "X", StringComparison.OrdinalIgnoreCase)
                    ? Prinono.PrinonoExt.XData(30000, (ushort)zNo, out reportData, ref size)
                    : Prinono.PrinonoExt.ZData(30000, (ushort)zNo, out reportData, ref size);

                Log(reportName + " rapor bilgisi sonucu: " + result + ", ZNo=" + zNo + ", Boyut=" + size);
                LogReportPreview(reportName + " rapor bilgisi", reportData);
                return result;
            }, out errorMessage);
        }

        /// <summary>
        /// Turns line breaks into spaces and keeps at most 240 characters plus '...', so a long
        /// report adds one bounded log line. Blank text logs nothing.
        /// </summary>
        private static void LogReportPreview(string title, string reportText)
        {
            if (string.IsNullOrWhiteSpace(reportText))
                return;

            string preview = reportText.Replace("\r", " ").Replace("\n", " ").Trim();
            if (preview.Length > 240)
                preview = preview.Substring(0, 240) + "...";

            Log(title + " icerik onizleme: " + preview);
        }

        /// <summary>
        /// Packs a date as a yyyymmdd number: year*10000 + month*100 + day, so month 3, day 5 gives
        /// a value ending in 0305.
        /// </summary>
        private static uint ToYmd(DateTime date)
        {
            return (uint)(date.Year * 10000 + date.Month * 100 + date.Day);
        }

        /// <summary>
        /// Asks ReceiptData for the receipt with this slip and Z number and takes its eruNo if it
        /// is positive. A failure or exception is logged, leaves eruNo at 0 and returns false.
        /// </summary>
        private static bool TryResolveEruNo(uint currentZ, uint slipNo, out uint eruNo)
        {
            eruNo = 0;

            try
            {
                Prinono.PrinonoEcrSaleTotals totals = new Prinono.PrinonoEcrSaleTotals();
                Prinono.PrinonoSaleReceipt receipt = new Prinono.PrinonoSaleReceipt(slipNo, currentZ, 0, 0);
                var result = Prinono.PrinonoExt.ReceiptData(CommandTimeoutMs, ref receipt, ref totals);
                Log("Son fis kopyasi ReceiptData ERU sonucu: " + result + ", ReceiptNo=" + receipt.receiptNo + ", ZNo=" + receipt.zNo + ", ERUNo=" + receipt.eruNo);
                if (result == Prinono.PrinonoExtError.PrinonoNoError && receipt.eruNo > 0)
                {
                    eruNo = receipt.eruNo;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log("Son fis kopyasi ERU okuma istisna: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Appends one timestamped UTF-8 line to a per-day file in the startup folder. Month and
        /// day are not zero-padded in the file name, so month 3, day 5 gives _3_5. Any IO error is
        /// swallowed, so logging never breaks a device operation.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string path = Path.Combine(Application.StartupPath, "PrinonoGmp3Log_" + DateTime.Now.Year + "_" + DateTime.Now.Month + "_" + DateTime.Now.Day + ".log");
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + (message ?? string.Empty) + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Prefixes the message with the task id, the document id (0 when absent) and the step
        /// code, so one task's progress can be followed in the shared daily log.
        /// </summary>
        private static void LogTaskStep(RestaurantOdemeGorevleri task, string step, string message)
        {
            string taskId = task == null ? "null" : task.Id.ToString();
            string belgeId = task != null && task.BelgeId.HasValue ? task.BelgeId.Value.ToString() : "0";
            Log("[Gorev=" + taskId + " Belge=" + belgeId + " Adim=" + step + "] " + message);
        }

        /// <summary>
        /// Reads the register state and handles two states before a sale: LostMemory triggers Login
        /// and a fresh state read, and LimitManagementDayPassed triggers a Z report followed by a
        /// 500 ms pause. Every other state is reported as ready; only failed SDK calls are returned
        /// as errors.
        /// </summary>
        private static Prinono.PrinonoExtError EnsureReadyForSale()
        {
            Prinono.PrinonoEcrState state;
            var result = Prinono.PrinonoExt.EcrState(CommandTimeoutMs, out state);
            if (result != Prinono.PrinonoExtError.PrinonoNoError)
                return result;

            if (state == Prinono.PrinonoEcrState.LostMemory)
            {
                result = Prinono.PrinonoExt.Login(CommandTimeoutMs);
                if (result != Prinono.PrinonoExtError.PrinonoNoError)
                    return result;

                result = Prinono.PrinonoExt.EcrState(CommandTimeoutMs, out state);
                if (result != Prinono.PrinonoExtError.PrinonoNoError)
                    return result;
            }

            if (state == Prinono.PrinonoEcrState.LimitManagementDayPassed)
            {
                result = Prinono.PrinonoExt.ZReport();
                if (result != Prinono.PrinonoExtError.PrinonoNoError)
                    return result;

                Thread.Sleep(500);
            }

            return Prinono.PrinonoExtError.PrinonoNoError;
        }

        /// <summary>
        /// Checks the paper and the register state, failing on PrintingError or ECRSuspended. The
        /// later reads of the current Z, last Z time and device clock only log their values; their
        /// results and exceptions do not change the outcome, which is true once the first checks
        /// pass.
        /// </summary>
        private static bool RunPreSaleHealthCheck(out string errorMessage)
        {
            errorMessage = string.Empty;

            var result = Prinono.PrinonoExt.CheckPrinterPaper(CommandTimeoutMs);
            Log("Saglik kontrolu kagit sonucu: " + result);
            if (result != Prinono.PrinonoExtError.PrinonoNoError)
            {
                errorMessage = "Prinono yazici/kagit kontrolu basarisiz: " + result;
                return false;
            }

            Prinono.PrinonoEcrState state;
            result = Prinono.PrinonoExt.EcrState(CommandTimeoutMs, out state);
            Log("Saglik kontrolu cihaz durumu: " + result + ", State=" + state);
            if (result != Prinono.PrinonoExtError.PrinonoNoError)
            {
                errorMessage = "Prinono cihaz durum kontrolu basarisiz: " + result;
                return false;
            }

            if (state == Prinono.PrinonoEcrState.PrintingError || state == Prinono.PrinonoEcrState.ECRSuspended)
            {
                errorMessage = "Prinono cihaz satis icin uygun ekranda degil. State=" + state;
                return false;
            }

            try
            {
                uint zNo;
                var zResult = Prinono.PrinonoExt.CurrentZ(CommandTimeoutMs, out zNo);
                Log("Saglik kontrolu currentZ sonucu: " + zResult + ", ZNo=" + zNo);
            }
            catch (Exception ex)
            {
                Log("Saglik kontrolu currentZ istisna: " + ex.Message);
            }

            try
            {
                int lastZTime = 0;
                var lastZResult = Prinono.PrinonoExt.LastZDateTime(CommandTimeoutMs, ref lastZTime);
                string lastZText = lastZTime > 0 ? Prinono.PrinonoExt.FromUnixTime(lastZTime).ToString("dd.MM.yyyy HH:mm:ss") : "";
                Log("Saglik kontrolu sonZ sonucu: " + lastZResult + ", SonZ=" + lastZText);
            }
            catch (Exception ex)
            {
                Log("Saglik kontrolu sonZ istisna: " + ex.Message);
            }

            try
            {
                int deviceTime = 0;
                var timeResult = Prinono.PrinonoExt.EcrDateTime(CommandTimeoutMs, ref deviceTime);
                string deviceTimeText = deviceTime > 0 ? Prinono.PrinonoExt.FromUnixTime(deviceTime).ToString("dd.MM.yyyy HH:mm:ss") : "";
                Log("Saglik kontrolu cihaz saati sonucu: " + timeResult + ", CihazSaati=" + deviceTimeText);
            }
            catch (Exception ex)
            {
                Log("Saglik kontrolu cihaz saati istisna: " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Overload that opens a plain sale, not an invoice sale.
        /// </summary>
        private static Prinono.PrinonoExtError EnsureSaleStarted()
        {
            return EnsureSaleStarted(false);
        }

        /// <summary>
        /// When SaleState succeeds and reports any state other than None or SaleCancelled, success
        /// is returned without starting a new sale. Otherwise, including when the SaleState query
        /// itself fails, a plain or invoice sale is started and its result returned.
        /// </summary>
        private static Prinono.PrinonoExtError EnsureSaleStarted(bool invoiceSale)
        {
            Prinono.PrinonoEcrSaleState saleState;
            var totals = new Prinono.PrinonoEcrSaleTotals();
            var receipt = new Prinono.PrinonoSaleReceipt();
            var saleStateResult = Prinono.PrinonoExt.SaleState(CommandTimeoutMs, out saleState, ref totals, ref receipt);
            if (saleStateResult == Prinono.PrinonoExtError.PrinonoNoError &&
                saleState != Prinono.PrinonoEcrSaleState.None &&
                saleState != Prinono.PrinonoEcrSaleState.SaleCancelled)
            {
                // Aktif satis varsa yeni gorevin urun/odeme akisi icin ayni satis oturumuna devam edilmelidir.
                return Prinono.PrinonoExtError.PrinonoNoError;
            }

            return invoiceSale ? Prinono.PrinonoExt.StartSaleWithInvoice(CommandTimeoutMs) : Prinono.PrinonoExt.StartSale(CommandTimeoutMs);
        }

        /// <summary>
        /// Cancels an open sale before a new task. No sale (None, SaleCancelled, or an
        /// InvalidOperation answer) is success at once. After CancelSale it polls SaleState 8
        /// times, 250 ms apart. A timeout is returned as PrinonoConnectionError, which
        /// ProcessPaymentTask then treats as success.
        /// </summary>
        private static Prinono.PrinonoExtError EnsureNoActiveSaleBeforeNewTask()
        {
            Prinono.PrinonoEcrSaleState saleState;
            var totals = new Prinono.PrinonoEcrSaleTotals();
            var receipt = new Prinono.PrinonoSaleReceipt();
            var saleStateResult = Prinono.PrinonoExt.SaleState(CommandTimeoutMs, out saleState, ref totals, ref receipt);

            if (saleStateResult == Prinono.PrinonoExtError.PrinonoInvalidOperationError)
            {
                Log("Aktif satis temizleme: SaleState PrinonoInvalidOperationError, aktif satis yok kabul edildi.");
                return Prinono.PrinonoExtError.PrinonoNoError;
            }

            if (saleStateResult != Prinono.PrinonoExtError.PrinonoNoError)
                return saleStateResult;

            if (saleState == Prinono.PrinonoEcrSaleState.None || saleState == Prinono.PrinonoEcrSaleState.SaleCancelled)
                return Prinono.PrinonoExtError.PrinonoNoError;

            Log("Aktif satis durumu algilandi. Temizleme baslatiliyor. State=" + saleState);
            var result = Prinono.PrinonoExt.CancelSale(CommandTimeoutMs);
            if (result != Prinono.PrinonoExtError.PrinonoNoError &&
                result != Prinono.PrinonoExtError.PrinonoSaleInProgress &&
                result != Prinono.PrinonoExtError.PrinonoInvalidOperationError)
            {
                return result;
            }

            for (int i = 0; i < 8; i++)
            {
                Thread.Sleep(250);
                // Each poll starts from new, default totals and receipt structures.
                totals = new Prinono.PrinonoEcrSaleTotals();
                receipt = new Prinono.PrinonoSaleReceipt();
                saleStateResult = Prinono.PrinonoExt.SaleState(CommandTimeoutMs, out saleState, ref totals, ref receipt);
                if (saleStateResult == Prinono.PrinonoExtError.PrinonoInvalidOperationError)
                {
                    Log("Aktif satis temizleme: polling SaleState PrinonoInvalidOperationError, temiz kabul edildi.");
                    return Prinono.PrinonoExtError.PrinonoNoError;
                }
                if (saleStateResult == Prinono.PrinonoExtError.PrinonoNoError &&
                    (saleState == Prinono.PrinonoEcrSaleState.None || saleState == Prinono.PrinonoEcrSaleState.SaleCancelled))
                {
                    Log("Aktif satis temizleme tamamlandi. State=" + saleState);
                    return Prinono.PrinonoExtError.PrinonoNoError;
                }
            }

            Log("Aktif satis temizleme timeout. Son state=" + saleState);
            return Prinono.PrinonoExtError.PrinonoConnectionError;
        }

        /// <summary>
        /// Converts receipt lines to device items and sends them in batches of up to 10 with
        /// AddMultipleSaleItems; a single leftover item goes through AddSaleItem. Lines with
        /// non-positive quantity or price are skipped, and if none remain, one 'FastSell Satis'
        /// item at VAT 20 for fallbackAmountTl is sent instead. A failed section lookup aborts
        /// before anything is sent. amountToPayKurus ends as the device's remaining amount after
        /// the last call.
        /// </summary>
        private static Prinono.PrinonoExtError SendSaleItems(List<ReceiptLine> details, decimal fallbackAmountTl, out ulong amountToPayKurus, out string errorMessage)
        {
            amountToPayKurus = 0;
            errorMessage = string.Empty;
            var totals = new Prinono.PrinonoEcrSaleTotals();

            if (details == null) details = new List<ReceiptLine>();
            var sectionByVatRate = LoadSectionMapByVatRate();
            var allItems = new List<Prinono.PrinonoEcrSaleItem>();

            foreach (var d in details)
            {
                decimal qty = d.Quantity;
                decimal unitPriceTl = d.UnitPriceTl;

                if (qty <= 0 || unitPriceTl <= 0) continue;

                Prinono.PrinonoEcrSaleItem singleItem;
                if (!TryCreateSaleItem(d.Name, unitPriceTl, qty, d.VatRate, ref sectionByVatRate, out singleItem, out errorMessage))
                    return Prinono.PrinonoExtError.PrinonoInvalidParameterError;

                allItems.Add(singleItem);
            }

            if (allItems.Count == 0)
            {
                Prinono.PrinonoEcrSaleItem fallbackItem;
                if (!TryCreateSaleItem("FastSell Satis", fallbackAmountTl, 1, 20, ref sectionByVatRate, out fallbackItem, out errorMessage))
                    return Prinono.PrinonoExtError.PrinonoInvalidParameterError;

                allItems.Add(fallbackItem);
            }

            // Batching example: 23 items go as 10, 10 and 3; 21 items go as 10, 10, then 1 through
            // the single-item call.
            int index = 0;
            while (index < allItems.Count)
            {
                int batchCount = Math.Min(10, allItems.Count - index);

                if (batchCount <= 1)
                {
                    Prinono.PrinonoEcrSaleItem singleItem = allItems[index];
                    var singleResult = Prinono.PrinonoExt.AddSaleItem(CommandTimeoutMs, ref singleItem, ref totals);
                    Log("Tekli urun gonderim sonucu: " + singleResult + ", Index=" + index);
                    if (singleResult != Prinono.PrinonoExtError.PrinonoNoError)
                        return singleResult;

                    amountToPayKurus = totals.amountToPay;
                    index++;
                    continue;
                }

                // The batch starts with count 0, and count is raised for each copied item, so the
                // SDK receives exactly batchCount items.
                var multiple = new Prinono.PrinonoEcrMultipleSaleItems((ushort)0);
                for (int i = 0; i < batchCount; i++)
                {
                    int realIndex = index + i;
                    multiple.items[i] = allItems[realIndex];
                    multiple.count++;
                }

                var multipleResult = Prinono.PrinonoExt.AddMultipleSaleItems(CommandTimeoutMs, ref multiple, ref totals);
                Log("Coklu urun gonderim sonucu: " + multipleResult + ", BaslangicIndex=" + index + ", IstekAdet=" + batchCount + ", EklenenAdet=" + (int)multiple.count + ", CihazKalanTL=" + ToTl(totals.amountToPay).ToString("N2"));
                if (multipleResult != Prinono.PrinonoExtError.PrinonoNoError)
                    return multipleResult;

                amountToPayKurus = totals.amountToPay;
                // The cursor advances by the count left in the structure after the call when it is
                // positive, otherwise by the number requested.
                index += (int)multiple.count > 0 ? (int)multiple.count : batchCount;
            }

            return Prinono.PrinonoExtError.PrinonoNoError;
        }

        /// <summary>
        /// Finds the device section for the VAT rate in three steps: the caller's map, then a
        /// forced reload from the device (which replaces the caller's map through ref), then the
        /// configured map, whose match is stored in the caller's map for later lines. Section 0
        /// after all three means no match; the item fails with a message naming the product and the
        /// rate.
        /// </summary>
        private static bool TryCreateSaleItem(string name, decimal unitPriceTl, decimal quantity, decimal vatRate, ref Dictionary<decimal, byte> sectionByVatRate, out Prinono.PrinonoEcrSaleItem item, out string errorMessage)
        {
            item = new Prinono.PrinonoEcrSaleItem();
            errorMessage = string.Empty;

            byte section;
            if (!TryResolveSection(vatRate, sectionByVatRate, out section))
            {
                sectionByVatRate = LoadSectionMapByVatRate(true);
            }

            if (!TryResolveSection(vatRate, sectionByVatRate, out section))
            {
                Dictionary<decimal, byte> configuredMap = PaymentServiceRuntimeSettings.GetPrinonoVatSectionMap();
                if (TryResolveSection(vatRate, configuredMap, out section))
                {
                    if (sectionByVatRate == null)
                        sectionByVatRate = new Dictionary<decimal, byte>();
                    decimal normalizedVatRate = Math.Round(vatRate < 0 ? 0 : vatRate, 2, MidpointRounding.AwayFromZero);
                    sectionByVatRate[normalizedVatRate] = section;
                    Log("Prinono KDV kismi son kontrol manuel haritadan bulundu. Kdv=" + normalizedVatRate.ToString("N2") + ", Section=" + section);
                }
            }

            if (section == 0)
            {
                errorMessage = "Prinono KDV kismi bulunamadi. Urun=" + TrimSaleItemName(name) + ", KDV=" + vatRate.ToString("N2") + ". Cihazdaki kisim/KDV tanimlarini kontrol edin.";
                Log(errorMessage);
                return false;
            }

            // Price is sent in kuruş and quantity in thousandths: 12.50 × 1.5 becomes unitPrice
            // 1250 and multiplier 1500. Discounts are always zero and the unit is always piece.
            item.name = TrimSaleItemName(name);
            item.unitPrice = ToKurus(unitPriceTl);
            item.multiplier = ToMultiplier(quantity);
            item.discountRate = 0;
            item.discountAmount = 0;
            item.section = section;
            item.unit = Prinono.Unit.PrinonoPiece;

            Log("Satis kalemi hazirlandi. Ad=" + item.name + ", BirimTL=" + unitPriceTl.ToString("N2") + ", Miktar=" + quantity.ToString("N3") + ", Kdv=" + vatRate.ToString("N2") + ", Section=" + item.section);
            return true;
        }

        private static Dictionary<decimal, byte> LoadSectionMapByVatRate()
        {
            return LoadSectionMapByVatRate(false);
        }

        /// <summary>
        /// Returns a copy of the cached map while it is under 60 minutes old, unless forceRefresh
        /// is set. Otherwise it reads sections 1 to 8 with SectionData, takes each section's VAT
        /// from its multiplier field, keeps the first section found for each rate, merges the
        /// configured map and refreshes the cache. Sections that fail or throw are logged and
        /// skipped.
        /// </summary>
        private static Dictionary<decimal, byte> LoadSectionMapByVatRate(bool forceRefresh)
        {
            if (!forceRefresh && CachedSectionByVatRate != null && (DateTime.Now - CachedSectionByVatRateAt).TotalMinutes < 60)
                return new Dictionary<decimal, byte>(CachedSectionByVatRate);

            var result = new Dictionary<decimal, byte>();

            for (byte section = 1; section <= 8; section++)
            {
                try
                {
                    var item = new Prinono.PrinonoEcrSaleItem();
                    item.section = section;
                    var res = Prinono.PrinonoExt.SectionData(CommandTimeoutMs, ref item);
                    if (res != Prinono.PrinonoExtError.PrinonoNoError)
                    {
                        Log("Kisim bilgisi okunamadi. Section=" + section + ", Hata=" + res);
                        continue;
                    }

                    decimal vatRate = NormalizeSectionVatRate(item.multiplier);
                    decimal roundedVatRate = Math.Round(vatRate, 2, MidpointRounding.AwayFromZero);

                    // When two sections carry the same rate, the lower-numbered one wins, because
                    // sections are read in ascending order.
                    if (!result.ContainsKey(roundedVatRate))
                        result.Add(roundedVatRate, section);

                    Log("Kisim bilgisi. Section=" + section + ", Ad=" + TrimSaleItemName(item.name) + ", Kdv=" + vatRate.ToString("N2"));
                }
                catch (Exception ex)
                {
                    Log("Kisim bilgisi istisna. Section=" + section + ", Hata=" + ex.Message);
                }
            }

            MergeConfiguredSectionMap(result);

            // The cache keeps its own copy while the caller gets result, so later additions by
            // TryCreateSaleItem stay local to that sale.
            CachedSectionByVatRate = new Dictionary<decimal, byte>(result);
            CachedSectionByVatRateAt = DateTime.Now;
            return result;
        }

        /// <summary>
        /// Adds configured rate-to-section pairs only for rates the device did not report. A rate
        /// the device reported keeps the device's section.
        /// </summary>
        private static void MergeConfiguredSectionMap(Dictionary<decimal, byte> map)
        {
            Dictionary<decimal, byte> configuredMap = PaymentServiceRuntimeSettings.GetPrinonoVatSectionMap();
            if (configuredMap == null || configuredMap.Count == 0)
                return;

            foreach (KeyValuePair<decimal, byte> item in configuredMap)
            {
                if (map.ContainsKey(item.Key))
                {
                    Log("Prinono manuel KDV/kisim haritasi atlandi. Cihazdan okunan deger kullaniliyor. Kdv=" + item.Key.ToString("N2") + ", ManuelSection=" + item.Value + ", CihazSection=" + map[item.Key]);
                    continue;
                }

                map[item.Key] = item.Value;
                Log("Prinono manuel KDV/kisim haritasi uygulandi. Kdv=" + item.Key.ToString("N2") + ", Section=" + item.Value);
            }
        }

        /// <summary>
        /// The section VAT arrives as an integer. Values of 100 or more are read as hundredths, so
        /// 2000 becomes 20.00 and 800 becomes 8.00, while 18 stays 18.
        /// </summary>
        private static decimal NormalizeSectionVatRate(uint rawVatRate)
        {
            decimal vatRate = rawVatRate;
            if (vatRate >= 100)
                vatRate = vatRate / 100m;
            return Math.Round(vatRate, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Negative rates count as 0, and the rate is rounded to 2 decimals before lookup, so
        /// 19.996 looks up 20.00. If that key is missing, it tries the whole-number rounding, so
        /// 8.4 finds a section stored under 8. A null map always fails.
        /// </summary>
        private static bool TryResolveSection(decimal vatRate, Dictionary<decimal, byte> sectionByVatRate, out byte section)
        {
            section = 0;
            decimal normalized = Math.Round(vatRate < 0 ? 0 : vatRate, 2, MidpointRounding.AwayFromZero);

            if (sectionByVatRate != null)
            {
                if (sectionByVatRate.TryGetValue(normalized, out section))
                    return true;

                decimal roundedToInt = Math.Round(normalized, MidpointRounding.AwayFromZero);
                if (sectionByVatRate.TryGetValue(roundedToInt, out section))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Turns one document row into receipt lines. Rows with non-positive quantity or gross
        /// price give none. A cigarette material priced above its base price is split into a VAT-0
        /// line at the base price plus a 'HIZMET' line at VAT 20 for the excess: gross 130.00 with
        /// base 115.00 gives 115.00 and 15.00 per unit, both at the row quantity. Any other row
        /// gives one line with the row's VAT rate.
        /// </summary>
        private static List<ReceiptLine> BuildReceiptLinesForPos(BelgeDetaylari detay, MaterialReceiptInfo material)
        {
            var lines = new List<ReceiptLine>();
            if (detay == null)
                return lines;

            decimal quantity = detay.Miktar ?? 0;
            decimal grossUnitPrice = ResolveGrossUnitPriceTl(detay);
            if (quantity <= 0 || grossUnitPrice <= 0)
                return lines;

            decimal cigaretteBasePriceTl = ResolveCigaretteBasePriceTl(material);
            if (IsCigaretteProduct(material) && grossUnitPrice > cigaretteBasePriceTl)
            {
                string cigaretteName = !string.IsNullOrWhiteSpace(material.Name) ? material.Name : "SIGARA";
                decimal serviceUnitPrice = Math.Round(grossUnitPrice - cigaretteBasePriceTl, 2, MidpointRounding.AwayFromZero);
                lines.Add(new ReceiptLine
                {
                    Name = ComposeSaleItemName(cigaretteName, string.Empty),
                    UnitPriceTl = cigaretteBasePriceTl,
                    Quantity = quantity,
                    VatRate = 0
                });

                if (serviceUnitPrice > 0)
                {
                    lines.Add(new ReceiptLine
                    {
                        Name = "HIZMET",
                        UnitPriceTl = serviceUnitPrice,
                        Quantity = quantity,
                        VatRate = 20
                    });
                }

                Log("Sigara POS split uygulandi. Malzeme=" + cigaretteName + ", OrjBirimTL=" + grossUnitPrice.ToString("N2") + ", SigaraTL=" + cigaretteBasePriceTl.ToString("N2") + ", HizmetBirimTL=" + serviceUnitPrice.ToString("N2") + ", Miktar=" + quantity.ToString("N3"));
                return lines;
            }

            lines.Add(new ReceiptLine
            {
                Name = BuildReceiptLineName(detay, material),
                UnitPriceTl = grossUnitPrice,
                Quantity = quantity,
                VatRate = detay.KdvOran ?? 0
            });

            return lines;
        }

        /// <summary>
        /// Uses the material name, falling back to the row description, and appends the foreign
        /// amount and currency unless the line is a service or cigarette line. ComposeSaleItemName
        /// keeps the result within 42 characters.
        /// </summary>
        private static string BuildReceiptLineName(BelgeDetaylari detay, MaterialReceiptInfo material)
        {
            string productName = string.Empty;
            if (material != null)
                productName = material.Name;

            if (string.IsNullOrWhiteSpace(productName) && detay != null)
                productName = detay.Aciklama;

            bool isService = IsServiceLine(detay, productName);
            bool isCigaretteProduct = IsCigaretteProduct(material);
            string currencyDescription = isService || isCigaretteProduct ? string.Empty : BuildCurrencyDescription(detay);

            return ComposeSaleItemName(productName, currencyDescription);
        }

        /// <summary>
        /// Returns nothing for an unset currency or DovizTuru 1 or less. Otherwise the foreign line
        /// total is written with up to two decimals and no space before the code, so 12.50 in type
        /// 2 gives '12.5USD'. A zero foreign total gives only the code.
        /// </summary>
        private static string BuildCurrencyDescription(BelgeDetaylari detay)
        {
            if (detay == null || detay.DovizTuru == null || detay.DovizTuru <= 1)
                return string.Empty;

            string currencyText = ResolveReceiptCurrencyText(detay.DovizTuru.Value);
            decimal foreignGrossTotal = detay.DovizGenelTutar ?? 0;
            if (foreignGrossTotal <= 0)
                return currencyText;

            return foreignGrossTotal.ToString("0.##", CultureInfo.InvariantCulture) + currencyText;
        }

        /// <summary>
        /// A row with no material whose description is HIZMET, or any line whose chosen name is
        /// HIZMET, counts as a service line. Case and outer spaces are ignored.
        /// </summary>
        private static bool IsServiceLine(BelgeDetaylari detay, string name)
        {
            if (detay != null && detay.MalzemeId == null && string.Equals((detay.Aciklama ?? string.Empty).Trim(), "HIZMET", StringComparison.OrdinalIgnoreCase))
                return true;

            return string.Equals((name ?? string.Empty).Trim(), "HIZMET", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only VAT-0 materials qualify. Category '003' always matches. Category '030' matches when
        /// its sub-category or group code starts with '030.01'. Otherwise the normalized name must
        /// contain TUTUN, or contain SIGARA without KAGIDI or BOREGI.
        /// </summary>
        private static bool IsCigaretteProduct(MaterialReceiptInfo material)
        {
            if (material == null)
                return false;

            if (material.VatRate != 0)
                return false;

            string categoryCode = (material.CategoryCode ?? string.Empty).Trim();
            string subCategoryCode = (material.SubCategoryCode ?? string.Empty).Trim();
            string groupCode = (material.GroupCode ?? string.Empty).Trim();
            string name = NormalizeTurkishText(material.Name);

            if (categoryCode == "003")
                return true;

            if (categoryCode == "030" && (subCategoryCode.StartsWith("030.01") || groupCode.StartsWith("030.01")))
                return true;

            return name.Contains("TUTUN") || (name.Contains("SIGARA") && !name.Contains("KAGIDI") && !name.Contains("BOREGI"));
        }

        /// <summary>
        /// Uses the material's FiyatS5 rounded to cents when it is positive, otherwise 115. A null
        /// material also gets 115.
        /// </summary>
        private static decimal ResolveCigaretteBasePriceTl(MaterialReceiptInfo material)
        {
            decimal configuredPrice = material == null ? 0 : material.CigaretteBasePriceTl;
            return configuredPrice > 0 ? Math.Round(configuredPrice, 2, MidpointRounding.AwayFromZero) : 115m;
        }

        /// <summary>
        /// Upper-cases with the invariant culture and folds İ, Ş, Ğ, Ü, Ö and Ç to ASCII letters,
        /// so name and bank matching can use plain ASCII keywords. Null becomes an empty string.
        /// </summary>
        private static string NormalizeTurkishText(string value)
        {
            value = (value ?? string.Empty).Trim().ToUpperInvariant();
            return value
                .Replace('İ', 'I')
                .Replace('Ş', 'S')
                .Replace('Ğ', 'G')
                .Replace('Ü', 'U')
                .Replace('Ö', 'O')
                .Replace('Ç', 'C');
        }

        /// <summary>
        /// Builds 'name currency' within 42 characters by cutting the product name: with '12.5USD'
        /// (7 characters), the name keeps at most 42 - 7 - 1 = 34 characters. An empty name becomes
        /// 'Urun', and a currency text of 41 or more characters is returned on its own.
        /// </summary>
        private static string ComposeSaleItemName(string productName, string currencyDescription)
        {
            productName = (productName ?? string.Empty).Trim();
            currencyDescription = (currencyDescription ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(productName))
                productName = "Urun";

            if (string.IsNullOrWhiteSpace(currencyDescription))
                return productName;

            int maxProductLength = 42 - currencyDescription.Length - 1;
            if (maxProductLength < 1)
                return currencyDescription;

            if (productName.Length > maxProductLength)
                productName = productName.Substring(0, maxProductLength).Trim();

            return productName + " " + currencyDescription;
        }

        /// <summary>
        /// Collapses runs of whitespace to one space and cuts the result to 42 characters; an empty
        /// name becomes 'FastSell Satis'. Device item names and section names in the log pass
        /// through here.
        /// </summary>
        private static string TrimSaleItemName(string name)
        {
            name = (name ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name)) name = "FastSell Satis";
            name = Regex.Replace(name, "\\s+", " ");
            if (name.Length > 42) return name.Substring(0, 42).Trim();
            return name;
        }

        /// <summary>
        /// Overload without a document id. With taskId 0, as the test payment passes, cancellation
        /// is never checked.
        /// </summary>
        private static bool WaitPaymentCompletion(int timeoutSeconds, int taskId, out Prinono.PrinonoEcrSaleTotals completedTotals)
        {
            return WaitPaymentCompletion(timeoutSeconds, taskId, 0, out completedTotals);
        }

        private static bool WaitPaymentCompletion(int timeoutSeconds, int taskId, int belgeId, out Prinono.PrinonoEcrSaleTotals completedTotals)
        {
            List<CardPaymentDetail> cardPayments;
            return WaitPaymentCompletion(timeoutSeconds, taskId, belgeId, null, out completedTotals, out cardPayments);
        }

        /// <summary>
        /// All these overloads lead to WaitPaymentCompletionCore. Only this one and the core itself
        /// pass a task, which is needed to close an invoice sale during polling.
        /// </summary>
        private static bool WaitPaymentCompletion(int timeoutSeconds, int taskId, int belgeId, RestaurantOdemeGorevleri invoiceTask, out Prinono.PrinonoEcrSaleTotals completedTotals, out List<CardPaymentDetail> cardPayments)
        {
            return WaitPaymentCompletionCore(timeoutSeconds, taskId, belgeId, invoiceTask, out completedTotals, out cardPayments);
        }

        private static bool WaitPaymentCompletion(int timeoutSeconds, int taskId, int belgeId, out Prinono.PrinonoEcrSaleTotals completedTotals, out List<CardPaymentDetail> cardPayments)
        {
            return WaitPaymentCompletionCore(timeoutSeconds, taskId, belgeId, null, out completedTotals, out cardPayments);
        }

        /// <summary>
        /// Polls the register every 700 ms until the sale finishes or the deadline passes (120 s
        /// when timeoutSeconds is 0 or less). Each round, in order: a pending cancel request
        /// cancels the sale and fails; SaleState is read, its totals are kept, and the receipt is
        /// kept once it has both a receipt number and a Z number; SaleCancelled fails; state None
        /// finishes, unless an e-invoice task has not been closed yet; the invoice menu triggers
        /// CompleteInvoiceSale once; EcrState MainMenu also finishes.
        /// </summary>
        private static bool WaitPaymentCompletionCore(int timeoutSeconds, int taskId, int belgeId, RestaurantOdemeGorevleri invoiceTask, out Prinono.PrinonoEcrSaleTotals completedTotals, out List<CardPaymentDetail> cardPayments)
        {
            completedTotals = new Prinono.PrinonoEcrSaleTotals();
            cardPayments = new List<CardPaymentDetail>();
            DateTime end = DateTime.Now.AddSeconds(timeoutSeconds <= 0 ? PaymentTimeoutSeconds : timeoutSeconds);
            Prinono.PrinonoEcrSaleTotals lastTotals = new Prinono.PrinonoEcrSaleTotals();
            Prinono.PrinonoSaleReceipt lastReceipt = new Prinono.PrinonoSaleReceipt();
            bool haveReceipt = false;
            bool invoiceSaleClosed = false;

            while (DateTime.Now < end)
            {
                // Cancellation is checked only for real tasks (taskId above 0) and before each
                // device query, so a cancel request is noticed within about one polling round.
                if (taskId > 0 && IsCancelRequested(taskId, belgeId))
                {
                    string cancelMessage;
                    CancelActiveSale(out cancelMessage);
                    Log("Odeme beklerken iptal istendi. GorevId=" + taskId + ", " + cancelMessage);
                    return false;
                }

                Prinono.PrinonoEcrSaleState saleState;
                var totals = new Prinono.PrinonoEcrSaleTotals();
                var receipt = new Prinono.PrinonoSaleReceipt();
                var saleResult = Prinono.PrinonoExt.SaleState(CommandTimeoutMs, out saleState, ref totals, ref receipt);
                if (saleResult == Prinono.PrinonoExtError.PrinonoNoError)
                {
                    lastTotals = totals;
                    if (receipt.receiptNo > 0 && receipt.zNo > 0)
                    {
                        lastReceipt = receipt;
                        haveReceipt = true;
                    }
                }

                if (saleResult == Prinono.PrinonoExtError.PrinonoNoError && saleState == Prinono.PrinonoEcrSaleState.SaleCancelled)
                    return false;

                // An e-invoice task must have sent its invoice close before state None counts as
                // completion. Plain sales, and tasks without Efatura, finish as soon as no sale is
                // active.
                if (saleResult == Prinono.PrinonoExtError.PrinonoNoError && (invoiceTask == null || !(invoiceTask.Efatura ?? false) || invoiceSaleClosed))
                {
                    if (saleState == Prinono.PrinonoEcrSaleState.None)
                    {
                        // Final totals come from this round's receipt. If that receipt lacks a
                        // receipt number or Z number, ReadFinalReceiptTotals returns this round's
                        // SaleState totals.
                        completedTotals = ReadFinalReceiptTotals(receipt, totals, out cardPayments);
                        LogPaymentTotals("Odeme tamamlandi", completedTotals);
                        return true;
                    }
                }

                Prinono.PrinonoEcrState ecrState;
                var ecrResult = Prinono.PrinonoExt.EcrState(CommandTimeoutMs, out ecrState);
                if (ecrResult == Prinono.PrinonoExtError.PrinonoNoError && ecrState == Prinono.PrinonoEcrState.SaleInvoiceMenu && invoiceTask != null)
                {
                    if ((invoiceTask.Efatura ?? false) && !invoiceSaleClosed)
                    {
                        string invoiceError;
                        // The invoice close is sent only once; the flag stops it being sent again
                        // while the device still shows the invoice menu. A failed close ends
                        // polling as not completed.
                        invoiceSaleClosed = CompleteInvoiceSale(invoiceTask, out invoiceError);
                        if (!invoiceSaleClosed)
                        {
                            Log("Faturali satis kapatilamadi: " + invoiceError);
                            return false;
                        }
                        Log("Faturali satis kapatma komutu gonderildi. GorevId=" + invoiceTask.Id);
                        Thread.Sleep(700);
                        continue;
                    }
                }

                if (ecrResult == Prinono.PrinonoExtError.PrinonoNoError && ecrState == Prinono.PrinonoEcrState.MainMenu)
                {
                    // Reaching MainMenu also ends polling. If no receipt numbers were ever seen,
                    // the last SaleState totals are used without a ReceiptData read, and the card
                    // breakdown stays empty.
                    completedTotals = haveReceipt ? ReadFinalReceiptTotals(lastReceipt, lastTotals, out cardPayments) : lastTotals;
                    LogPaymentTotals("Odeme tamamlandi ana menu", completedTotals);
                    return true;
                }

                Thread.Sleep(700);
            }

            return false;
        }

        /// <summary>
        /// Reads the printed receipt's totals with up to 10 ReceiptData calls, 300 ms apart; the
        /// first success also loads the card amounts per acquirer. A receipt without both numbers,
        /// or 10 failed calls, returns the SaleState totals passed in, with an empty card list.
        /// </summary>
        private static Prinono.PrinonoEcrSaleTotals ReadFinalReceiptTotals(Prinono.PrinonoSaleReceipt receipt, Prinono.PrinonoEcrSaleTotals fallbackTotals, out List<CardPaymentDetail> cardPayments)
        {
            cardPayments = new List<CardPaymentDetail>();

            if (receipt.receiptNo <= 0 || receipt.zNo <= 0)
                return fallbackTotals;

            Prinono.PrinonoEcrSaleTotals totals = new Prinono.PrinonoEcrSaleTotals();
            Prinono.PrinonoSaleReceipt req = receipt;
            for (int i = 0; i < 10; i++)
            {
                Prinono.PrinonoExtError result = Prinono.PrinonoExt.ReceiptData(CommandTimeoutMs, ref req, ref totals);
                Log("ReceiptData deneme " + (i + 1) + "/10 sonucu: " + result + ", FisNo=" + receipt.receiptNo + ", ZNo=" + receipt.zNo + ", Nakit=" + ToTl(totals.cashPaymentAmount).ToString("N2") + ", Kart=" + ToTl(totals.creditCardPaymentAmount).ToString("N2") + ", Kalan=" + ToTl(totals.amountToPay).ToString("N2"));
                if (result == Prinono.PrinonoExtError.PrinonoNoError)
                {
                    cardPayments = ReadReceiptCardPayments(receipt);
                    return totals;
                }
                Thread.Sleep(300);
            }

            Log("ReceiptData okunamadi, son SaleState toplamlarina donuldu. FisNo=" + receipt.receiptNo + ", ZNo=" + receipt.zNo);
            return fallbackTotals;
        }

        /// <summary>
        /// Reads the extended receipt totals to split card payments by acquirer. At most 8 acquirer
        /// entries are read, even if totalCount is higher; zero amounts are skipped, and each kept
        /// entry gets a hint from ResolveBankHintFromAcquirerId. A failed read or an exception
        /// returns whatever entries were gathered, which is none when the read itself fails.
        /// </summary>
        private static List<CardPaymentDetail> ReadReceiptCardPayments(Prinono.PrinonoSaleReceipt receipt)
        {
            var result = new List<CardPaymentDetail>();

            try
            {
                var totals = new Prinono.PrinonoEcrSaleTotalsExt();
                var req = receipt;
                var readResult = Prinono.PrinonoExt.ReceiptData(CommandTimeoutMs, ref req, ref totals);
                Log("ReceiptDataExt banka sonucu: " + readResult + ", BankaAdet=" + totals.creditCardPayment.totalCount + ", BankaToplam=" + ToTl(totals.creditCardPayment.totalAmount).ToString("N2"));
                if (readResult != Prinono.PrinonoExtError.PrinonoNoError)
                    return result;

                uint acquirerCount = totals.creditCardPayment.totalCount;
                for (uint i = 0; i < acquirerCount && i < 8; i++)
                {
                    int acquirerId = Convert.ToInt32(totals.creditCardPayment.acquires[i].id);
                    decimal amountTl = ToTl(totals.creditCardPayment.acquires[i].amount);
                    if (amountTl <= 0)
                        continue;

                    string bankHint = ResolveBankHintFromAcquirerId(acquirerId);
                    result.Add(new CardPaymentDetail
                    {
                        AcquirerId = acquirerId,
                        AmountTl = amountTl,
                        BankHint = bankHint
                    });
                    Log("Banka odemesi okundu. AcquirerId=" + acquirerId + ", BankaHint=" + (bankHint ?? string.Empty) + ", TutarTL=" + amountTl.ToString("N2"));
                }
            }
            catch (Exception ex)
            {
                Log("Banka odemesi okuma istisna: " + ex.Message);
            }

            return result;
        }

        private static void LogPaymentTotals(string prefix, Prinono.PrinonoEcrSaleTotals totals)
        {
            Log(prefix + ". Toplam=" + ToTl(totals.totalAmount).ToString("N2") + ", Kalan=" + ToTl(totals.amountToPay).ToString("N2") + ", Nakit=" + ToTl(totals.cashPaymentAmount).ToString("N2") + ", Kart=" + ToTl(totals.creditCardPaymentAmount).ToString("N2") + ", Kalem=" + totals.itemCount);
        }

        /// <summary>
        /// Non-invoice tasks always pass. For Efatura, the invoice number, trimmed and upper-cased,
        /// must be 1 to 16 characters, and the customer number must have 10 or 11 digits once every
        /// non-digit is removed; '12-345-678-90' keeps 10 digits.
        /// </summary>
        private static bool ValidateInvoiceTask(RestaurantOdemeGorevleri task, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (task == null || !(task.Efatura ?? false))
                return true;

            string invoiceNo = NormalizeInvoiceNo(task.FaturaNo);
            if (string.IsNullOrWhiteSpace(invoiceNo))
            {
                errorMessage = "Prinono faturali satis icin fatura no bos olamaz.";
                return false;
            }

            if (invoiceNo.Length > 16)
            {
                errorMessage = "Prinono faturali satis icin fatura no 16 karakteri gecemez. FaturaNo=" + invoiceNo;
                return false;
            }

            string customerNo = NormalizeCustomerNo(task.TckVkno);
            if (customerNo.Length != 10 && customerNo.Length != 11)
            {
                errorMessage = "Prinono faturali satis icin VKN/TCKN 10 veya 11 hane olmali. Mevcut=" + (task.TckVkno ?? string.Empty);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates again, then closes the open invoice sale with EndSaleWithInvoice. A 10-digit
        /// customer number is sent as Vkn and an 11-digit one as Tckn. One slip is requested and no
        /// delivery note.
        /// </summary>
        private static bool CompleteInvoiceSale(RestaurantOdemeGorevleri task, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (!ValidateInvoiceTask(task, out errorMessage))
                return false;

            var invoice = new Prinono.PrinonoInvoiceData();
            invoice.invoiceType = ResolveInvoiceType(task);
            string customerNo = NormalizeCustomerNo(task.TckVkno);
            invoice.noType = customerNo.Length == 10 ? Prinono.CustomerNoType.Vkn : Prinono.CustomerNoType.Tckn;
            invoice.customerNo = customerNo;
            invoice.invoiceNo = NormalizeInvoiceNo(task.FaturaNo);
            invoice.slipCount = 1;
            invoice.printDeliveryNote = 0;

            Log("Faturali satis kapatma basliyor. GorevId=" + task.Id + ", BelgeId=" + (task.BelgeId.HasValue ? task.BelgeId.Value.ToString() : string.Empty) + ", InvoiceType=" + invoice.invoiceType + ", NoType=" + invoice.noType + ", CustomerNo=" + invoice.customerNo + ", InvoiceNo=" + invoice.invoiceNo);
            var result = Prinono.PrinonoExt.EndSaleWithInvoice(ref invoice);
            Log("Faturali satis kapatma sonucu: " + result + ", GorevId=" + task.Id);
            if (result != Prinono.PrinonoExtError.PrinonoNoError)
            {
                errorMessage = "Prinono faturali satis kapatma hatasi: " + result;
                return false;
            }

            return true;
        }

        /// <summary>
        /// FaturaTipi 0 maps to Ekort and 2 to Bilet; null, 1 and every other value map to Basit.
        /// </summary>
        private static Prinono.InvoiceType ResolveInvoiceType(RestaurantOdemeGorevleri task)
        {
            int faturaTipi = task != null && task.FaturaTipi.HasValue ? task.FaturaTipi.Value : 1;
            switch (faturaTipi)
            {
                case 0:
                    return Prinono.InvoiceType.Ekort;
                case 2:
                    return Prinono.InvoiceType.Bilet;
                default:
                    return Prinono.InvoiceType.Basit;
            }
        }

        /// <summary>
        /// Keeps only digit characters. Null or blank input gives an empty string, which fails the
        /// 10/11-digit check.
        /// </summary>
        private static string NormalizeCustomerNo(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var sb = new StringBuilder();
            foreach (char c in value)
            {
                if (char.IsDigit(c))
                    sb.Append(c);
            }

            return sb.ToString();
        }

        private static string NormalizeInvoiceNo(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// True when this task itself is flagged SadeceIptal, or when another task for the same
        /// document is a cancel-only request that is neither marked successful nor marked failed. A
        /// database exception returns false, so polling continues instead of cancelling.
        /// </summary>
        private static bool IsCancelRequested(int taskId, int belgeId)
        {
            try
            {
                using (var erp = new Erp_EntitiyEntities())
                {
                    if (erp.RestaurantOdemeGorevleri.Where(o => o.Id == taskId && o.SadeceIptal == true).Select(o => o.Id).Any())
                        return true;

                    if (belgeId > 0)
                    {
                        return erp.RestaurantOdemeGorevleri
                            .Where(o => o.BelgeId == belgeId && o.Id != taskId && o.SadeceIptal == true && o.Basarili != true && o.Hatali != true)
                            .Select(o => o.Id)
                            .Any();
                    }

                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns the device's cash and card totals into the document's split-payment rows. The paid
        /// sum must equal the expected total within 0.01: expected 35.00 with cash 20.00 and card
        /// 15.00 passes, while a paid sum of 34.98 fails. The document's existing split rows are
        /// removed, then the cash, per-acquirer card and leftover card rows are added and saved
        /// with one SaveChanges call.
        /// </summary>
        private static bool UpdateReceiptPaymentsFromDevice(RestaurantOdemeGorevleri task, Prinono.PrinonoEcrSaleTotals totals, List<CardPaymentDetail> cardPayments, decimal fallbackAmountTl, out decimal paidAmountTl, out string errorMessage)
        {
            paidAmountTl = 0;
            errorMessage = string.Empty;

            if (task == null || task.BelgeId == null || task.BelgeId <= 0)
            {
                errorMessage = "Cihaz odemesi belgeye islenemedi. Odeme gorevi veya BelgeId gecersiz.";
                return false;
            }

            decimal cashAmountTl = ToTl(totals.cashPaymentAmount);
            decimal cardAmountTl = ToTl(totals.creditCardPaymentAmount);

            // A device report of zero cash and zero card is accepted only for a cash task, which
            // is then booked entirely as cash at the expected amount. A card or manual-choice task
            // fails here rather than book an unknown split.
            if (cashAmountTl <= 0 && cardAmountTl <= 0)
            {
                if (task.Nakit == true)
                    cashAmountTl = fallbackAmountTl;
                else
                {
                    errorMessage = "Cihaz odeme dagilimi okunamadi. Manuel odemede nakit/kart ayrimi bilinmeden belge kapatilmayacak.";
                    return false;
                }
            }

            paidAmountTl = Math.Round(cashAmountTl + cardAmountTl, 2, MidpointRounding.AwayFromZero);
            decimal expectedAmountTl = Math.Round(fallbackAmountTl, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(paidAmountTl - expectedAmountTl) > 0.01m)
            {
                errorMessage = "Cihaz odeme tutari belge tutari ile uyusmuyor. BelgeTL=" + expectedAmountTl.ToString("N2") + ", CihazTL=" + paidAmountTl.ToString("N2") + ", NakitTL=" + cashAmountTl.ToString("N2") + ", KartTL=" + cardAmountTl.ToString("N2");
                return false;
            }

            using (var erp = new Erp_EntitiyEntities())
            {
                var belge = erp.Belgeler.FirstOrDefault(b => b.BelgeId == task.BelgeId.Value);
                if (belge == null)
                {
                    errorMessage = "Cihaz odemesi belgeye islenemedi. Belge bulunamadi. BelgeId=" + task.BelgeId;
                    Log(errorMessage);
                    return false;
                }

                YazarKasaPoslar yazarKasaPos = null;
                if (task.PosId.HasValue)
                {
                    yazarKasaPos = erp.YazarKasaPoslar.FirstOrDefault(p => p.Id == task.PosId.Value);
                }
                // A bank hint from the POS name is computed once; when present, it overrides each
                // acquirer's hint for every card row.
                string bankHint = ResolveBankHintFromPos(yazarKasaPos);

                foreach (var eski in erp.BelgeParcaliTahsilatlari.Where(t => t.BelgeId == task.BelgeId.Value).ToList())
                    erp.BelgeParcaliTahsilatlari.Remove(eski);

                int dovizTuru = belge.DovizTuru ?? 1;
                decimal dovizKuru = belge.DovizKuru ?? 1;
                string dovizYazi = ResolveCurrencyText(dovizTuru);
                string warehouseCode = ResolveWarehouseCode(erp, belge);

                // AddDevicePayment skips amounts of 0 or less, so a card-only sale adds no cash
                // row.
                AddDevicePayment(erp, belge, cashAmountTl, 1, dovizTuru, dovizYazi, dovizKuru, warehouseCode);

                decimal detailedCardAmountTl = 0;
                if (cardPayments != null && cardPayments.Count > 0)
                {
                    foreach (var cardPayment in cardPayments)
                    {
                        string paymentBankHint = string.IsNullOrWhiteSpace(bankHint) ? cardPayment.BankHint : bankHint;
                        AddDevicePayment(erp, belge, cardPayment.AmountTl, 2, dovizTuru, dovizYazi, dovizKuru, warehouseCode, paymentBankHint, cardPayment.AcquirerId);
                        detailedCardAmountTl += cardPayment.AmountTl;
                    }
                }

                // Any card total not covered by acquirer entries is booked as one more card row
                // with the POS hint; card 15.00 with 10.00 itemized adds a 5.00 row. A gap of 0.01
                // or less is not booked.
                decimal remainingCardAmountTl = Math.Round(cardAmountTl - detailedCardAmountTl, 2, MidpointRounding.AwayFromZero);
                if (remainingCardAmountTl > 0.01m)
                    AddDevicePayment(erp, belge, remainingCardAmountTl, 2, dovizTuru, dovizYazi, dovizKuru, warehouseCode, bankHint);

                // EklemeZamani is set to 3 minutes before now and is saved in the same SaveChanges
                // as the payment rows.
                belge.EklemeZamani = DateTime.Now.AddMinutes(-3);
                erp.SaveChanges();
                Log("Cihaz odemeleri belgeye islendi. BelgeId=" + task.BelgeId + ", NakitTL=" + cashAmountTl.ToString("N2") + ", KartTL=" + cardAmountTl.ToString("N2"));
            }

            return true;
        }

        /// <summary>
        /// Looks up the document's warehouse code. A missing AmbarId or an unknown warehouse gives
        /// an empty code, and payment-type matching then skips the warehouse step.
        /// </summary>
        private static string ResolveWarehouseCode(Erp_EntitiyEntities erp, Belgeler belge)
        {
            if (erp == null || belge == null || belge.AmbarId == null)
                return string.Empty;

            int ambarId = belge.AmbarId.Value;
            return erp.MalzemeAmbarlari
                .Where(a => a.ID == ambarId)
                .Select(a => a.AmbarKodu)
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Adds one split-payment row in the document's currency. For foreign currency the TL
        /// amount is divided by the rate, so 350.00 TL at rate 35 gives 10.00; TL documents keep
        /// the amount as is. A rate of 0 or less is treated as 1. Cash rows (type 1) take the
        /// matched cash code and card rows (type 2) the matched POS code; without a matching
        /// payment type the text falls back to NAKIT or BANKA/KART.
        /// </summary>
        private static void AddDevicePayment(Erp_EntitiyEntities erp, Belgeler belge, decimal amountTl, int odemeTipi, int dovizTuru, string dovizYazi, decimal dovizKuru, string ambarKodu, string bankHint = null, int? acquirerId = null)
        {
            if (amountTl <= 0)
                return;

            if (dovizKuru <= 0)
                dovizKuru = 1;

            decimal dovizTutar = dovizTuru > 1 ? Math.Round(amountTl / dovizKuru, 2, MidpointRounding.AwayFromZero) : Math.Round(amountTl, 2, MidpointRounding.AwayFromZero);
            var perakendeOdemeTipi = ResolveRetailPaymentType(erp, odemeTipi, dovizTuru, ambarKodu, bankHint);

            string odemeTipiYazi = perakendeOdemeTipi != null && !string.IsNullOrWhiteSpace(perakendeOdemeTipi.Aciklama)
                ? perakendeOdemeTipi.Aciklama
                : odemeTipi == 1 ? "NAKIT" : "BANKA/KART";
            string kasaKodu = perakendeOdemeTipi != null ? perakendeOdemeTipi.KasaKodu ?? string.Empty : string.Empty;
            string cariPosKodu = perakendeOdemeTipi != null ? perakendeOdemeTipi.PosKodu ?? string.Empty : string.Empty;

            erp.BelgeParcaliTahsilatlari.Add(new BelgeParcaliTahsilatlari
            {
                OdemeTipi = odemeTipi,
                OdemeTipiYazi = odemeTipiYazi,
                SirketKodu = belge.SirketKodu,
                BelgeId = belge.BelgeId,
                DovizKuru = dovizKuru,
                DovizTuru = dovizTuru,
                DovizTuruYazi = dovizYazi,
                DovizTutar = dovizTutar,
                CariKasaKodu = odemeTipi == 1 ? kasaKodu : string.Empty,
                CariPosKodu = odemeTipi == 2 ? cariPosKodu : string.Empty
            });

            Log("Odeme tipi eslendi. OdemeTipi=" + odemeTipi + ", DovizTuru=" + dovizTuru + ", AmbarKodu=" + (ambarKodu ?? string.Empty) +
                ", AcquirerId=" + (acquirerId.HasValue ? acquirerId.Value.ToString() : string.Empty) +
                ", BankaHint=" + (bankHint ?? string.Empty) +
                ", Aciklama=" + odemeTipiYazi + ", KasaKodu=" + kasaKodu + ", PosKodu=" + cariPosKodu +
                ", Tutar=" + dovizTutar.ToString("N2") + " " + dovizYazi);
        }

        /// <summary>
        /// Picks a retail payment type with the same payment type and currency, ordered by Id. With
        /// a warehouse code it tries, in order: a bank-hint match within that warehouse, then the
        /// first entry for that warehouse. It then tries a bank-hint match across all candidates,
        /// the first entry with no warehouse, and finally the first entry of any kind. With no
        /// candidates it returns null.
        /// </summary>
        private static PerakendeOdemeTipleri ResolveRetailPaymentType(Erp_EntitiyEntities erp, int odemeTipi, int dovizTuru, string ambarKodu, string bankHint = null)
        {
            if (erp == null) return null;
            string normalizedAmbar = (ambarKodu ?? string.Empty).Trim();

            var candidates = erp.PerakendeOdemeTipleri
                .Where(p => p.OdemeTipi == odemeTipi && p.DovizTipi == dovizTuru)
                .OrderBy(p => p.Id)
                .ToList();

            if (!string.IsNullOrWhiteSpace(normalizedAmbar))
            {
                var warehouseCandidates = candidates.Where(p => string.Equals((p.AmbarKodu ?? string.Empty).Trim(), normalizedAmbar, StringComparison.OrdinalIgnoreCase));
                var bankWarehouseMatch = ResolvePaymentTypeByBankHint(warehouseCandidates, bankHint);
                if (bankWarehouseMatch != null)
                    return bankWarehouseMatch;

                var warehouseMatch = warehouseCandidates.FirstOrDefault();
                if (warehouseMatch != null)
                    return warehouseMatch;
            }

            var bankMatch = ResolvePaymentTypeByBankHint(candidates, bankHint);
            if (bankMatch != null)
                return bankMatch;

            return candidates.FirstOrDefault(p => string.IsNullOrWhiteSpace(p.AmbarKodu)) ?? candidates.FirstOrDefault();
        }

        /// <summary>
        /// Matches only the hint strings YKB, ZIRAAT and VAKIF against the normalized description,
        /// cash code and POS code, accepting the spellings listed. Any other or empty hint returns
        /// null.
        /// </summary>
        private static PerakendeOdemeTipleri ResolvePaymentTypeByBankHint(IEnumerable<PerakendeOdemeTipleri> adaylar, string bankHint)
        {
            if (adaylar == null || string.IsNullOrWhiteSpace(bankHint))
                return null;

            string hint = NormalizeTurkishText(bankHint);
            foreach (var aday in adaylar)
            {
                string searchable = NormalizeTurkishText((aday.Aciklama ?? string.Empty) + " " + (aday.KasaKodu ?? string.Empty) + " " + (aday.PosKodu ?? string.Empty));
                if (hint == "YKB" && (searchable.Contains("YKB") || searchable.Contains("YKP") || searchable.Contains("YAPI") || searchable.Contains("YAPIKREDI")))
                    return aday;
                if (hint == "ZIRAAT" && (searchable.Contains("ZIRAAT") || searchable.Contains("ZIRRAT") || searchable.Contains("ZIRAT")))
                    return aday;
                if (hint == "VAKIF" && (searchable.Contains("VAKIF") || searchable.Contains("VAKIFBANK")))
                    return aday;
            }

            return null;
        }

        /// <summary>
        /// Maps three acquirer ids to hint strings. Every other id gives an empty hint, which
        /// leaves the payment-type choice to the warehouse and default rules.
        /// </summary>
        private static string ResolveBankHintFromAcquirerId(int acquirerId)
        {
            switch (acquirerId)
            {
                case 67:
                    return "YKB";
                case 10:
                    return "ZIRAAT";
                case 15:
                    return "VAKIF";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Derives a hint from the POS name using the same spellings as
        /// ResolvePaymentTypeByBankHint. ZIRAAT is tested first, so a name that contains several
        /// keywords gets that hint.
        /// </summary>
        private static string ResolveBankHintFromPos(YazarKasaPoslar pos)
        {
            if (pos == null || string.IsNullOrWhiteSpace(pos.Adi))
                return string.Empty;

            string name = NormalizeTurkishText(pos.Adi);

            if (name.Contains("ZIRAAT") || name.Contains("ZIRRAT") || name.Contains("ZIRAT"))
                return "ZIRAAT";
            if (name.Contains("YKB") || name.Contains("YKP") || name.Contains("YAPI") || name.Contains("YAPIKREDI"))
                return "YKB";
            if (name.Contains("VAKIF") || name.Contains("VAKIFBANK"))
                return "VAKIF";

            return string.Empty;
        }

        /// <summary>
        /// Sum of the cash and card payments, converted to lira.
        /// </summary>
        private static decimal TotalPaidTl(Prinono.PrinonoEcrSaleTotals totals)
        {
            return ToTl(totals.cashPaymentAmount) + ToTl(totals.creditCardPaymentAmount);
        }

        /// <summary>
        /// Kuruş to lira, so 1250 becomes 12.50.
        /// </summary>
        private static decimal ToTl(ulong amountKurus)
        {
            return Math.Round(Convert.ToDecimal(amountKurus) / 100m, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Currency codes for payment rows: 2, 3 and 5 map to codes, and any other value, including
        /// 1, maps to TRY.
        /// </summary>
        private static string ResolveCurrencyText(int dovizTuru)
        {
            if (dovizTuru == 2) return "USD";
            if (dovizTuru == 3) return "EUR";
            if (dovizTuru == 5) return "GBP";
            return "TRY";
        }

        /// <summary>
        /// Same mapping for item names, except that unknown foreign types show 'DOVIZ' instead of
        /// TRY. BuildCurrencyDescription calls it only for DovizTuru above 1.
        /// </summary>
        private static string ResolveReceiptCurrencyText(int dovizTuru)
        {
            if (dovizTuru == 2) return "USD";
            if (dovizTuru == 3) return "EUR";
            if (dovizTuru == 5) return "GBP";
            return "DOVIZ";
        }

        /// <summary>
        /// CSN sources in order: OkcSeriNo, then CihazId, then a positive KasaKodu as text. The
        /// callers then check the result for 12 characters.
        /// </summary>
        private static string ResolvePrinonoCsn(YazarKasaPoslar pos)
        {
            if (pos == null) return string.Empty;
            if (!string.IsNullOrWhiteSpace(pos.OkcSeriNo)) return pos.OkcSeriNo.Trim();
            if (!string.IsNullOrWhiteSpace(pos.CihazId)) return pos.CihazId.Trim();
            if (pos.KasaKodu > 0) return pos.KasaKodu.ToString();
            return string.Empty;
        }

        /// <summary>
        /// A blank IP falls back to the loopback address 127.0.0.1.
        /// </summary>
        private static string ResolveListenIp(YazarKasaPoslar pos)
        {
            var ip = pos == null ? string.Empty : (pos.Ip ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(ip) ? "127.0.0.1" : ip;
        }

        /// <summary>
        /// Port text that is blank, not a valid 16-bit number, or 0 falls back to
        /// DefaultListenPort.
        /// </summary>
        private static ushort ResolveListenPort(YazarKasaPoslar pos)
        {
            ushort port;
            if (!ushort.TryParse(pos == null ? string.Empty : (pos.Port ?? string.Empty).Trim(), out port) || port == 0)
                port = DefaultListenPort;
            return port;
        }

        private static uint ResolveApplicationNo()
        {
            uint value;
            string raw = (ConfigurationManager.AppSettings["PrinonoGmp3UygulamaNo"] ?? string.Empty).Trim();
            if (!uint.TryParse(raw, out value) || value == 0)
                value = DefaultPrinonoGmp3UygulamaNo;
            return value;
        }

        /// <summary>
        /// Lira to kuruş with half-away-from-zero rounding, so 12.345 becomes 1235. Negative
        /// amounts become 0.
        /// </summary>
        private static ulong ToKurus(decimal amountTl)
        {
            if (amountTl < 0) amountTl = 0;
            return Convert.ToUInt64(Math.Round(amountTl * 100m, 0, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Rounds up to the next whole lira: 34.01 becomes 35, and 35.00 stays 35. Non-positive
        /// totals give 0.
        /// </summary>
        private static decimal RoundTlUpToWholeLira(decimal amountTl)
        {
            if (amountTl <= 0)
                return 0;

            return Math.Ceiling(amountTl);
        }

        /// <summary>
        /// Adds the round-up difference to one line, and only when the difference is between 0 and
        /// 1. It prefers the last line where the per-unit share times the quantity equals the
        /// difference exactly; 0.60 on a quantity-3 line adds 0.20 per unit. Otherwise it takes the
        /// last line with positive quantity and price. A per-unit share that rounds to 0 becomes
        /// 0.01.
        /// </summary>
        private static void ApplyReceiptRoundingUp(List<ReceiptLine> details, decimal roundedTotalAmountTl)
        {
            if (details == null || details.Count == 0 || roundedTotalAmountTl <= 0)
                return;

            decimal currentTotal = Math.Round(details.Sum(x => x.UnitPriceTl * x.Quantity), 2, MidpointRounding.AwayFromZero);
            decimal remaining = Math.Round(roundedTotalAmountTl - currentTotal, 2, MidpointRounding.AwayFromZero);
            if (remaining <= 0 || remaining >= 1m)
                return;

            var adjustableItem = details.LastOrDefault(x => x.Quantity > 0 && x.UnitPriceTl > 0 && Math.Round(remaining / x.Quantity, 2, MidpointRounding.AwayFromZero) * x.Quantity == remaining)
                ?? details.LastOrDefault(x => x.Quantity > 0 && x.UnitPriceTl > 0);
            if (adjustableItem == null)
                return;

            decimal adjustmentPerUnit = Math.Round(remaining / adjustableItem.Quantity, 2, MidpointRounding.AwayFromZero);
            if (adjustmentPerUnit <= 0)
                adjustmentPerUnit = 0.01m;

            adjustableItem.UnitPriceTl = Math.Round(adjustableItem.UnitPriceTl + adjustmentPerUnit, 2, MidpointRounding.AwayFromZero);
            Log("POS TL yukari yuvarlama uygulandi. EskiToplam=" + currentTotal.ToString("N2") +
                ", YeniToplam=" + roundedTotalAmountTl.ToString("N2") +
                ", Fark=" + remaining.ToString("N2") +
                ", Kalem=" + (adjustableItem.Name ?? string.Empty));
        }

        /// <summary>
        /// Quantity in thousandths: 1.5 gives 1500. A quantity that rounds to 0, such as 0.0004, or
        /// a negative quantity becomes 1000, which is one unit.
        /// </summary>
        private static uint ToMultiplier(decimal quantity)
        {
            if (quantity < 0) quantity = 0;
            decimal multiplier = Math.Round(quantity * 1000m, 0, MidpointRounding.AwayFromZero);
            if (multiplier <= 0) multiplier = 1000;
            return Convert.ToUInt32(multiplier);
        }
    }
}
