using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace QuantumFastSell.Tests
{
    // BranoRen.exe (001) against the stand-ins: adisyonlar closed at the centre, reconciliation, masa groups, manual commands.
    public class BranoRenCentreTests
    {
        private static readonly string BuildDir = Path.Combine(TestEnvironment.RepoRoot, "001_BranoRen", "bin", "Debug", "net48");

        // Starts a copy of the build output as the host app does; it ends 60 s later with its parent.
        private static Process Start(Dictionary<string, string> overrides, StringBuilder trace)
        {
            string appDir = TestEnvironment.NewTempDir();
            foreach (string file in Directory.GetFiles(BuildDir))
                File.Copy(file, Path.Combine(appDir, Path.GetFileName(file)));
            overrides["PrinonoSyncIntervalSeconds"] = "1";
            string config = TestEnvironment.WriteConfig(TestEnvironment.NewTempDir(), overrides);
            Process parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            var process = Process.Start(new ProcessStartInfo("mono", "BranoRen.exe \"--config-path=" + config + "\" --parent-pid=" + parent.Id)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = appDir
            });
            process.OutputDataReceived += (s, e) => { lock (trace) trace.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        [Fact]
        public void ClosedAtCentre_WithPayment_OrderClosedWithBelgeItemsAndTotals()
        {
            var overrides = new Dictionary<string, string>();
            int masaId;
            string csn = SeedDevice(overrides, out masaId);
            int adisyonId = SeedAdisyon(csn, masaId, 100m, 20m);
            var trace = new StringBuilder();
            Process run = Start(overrides, trace);
            try
            {
                Assert.True(TestEnvironment.WaitUntil(() => ApiStatus(csn, adisyonId) == "OPEN", 20000), Trace(trace));
                CloseAtCentre(adisyonId, "", 100m, 20m);

                Assert.True(TestEnvironment.WaitUntil(() => ApiStatus(csn, adisyonId) == "CLOSED", 20000), Trace(trace));
                XElement order = Api("/api/getOrders?csn=" + csn + "&no=" + adisyonId).Element("items").Elements().First();
                Assert.Equal(new[] { "Belge 100", "Belge 20" }, order.Element("items").Elements().Select(i => i.Element("name").Value).ToArray());
                Assert.Equal(132m, decimal.Parse(order.Element("totalAmount").Value, System.Globalization.CultureInfo.InvariantCulture));
                Assert.True(TestEnvironment.WaitUntil(() => (string)State(adisyonId, "LastStatus") == "CLOSED" && (bool)State(adisyonId, "IsClosed")), Trace(trace));
            }
            finally
            {
                run.Kill();
            }
        }

        [Fact]
        public void ClosedWithoutPayment_AndDeletedAdisyon_OrdersCancelled()
        {
            var overrides = new Dictionary<string, string>();
            int masaId;
            string csn = SeedDevice(overrides, out masaId);
            int unpaidId = SeedAdisyon(csn, masaId, 50m);
            int deletedId = SeedAdisyon(csn, masaId, 30m);
            var trace = new StringBuilder();
            Process run = Start(overrides, trace);
            try
            {
                Assert.True(TestEnvironment.WaitUntil(() => ApiStatus(csn, unpaidId) == "OPEN" && ApiStatus(csn, deletedId) == "OPEN", 20000), Trace(trace));
                TestEnvironment.Sql("UPDATE RestaurantAdisyonlar SET Kapatildi=1, KapanisZaman=GETDATE() WHERE Id=@A", "@A", unpaidId);
                TestEnvironment.Sql("DELETE FROM RestaurantAdisyonDetay WHERE AdisyonId=@A; DELETE FROM RestaurantAdisyonlar WHERE Id=@A", "@A", deletedId);

                Assert.True(TestEnvironment.WaitUntil(() => ApiStatus(csn, unpaidId) == "CANCELLED" && ApiStatus(csn, deletedId) == "CANCELLED", 20000), Trace(trace));
                foreach (int id in new[] { unpaidId, deletedId })
                {
                    Assert.Equal("CANCELLED", State(id, "LastStatus"));
                    Assert.True(HasEvent(id, "CANCELLED"), "No CANCELLED event for " + id);
                }
            }
            finally
            {
                run.Kill();
            }
        }

        [Fact]
        public void Reconciliation_ClosedStateWithOpenRemoteOrder_FinalizedAgain()
        {
            var overrides = new Dictionary<string, string>();
            int masaId;
            string csn = SeedDevice(overrides, out masaId);
            int adisyonId = SeedAdisyon(csn, masaId, 100m);
            var trace = new StringBuilder();
            Process run = Start(overrides, trace);
            try
            {
                Assert.True(TestEnvironment.WaitUntil(() => ApiStatus(csn, adisyonId) == "OPEN", 20000), Trace(trace));
                // Closed here and recorded as finalized, but the CLOSED push never reached the API.
                CloseAtCentre(adisyonId, "; UPDATE BranoRenState SET IsClosed=1, LastStatus='CLOSED' WHERE AdisyonId=@A", 100m);

                Assert.True(TestEnvironment.WaitUntil(() => ApiStatus(csn, adisyonId) == "CLOSED" && HasEvent(adisyonId, "CLOSED"), 20000), Trace(trace));
            }
            finally
            {
                run.Kill();
            }
        }

        [Fact]
        public void MasaGroup_OneOrderPaidForWholeTable_ClosesBothAdisyonlar()
        {
            var overrides = new Dictionary<string, string> { ["PrinonoRequireApiPaymentForAutoClose"] = "false" };
            int masaId;
            string csn = SeedDevice(overrides, out masaId);
            int paidId = SeedAdisyon(csn, masaId, 100m);
            int siblingId = SeedAdisyon(csn, masaId, 50m);
            var trace = new StringBuilder();
            Process run = Start(overrides, trace);
            try
            {
                Assert.True(TestEnvironment.WaitUntil(() => ApiStatus(csn, paidId) == "OPEN" && ApiStatus(csn, siblingId) == "OPEN", 20000), Trace(trace));
                Api("/api/test/device", "{\"csn\":\"" + csn + "\",\"no\":" + paidId + ",\"action\":\"pay\",\"cashAmount\":165}");

                Assert.True(TestEnvironment.WaitUntil(() => ApiStatus(csn, siblingId) == "CLOSED", 20000), Trace(trace));
                foreach (int id in new[] { paidId, siblingId })
                {
                    Assert.True((bool)TestEnvironment.Sql("SELECT Kapatildi FROM RestaurantAdisyonlar WHERE Id=@A", "@A", id));
                    Assert.True(HasEvent(id, "MASA_GROUP_AUTO_CLOSE") || HasEvent(id, "MASA_PROPAGATE_FROM_CLOSED"), "No masa event for " + id);
                }
            }
            finally
            {
                run.Kill();
            }
        }

        [Fact]
        public void ManualCommands_Retry_Reset_Backfill_Unknown_MarkedProcessed()
        {
            var overrides = new Dictionary<string, string>();
            int masaId;
            string csn = SeedDevice(overrides, out masaId);
            int openId = SeedAdisyon(csn, masaId, 100m);
            int closedId = SeedAdisyon(csn, masaId, 40m);
            TestEnvironment.Sql("UPDATE RestaurantAdisyonlar SET Kapatildi=1, KapanisZaman=GETDATE(), OdemeTutari=44 WHERE Id=@A", "@A", closedId);
            var trace = new StringBuilder();
            Process run = Start(overrides, trace);
            try
            {
                Assert.True(TestEnvironment.WaitUntil(() => ApiStatus(csn, openId) == "OPEN", 20000), Trace(trace));
                var commands = new[] { Tuple.Create(openId, "RETRY"), Tuple.Create(openId, "RESET"), Tuple.Create(closedId, "BACKFILL"), Tuple.Create(openId, "SIL") }
                    .Select(c => Insert("INSERT INTO BranoRenCommands (AdisyonId, CommandType, RequestedAt, RequestedBy, Processed) VALUES (@A, @T, GETDATE(), 'test', 0)", "@A", c.Item1, "@T", c.Item2))
                    .ToArray();

                Func<int, object> result = id => TestEnvironment.Sql("SELECT ResultMessage FROM BranoRenCommands WHERE CommandId=@C AND Processed=1", "@C", id);
                Assert.True(TestEnvironment.WaitUntil(() => commands.All(id => result(id) != null), 20000), Trace(trace));
                Assert.Equal("Manuel yeniden push başarılı.", result(commands[0]));
                Assert.Equal("Takip durumu temizlendi.", result(commands[1]));
                int kapanisBelgeId = Convert.ToInt32(TestEnvironment.Sql("SELECT KapanisBelgeId FROM RestaurantAdisyonlar WHERE Id=@A", "@A", closedId));
                Assert.Equal("Backfill tamamlandı. KapanışBelgeId=" + kapanisBelgeId, result(commands[2]));
                Assert.Equal("Bilinmeyen komut: SIL", result(commands[3]));
                Assert.True(HasEvent(openId, "MANUAL_RETRY") && HasEvent(openId, "MANUAL_RESET"));
                Assert.Equal("OPEN", State(openId, "LastStatus"));
                Assert.Equal(closedId, Convert.ToInt32(TestEnvironment.Sql("SELECT AdisyonId FROM Belgeler WHERE BelgeId=@B", "@B", kapanisBelgeId)));
            }
            finally
            {
                run.Kill();
            }
        }

        private static int Insert(string sql, params object[] nameValuePairs)
        {
            return Convert.ToInt32(TestEnvironment.Sql(sql + "; SELECT CAST(SCOPE_IDENTITY() AS INT)", nameValuePairs));
        }

        // A company, a Prinono device paying cash and a masa; returns the device csn.
        private static string SeedDevice(Dictionary<string, string> overrides, out int masaId)
        {
            string code = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            overrides["SirketNo"] = "S" + code;
            Insert("INSERT INTO Sirketler (SirketKodu, VNo, TicariUnvani, EAdisyonKullanicisi) VALUES (@K, '1234567890', N'Test Lokanta', 0)", "@K", "S" + code);
            Insert("INSERT INTO RestaurantOdemeTipleri (OkcSeriNo, PosKodu, Aciklama, OdemeTipi, KasaKodu) VALUES (@Csn, '', N'Nakit', 1, '01')", "@Csn", "PR" + code);
            masaId = Insert("INSERT INTO RestaurantMasalar (Adi, GrupKodu, AmbarKodu) VALUES (N'Masa 3', N'Salon', '')");
            return "PR" + code;
        }

        // An open adisyon with one line per price (without VAT, VAT 10 %).
        private static int SeedAdisyon(string csn, int masaId, params decimal[] prices)
        {
            int adisyonId = Insert("INSERT INTO RestaurantAdisyonlar (OkcSeriNo, MasaId, AcilisZaman, Kapatildi, GizliBelge) VALUES (@Csn, @MasaId, GETDATE(), 0, 0)", "@Csn", csn, "@MasaId", masaId);
            foreach (decimal price in prices)
            {
                int malzemeId = Insert("INSERT INTO Malzemeler (Adi, Kdv) VALUES (@Adi, 10)", "@Adi", "Urun " + price);
                Insert(@"INSERT INTO RestaurantAdisyonDetay (AdisyonId, MalzemeId, Fiyat, Miktar, KdvOran, KdvTutar, Net, Genel, IadeEdildi, IkramEdildi)
VALUES (@A, @M, @F, 1, 10, @Kdv, @F, @Genel, 0, 0)", "@A", adisyonId, "@M", malzemeId, "@F", price, "@Kdv", price * 0.1m, "@Genel", price * 1.1m);
            }
            return adisyonId;
        }

        // The POS closes the adisyon paid in cash, with a closing belge of the given lines; alsoSql runs in the same batch.
        private static void CloseAtCentre(int adisyonId, string alsoSql, params decimal[] prices)
        {
            decimal total = prices.Sum(p => p * 1.1m);
            int belgeId = Insert("INSERT INTO Belgeler (No, Turu, Tarih, AdisyonId, Brut, Net, Kdv, GenelToplam) VALUES (@No, 7, GETDATE(), @A, @T, @N, @K, @T)",
                "@No", adisyonId.ToString(), "@A", adisyonId, "@T", total, "@N", prices.Sum(), "@K", total - prices.Sum());
            foreach (decimal price in prices)
            {
                int malzemeId = Insert("INSERT INTO Malzemeler (Adi, Kdv) VALUES (@Adi, 10)", "@Adi", "Belge " + price);
                Insert("INSERT INTO BelgeDetaylari (BelgeId, MalzemeId, Miktar, BrmFiyati, KdvOran, GenelTutar) VALUES (@B, @M, 1, @F, 10, @G)",
                    "@B", belgeId, "@M", malzemeId, "@F", price, "@G", price * 1.1m);
            }
            TestEnvironment.Sql(@"UPDATE RestaurantAdisyonlar SET Kapatildi=1, KapanisZaman=GETDATE(), KapanisBelgeId=@B, KapanisOdemeTipi=1,
OdemeTutari=@T, OdemeTutariNakit=@T WHERE Id=@A " + alsoSql, "@B", belgeId, "@T", total, "@A", adisyonId);
        }

        private static XElement Api(string path, string json = null)
        {
            using (var client = new HttpClient())
            {
                var login = client.PostAsync(TestEnvironment.ApiBaseUrl + "/api/login",
                    new StringContent("{\"username\":\"prinono\",\"password\":\"prinono123\"}", Encoding.UTF8, "application/json")).Result;
                string token = Json(login.Content.ReadAsByteArrayAsync().Result).Element("accessToken").Value;
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                var response = json == null
                    ? client.GetAsync(TestEnvironment.ApiBaseUrl + path).Result
                    : client.PostAsync(TestEnvironment.ApiBaseUrl + path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
                return Json(response.Content.ReadAsByteArrayAsync().Result);
            }
        }

        private static XElement Json(byte[] json)
        {
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(json, XmlDictionaryReaderQuotas.Max))
                return XElement.Load(reader);
        }

        private static string ApiStatus(string csn, int no)
        {
            XElement order = Api("/api/getOrders?csn=" + csn + "&no=" + no).Element("items").Elements().FirstOrDefault();
            return order == null ? null : order.Element("status").Value;
        }

        private static object State(int adisyonId, string column)
        {
            return TestEnvironment.Sql("SELECT " + column + " FROM BranoRenState WHERE AdisyonId=@A", "@A", adisyonId);
        }

        private static bool HasEvent(int adisyonId, string eventType)
        {
            return TestEnvironment.Sql("SELECT TOP 1 1 FROM BranoRenEvents WHERE AdisyonId=@A AND EventType=@E", "@A", adisyonId, "@E", eventType) != null;
        }

        private static string Trace(StringBuilder trace)
        {
            lock (trace) return trace.ToString();
        }
    }
}
