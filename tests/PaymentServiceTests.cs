/*
 * Runs the payment service form against the SQL Server database and the simulated Prinono GMP3
 * device. It covers the start-up connection check, card and cash payment tasks, invoices, returns
 * and cancels, the manual test-sale buttons, and the report buttons. Each test first calls
 * InProgram, which adds a YazarKasaPoslar row and writes a copy of the program's exe.config with
 * that row's id and the test's settings. It then reruns the same test method in a new AppDomain
 * named like the program, where InProgram returns false and the rest of the body runs. There the
 * helpers insert belge and task rows, show the form and wait for log lines. They read each task's
 * saved result back from RestaurantOdemeGorevleri and the device's X data through the SDK.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Quantum_Fast_Sell_Odeme.OdemeServisi;
using Xunit;

namespace QuantumFastSell.Tests
{
    // The payment service through its form, created as Program.Main creates it, against the SQL Server and
    // Prinono GMP3 device stand-ins. Each test runs in an AppDomain whose config is the program's own exe.config.
    public class PaymentServiceTests
    {
        /// <summary>
        /// This friendly name is also the marker InProgram uses to tell the rerun domain apart from
        /// the runner's domain.
        /// </summary>
        private const string ProgramDomain = "Quantum Fast Sell Odeme";
        /// <summary>
        /// Twelve characters, the length the start-up check requires. The serial used in the
        /// connection test has eleven.
        /// </summary>
        private const string GoodCsn = "PRN000000001";

        // Under the xunit runner Application.StartupPath is the runner's folder; the GMP3 runtime files the program
        // checks for go there, as they lie beside "Quantum Fast Sell Odeme.exe".
        static PaymentServiceTests()
        {
            foreach (string file in new[] { "PrinonoExt.Net.dll", "inposext.dll", Path.Combine("m530_gmp3_entegre", "inposgmp3.exe") })
            {
                string target = Path.Combine(Application.StartupPath, file);
                // Creates the m530_gmp3_entegre subfolder. The copy overwrites, so each run and
                // each new domain replaces the files copied before.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), target, true);
            }
        }

        [Fact]
        public void ConnectionCheckAtStartAutoConnectAndBaglanButton()
        {
            // The wake-ping pair comes after InProgram's default of "0", so 600 is the value
            // written.
            if (InProgram(nameof(ConnectionCheckAtStartAutoConnectAndBaglanButton), "PRN00000001", "PrinonoWakePingSaniye", "600"))
                return;

            using (Form form = StartForm())
            {
                // The check is logged while the form starts, so the whole log, from 0, is
                // searched.
                Assert.True(Logged(form, 0, "Prinono acilis cihaz kontrolu: PASIF - Prinono cihaz seri/CSN 12 karakter olmali. Mevcut: PRN00000001"));
                // Press matches only log text written after the click, so this is the button's own
                // result, not the start-up line.
                Press(form, "Baglan", "Prinono baglanti: PASIF - Prinono cihaz seri/CSN 12 karakter olmali");

                // The automatic connect retries and takes the corrected serial from YazarKasaPoslar.
                TestEnvironment.Sql("UPDATE YazarKasaPoslar SET OkcSeriNo = @csn WHERE Id = @id", "@csn", GoodCsn, "@id", PosId);
                Assert.True(Logged(form, 0, "/3: AKTIF - Prinono baglanti basarili. Cihaz durumu: MainMenu"));
                Press(form, "Baglan", "Prinono baglanti: AKTIF - Prinono baglanti basarili");
            }
        }

        [Fact]
        public void CardPaymentTask()
        {
            if (InProgram(nameof(CardPaymentTask), GoodCsn))
                return;

            int ambarId = Insert("MalzemeAmbarlari", "AmbarKodu", "A" + PosId);
            Insert("PerakendeOdemeTipleri", "OdemeTipi", 2, "DovizTipi", 1, "AmbarKodu", "A" + PosId, "Aciklama", "ZIRAAT POS", "PosKodu", "P-ZRT");
            Insert("PerakendeOdemeTipleri", "OdemeTipi", 2, "DovizTipi", 1, "AmbarKodu", "A" + PosId, "Aciklama", "YKB POS", "PosKodu", "P-YKB");
            int belgeId = Belge(1, ambarId, ("Kebap", 10m, 110m, null), ("Ayran", 20m, 240m, null));
            // Nakit false makes this a card task, as the OdemeTipi 2 row expected below confirms.
            int taskId = Task(belgeId, "Nakit", false);

            using (Form form = StartForm())
            {
                // The amount is the belge total: 110 + 240 = 350.
                Assert.Equal("Basarili 350.0000", WaitTask(form, taskId));
                // The device's acquirer (67) is YKB: the card payment takes the YKB row of the belge's warehouse.
                Assert.Equal("2 350.0000 YKB POS P-YKB", TestEnvironment.Sql("SELECT CONCAT(OdemeTipi, ' ', DovizTutar, ' ', OdemeTipiYazi, ' ', CariPosKodu) FROM BelgeParcaliTahsilatlari WHERE BelgeId = @b", "@b", belgeId));
                string x = DeviceXData();
                // The device keeps each VAT rate in its own department, KISIM 3 for 10 % and KISIM
                // 4 for 20 %. Amounts use the current culture's N2 format, as the device text
                // does.
                Assert.Contains("KISIM 3 %10  TOPLAM: " + 110m.ToString("N2"), x);
                Assert.Contains("KISIM 4 %20  TOPLAM: " + 240m.ToString("N2"), x);
                Assert.Contains("NAKIT: " + 0m.ToString("N2") + "  KREDI KARTI: " + 350m.ToString("N2"), x);
            }
        }

        [Fact]
        public void CashPaymentTaskWithWholeLiraRoundingAndCigaretteSplit()
        {
            if (InProgram(nameof(CashPaymentTaskWithWholeLiraRoundingAndCigaretteSplit), GoodCsn, "PosTamLiraYuvarlama", "true"))
                return;

            // A material in category 003 with FiyatS5 100 and 0 % VAT.
            int sigara = Insert("Malzemeler", "Adi", "SIGARA MARLBORO", "Kategorikodu", "003", "Kdv", 0m, "FiyatS5", 100m);
            int belgeId = Belge(1, null, ("Sigara", 0m, 130m, sigara), ("Su", 10m, 20.40m, null));
            int taskId = Task(belgeId, "Nakit", true);

            using (Form form = StartForm())
            {
                // The 130 cigarette line is split into 100 at 0 % (KISIM 1) and 30 at 20 % (KISIM
                // 4). The water line of 20.40 is raised to 21, so 150.40 rounds to a whole 151.
                Assert.Equal("Basarili 151.0000", WaitTask(form, taskId));
                Assert.Equal("1 151.0000", TestEnvironment.Sql("SELECT CONCAT(OdemeTipi, ' ', DovizTutar) FROM BelgeParcaliTahsilatlari WHERE BelgeId = @b", "@b", belgeId));
                string x = DeviceXData();
                Assert.Contains("KISIM 1 %0  TOPLAM: " + 100m.ToString("N2"), x);
                Assert.Contains("KISIM 4 %20  TOPLAM: " + 30m.ToString("N2"), x);
                Assert.Contains("KISIM 3 %10  TOPLAM: " + 21m.ToString("N2"), x);
                Assert.Contains("NAKIT: " + 151m.ToString("N2"), x);

                // The last line has ten units and 0.05 is missing to the whole lira: the single unit line takes it.
                int tenUnits = Belge(1, null, ("Cay", 10m, 20.05m, null));
                // Belge gives every line a quantity of 1, so the ten-unit line is inserted
                // directly. The header total is set to 20.05 + 49.90 = 69.95.
                Insert("BelgeDetaylari", "BelgeId", tenUnits, "Aciklama", "Su", "Miktar", 10m, "KdvOran", 10m, "GenelTutar", 49.90m, "DovizTuru", 1);
                TestEnvironment.Sql("UPDATE Belgeler SET GenelToplam = 69.95 WHERE BelgeId = @b", "@b", tenUnits);
                Assert.Equal("Basarili 70.0000", WaitTask(form, Task(tenUnits, "Nakit", true)));
            }
        }

        [Fact]
        public void InvoiceSaleReturnSlipAndCancelWhileWaiting()
        {
            if (InProgram(nameof(InvoiceSaleReturnSlipAndCancelWhileWaiting), GoodCsn))
                return;

            int invoiceBelge = Belge(1, null, ("Kebap", 10m, 100m, null));
            // The invoice task carries an 11-digit TCKN. The next one has 9 digits and must be
            // refused. The belge of Turu 3 is a 40 return, and the waiting task has no payment
            // columns.
            int invoice = Task(invoiceBelge, "Nakit", true, "Efatura", true, "FaturaTipi", 1, "FaturaNo", "F" + invoiceBelge, "TckVkno", "12345678901");
            int badVkn = Task(Belge(1, null, ("Kebap", 10m, 100m, null)), "Nakit", true, "Efatura", true, "FaturaNo", "F2", "TckVkno", "123456789");
            int iade = Task(Belge(3, null, ("Kebap", 10m, 40m, null)), "Nakit", true);
            int waitingBelge = Belge(1, null, ("Kebap", 10m, 60m, null));
            int waiting = Task(waitingBelge);

            using (Form form = StartForm())
            {
                Assert.Equal("Basarili 100.0000", WaitTask(form, invoice));
                // CONCAT turns a NULL BasariliTutar into an empty string, so "Hatali " means no
                // amount was saved.
                Assert.Equal("Hatali ", WaitTask(form, badVkn));
                Assert.True(Logged(form, 0, "VKN/TCKN 10 veya 11 hane olmali. Mevcut=123456789"));
                Assert.Equal("Basarili 40.0000", WaitTask(form, iade));

                // No payment type: the sale waits for payment on the device until a cancel-only task comes for the belge.
                // An X report asked meanwhile waits for the task instead of breaking into the sale.
                Assert.True(Logged(form, 0, "Odeme gorevi basladi. GorevId=" + waiting));
                WaitSaleOnDevice();
                form.Controls.OfType<Button>().Single(b => b.Text == "X Raporu").PerformClick();
                int cancel = Task(waitingBelge, "SadeceIptal", true);
                Assert.Equal("Hatali ", WaitTask(form, waiting));
                Assert.True(Logged(form, 0, "Prinono odeme islemi iptal edildi."));
                Assert.Equal("Basarili ", WaitTask(form, cancel));
                Assert.True(Logged(form, 0, "X Raporu: Rapor: X basarili."));

                // Cancelled on the device while the service waits for payment: not taken as paid.
                int deviceCancelled = Task(Belge(1, null, ("Kebap", 10m, 30m, null)));
                WaitSaleOnDevice();
                // The sale is cancelled directly through the SDK from the test, as if on the
                // device, while the service still waits for payment.
                Assert.Equal(Prinono.PrinonoExtError.PrinonoNoError, Prinono.PrinonoExt.CancelSale(1000));
                Assert.Equal("Hatali ", WaitTask(form, deviceCancelled));
                Assert.True(Logged(form, 0, "GorevId=" + deviceCancelled + " Prinono odeme tamamlanmadi"));

                string x = DeviceXData();
                // The X data must show the two cancels made above and the 40 return.
                Assert.Contains("FIS SAYISI: 1  IPTAL: 2  IADE: 1 (" + 40m.ToString("N2") + ")", x);
                // The simulated device writes its printout to this file in the base folder, where
                // the invoice number and TCKN must appear.
                Assert.Contains("BASIT FATURA NO: F" + invoiceBelge + "  TCKN: 12345678901", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrinonoGmp3Yazici.txt")));
            }
        }

        [Fact]
        public void TestSaleButtons()
        {
            if (InProgram(nameof(TestSaleButtons), GoodCsn))
                return;

            using (Form form = StartForm())
            {
                Press(form, "Test Belge Baslat", "Test Belge Baslat: Test belge baslat basarili.");
                Press(form, "Kalem Ekle", "Kalem Ekle: Test satis kalemi basarili.");
                Press(form, "Odeme Al", "Odeme Al: Test odeme al basarili.");

                // The form's only CheckBox is turned on before the second receipt. Across both
                // completed receipts the X data then expects 12.50 in cash and 12.50 by card.
                form.Controls.OfType<CheckBox>().Single().Checked = true;
                Press(form, "Kalem Ekle", "Kalem Ekle: Test satis kalemi basarili.");
                Press(form, "Belge Tamamla", "Belge Tamamla: Test belge tamamla basarili.");

                Press(form, "Test Belge Baslat", "Test Belge Baslat: Test belge baslat basarili.");
                Press(form, "Kalem Ekle", "Kalem Ekle: Test satis kalemi basarili.");
                Press(form, "Belge Iptal", "Belge Iptal: Test belge iptal basarili.");

                string x = DeviceXData();
                Assert.Contains("FIS SAYISI: 2  IPTAL: 1", x);
                Assert.Contains("NAKIT: " + 12.5m.ToString("N2") + "  KREDI KARTI: " + 12.5m.ToString("N2"), x);
            }
        }

        [Fact]
        public void ReportsFiscalMemoryAndLastReceiptCopy()
        {
            if (InProgram(nameof(ReportsFiscalMemoryAndLastReceiptCopy), GoodCsn))
                return;

            using (Form form = StartForm())
            {
                Press(form, "Kalem Ekle", "Kalem Ekle: Test satis kalemi basarili.");
                Press(form, "Belge Tamamla", "Belge Tamamla: Test belge tamamla basarili.");
                // The copy needs a completed receipt, so the two presses before it are required.
                Press(form, "Son Fis Kopyasi", "Son Fis Kopyasi: Son fis kopyasi basildi. ERU=1, Z=1, Slip=1");

                Press(form, "X Raporu", "X Raporu: Rapor: X basarili.");
                Press(form, "Z Raporu", "Z Raporu: Rapor: Z basarili.");
                Press(form, "Z Rapor Bilgisi", "Z Rapor Bilgisi: Z rapor bilgisi basarili.");
                // Controls["Z No"] looks the control up by its Name, not its text.
                form.Controls["Z No"].Text = "2";
                Press(form, "X Rapor Bilgisi", "X Rapor Bilgisi: X rapor bilgisi basarili.");
                form.Controls["Z No"].Text = "0";
                // A Z number of 0 is refused before the device is asked.
                Press(form, "X Rapor Bilgisi", "X Rapor Bilgisi: Rapor bilgisi icin Z no dolu olmali.");

                form.Controls["Z No"].Text = "1";
                // Only one Z report exists at this point, so a range starting at Z 1 is accepted
                // and one starting at 2 is refused.
                Press(form, "MH Z Araligi", "MH Z Araligi: Mali hafiza Z raporu basarili.");
                form.Controls["Z No"].Text = "2";
                Press(form, "MH Z Araligi", "MH Z Araligi: Z rapor araligi gecersiz.");
                Press(form, "MH Tarih Araligi", "MH Tarih Araligi: Mali hafiza tarih raporu basarili.");
                // Setting the first date picker to tomorrow makes the date range invalid.
                form.Controls.OfType<DateTimePicker>().First().Value = DateTime.Today.AddDays(1);
                Press(form, "MH Tarih Araligi", "MH Tarih Araligi: Tarih araligi gecersiz.");
            }
        }

        // Runs the test again in an AppDomain configured as the program: its exe.config with these settings and a new
        // YazarKasaPoslar row with this serial as the active POS. Returns false inside that domain.
        private static bool InProgram(string test, string csn, params string[] settings)
        {
            if (AppDomain.CurrentDomain.FriendlyName == ProgramDomain)
                return false;

            string dir = TestEnvironment.NewTempDir();
            // The POS row is inserted from the test's own domain into the shared database, so the
            // rerun domain finds it through YazarKasaPosId.
            int posId = Insert("YazarKasaPoslar", "Adi", "Kasa " + csn, "OkcSeriNo", csn);
            XDocument doc = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Quantum Fast Sell Odeme.exe.config"));
            // The default pairs come first and the test's pairs after them, so a key given twice
            // takes its later value.
            settings = new[] { "YazarKasaPosId", posId.ToString(), "PrinonoWakePingSaniye", "0" }.Concat(settings).ToArray();
            for (int i = 0; i < settings.Length; i += 2)
                doc.Root.Element("appSettings").Elements("add").Single(e => (string)e.Attribute("key") == settings[i]).SetAttributeValue("value", settings[i + 1]);
            doc.Save(Path.Combine(dir, "Quantum Fast Sell Odeme.exe.config"));

            // The base folder stays the same, so the program and test assemblies load.
            // ConfigurationManager in the new domain reads the edited copy.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = Path.Combine(dir, "Quantum Fast Sell Odeme.exe.config") };
            AppDomain domain = AppDomain.CreateDomain(ProgramDomain, null, setup);
            try
            {
                // Runner derives from MarshalByRefObject, so the call goes through a proxy and
                // runs in the new domain. Only the failure string comes back.
                var runner = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
                string failure = runner.Run(test);
                Assert.True(failure == null, failure);
            }
            finally
            {
                // Unloading in finally discards the program's forms and static state even when the
                // assertion fails.
                AppDomain.Unload(domain);
            }
            return true;
        }

        private sealed class Runner : MarshalByRefObject
        {
            public string Run(string test)
            {
                try
                {
                    // A new instance in this domain runs the static constructor again, so the
                    // runtime files are copied for this domain too.
                    typeof(PaymentServiceTests).GetMethod(test).Invoke(new PaymentServiceTests(), null);
                    return null;
                }
                catch (TargetInvocationException ex)
                {
                    // Reflection wraps the test's exceptions, assertion failures included, in
                    // TargetInvocationException. The inner exception's text, with its stack,
                    // becomes the failure message.
                    return ex.InnerException.ToString();
                }
            }
        }

        private static int PosId
        {
            // Read from the current domain's config, so it holds the new row's id only inside the
            // program's domain.
            get { return int.Parse(ConfigurationManager.AppSettings["YazarKasaPosId"]); }
        }

        private static Form StartForm()
        {
            var form = new OdemeServisiForm();
            form.Show();
            return form;
        }

        private static bool Logged(Form form, int from, string text)
        {
            TextBox log = form.Controls.OfType<TextBox>().Single(t => t.Multiline);
            // Substring(from) ignores the log written before that length. Each wait lasts at most
            // 30 s.
            return TestEnvironment.WaitUntil(() => log.Text.Substring(from).Contains(text), 30000);
        }

        private static void Press(Form form, string button, string expected)
        {
            // The log length before the click marks where the button's own output starts.
            int from = form.Controls.OfType<TextBox>().Single(t => t.Multiline).TextLength;
            form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            Assert.True(Logged(form, from, expected), button + " -> " + form.Controls.OfType<TextBox>().Single(t => t.Multiline).Text.Substring(from));
        }

        private static int Insert(string table, params object[] columnValues)
        {
            var columns = Enumerable.Range(0, columnValues.Length / 2).Select(i => (string)columnValues[2 * i]).ToList();
            var args = Enumerable.Range(0, columnValues.Length).Select(i => i % 2 == 0 ? "@" + columnValues[i] : columnValues[i]).ToArray();
            return (int)TestEnvironment.Sql("INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", columns.Select(c => "@" + c)) +
                "); SELECT CAST(SCOPE_IDENTITY() AS INT)", args);
        }

        private static int Belge(int turu, int? ambarId, params (string aciklama, decimal kdv, decimal tutar, int? malzemeId)[] lines)
        {
            // The header total is the sum of the line amounts, and every line gets a quantity of
            // 1.
            int belgeId = Insert("Belgeler", "Turu", turu, "SirketKodu", "01", "AmbarId", ambarId, "GenelToplam", lines.Sum(l => l.tutar), "DovizTuru", 1, "DovizKuru", 1m);
            foreach (var line in lines)
                Insert("BelgeDetaylari", "BelgeId", belgeId, "MalzemeId", line.malzemeId, "Aciklama", line.aciklama, "Miktar", 1m, "KdvOran", line.kdv, "GenelTutar", line.tutar, "DovizTuru", 1);
            return belgeId;
        }

        private static int Task(int belgeId, params object[] columnValues)
        {
            // BelgeId and PosId come first, then the test's extra column and value pairs.
            return Insert("RestaurantOdemeGorevleri", new object[] { "BelgeId", belgeId, "PosId", PosId }.Concat(columnValues).ToArray());
        }

        // "Basarili <BasariliTutar>" or "Hatali <BasariliTutar>" as the program saved the task once it logged its end.
        private static string WaitTask(Form form, int taskId)
        {
            Assert.True(Logged(form, 0, "GorevId=" + taskId + " "));
            // If neither flag is set, the CASE yields NULL and the text starts with a space.
            return (string)TestEnvironment.Sql("SELECT CONCAT(CASE WHEN Basarili = 1 THEN 'Basarili' WHEN Hatali = 1 THEN 'Hatali' END, ' ', BasariliTutar) FROM RestaurantOdemeGorevleri WHERE Id = @id", "@id", taskId);
        }

        // Waits until the service's sale holds its items on the device.
        private static void WaitSaleOnDevice()
        {
            Assert.True(TestEnvironment.WaitUntil(() =>
            {
                Prinono.PrinonoEcrSaleState state;
                var totals = new Prinono.PrinonoEcrSaleTotals();
                var receipt = new Prinono.PrinonoSaleReceipt();
                // Ready only when the device reports a started sale with an amount above zero
                // still to pay.
                return Prinono.PrinonoExt.SaleState(1000, out state, ref totals, ref receipt) == Prinono.PrinonoExtError.PrinonoNoError &&
                       state == Prinono.PrinonoEcrSaleState.SaleStarted && totals.amountToPay > 0;
            }, 30000));
        }

        // What the simulated device holds for the open Z period, read with the SDK's own calls.
        private static string DeviceXData()
        {
            Assert.Equal(Prinono.PrinonoExtError.PrinonoNoError, Prinono.PrinonoExt.Initialize(77317, GoodCsn, "127.0.0.1", 7000, 1000));
            uint zNo;
            Prinono.PrinonoExt.CurrentZ(1000, out zNo);
            string data;
            int size = 8192;
            // Reads the X data of the current Z number. The size is passed by reference together
            // with an 8192 buffer size.
            Prinono.PrinonoExt.XData(1000, (ushort)zNo, out data, ref size);
            Prinono.PrinonoExt.Close();
            return data;
        }
    }
}
