using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using static QuantumFastSell.Tests.BranoRenTests;

namespace QuantumFastSell.Tests
{
    // BranoRen.exe: what the payment device does to an OPEN order (through the API stand-in's control call)
    // comes back into the ERP database: status polling and the auto-close of paid adisyonlar.
    public class BranoRenStatusTests
    {
        private static int Count(string fromWhere, params object[] nameValuePairs)
        {
            return Convert.ToInt32(TestEnvironment.Sql("SELECT COUNT(*) FROM " + fromWhere, nameValuePairs));
        }

        // A private API stand-in on port, so that the test can lose its orders by restarting it.
        private static Process StartApi(int port)
        {
            string dll = Path.Combine(TestEnvironment.RepoRoot, "stubs", "PrinonoApi", "bin", "Debug", "net10.0", "PrinonoApi.dll");
            // These credentials are the same ones Api() sends to /api/login, so the test helpers
            // can log in to this private instance.
            var api = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port=" + port + " --username=prinono --password=prinono123")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            api.BeginOutputReadLine();
            // Polls for up to 20 s until a TCP connect to the port succeeds; a SocketException
            // means nothing is listening yet.
            Assert.True(TestEnvironment.WaitUntil(() =>
            {
                try { using (new TcpClient("127.0.0.1", port)) return true; }
                catch (SocketException) { return false; }
            }, 20000), "API stand-in did not start");
            // The caller owns the returned process and must kill it.
            return api;
        }

        // A company with a Prinono device, a default cari (OnTanimliCari) and a kasa '01'; an open adisyon of it
        // with two items (110.00 + 2 x 22.00 = 154.00 with VAT).
        private static int SeedPaidAdisyon(Dictionary<string, string> overrides, out string csn, out string sirket)
        {
            // SeedDevice fills masaId and writes the generated company code into
            // overrides["SirketNo"], which is read back on the next line.
            int masaId;
            csn = BranoRenTests.SeedDevice(overrides, out masaId);
            sirket = overrides["SirketNo"];
            // The cari code is "C" plus the company code, and it is written into OnTanimliCari so
            // that the config BranoRen is started with names it.
            BranoRenTests.Insert("INSERT INTO Cariler (Kodu, Adi, VergiNo, SirketKodu) VALUES (@K, N'Perakende Müşteri', '11111111111', @S)", "@K", "C" + sirket, "@S", sirket);
            overrides["OnTanimliCari"] = "C" + sirket;
            // Kasa '01' matches the KasaKodu of the cash payment type that SeedDevice creates for
            // the device.
            BranoRenTests.Insert("INSERT INTO KasaKartlari (KasaKodu, SirketKodu) VALUES ('01', @S)", "@S", sirket);
            int adisyonId = BranoRenTests.SeedAdisyon(csn, masaId);
            // SeedAdisyon leaves SirketKodu unset, so the adisyon is tied to the company here.
            TestEnvironment.Sql("UPDATE RestaurantAdisyonlar SET SirketKodu=@S WHERE Id=@A", "@S", sirket, "@A", adisyonId);
            // Net 100 becomes 110.00 with 10 % VAT; the next line adds 2 x 20 = 40 net, or 44.00,
            // for a total of 154.00.
            BranoRenTests.SeedItem(adisyonId, "Çay", 100m, 1m);
            BranoRenTests.SeedItem(adisyonId, "Su", 20m, 2m);
            return adisyonId;
        }

        /// <summary>
        /// ISNULL turns a missing closing document into 0, so later counts on BelgeId=0 find no
        /// rows and fail the test.
        /// </summary>
        private static int ClosingBelgeId(int adisyonId)
        {
            return Convert.ToInt32(TestEnvironment.Sql("SELECT ISNULL(KapanisBelgeId,0) FROM RestaurantAdisyonlar WHERE Id=@A", "@A", adisyonId));
        }

        [Fact]
        public void StatusPolling_Locked_CancelledReopened_Error_LockedTimeout_RemoteMissing()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string apiUrl = "http://127.0.0.1:" + port;
            Process api = StartApi(port);
            var overrides = new Dictionary<string, string>
            {
                ["PrinonoWebhookApiBaseUrl"] = apiUrl,
                ["PrinonoReopenCancelledActiveOrders"] = "true",
                ["PrinonoLockedOrderTimeoutMinutes"] = "2"
            };
            int masaId;
            string csn = BranoRenTests.SeedDevice(overrides, out masaId);
            int locked = BranoRenTests.SeedAdisyon(csn, masaId);
            BranoRenTests.SeedItem(locked, "Çay", 100m, 1m);
            // The second adisyon is put on a new masa inserted inline.
            int cancelled = BranoRenTests.SeedAdisyon(csn, BranoRenTests.Insert("INSERT INTO RestaurantMasalar (Adi) VALUES (N'Masa 8')"));
            BranoRenTests.SeedItem(cancelled, "Kahve", 50m, 1m);

            // The parent stays alive for 120 s, which bounds the life of BranoRen in this test.
            BranoRenTests.BranoRenRun run = BranoRenTests.Start(overrides, 120);
            try
            {
                // Both orders must be pushed and recorded as OPEN before the device can act on
                // them.
                Assert.True(TestEnvironment.WaitUntil(() => BranoRenTests.StateStatus(locked) == "OPEN" && BranoRenTests.StateStatus(cancelled) == "OPEN", 20000), run.Trace);

                Device(apiUrl, csn, locked, "lock");
                Device(apiUrl, csn, cancelled, "cancel");
                // Because reopening is enabled, the cancelled order produces an OPEN_RETRY_QUEUED
                // event instead of staying cancelled.
                Assert.True(TestEnvironment.WaitUntil(() => HasEvent(locked, "LOCKED") && HasEvent(cancelled, "OPEN_RETRY_QUEUED"), 15000), run.Trace);
                Assert.Equal("LOCKED", BranoRenTests.StateStatus(locked));
                // Exactly one RETRY command must be queued for the cancelled adisyon, even though
                // several sync cycles may have seen it.
                Assert.Equal(1, Count("BranoRenCommands WHERE AdisyonId=@A AND CommandType='RETRY'", "@A", cancelled));
                // The RETRY command pushes the open adisyon again; an error on the device comes back as ERROR.
                Assert.True(TestEnvironment.WaitUntil(() => RemoteStatus(apiUrl, csn, cancelled) == "OPEN", 15000), run.Trace);
                // The error is set only after the retry has made the order OPEN again on the API.
                Device(apiUrl, csn, cancelled, "error");
                Assert.True(TestEnvironment.WaitUntil(() => HasEvent(cancelled, "ERROR"), 15000), run.Trace);

                // LOCKED longer than PrinonoLockedOrderTimeoutMinutes.
                TestEnvironment.Sql("UPDATE BranoRenState SET LastPushAt=DATEADD(MINUTE, -3, GETDATE()) WHERE AdisyonId=@A", "@A", locked);
                // LastPushAt is backdated by 3 minutes, which is past the 2-minute timeout, so the
                // next poll should record LOCKED_TIMEOUT and push the order as OPEN again.
                Assert.True(TestEnvironment.WaitUntil(() => HasEvent(locked, "LOCKED_TIMEOUT"), 15000), run.Trace);
                Assert.True(TestEnvironment.WaitUntil(() => RemoteStatus(apiUrl, csn, locked) == "OPEN", 15000), run.Trace);

                // The API loses its orders (restarted): REMOTE_MISSING, then the open adisyon is pushed again.
                api.Kill();
                // Waits for the old process to exit so that the port is free before the restart.
                api.WaitForExit();
                // The new instance listens on the same port with an empty order store, so
                // BranoRen's next poll finds its orders missing.
                api = StartApi(port);
                Assert.True(TestEnvironment.WaitUntil(() => HasEvent(locked, "REMOTE_MISSING"), 15000), run.Trace);
                Assert.True(TestEnvironment.WaitUntil(() => RemoteStatus(apiUrl, csn, locked) == "OPEN", 20000), run.Trace);
            }
            finally
            {
                run.Process.Kill();
                api.Kill();
                // Their orders lived only in the private API: later runs leave them alone.
                TestEnvironment.Sql("UPDATE RestaurantAdisyonlar SET Kapatildi=1, KapanisZaman=GETDATE() WHERE Id IN (@A, @B)", "@A", locked, "@B", cancelled);
                // Marks the state rows closed as well, so BranoRen does not keep tracking these
                // orders.
                TestEnvironment.Sql("UPDATE BranoRenState SET IsClosed=1 WHERE AdisyonId IN (@A, @B)", "@A", locked, "@B", cancelled);
            }
        }

        [Fact]
        public void ClosedOnDeviceWithoutPaymentDetail_ClosedError_OrderStaysClosed()
        {
            var overrides = new Dictionary<string, string>();
            int masaId;
            string csn = BranoRenTests.SeedDevice(overrides, out masaId);
            int adisyonId = BranoRenTests.SeedAdisyon(csn, masaId);
            BranoRenTests.SeedItem(adisyonId, "Çay", 100m, 1m);
            BranoRenTests.BranoRenRun run = BranoRenTests.Start(overrides, 60);
            try
            {
                Assert.True(TestEnvironment.WaitUntil(() => BranoRenTests.StateStatus(adisyonId) == "OPEN", 20000), run.Trace);
                // "pay" is sent with no cash or card amounts, which leads BranoRen to record
                // CLOSED_ERROR instead of closing the adisyon.
                Device(TestEnvironment.ApiBaseUrl, csn, adisyonId, "pay");
                Assert.True(TestEnvironment.WaitUntil(() => HasEvent(adisyonId, "CLOSED_ERROR"), 15000), run.Trace);

                // Later cycles do not push the order the device closed back as OPEN.
                int cycles = run.Count("Sync cycle");
                // Waits at least three more sync cycles so that any push of the order back to OPEN
                // would have time to happen.
                Assert.True(TestEnvironment.WaitUntil(() => run.Count("Sync cycle") >= cycles + 3, 15000), run.Trace);
                Assert.Equal("CLOSED", RemoteStatus(TestEnvironment.ApiBaseUrl, csn, adisyonId));
                Assert.Equal("CLOSED_ERROR", BranoRenTests.StateStatus(adisyonId));
                // Only the first OPEN upsert for this order may appear in the trace; the trailing
                // comma keeps a longer order number from matching.
                Assert.Equal(1, run.Count("POST /api/internal/upsertOrder Status=OPEN, No=" + adisyonId + ","));
            }
            finally
            {
                run.Process.Kill();
                // The adisyon is never closed by BranoRen in this case, so the test closes it
                // itself.
                TestEnvironment.Sql("UPDATE RestaurantAdisyonlar SET Kapatildi=1, KapanisZaman=GETDATE() WHERE Id=@A", "@A", adisyonId);
                TestEnvironment.Sql("UPDATE BranoRenState SET IsClosed=1 WHERE AdisyonId=@A", "@A", adisyonId);
            }
        }

        /// <summary>
        /// Full cash payment of 154.00, then checks of every record written when the adisyon is
        /// closed.
        /// </summary>
        [Fact]
        public void PaidInCash_AdisyonClosed_BelgeKasaCariRecords_PrintQueued()
        {
            var overrides = new Dictionary<string, string>();
            string csn, sirket;
            int adisyonId = SeedPaidAdisyon(overrides, out csn, out sirket);
            // The company's warehouse D1; no OndegerAmbarKodu is set, so the detail rows are
            // expected to use it.
            int ambarId = BranoRenTests.Insert("INSERT INTO MalzemeAmbarlari (SirketKodu, AmbarKodu) VALUES (@S, 'D1')", "@S", sirket);

            BranoRenTests.BranoRenRun run = BranoRenTests.Start(overrides, 60);
            try
            {
                Assert.True(TestEnvironment.WaitUntil(() => BranoRenTests.StateStatus(adisyonId) == "OPEN", 20000), run.Trace);
                // The extra text is spliced in raw before the closing brace of the device JSON, so
                // it must start with a comma.
                Device(TestEnvironment.ApiBaseUrl, csn, adisyonId, "pay", ",\"cashAmount\":154");
                // Waits for both the CLOSED state and its CLOSED event, because the records
                // checked below are read only after BranoRen has been killed.
                Assert.True(TestEnvironment.WaitUntil(() => BranoRenTests.StateStatus(adisyonId) == "CLOSED" && BranoRenTests.HasEvent(adisyonId, "CLOSED"), 20000), run.Trace);
            }
            finally
            {
                run.Process.Kill();
            }

            int belgeId = ClosingBelgeId(adisyonId);
            // The adisyon is closed with 154 in cash and the payment name Nakit.
            Assert.Equal(1, Count("RestaurantAdisyonlar WHERE Id=@A AND Kapatildi=1 AND OdemeTutariNakit=154 AND KapanisOdemeTipiAdi=N'Nakit'", "@A", adisyonId));
            // One closing document of 154 is linked to the adisyon, with OdemeTipi 1, the same
            // value as the cash payment type seeded in SeedDevice.
            Assert.Equal(1, Count("Belgeler WHERE BelgeId=@B AND AdisyonId=@A AND GenelToplam=154 AND OdemeTipi=1", "@B", belgeId, "@A", adisyonId));
            // Both items become detail rows that copy the document's No and CariId.
            Assert.Equal(2, Count("BelgeDetaylari d JOIN Belgeler b ON b.BelgeId=d.BelgeId WHERE d.BelgeId=@B AND d.No=b.No AND d.CariHesapId=b.CariId", "@B", belgeId));
            // No OndegerAmbarKodu setting: the company's warehouse.
            Assert.Equal(2, Count("BelgeDetaylari d JOIN Belgeler b ON b.BelgeId=d.BelgeId WHERE d.BelgeId=@B AND d.AmbarKodu='D1' AND b.AmbarId=@M", "@B", belgeId, "@M", ambarId));
            // One kasa fiş for the full 154 points back to the document and belongs to the
            // company's kasa.
            Assert.Equal(1, Count("KasaFisleri f JOIN KasaKartlari k ON k.ID=f.KasaId WHERE f.PerakendeFisId=@B AND f.Toplam=154 AND k.SirketKodu=@S", "@B", belgeId, "@S", sirket));
            // The cari gets one debit of 154 for the document and one credit of 154 for the kasa
            // fiş below.
            Assert.Equal(1, Count("CariHareketleri WHERE HareketModul=3 AND HareketBelgeId=@B AND Turu=27 AND Borc=154", "@B", belgeId));
            Assert.Equal(1, Count("CariHareketleri WHERE HareketModul=4 AND PerakendeFisId=@B AND Alacak=154", "@B", belgeId));
            Assert.Equal(1, Count("BranoRenState WHERE AdisyonId=@A AND IsClosed=1", "@A", adisyonId));
            string closed = Convert.ToString(TestEnvironment.Sql("SELECT TOP 1 MessageText FROM BranoRenEvents WHERE AdisyonId=@A AND EventType='CLOSED'", "@A", adisyonId));
            // Either decimal separator is accepted, so the check does not depend on the culture
            // BranoRen formats with.
            Assert.Matches(@"^Ödeme Alındı: 154[.,]00 TL \(Nakit: 154[.,]00, Kart: 0[.,]00\)", closed);
            // A print job is queued for the adisyon and not yet done (Basarili=0).
            Assert.Equal(1, Count("RestaurantYazdirmalari WHERE YazdirilacakBelgeId=@A AND YazdirilacakBelgeTuru=1 AND Basarili=0", "@A", adisyonId));
        }

        /// <summary>
        /// A split payment of 54 in cash and 100 by card, where the card part must be booked on the
        /// POS matched from the acquirer name.
        /// </summary>
        [Fact]
        public void PaidCashAndCard_Split_CardRecordsAgainstAcquirersPos()
        {
            var overrides = new Dictionary<string, string>();
            string csn, sirket;
            int adisyonId = SeedPaidAdisyon(overrides, out csn, out sirket);
            // Two card payment types for the device, each with its own POS code; only GRN01 is
            // described as Garanti.
            BranoRenTests.Insert("INSERT INTO RestaurantOdemeTipleri (OkcSeriNo, PosKodu, Aciklama, OdemeTipi, KasaKodu) VALUES (@Csn, 'AKB01', N'Akbank Kart', 2, '')", "@Csn", csn);
            BranoRenTests.Insert("INSERT INTO RestaurantOdemeTipleri (OkcSeriNo, PosKodu, Aciklama, OdemeTipi, KasaKodu) VALUES (@Csn, 'GRN01', N'Garanti Kart', 2, '')", "@Csn", csn);
            BranoRenTests.Insert("INSERT INTO VisaPoslar (Kodu, SirketKodu, BankaHesapId, KomisyonOrani) VALUES ('AKB01', @S, 11, 0)", "@S", sirket);
            // GRN01 is on bank account 22 with a commission rate of 2, and AKB01 is on account 11
            // with a rate of 0, so the BankaId check below shows which POS was chosen.
            int garantiPosId = BranoRenTests.Insert("INSERT INTO VisaPoslar (Kodu, SirketKodu, BankaHesapId, KomisyonOrani) VALUES ('GRN01', @S, 22, 2)", "@S", sirket);

            BranoRenTests.BranoRenRun run = BranoRenTests.Start(overrides, 60);
            try
            {
                Assert.True(TestEnvironment.WaitUntil(() => BranoRenTests.StateStatus(adisyonId) == "OPEN", 20000), run.Trace);
                // Cash and card together make 54 + 100 = 154, the adisyon total; acquirerName
                // "Garanti BBVA" has to select GRN01.
                Device(TestEnvironment.ApiBaseUrl, csn, adisyonId, "pay", ",\"cashAmount\":54,\"cardAmount\":100,\"acquirerName\":\"Garanti BBVA\"");
                Assert.True(TestEnvironment.WaitUntil(() => BranoRenTests.StateStatus(adisyonId) == "CLOSED", 20000), run.Trace);
            }
            finally
            {
                run.Process.Kill();
            }

            int belgeId = ClosingBelgeId(adisyonId);
            // Both amounts are stored, and the payment name becomes Parçalı Ödeme.
            Assert.Equal(1, Count("RestaurantAdisyonlar WHERE Id=@A AND OdemeTutariNakit=54 AND OdemeTutariKart=100 AND KapanisOdemeTipiAdi=N'Parçalı Ödeme'", "@A", adisyonId));
            // Only the cash part, 54, goes to the kasa fiş.
            Assert.Equal(1, Count("KasaFisleri WHERE PerakendeFisId=@B AND Toplam=54", "@B", belgeId));
            // The card part is a credit of 100 whose HareketBelgeId points to a CariHareketFisleri
            // row; this reads that row's id.
            int fisId = Convert.ToInt32(TestEnvironment.Sql("SELECT HareketBelgeId FROM CariHareketleri WHERE HareketModul=2 AND PerakendeFisId=@B AND Alacak=100", "@B", belgeId));
            Assert.Equal(1, Count("CariHareketFisleri WHERE ID=@F AND Tutar=100", "@F", fisId));
            // The bank movement uses the Garanti POS and account 22, with Komisyon 2, which here
            // equals both the POS rate and 2 % of 100.
            Assert.Equal(1, Count("BankaHareketleri WHERE HareketModul=2 AND HareketBelgeId=@F AND VisaPosId=@P AND BankaId=22 AND Borc=100 AND Komisyon=2", "@F", fisId, "@P", garantiPosId));
        }

        [Fact]
        public void EAdisyonUser_NumberedEAdisyonRecord_PrintedThroughHostApp()
        {
            var overrides = new Dictionary<string, string>();
            string csn, sirket;
            int adisyonId = SeedPaidAdisyon(overrides, out csn, out sirket);
            // Marks the seeded company as an e-Adisyon user; SeedDevice creates it with 0.
            TestEnvironment.Sql("UPDATE Sirketler SET EAdisyonKullanicisi=1 WHERE SirketKodu=@S", "@S", sirket);
            // Removes any number template for ModulNo 16 / Islemtipi 15 in the shared database, so
            // that only the template below is in force.
            TestEnvironment.Sql("DELETE FROM NumaraSablonu WHERE ModulNo=16 AND Islemtipi=15");
            // The counter starts at adisyonId - 1, so the first number handed out carries
            // adisyonId.
            BranoRenTests.Insert("INSERT INTO NumaraSablonu (ModulNo, Islemtipi, Onek, Uzunluk, No) VALUES (16, 15, 'EAD2026', 16, @No)", "@No", adisyonId - 1);
            // The expected number is the 7-character prefix plus the id padded to 9 digits, 16
            // characters in all; adisyonId 42 gives EAD2026000000042.
            string no = "EAD2026" + adisyonId.ToString("000000000");

            BranoRenTests.BranoRenRun run = BranoRenTests.Start(overrides, 60);
            try
            {
                File.Copy(Path.Combine(TestEnvironment.RepoRoot, "stubs", "QuantumFastSell", "bin", "Debug", "net48", "Quantum Fast Sell.exe"),
                    Path.Combine(run.AppDir, "Quantum Fast Sell.exe"), true);
                Assert.True(TestEnvironment.WaitUntil(() => BranoRenTests.StateStatus(adisyonId) == "OPEN", 20000), run.Trace);
                Device(TestEnvironment.ApiBaseUrl, csn, adisyonId, "pay", ",\"cashAmount\":154");
                // EADISYON_PRINTED is the event waited for here, rather than the CLOSED state.
                Assert.True(TestEnvironment.WaitUntil(() => HasEvent(adisyonId, "EADISYON_PRINTED"), 20000), run.Trace);
            }
            finally
            {
                run.Process.Kill();
            }

            int belgeId = ClosingBelgeId(adisyonId);
            // The closing document carries the e-Adisyon number and the EAdisyon flag.
            Assert.Equal(1, Count("Belgeler WHERE BelgeId=@B AND No=@No AND EAdisyon=1", "@B", belgeId, "@No", no));
            Assert.Equal(1, Count("EAdisyon WHERE No=@No AND ProfileID='EARSIVBELGE' AND Yazdirildi=1 AND PayableAmount=154", "@No", no));
            // The adisyon stores the same number in its EAdsiyonNo column.
            Assert.Equal(1, Count("RestaurantAdisyonlar WHERE Id=@A AND EAdsiyonNo=@No", "@A", adisyonId, "@No", no));
            Assert.Contains("MakbuzBasMatbu AdisyonId=" + adisyonId + " ", File.ReadAllText(Path.Combine(run.AppDir, "QuantumFastSell.log")));
            // Unlike the cash test, no RestaurantYazdirmalari job is queued.
            Assert.Equal(0, Count("RestaurantYazdirmalari WHERE YazdirilacakBelgeId=@A", "@A", adisyonId));

            // Stations asking for the next e-Adisyon number at the same time each get a number of their own.
            MethodInfo nextNumber = Assembly.LoadFrom(Path.Combine(BranoRenTests.BuildDir, "BranoRen.exe"))
                .GetType("BranoRen.Program").GetMethod("GetNextNumber", BindingFlags.NonPublic | BindingFlags.Static);
            // Four parallel "stations" each use their own connection and call the non-public
            // GetNextNumber ten times; these calls move the same template counter forward.
            var numbers = new ConcurrentBag<string>();
            Parallel.For(0, 4, station =>
            {
                using (var conn = TestEnvironment.OpenDatabase())
                    for (int i = 0; i < 10; i++)
                        numbers.Add((string)nextNumber.Invoke(null, new object[] { conn, 16, 15 }));
            });
            // All 40 numbers must be distinct, so no two calls may get the same number.
            Assert.Equal(40, numbers.Distinct().Count());
        }
    }
}
