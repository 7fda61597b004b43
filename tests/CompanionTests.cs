/*
 * Starts the companion form from a written config and checks it against the SQL Server database
 * and the Prinono API. It covers where the M530 port comes from, what "Eslesme Sync" sends and
 * when it refuses to run, and how "Siparis Ozeti" counts orders. The helpers find controls by
 * shape: the only multiline TextBox is the log and the only Label is the status. Other helpers
 * rewrite the YazarKasaPoslar table before a form starts and seed orders through the API over
 * HTTP. Assertions wait on log or status text because the form works in the background, and they
 * pass the log text as the failure message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Quantum_Fast_Sell_Prinono;
using Xunit;

namespace QuantumFastSell.Tests
{
    // The companion as Program starts it: settings and M530 port, "Eslesme Sync" and "Siparis Ozeti" against
    // the SQL Server and Prinono API stand-ins.
    public partial class CompanionTests
    {
        /// <summary>
        /// Writes the overrides into a config in a new temp folder and passes its path the way the
        /// program takes it. The form comes back already shown, and the caller must dispose it.
        /// </summary>
        private static PrinonoCompanionForm ShowCompanion(Dictionary<string, string> overrides)
        {
            var form = new PrinonoCompanionForm(new[] { "--config-path=" + TestEnvironment.WriteConfig(TestEnvironment.NewTempDir(), overrides) });
            // The form's 60 s sync timer is not one of its components; stop it with the form, as the program's exit does.
            form.Disposed += (s, e) => ((Timer)typeof(PrinonoCompanionForm).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Stop();
            form.Show();
            return form;
        }

        private static TextBox LogBox(Form form) => form.Controls.OfType<TextBox>().Single(t => t.Multiline);

        private static Label StatusLabel(Form form) => form.Controls.OfType<Label>().Single();

        /// <summary>
        /// Single throws when no button, or more than one, has the text, so a renamed button fails
        /// the test at the click.
        /// </summary>
        private static void Press(Form form, string text) => form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();

        /// <summary>
        /// The part is escaped so that quotes, colons and braces in JSON fragments match literally.
        /// Matches are counted without overlap.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        /// <summary>
        /// Each argument is the literal VALUES list of one row (KasaKodu, OkcSeriNo, CihazId,
        /// PosTuru, Ip, Port), spliced into the SQL as is, so string values carry their own quotes.
        /// With no arguments the table is left empty.
        /// </summary>
        private static void ReplacePosRows(params string[] valueRows)
        {
            TestEnvironment.Sql("DELETE FROM YazarKasaPoslar");
            foreach (string values in valueRows)
                TestEnvironment.Sql("INSERT INTO YazarKasaPoslar (KasaKodu, OkcSeriNo, CihazId, PosTuru, Ip, Port) VALUES (" + values + ")");
        }

        private static string PostApi(string path, string json, string token = null)
        {
            // Task.Run moves the awaits off the calling thread, so blocking on Result cannot wait
            // on the WinForms synchronization context. A status other than success fails the test
            // with the path and the response body.
            return Task.Run(async () =>
            {
                using (var client = new HttpClient())
                {
                    if (token != null)
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var response = await client.PostAsync(TestEnvironment.ApiBaseUrl + path, new StringContent(json, Encoding.UTF8, "application/json"));
                    string body = await response.Content.ReadAsStringAsync();
                    Assert.True(response.IsSuccessStatusCode, path + " => " + body);
                    return body;
                }
            }).Result;
        }

        [Fact]
        public void M530PortComesFromYazarKasaPoslarElse9100()
        {
            // With PrinonoM530Port overridden to null in the config, the port is expected from the
            // Port column of the single row, '9200'.
            var noPortConfig = new Dictionary<string, string> { { "OdemeServisiTuru", "0" }, { "PrinonoM530Port", null } };
            ReplacePosRows("1, 'OKC1', NULL, 1, '', '9200'");
            using (var form = ShowCompanion(noPortConfig))
            {
                // Waits for any port line first, then checks that the value came from the
                // database.
                Assert.True(TestEnvironment.WaitUntil(() => LogBox(form).Text.Contains("M530 Port: ")));
                Assert.Contains("M530 port DB'den okundu: 9200", LogBox(form).Text);
                Assert.Contains(form.Controls.OfType<TextBox>(), t => t.Text == "9200");
            }

            // With the table empty, the form must fall back to 9100.
            ReplacePosRows();
            using (var form = ShowCompanion(noPortConfig))
            {
                Assert.True(TestEnvironment.WaitUntil(() => LogBox(form).Text.Contains("M530 Port: 9100")));
                Assert.Contains(form.Controls.OfType<TextBox>(), t => t.Text == "9100");
            }
        }

        [Fact]
        public void EslesmeSyncSendsPosRowsAsDeviceMapsOncePerCsn()
        {
            // A fresh integrator id for each run keeps data from earlier runs out of the answer.
            string appId = "T" + Guid.NewGuid().ToString("N");
            // OKC1 has no CihazId, so its deviceCsn is expected to fall back to its serial. OKC2
            // and OKC3 share CSN2, which must yield only one map, so the answer holds two maps in
            // all.
            ReplacePosRows("1, 'OKC1', NULL, 1, '', ''", "2, 'OKC2', 'CSN2', 1, '', ''", "3, 'OKC3', 'CSN2', 1, '', ''");
            using (var form = ShowCompanion(new Dictionary<string, string> { { "OdemeServisiTuru", "2" }, { "PrinonoWebhookIntegratorAppId", appId } }))
            {
                Label status = StatusLabel(form);
                var labels = new List<string>();
                // TextChanged records every status text, so "Eslesme sync tamam" is caught even
                // though the status later switches to the counts.
                status.TextChanged += (s, e) => labels.Add(status.Text);
                Assert.True(TestEnvironment.WaitUntil(() => status.Text.StartsWith("Open=")), LogBox(form).Text);
                // Once the start-up run has put "Open=" on the status, DoEvents flushes the
                // pending UI messages. The list is then cleared, so only the texts caused by the
                // press remain.
                Application.DoEvents();
                labels.Clear();

                Press(form, "Eslesme Sync");
                Assert.True(TestEnvironment.WaitUntil(() => labels.Contains("Eslesme sync tamam") && status.Text == "Open=0 Locked=0 Closed=0"), LogBox(form).Text);
                // The last log line with a "maps" key is the JSON logged for this press.
                string answer = LogBox(form).Lines.Last(l => l.Contains("\"maps\":"));
                Assert.Contains("\"integratorAppId\":\"" + appId + "\"", answer);
                // posKodu "1" comes from KasaKodu 1 of the row.
                Assert.Contains("\"okcSeriNo\":\"OKC1\",\"posKodu\":\"1\",\"deviceCsn\":\"OKC1\",\"isActive\":true", answer);
                Assert.Equal(1, Count(answer, "\"deviceCsn\":\"CSN2\""));
                Assert.Equal(2, Count(answer, "\"deviceCsn\""));
            }
        }

        [Fact]
        public void EslesmeSyncStopsOnWrongPasswordAndWhenPaymentServiceIsOff()
        {
            ReplacePosRows("1, 'OKC1', NULL, 1, '', ''");
            using (var form = ShowCompanion(new Dictionary<string, string> { { "OdemeServisiTuru", "2" }, { "PrinonoWebhookPassword", "yanlis" } }))
            {
                TextBox log = LogBox(form);
                // With a wrong password the start-up sync already fails at login. After the press
                // the error appears twice, and the device-map call is never made.
                Assert.True(TestEnvironment.WaitUntil(() => log.Text.Contains("SYNC HATA: Login basarisiz")), log.Text);
                Press(form, "Eslesme Sync");
                Assert.True(TestEnvironment.WaitUntil(() => Count(log.Text, "SYNC HATA: Login basarisiz") == 2), log.Text);
                Assert.Equal("Sync hatasi", StatusLabel(form).Text);
                Assert.DoesNotContain("syncPosDeviceMaps", log.Text);
            }

            // With the GMP3 payment setting off, the sync must stop before it counts local devices
            // or asks for a token.
            using (var form = ShowCompanion(new Dictionary<string, string> { { "OdemeServisiTuru", "0" }, { "PrinonoM530OdemeAlAktif", "false" } }))
            {
                TextBox log = LogBox(form);
                Press(form, "Eslesme Sync");
                Assert.True(TestEnvironment.WaitUntil(() => log.Text.Contains("Prinono GMP3 odeme servisi kapali. Sync calismadi.")), log.Text);
                Assert.Equal("Prinono GMP3 odeme servisi kapali", StatusLabel(form).Text);
                Assert.DoesNotContain("Lokal cihaz sayisi", log.Text);
                Assert.DoesNotContain("Bearer token alindi", log.Text);
            }
        }

        [Fact]
        public void SiparisOzetiCountsOrdersOfTheIntegratorByStatus()
        {
            string appId = "T" + Guid.NewGuid().ToString("N");
            // Logs in to the API for a bearer token, taking the word characters after
            // "accessToken".
            string token = Regex.Match(PostApi("/api/login", "{\"username\":\"prinono\",\"password\":\"prinono123\"}"), "\"accessToken\":\"(\\w+)\"").Groups[1].Value;
            // Four OPEN orders, numbered 1 to 4, are created under the new integrator, with its id
            // also used as the CSN. Order 3 is then locked and order 4 paid in cash, which leaves
            // 2 open, 1 locked and 1 closed.
            for (int no = 1; no <= 4; no++)
                PostApi("/api/internal/upsertOrder", "{\"integratorAppId\":\"" + appId + "\",\"csn\":\"" + appId + "\",\"no\":" + no +
                    ",\"status\":\"OPEN\",\"totalAmount\":10,\"subtotalAmount\":10,\"items\":[{\"name\":\"Cay\",\"unitPrice\":10,\"vat\":10,\"quantity\":1}]}", token);
            PostApi("/api/test/device", "{\"csn\":\"" + appId + "\",\"no\":3,\"action\":\"lock\"}", token);
            PostApi("/api/test/device", "{\"csn\":\"" + appId + "\",\"no\":4,\"action\":\"pay\",\"cashAmount\":10}", token);

            using (var form = ShowCompanion(new Dictionary<string, string> { { "OdemeServisiTuru", "0" }, { "PrinonoWebhookIntegratorAppId", appId } }))
            {
                Press(form, "Siparis Ozeti");
                Assert.True(TestEnvironment.WaitUntil(() => StatusLabel(form).Text == "Open=2 Locked=1 Closed=1"), LogBox(form).Text);
            }
        }
    }
}
