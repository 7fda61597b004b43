/*
 * Drives the companion form's M530 TCP server end to end through its buttons and its log. A config
 * fixes the port at 19100, and the test then checks several cases in turn: a send with no client,
 * a start that fails while another listener holds the port, and a successful start. With the
 * server running, it checks that bytes a client sends appear in the log as hex and that typed hex
 * reaches the client as raw bytes. Finally it stops the server and checks that the port is closed.
 * Each step waits on log text, because the form reports its results asynchronously.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Quantum_Fast_Sell_Prinono;
using Xunit;

namespace QuantumFastSell.Tests
{
    // The companion's M530 server, pressed through the form's own buttons.
    public partial class CompanionTests
    {
        [Fact]
        public void M530ServerLogsReceivedBytesAndSendsRawHex()
        {
            string config = TestEnvironment.WriteConfig(TestEnvironment.NewTempDir(), new Dictionary<string, string>
            {
                { "OdemeServisiTuru", "0" }, { "PrinonoM530Port", "19100" }
            });
            using (var form = new PrinonoCompanionForm(new[] { "--config-path=" + config }))
            {
                form.Show();
                // The controls are found by shape and text rather than by field: the only
                // multiline TextBox is the log, and the raw box is the one whose initial text is
                // "02". Single throws if there is no match or more than one.
                Control log = form.Controls.OfType<TextBox>().Single(t => t.Multiline);
                Button start = form.Controls.OfType<Button>().Single(b => b.Text == "M530 Server Baslat");
                Button send = form.Controls.OfType<Button>().Single(b => b.Text == "M530 Raw Gonder");
                TextBox raw = form.Controls.OfType<TextBox>().Single(t => t.Text == "02");
                // Waiting for the port line means the form has finished its start-up logging
                // before any button is pressed.
                Assert.True(TestEnvironment.WaitUntil(() => log.Text.Contains("M530 Port: 19100")));

                // No client is connected yet, so the send only logs that there is no device.
                send.PerformClick();
                Assert.True(TestEnvironment.WaitUntil(() => log.Text.Contains("M530 bagli cihaz yok.")));

                // The port is taken by another program: the start fails in the log and the button stays "Baslat".
                var other = new TcpListener(System.Net.IPAddress.Any, 19100);
                other.Start();
                start.PerformClick();
                Assert.True(TestEnvironment.WaitUntil(() => log.Text.Contains("M530 START ERROR")));
                Assert.Equal("M530 Server Baslat", start.Text);
                // The other listener is released before the second click, so the retry can bind
                // the same port.
                other.Stop();

                start.PerformClick();
                Assert.True(TestEnvironment.WaitUntil(() => log.Text.Contains("M530 server basladi.")));
                Assert.Equal("M530 Server Durdur", start.Text);
                using (var client = new TcpClient("127.0.0.1", 19100))
                {
                    Assert.True(TestEnvironment.WaitUntil(() => log.Text.Contains("M530 CONNECTED")));
                    // The bytes 1, 2 and 0x1F must show in the log as two-digit uppercase hex
                    // separated by spaces, "01 02 1F".
                    client.GetStream().Write(new byte[] { 1, 2, 0x1F }, 0, 3);
                    Assert.True(TestEnvironment.WaitUntil(() => log.Text.Contains("M530 RX: 01 02 1F")));

                    raw.Text = "AA BB";
                    send.PerformClick();
                    var buffer = new byte[2];
                    // Read may return fewer bytes than asked for, so the loop adds them up until
                    // both arrive. The 5 s timeout turns a missing send into an IOException
                    // instead of a hang.
                    client.GetStream().ReadTimeout = 5000;
                    int read = 0;
                    while (read < 2)
                        read += client.GetStream().Read(buffer, read, 2 - read);
                    Assert.Equal(new byte[] { 0xAA, 0xBB }, buffer);
                    Assert.True(TestEnvironment.WaitUntil(() => log.Text.Contains("M530 TX: AA BB")));
                }

                start.PerformClick();
                Assert.True(TestEnvironment.WaitUntil(() => log.Text.Contains("M530 server durduruldu.")));
                Assert.Equal("M530 Server Baslat", start.Text);
                // After the stop nothing listens on 19100, so the connection is refused.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 19100));
            }
        }
    }
}
