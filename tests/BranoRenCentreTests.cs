/*
 * Runs the BranoRen executable end to end under xUnit. Each test seeds a device and open
 * adisyonlar in SQL and starts the process with config overrides. It waits until the remote API
 * reports the orders OPEN, then changes the database the way the POS or an operator would. Finally
 * it polls the API, the BranoRenState row and the event log for the expected result. The
 * unqualified helpers come through the static import of BranoRenTests. Each test kills the process
 * in its finally block, so a failed assertion does not leave it running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static QuantumFastSell.Tests.BranoRenTests;

namespace QuantumFastSell.Tests
{
    // BranoRen.exe against the stand-ins: adisyonlar closed at the centre, reconciliation, masa groups, manual commands.
    public class BranoRenCentreTests
    {
        // An open adisyon with one line per price (without VAT, VAT 10 %), named "Urun <price>".
        private static int SeedAdisyon(string csn, int masaId, params decimal[] prices)
        {
            // This call must name BranoRenTests explicitly. Unqualified, the name binds to this
            // class's own overload, whose empty params array also accepts two arguments, so the
            // method would call itself forever.
            int adisyonId = BranoRenTests.SeedAdisyon(csn, masaId);
            foreach (decimal price in prices)
                SeedItem(adisyonId, "Urun " + price, price, 1m);
            return adisyonId;
        }

        // The POS closes the adisyon paid in cash, with a closing belge of lines "Belge <price>"; alsoSql runs in the same batch.
        private static void CloseAtCentre(int adisyonId, string alsoSql, params decimal[] prices)
        {
            // The gross total adds 10 % VAT to each price. For prices 100 and 20 it is 110 + 22 =
            // 132, and Kdv becomes 132 - 120 = 12.
            decimal total = prices.Sum(p => p * 1.1m);
            // The belge number is the adisyon id as text, and the same @T value fills both Brut
            // and GenelToplam.
            int belgeId = Insert("INSERT INTO Belgeler (No, Turu, Tarih, AdisyonId, Brut, Net, Kdv, GenelToplam) VALUES (@No, 7, GETDATE(), @A, @T, @N, @K, @T)",
                "@No", adisyonId.ToString(), "@A", adisyonId, "@T", total, "@N", prices.Sum(), "@K", total - prices.Sum());
            foreach (decimal price in prices)
            {
                // Each belge line gets its own new material named "Belge <price>". This keeps its
                // names apart from the adisyon's "Urun <price>" lines, so an assertion can tell
                // which source the closed order's items came from.
                int malzemeId = Insert("INSERT INTO Malzemeler (Adi, Kdv) VALUES (@Adi, 10)", "@Adi", "Belge " + price);
                Insert("INSERT INTO BelgeDetaylari (BelgeId, MalzemeId, Miktar, BrmFiyati, KdvOran, GenelTutar) VALUES (@B, @M, 1, @F, 10, @G)",
                    "@B", belgeId, "@M", malzemeId, "@F", price, "@G", price * 1.1m);
            }
            // alsoSql is appended to this command text, so it runs in the same batch and can use
            // the @A, @B and @T parameters bound here.
            TestEnvironment.Sql(@"UPDATE RestaurantAdisyonlar SET Kapatildi=1, KapanisZaman=GETDATE(), KapanisBelgeId=@B, KapanisOdemeTipi=1,
OdemeTutari=@T, OdemeTutariNakit=@T WHERE Id=@A " + alsoSql, "@B", belgeId, "@T", total, "@A", adisyonId);
        }

        [Fact]
        public void ClosedAtCentre_WithPayment_OrderClosedWithBelgeItemsAndTotals()
        {
            var overrides = new Dictionary<string, string>();
            int masaId;
            string csn = SeedDevice(overrides, out masaId);
            int adisyonId = SeedAdisyon(csn, masaId, 100m, 20m);
            BranoRenRun run = Start(overrides, 60);
            try
            {
                // Closing only after the first OPEN push means the process sees the close as a
                // change to an order it already sent.
                Assert.True(TestEnvironment.WaitUntil(() => RemoteStatus(TestEnvironment.ApiBaseUrl, csn, adisyonId) == "OPEN", 20000), run.Trace);
                CloseAtCentre(adisyonId, "", 100m, 20m);

                Assert.True(TestEnvironment.WaitUntil(() => RemoteStatus(TestEnvironment.ApiBaseUrl, csn, adisyonId) == "CLOSED", 20000), run.Trace);
                var order = ApiOrder(csn, adisyonId);
                // The item names are the belge's, not the adisyon's. The closed order is rebuilt
                // from the closing belge.
                Assert.Equal(new[] { "Belge 100", "Belge 20" }, order.Element("items").Elements().Select(i => i.Element("name").Value).ToArray());
                // 132 is (100 + 20) × 1.1, the same total CloseAtCentre wrote to the belge and
                // payment columns.
                Assert.Equal(132m, Dec(order.Element("totalAmount")));
                // The local tracking row may lag the remote status, so it is polled separately.
                Assert.True(TestEnvironment.WaitUntil(() => StateStatus(adisyonId) == "CLOSED"), run.Trace);
                Assert.True((bool)TestEnvironment.Sql("SELECT IsClosed FROM BranoRenState WHERE AdisyonId=@A", "@A", adisyonId));
            }
            finally
            {
                run.Process.Kill();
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
            BranoRenRun run = Start(overrides, 60);
            try
            {
                Assert.True(TestEnvironment.WaitUntil(() => RemoteStatus(TestEnvironment.ApiBaseUrl, csn, unpaidId) == "OPEN" && RemoteStatus(TestEnvironment.ApiBaseUrl, csn, deletedId) == "OPEN", 20000), run.Trace);
                // The adisyon is closed without KapanisBelgeId or any payment column, which is the
                // unpaid case.
                TestEnvironment.Sql("UPDATE RestaurantAdisyonlar SET Kapatildi=1, KapanisZaman=GETDATE() WHERE Id=@A", "@A", unpaidId);
                // Both the header and its detail rows are removed, so the adisyon no longer exists
                // at the centre.
                TestEnvironment.Sql("DELETE FROM RestaurantAdisyonlar WHERE Id=@A; DELETE FROM RestaurantAdisyonDetay WHERE AdisyonId=@A", "@A", deletedId);

                Assert.True(TestEnvironment.WaitUntil(() => RemoteStatus(TestEnvironment.ApiBaseUrl, csn, unpaidId) == "CANCELLED" && RemoteStatus(TestEnvironment.ApiBaseUrl, csn, deletedId) == "CANCELLED", 20000), run.Trace);
                // The adisyon closed at the centre is finalized (event CLOSED) with its order CANCELLED; the deleted one is cancelled.
                Assert.True(TestEnvironment.WaitUntil(() => StateStatus(unpaidId) == "CANCELLED" && HasEvent(unpaidId, "CLOSED")), run.Trace);
                // The two cancellations end in the same status but are told apart by their event:
                // CLOSED for the unpaid adisyon, CANCELLED for the deleted one.
                Assert.True(TestEnvironment.WaitUntil(() => StateStatus(deletedId) == "CANCELLED" && HasEvent(deletedId, "CANCELLED")), run.Trace);
            }
            finally
            {
                run.Process.Kill();
            }
        }

        [Fact]
        public void Reconciliation_ClosedStateWithOpenRemoteOrder_FinalizedAgain()
        {
            var overrides = new Dictionary<string, string>();
            int masaId;
            string csn = SeedDevice(overrides, out masaId);
            int adisyonId = SeedAdisyon(csn, masaId, 100m);
            BranoRenRun run = Start(overrides, 60);
            try
            {
                Assert.True(TestEnvironment.WaitUntil(() => RemoteStatus(TestEnvironment.ApiBaseUrl, csn, adisyonId) == "OPEN", 20000), run.Trace);
                // Closed here and recorded as finalized, but the CLOSED push never reached the API.
                CloseAtCentre(adisyonId, "; UPDATE BranoRenState SET IsClosed=1, LastStatus='CLOSED' WHERE AdisyonId=@A", 100m);

                // The state row already says CLOSED, yet the remote order is still OPEN. Passing
                // requires the process to push the close again and log a CLOSED event, not trust
                // its own record.
                Assert.True(TestEnvironment.WaitUntil(() => RemoteStatus(TestEnvironment.ApiBaseUrl, csn, adisyonId) == "CLOSED" && HasEvent(adisyonId, "CLOSED"), 20000), run.Trace);
            }
            finally
            {
                run.Process.Kill();
            }
        }

        [Fact]
        public void MasaGroup_OneOrderPaidForWholeTable_ClosesBothAdisyonlar()
        {
            // This override is set to "false" only for this run. The other tests use the default
            // configuration.
            var overrides = new Dictionary<string, string> { ["PrinonoRequireApiPaymentForAutoClose"] = "false" };
            int masaId;
            string csn = SeedDevice(overrides, out masaId);
            int paidId = SeedAdisyon(csn, masaId, 100m);
            int siblingId = SeedAdisyon(csn, masaId, 50m);
            BranoRenRun run = Start(overrides, 60);
            try
            {
                Assert.True(TestEnvironment.WaitUntil(() => RemoteStatus(TestEnvironment.ApiBaseUrl, csn, paidId) == "OPEN" && RemoteStatus(TestEnvironment.ApiBaseUrl, csn, siblingId) == "OPEN", 20000), run.Trace);
                // The device takes the whole table's amount on one order and holds it LOCKED.
                Device(TestEnvironment.ApiBaseUrl, csn, paidId, "pay", ",\"cashAmount\":165,\"close\":false");

                // The sibling received no payment of its own. It must still close because the paid
                // order covers the whole masa.
                Assert.True(TestEnvironment.WaitUntil(() => RemoteStatus(TestEnvironment.ApiBaseUrl, csn, paidId) == "CLOSED" && RemoteStatus(TestEnvironment.ApiBaseUrl, csn, siblingId) == "CLOSED", 20000), run.Trace);
                foreach (int id in new[] { paidId, siblingId })
                {
                    // The test makes no SQL write between the payment and here, so Kapatildi being
                    // set shows the process closed each adisyon in the database.
                    Assert.True((bool)TestEnvironment.Sql("SELECT Kapatildi FROM RestaurantAdisyonlar WHERE Id=@A", "@A", id));
                    Assert.True(HasEvent(id, "MASA_GROUP_AUTO_CLOSE"), "adisyon " + id + "\n" + run.Trace);
                }
            }
            finally
            {
                run.Process.Kill();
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
            // The adisyon is closed with OdemeTutari 44 (40 × 1.1) but no closing belge. The
            // BACKFILL command is expected to supply one.
            TestEnvironment.Sql("UPDATE RestaurantAdisyonlar SET Kapatildi=1, KapanisZaman=GETDATE(), OdemeTutari=44 WHERE Id=@A", "@A", closedId);
            BranoRenRun run = Start(overrides, 60);
            try
            {
                Assert.True(TestEnvironment.WaitUntil(() => RemoteStatus(TestEnvironment.ApiBaseUrl, csn, openId) == "OPEN", 20000), run.Trace);
                // The array index order matters: commands[0] to commands[3] are RETRY, RESET,
                // BACKFILL and SIL. All rows start with Processed=0.
                int[] commands = new[] { Tuple.Create(openId, "RETRY"), Tuple.Create(openId, "RESET"), Tuple.Create(closedId, "BACKFILL"), Tuple.Create(openId, "SIL") }
                    .Select(c => Insert("INSERT INTO BranoRenCommands (AdisyonId, CommandType, RequestedAt, RequestedBy, Processed) VALUES (@A, @T, GETDATE(), 'test', 0)", "@A", c.Item1, "@T", c.Item2))
                    .ToArray();

                // This returns null until the process marks the command processed, which makes it
                // usable as a poll condition.
                Func<int, object> result = id => TestEnvironment.Sql("SELECT ResultMessage FROM BranoRenCommands WHERE CommandId=@C AND Processed=1", "@C", id);
                Assert.True(TestEnvironment.WaitUntil(() => commands.All(id => result(id) != null), 20000), run.Trace);
                Assert.Equal("Manuel yeniden push başarılı.", result(commands[0]));
                Assert.Equal("Takip durumu temizlendi.", result(commands[1]));
                int kapanisBelgeId = Convert.ToInt32(TestEnvironment.Sql("SELECT KapanisBelgeId FROM RestaurantAdisyonlar WHERE Id=@A", "@A", closedId));
                // The expected message embeds the KapanisBelgeId that BACKFILL wrote back to the
                // adisyon.
                Assert.Equal("Backfill tamamlandı. KapanışBelgeId=" + kapanisBelgeId, result(commands[2]));
                // An unrecognized command type is still marked processed, with a message naming
                // the type.
                Assert.Equal("Bilinmeyen komut: SIL", result(commands[3]));
                // The backfilled belge must point back at the closed adisyon.
                Assert.Equal(closedId, Convert.ToInt32(TestEnvironment.Sql("SELECT AdisyonId FROM Belgeler WHERE BelgeId=@B", "@B", kapanisBelgeId)));
                Assert.True(HasEvent(openId, "MANUAL_RETRY") && HasEvent(openId, "MANUAL_RESET"));
                // After RETRY and RESET, the tracked status of the open adisyon reads OPEN again.
                Assert.Equal("OPEN", StateStatus(openId));
            }
            finally
            {
                run.Process.Kill();
            }
        }
    }
}
