/*
 * Windows Forms host for a single POS configured by YazarKasaPosId. Buttons run manual device
 * operations through PrinonoOnlineEntegrasyonu on a background thread and log the returned
 * message. A one-second timer drives the connection coordinator and then the payment loop. Each
 * pass takes the oldest pending RestaurantOdemeGorevleri row for the POS, runs it on the device
 * and saves the outcome, with at most one task in flight at a time. Log and UI updates are
 * marshalled back to the UI thread.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ErpEntityLibrary;
using Quantum_Fast_Sell_Odeme.OdemeServisi.PrinonoGmp3;

namespace Quantum_Fast_Sell_Odeme.OdemeServisi
{
    public sealed class OdemeServisiForm : Form
    {
        /// <summary>
        /// The bool result is not used by the buttons; only errorMessage is logged.
        /// </summary>
        private delegate bool CihazIslemi(YazarKasaPoslar aktifpos, out string errorMessage);

        private readonly System.Windows.Forms.Timer _timer;
        private readonly TextBox _txtLog;
        private readonly Label _lblPos;
        private readonly Button _btnConnect;
        private readonly TextBox _txtAmount;
        private readonly CheckBox _chkCard;
        private readonly TextBox _txtZNo;
        private readonly TextBox _txtEndZNo;
        private readonly DateTimePicker _dtStart;
        private readonly DateTimePicker _dtEnd;
        private readonly PrinonoServiceConnectionCoordinator _coordinator;

        /// <summary>
        /// Replaced by LoadActivePos; callers copy it into a local first, so a reload during a
        /// background call does not switch the POS mid-operation.
        /// </summary>
        private YazarKasaPoslar _aktifPos;
        /// <summary>
        /// Set to 1 while a payment task runs and changed only through Interlocked; the coordinator
        /// also reads it as its busy signal.
        /// </summary>
        private int _taskProcessing;
        /// <summary>
        /// Holds the task object from the moment the device call starts until its result is saved.
        /// </summary>
        private RestaurantOdemeGorevleri _unsavedTask;

        public OdemeServisiForm()
        {
            Text = "Quantum Fast Sell Odeme";
            StartPosition = FormStartPosition.CenterScreen;
            Width = 900;
            Height = 560;

            _lblPos = new Label { Left = 12, Top = 14, Width = 700, Height = 22, Text = "Hazirlaniyor..." };
            _btnConnect = new Button { Left = 730, Top = 10, Width = 140, Height = 28, Text = "Baglan" };
            _btnConnect.Click += async (s, e) =>
            {
                var pos = _aktifPos;
                string msg = string.Empty;
                // The connection test runs off the UI thread, and msg is assigned through the
                // captured variable.
                bool ok = await Task.Run(() => PrinonoOnlineEntegrasyonu.TestConnection(pos, out msg));
                _coordinator.NotifyManualConnectionResult(ok);
                SetConnectButtonState(ok);
                Log("Prinono baglanti: " + (ok ? "AKTIF" : "PASIF") + " - " + msg);
            };

            _txtAmount = AddInput("Tutar", 12, 48, "12.50");
            _chkCard = new CheckBox { Left = 160, Top = 46, Width = 60, Text = "Kart" };
            AddButton("Test Belge Baslat", 230, 46, () => PrinonoOnlineEntegrasyonu.StartTestSale);
            // The factory runs on the UI thread at click time, so the amount is read from the text
            // box before work moves to the background.
            AddButton("Kalem Ekle", 360, 46, () => { decimal amount = ReadAmount(); return (YazarKasaPoslar p, out string m) => PrinonoOnlineEntegrasyonu.AddTestSaleItem(p, amount, out m); });
            AddButton("Odeme Al", 490, 46, () => { decimal amount = ReadAmount(); bool card = _chkCard.Checked; return (YazarKasaPoslar p, out string m) => PrinonoOnlineEntegrasyonu.AddTestPayment(p, amount, card, out m); });
            AddButton("Belge Tamamla", 620, 46, () => { bool card = _chkCard.Checked; return (YazarKasaPoslar p, out string m) => PrinonoOnlineEntegrasyonu.CompleteTestSale(p, card, out m); });
            AddButton("Belge Iptal", 750, 46, () => PrinonoOnlineEntegrasyonu.CancelTestSale);

            _txtZNo = AddInput("Z No", 12, 80, "1");
            AddButton("X Raporu", 230, 78, () => (YazarKasaPoslar p, out string m) => PrinonoOnlineEntegrasyonu.RunReport(p, "X", out m));
            AddButton("Z Raporu", 360, 78, () => (YazarKasaPoslar p, out string m) => PrinonoOnlineEntegrasyonu.RunReport(p, "Z", out m));
            AddButton("X Rapor Bilgisi", 490, 78, () => { int zNo = ReadInt(_txtZNo); return (YazarKasaPoslar p, out string m) => PrinonoOnlineEntegrasyonu.ReadXReportData(p, zNo, out m); });
            AddButton("Z Rapor Bilgisi", 620, 78, () => { int zNo = ReadInt(_txtZNo); return (YazarKasaPoslar p, out string m) => PrinonoOnlineEntegrasyonu.ReadZReportData(p, zNo, out m); });
            AddButton("Son Fis Kopyasi", 750, 78, () => PrinonoOnlineEntegrasyonu.PrintLastReceiptCopy);

            _txtEndZNo = AddInput("Bitis Z", 12, 112, "1");
            AddButton("MH Z Araligi", 230, 110, () => { int startZ = ReadInt(_txtZNo), endZ = ReadInt(_txtEndZNo); return (YazarKasaPoslar p, out string m) => PrinonoOnlineEntegrasyonu.PrintFiscalMemoryReportByZNo(p, startZ, endZ, out m); });
            _dtStart = new DateTimePicker { Left = 360, Top = 112, Width = 120, Format = DateTimePickerFormat.Short };
            _dtEnd = new DateTimePicker { Left = 490, Top = 112, Width = 120, Format = DateTimePickerFormat.Short };
            AddButton("MH Tarih Araligi", 620, 110, () => { DateTime start = _dtStart.Value, end = _dtEnd.Value; return (YazarKasaPoslar p, out string m) => PrinonoOnlineEntegrasyonu.PrintFiscalMemoryReportByDate(p, start, end, out m); });

            _txtLog = new TextBox
            {
                Left = 12,
                Top = 146,
                Width = 858,
                Height = 362,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                Font = new System.Drawing.Font("Consolas", 10F),
                BackColor = System.Drawing.Color.Black,
                ForeColor = System.Drawing.Color.White
            };

            Controls.Add(_lblPos);
            Controls.Add(_btnConnect);
            Controls.Add(_chkCard);
            Controls.Add(_dtStart);
            Controls.Add(_dtEnd);
            Controls.Add(_txtLog);

            // The coordinator gets the POS, settings, busy flag, logging, button colour, reload
            // and connection test as callbacks.
            _coordinator = new PrinonoServiceConnectionCoordinator(
                () => _aktifPos,
                ReadWakeIntervalSeconds,
                () => _taskProcessing != 0,
                Log,
                SetConnectButtonState,
                LoadActivePos,
                PrinonoOnlineEntegrasyonu.TestConnection);

            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 1000;
            // The Windows Forms timer ticks on the UI thread; RunNextPaymentTask only starts
            // background work, so the tick stays short.
            _timer.Tick += (s, e) =>
            {
                _coordinator.Tick();
                RunNextPaymentTask();
            };

            Load += (s, e) => LoadActivePos();
            Shown += (s, e) =>
            {
                // The coordinator is notified before the timer starts, so its first Tick comes
                // after OnServiceStarted.
                _coordinator.OnServiceStarted();
                _timer.Start();
            };
            FormClosed += (s, e) => _timer.Stop();
        }

        private void LoadActivePos()
        {
            try
            {
                int posId;
                // A missing or invalid setting leaves posId at 0.
                int.TryParse(ConfigurationManager.AppSettings["YazarKasaPosId"], out posId);
                using (var erp = new Erp_EntitiyEntities())
                    _aktifPos = erp.YazarKasaPoslar.FirstOrDefault(p => p.Id == posId);

                SetPosText(_aktifPos == null
                    ? "Aktif POS bulunamadi. YazarKasaPosId=" + posId
                    : "POS: " + _aktifPos.Adi + " (Id=" + _aktifPos.Id + ") CSN=" + _aktifPos.OkcSeriNo + " IP=" + _aktifPos.Ip + " Port=" + _aktifPos.Port);
            }
            catch (Exception ex)
            {
                Log("POS okuma hatasi: " + ex.Message);
            }
        }

        private void RunNextPaymentTask()
        {
            var pos = _aktifPos;
            // CompareExchange changes 0 to 1 atomically; if a task is already running, this tick
            // does nothing.
            if (pos == null || Interlocked.CompareExchange(ref _taskProcessing, 1, 0) != 0)
                return;

            Task.Run(() =>
            {
                try
                {
                    using (var erp = new Erp_EntitiyEntities())
                    {
                        // Oldest pending task by Id; null Basarili and Hatali values count as not
                        // true, so such rows are pending.
                        var task = erp.RestaurantOdemeGorevleri
                            .Where(o => o.PosId == pos.Id && o.Basarili != true && o.Hatali != true)
                            .OrderBy(o => o.Id)
                            .FirstOrDefault();
                        if (task == null)
                            return;

                        // Ran on the device before but its result was not saved: save it, never run it on the device again.
                        var unsaved = _unsavedTask;
                        // The saved copy is the old object, whose Basarili was set before
                        // SaveChanges failed. If the device call itself threw, Basarili keeps its
                        // loaded value, and the task is recorded as Hatali.
                        if (unsaved != null && unsaved.Id == task.Id)
                        {
                            task.Basarili = unsaved.Basarili == true;
                            task.Hatali = unsaved.Basarili != true;
                            task.BasariliTutar = unsaved.BasariliTutar;
                            erp.SaveChanges();
                            _unsavedTask = null;
                            Log("Odeme gorevi sonucu kaydedildi. GorevId=" + task.Id);
                            return;
                        }

                        Log("Odeme gorevi basladi. GorevId=" + task.Id + ", BelgeId=" + task.BelgeId);
                        // Set before the device call so that a failure in SaveChanges leaves the
                        // result recoverable on the next tick.
                        _unsavedTask = task;
                        string msg;
                        bool ok = PrinonoOnlineEntegrasyonu.ProcessPaymentTask(task, pos, out msg);
                        task.Basarili = ok;
                        task.Hatali = !ok;
                        erp.SaveChanges();
                        _unsavedTask = null;
                        Log("Odeme gorevi " + (ok ? "basarili. Tutar=" + task.BasariliTutar : "hatali") + ". GorevId=" + task.Id + " " + msg);
                        if (!ok)
                            _coordinator.MarkConnectionDirty("Odeme gorevi hatali. GorevId=" + task.Id);
                    }
                }
                catch (Exception ex)
                {
                    Log("Odeme gorevi hatasi: " + ex.Message);
                }
                finally
                {
                    // Runs on early returns and exceptions too, so the next tick can start a task.
                    Interlocked.Exchange(ref _taskProcessing, 0);
                }
            });
        }

        private void AddButton(string text, int left, int top, Func<CihazIslemi> operation)
        {
            var button = new Button { Left = left, Top = top, Width = 120, Height = 26, Text = text };
            button.Click += async (s, e) =>
            {
                var pos = _aktifPos;
                // Invoked on the UI thread so the operation's inputs are read before Task.Run.
                CihazIslemi run = operation();
                string msg = string.Empty;
                await Task.Run(() => run(pos, out msg));
                Log(text + ": " + msg);
            };
            Controls.Add(button);
        }

        private TextBox AddInput(string label, int left, int top, string value)
        {
            var input = new TextBox { Left = left + 60, Top = top, Width = 80, Text = value, Name = label };
            Controls.Add(new Label { Left = left, Top = top + 3, Width = 58, Text = label });
            Controls.Add(input);
            return input;
        }

        private decimal ReadAmount()
        {
            decimal value;
            // Commas become dots before an invariant parse, so "12,50" gives 12.50, while
            // "1,234.5" becomes "1.234.5", fails, and gives 0.
            decimal.TryParse(_txtAmount.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
            return value;
        }

        private static int ReadInt(TextBox input)
        {
            int value;
            // Unparsable text gives 0.
            int.TryParse(input.Text.Trim(), out value);
            return value;
        }

        private static int ReadWakeIntervalSeconds()
        {
            int value;
            // A missing or invalid setting yields 0.
            int.TryParse(ConfigurationManager.AppSettings["PrinonoWakePingSaniye"], out value);
            return value;
        }

        private void SetPosText(string text)
        {
            if (InvokeRequired)
            {
                // Invoke blocks the calling thread until the UI thread has applied the text.
                Invoke(new Action<string>(SetPosText), text);
                return;
            }

            _lblPos.Text = text;
        }

        private void SetConnectButtonState(bool connected)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<bool>(SetConnectButtonState), connected);
                return;
            }

            _btnConnect.BackColor = connected ? System.Drawing.Color.LightGreen : System.Drawing.Color.LightCoral;
        }

        private void Log(string message)
        {
            var line = string.Format("[{0:HH:mm:ss}] {1}", DateTime.Now, message);
            if (_txtLog.InvokeRequired)
            {
                // Re-enters Log on the UI thread, which formats the line again there.
                _txtLog.Invoke(new Action<string>(Log), message);
                return;
            }

            _txtLog.AppendText(line + Environment.NewLine);
            // Moves the caret to the end so the newest line stays visible.
            _txtLog.SelectionStart = _txtLog.TextLength;
            _txtLog.ScrollToCaret();
        }
    }
}
