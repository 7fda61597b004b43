using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace QuantumFastSell.Tests
{
    // BranoRen.exe run as the host app starts it, against the SQL Server and Prinono API stand-ins.
    public class BranoRenTests
    {
        /// <summary>
        /// The build being tested must be the Debug net48 output of the BranoRen project.
        /// </summary>
        internal static readonly string BuildDir = Path.Combine(TestEnvironment.RepoRoot, "BranoRen", "bin", "Debug", "net48");

        /// <summary>
        /// Output is appended from the process's output event on another thread, so every read goes
        /// through Trace, which locks it.
        /// </summary>
        internal sealed class BranoRenRun
        {
            public string AppDir;
            public string ConfigPath;
            public Process Process;
            public readonly StringBuilder Output = new StringBuilder();

            public string Trace { get { lock (Output) return Output.ToString(); } }

            /// <summary>
            /// Regex.Escape makes the text literal, so this counts its non-overlapping occurrences
            /// in the trace so far.
            /// </summary>
            public int Count(string text)
            {
                return Regex.Matches(Trace, Regex.Escape(text)).Count;
            }
        }

        // Copies the build output to a temp dir and starts it with a config copy; its parent lives parentSeconds.
        internal static BranoRenRun Start(Dictionary<string, string> overrides, int parentSeconds)
        {
            // Each run gets its own directory, so the config written next to the exe and any files
            // the run creates do not mix with other runs.
            var run = new BranoRenRun { AppDir = TestEnvironment.NewTempDir() };
            // Copies only the top-level files of the build directory; subdirectories are not
            // included.
            foreach (string file in Directory.GetFiles(BuildDir))
                File.Copy(file, Path.Combine(run.AppDir, Path.GetFileName(file)));
            // Writes into the caller's dictionary, so that every run syncs once a second.
            overrides["PrinonoSyncIntervalSeconds"] = "1";
            run.ConfigPath = TestEnvironment.WriteConfig(TestEnvironment.NewTempDir(), overrides);

            // The sleep process stands in for the host app; BranoRen is given its pid and is
            // expected to exit when it ends, as the first test checks.
            Process parent = Process.Start(new ProcessStartInfo("sleep", parentSeconds.ToString()) { UseShellExecute = false });
            var psi = new ProcessStartInfo("mono", "BranoRen.exe \"--config-path=" + run.ConfigPath + "\" --parent-pid=" + parent.Id)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = run.AppDir
            };
            // BranoRen runs under mono with the run directory as its working directory, so it is
            // started from the copied files.
            run.Process = Process.Start(psi);
            // The handler is attached before BeginOutputReadLine; a null Data marks the end of the
            // stream and is skipped.
            run.Process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (run.Output) run.Output.AppendLine(e.Data); };
            run.Process.BeginOutputReadLine();
            return run;
        }

        /// <summary>
        /// Appends SCOPE_IDENTITY to the statement and returns it as the new row's identity.
        /// </summary>
        internal static int Insert(string sql, params object[] nameValuePairs)
        {
            return Convert.ToInt32(TestEnvironment.Sql(sql + "; SELECT CAST(SCOPE_IDENTITY() AS INT)", nameValuePairs));
        }

        // A company, a Prinono device (RestaurantOdemeTipleri) and a masa; returns the device csn.
        internal static string SeedDevice(Dictionary<string, string> overrides, out int masaId)
        {
            // 8 upper-case hex characters from a new GUID make the company code S… and device csn
            // PR… unique to each test.
            string code = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            overrides["SirketNo"] = "S" + code;
            Insert("INSERT INTO Sirketler (SirketKodu, VNo, TicariUnvani, EAdisyonKullanicisi) VALUES (@K, '1234567890', N'Test Lokanta', 0)", "@K", "S" + code);
            // The device's cash payment type, with OdemeTipi 1 and kasa '01'.
            Insert("INSERT INTO RestaurantOdemeTipleri (OkcSeriNo, PosKodu, Aciklama, OdemeTipi, KasaKodu) VALUES (@Csn, '', N'Nakit', 1, '01')", "@Csn", "PR" + code);
            // Group Bahçe and masa Masa 7 give the order name "Bahçe - Masa 7" that the push test
            // expects.
            masaId = Insert("INSERT INTO RestaurantMasalar (Adi, GrupKodu, AmbarKodu) VALUES (N'Masa 7', N'Bahçe', '')");
            return "PR" + code;
        }

        internal static int SeedAdisyon(string csn, int masaId)
        {
            // The adisyon starts open (Kapatildi=0), and its Id is later used as the order number
            // on the API.
            return Insert("INSERT INTO RestaurantAdisyonlar (OkcSeriNo, MasaId, AcilisZaman, Kapatildi, GizliBelge) VALUES (@Csn, @MasaId, GETDATE(), 0, 0)", "@Csn", csn, "@MasaId", masaId);
        }

        // Price without VAT, VAT 10 %: a line of 100.00 + 10.00 VAT.
        internal static int SeedItem(int adisyonId, string name, decimal fiyat, decimal miktar)
        {
            // Every call inserts a new malzeme with 10 % VAT, even when the name repeats.
            int malzemeId = Insert("INSERT INTO Malzemeler (Adi, Kdv) VALUES (@Adi, 10)", "@Adi", name);
            // Net is price times quantity; Su at 20 x 2 gives Net 40, KdvTutar 4 and Genel 44. The
            // detail row's id is returned.
            decimal net = fiyat * miktar;
            return Insert(@"INSERT INTO RestaurantAdisyonDetay (AdisyonId, MalzemeId, Fiyat, Miktar, KdvOran, KdvTutar, Net, Genel, IadeEdildi, IkramEdildi)
VALUES (@A, @M, @F, @Q, 10, @Kdv, @Net, @Genel, 0, 0)", "@A", adisyonId, "@M", malzemeId, "@F", fiyat, "@Q", miktar, "@Kdv", net * 0.1m, "@Net", net, "@Genel", net * 1.1m);
        }

        // Logs in to the API at baseUrl, then GETs (or POSTs postJson to) pathAndQuery; the answer as XML (JSON read by the framework's JSON reader).
        internal static XElement Api(string baseUrl, string pathAndQuery, string postJson = null)
        {
            using (var client = new HttpClient())
            {
                var login = client.PostAsync(baseUrl + "/api/login",
                    new StringContent("{\"username\":\"prinono\",\"password\":\"prinono123\"}", Encoding.UTF8, "application/json")).Result;
                // The token comes from the login answer's accessToken member and is sent as a
                // Bearer header on the request that follows.
                string token = Json(login.Content.ReadAsByteArrayAsync().Result).Element("accessToken").Value;
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                var response = postJson == null
                    ? client.GetAsync(baseUrl + pathAndQuery).Result
                    : client.PostAsync(baseUrl + pathAndQuery, new StringContent(postJson, Encoding.UTF8, "application/json")).Result;
                // The body is parsed whatever the HTTP status, so an error answer is returned as
                // XML too.
                return Json(response.Content.ReadAsByteArrayAsync().Result);
            }
        }

        // The order the API stand-in holds for csn + no, or null.
        internal static XElement ApiOrder(string csn, int no)
        {
            return Api(TestEnvironment.ApiBaseUrl, "/api/getOrders?csn=" + csn + "&no=" + no).Element("items").Elements().FirstOrDefault();
        }

        internal static string RemoteStatus(string baseUrl, string csn, int no)
        {
            XElement order = Api(baseUrl, "/api/getOrders?csn=" + csn + "&no=" + no).Element("items").Elements().FirstOrDefault();
            // Like ApiOrder, but for a given base URL, and returns only the status text.
            return order == null ? null : order.Element("status").Value;
        }

        // What the payment device does to an order (the API stand-in's control call).
        internal static void Device(string baseUrl, string csn, int no, string action, string more = "")
        {
            // The JSON is built by concatenation, with more spliced in before the closing brace.
            XElement answer = Api(baseUrl, "/api/test/device", "{\"csn\":\"" + csn + "\",\"no\":" + no + ",\"action\":\"" + action + "\"" + more + "}");
            Assert.Null(answer.Element("error"));
        }

        internal static bool HasEvent(int adisyonId, string eventType)
        {
            // SELECT TOP 1 1 returns a value only when a matching event row exists; a null result
            // means there is none.
            return TestEnvironment.Sql("SELECT TOP 1 1 FROM BranoRenEvents WHERE AdisyonId=@A AND EventType=@E", "@A", adisyonId, "@E", eventType) != null;
        }

        internal static XElement Json(byte[] json)
        {
            // The framework's JSON reader maps JSON to XML, with the root as an element and each
            // member as a child element, which is why callers use Element("items").Elements().
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(json, XmlDictionaryReaderQuotas.Max))
                return XElement.Load(reader);
        }

        internal static decimal Dec(XElement element)
        {
            // Invariant culture, so a value such as 154.00 parses the same way on any machine
            // locale.
            return decimal.Parse(element.Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string StateStatus(int adisyonId)
        {
            // The status column of BranoRen's state row for the adisyon, as text.
            return Convert.ToString(TestEnvironment.Sql("SELECT LastStatus FROM BranoRenState WHERE AdisyonId=@A", "@A", adisyonId));
        }

        // Closes a never-pushed adisyon so that later runs leave it alone.
        private static void Close(int adisyonId)
        {
            // Only the adisyon row is touched, because a never-pushed adisyon has no orders on the
            // API to close.
            TestEnvironment.Sql("UPDATE RestaurantAdisyonlar SET Kapatildi=1, KapanisZaman=GETDATE() WHERE Id=@A", "@A", adisyonId);
        }

        internal static void StopAndWait(BranoRenRun run)
        {
            // Gives BranoRen 30 s to exit on its own after its parent has ended, then kills it.
            if (!run.Process.WaitForExit(30000))
                run.Process.Kill();
        }

        [Fact]
        public void Start_CopiesConfig_Traces_ExitsAfterParent_PushesNothingWhenOff()
        {
            // With PrinonoOdemeAlAktif off, BranoRen must start, trace and exit, but never run a
            // sync cycle.
            var overrides = new Dictionary<string, string> { ["PrinonoOdemeAlAktif"] = "false" };
            int masaId;
            string csn = SeedDevice(overrides, out masaId);
            int adisyonId = SeedAdisyon(csn, masaId);
            SeedItem(adisyonId, "Çay", 100m, 1m);

            var watch = Stopwatch.StartNew();
            // The parent lives only 3 s, so BranoRen should exit soon after.
            BranoRenRun run = Start(overrides, 3);
            Assert.True(run.Process.WaitForExit(30000), "BranoRen did not exit after its parent");
            // The call without a timeout also waits for the asynchronous output handlers to
            // finish, so the trace checks below see every line.
            run.Process.WaitForExit();

            // It must not exit before the 3-second parent ends, and 20 s is the allowed limit for
            // noticing.
            Assert.InRange(watch.Elapsed.TotalSeconds, 3, 20);
            // The config file is copied unchanged as BranoRen.exe.config in the run directory.
            Assert.Equal(File.ReadAllText(run.ConfigPath), File.ReadAllText(Path.Combine(run.AppDir, "BranoRen.exe.config")));
            Assert.Contains("BranoRen started. ParentPid=", run.Trace);
            Assert.Contains("Parent process ended. BranoRen exiting.", run.Trace);
            Assert.DoesNotContain("Sync cycle", run.Trace);
            Assert.Null(ApiOrder(csn, adisyonId));
            Close(adisyonId);
        }

        /// <summary>
        /// One open adisyon is followed through its first push, skipped unchanged cycles, a push on
        /// a new item, cancellation by an Ödenmez ikram, and an online-package adisyon that is
        /// never pushed.
        /// </summary>
        [Fact]
        public void OpenAdisyon_PushedAsOpen_SkippedWhenUnchanged_RepushedOnNewItem_OdenmezAndOnlinePaketCancelled()
        {
            var overrides = new Dictionary<string, string>();
            int masaId;
            string csn = SeedDevice(overrides, out masaId);
            int adisyonId = SeedAdisyon(csn, masaId);
            SeedItem(adisyonId, "Çay", 100m, 1m);
            // The Su detail row's id is kept so it can be turned into an ikram later.
            int odenmezDetayId = SeedItem(adisyonId, "Su", 20m, 2m);
            // The trace line of an OPEN upsert for this order, used to count pushes.
            string posted = "POST /api/internal/upsertOrder Status=OPEN, No=" + adisyonId + ", Csn=" + csn;

            BranoRenRun run = Start(overrides, 40);
            try
            {
                Assert.True(TestEnvironment.WaitUntil(() => StateStatus(adisyonId) == "OPEN", 20000), run.Trace);
                XElement order = ApiOrder(csn, adisyonId);
                Assert.Equal("OPEN", order.Element("status").Value);
                // The order name, taxpayer number, total and VAT-inclusive unit prices (110 and 2
                // x 22) come from the seeded masa, company and items.
                Assert.Equal("Bahçe - Masa 7", order.Element("name").Value);
                Assert.Equal("1234567890", order.Element("taxPayerNo").Value);
                Assert.Equal(154m, Dec(order.Element("totalAmount")));
                Assert.Equal(new[] { 110m, 22m }, order.Element("items").Elements().Select(i => Dec(i.Element("unitPrice"))).ToArray());
                Assert.Equal(csn, Convert.ToString(TestEnvironment.Sql("SELECT DeviceCsn FROM BranoRenState WHERE AdisyonId=@A", "@A", adisyonId)));
                Assert.Equal(adisyonId, Convert.ToInt32(TestEnvironment.Sql("SELECT OrderNo FROM BranoRenState WHERE AdisyonId=@A", "@A", adisyonId)));
                // The stored payload hash is 64 characters long.
                Assert.Equal(64, Convert.ToString(TestEnvironment.Sql("SELECT LastPayloadHash FROM BranoRenState WHERE AdisyonId=@A", "@A", adisyonId)).Length);

                // Unchanged: further cycles do not push it again.
                int cycles = run.Count("Sync cycle");
                // Two more cycles pass without a change, so the count of upsert lines must stay at
                // one.
                Assert.True(TestEnvironment.WaitUntil(() => run.Count("Sync cycle") >= cycles + 2, 15000), run.Trace);
                Assert.Equal(1, run.Count(posted));

                // An added item pushes it again.
                SeedItem(adisyonId, "Kahve", 50m, 1m);
                Assert.True(TestEnvironment.WaitUntil(() => ApiOrder(csn, adisyonId).Element("items").Elements().Count() == 3, 15000), run.Trace);
                // The order now has three items, and exactly one more upsert line is in the trace.
                Assert.Equal(2, run.Count(posted));

                // An "Ödenmez" ikram line: the OPEN order is pushed as CANCELLED.
                TestEnvironment.Sql("UPDATE RestaurantAdisyonDetay SET IkramEdildi=1, IkramNotu=N'Ödenmez' WHERE Id=@Id", "@Id", odenmezDetayId);
                // Marking one line as an ikram with the note Ödenmez makes BranoRen push the OPEN
                // order as CANCELLED.
                Assert.True(TestEnvironment.WaitUntil(() => StateStatus(adisyonId) == "CANCELLED", 15000), run.Trace);
                Assert.Equal("CANCELLED", ApiOrder(csn, adisyonId).Element("status").Value);

                // An online-package customer's adisyon is never pushed as OPEN.
                int musteriId = Insert("INSERT INTO RestaurantPaketMusterileri (OnlineMusteri) VALUES (1)");
                int paketAdisyonId = SeedAdisyon(csn, masaId);
                TestEnvironment.Sql("UPDATE RestaurantAdisyonlar SET PaketMusterisi=1, PaketMusteriId=@M WHERE Id=@A", "@M", musteriId, "@A", paketAdisyonId);
                SeedItem(paketAdisyonId, "Pizza", 200m, 1m);
                // The package adisyon is recorded as CANCELLED in BranoRenState, yet it never
                // reaches the API.
                Assert.True(TestEnvironment.WaitUntil(() => StateStatus(paketAdisyonId) == "CANCELLED", 15000), run.Trace);
                Assert.Null(ApiOrder(csn, paketAdisyonId));
            }
            finally
            {
                run.Process.Kill();
            }
        }

        [Fact]
        public void ApiFailure_StoredAsHookErrorEvent()
        {
            // The free port is released before use, so nothing listens there and every API call
            // from BranoRen fails to connect.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string closedUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var overrides = new Dictionary<string, string> { ["PrinonoWebhookApiBaseUrl"] = closedUrl };
            int masaId;
            string csn = SeedDevice(overrides, out masaId);
            int adisyonId = SeedAdisyon(csn, masaId);
            SeedItem(adisyonId, "Çay", 100m, 1m);

            // The parent lives 3 s; StopAndWait then waits for BranoRen to exit or kills it.
            BranoRenRun run = Start(overrides, 3);
            StopAndWait(run);
            // This adisyon is never pushed, so closing the row is enough for later runs.
            Close(adisyonId);

            // The failure must appear as a HOOK_ERROR or HOOK_WARN event stored with AdisyonId 0
            // whose message contains the unreachable URL.
            object count = TestEnvironment.Sql("SELECT COUNT(*) FROM BranoRenEvents WHERE AdisyonId=0 AND EventType IN ('HOOK_ERROR','HOOK_WARN') AND MessageText LIKE @Url",
                "@Url", "%" + closedUrl + "%");
            Assert.True(Convert.ToInt32(count) > 0, run.Trace);
        }
    }
}
