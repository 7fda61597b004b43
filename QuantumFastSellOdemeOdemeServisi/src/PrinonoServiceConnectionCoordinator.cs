/*
 * Keeps a payment device connection checked and restored in the background, using callbacks from
 * the host for the active device, the wake interval, logging and UI state. The host calls
 * OnServiceStarted once and then Tick repeatedly; each Tick may start one auto-connect round and
 * one wake ping, each on a thread-pool task. Both paths, plus the manual-result and dirty
 * notifications, share _lastWakePingOk: a true value stops auto-connect rounds, while false or
 * null lets them run when due. Two interlocked flags keep at most one of each background check in
 * flight, and DateTime schedule fields decide when each is due.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ErpEntityLibrary;

namespace Quantum_Fast_Sell_Odeme.OdemeServisi.PrinonoGmp3
{
    internal sealed class PrinonoServiceConnectionCoordinator
    {
        private readonly Func<YazarKasaPoslar> _getActivePos;
        private readonly Func<int> _getWakeIntervalSeconds;
        private readonly Func<bool> _isTaskProcessing;
        private readonly Action<string> _log;
        private readonly Action<bool> _setConnectButtonState;
        private readonly Action _applyConnectionFields;
        private readonly PrinonoTestConnectionDelegate _testConnection;

        /// <summary>
        /// Both flags hold 0 or 1 and are claimed with CompareExchange, so a Tick arriving while a
        /// check is still running simply returns.
        /// </summary>
        private int _wakePingRunning;
        private int _autoConnectRunning;
        /// <summary>
        /// Null means no result is known yet; only true blocks auto-connect.
        /// </summary>
        private bool? _lastWakePingOk;
        /// <summary>
        /// Counts consecutive auto-connect rounds that ended with a false test result; exceptions
        /// do not add to it.
        /// </summary>
        private int _autoConnectFailCount;
        private DateTime _nextWakePingAt = DateTime.MinValue;
        private DateTime _nextAutoConnectAt = DateTime.MinValue;
        private DateTime _warmupUntil = DateTime.MinValue;

        public PrinonoServiceConnectionCoordinator(
            Func<YazarKasaPoslar> getActivePos,
            Func<int> getWakeIntervalSeconds,
            Func<bool> isTaskProcessing,
            Action<string> log,
            Action<bool> setConnectButtonState,
            Action applyConnectionFields,
            PrinonoTestConnectionDelegate testConnection)
        {
            _getActivePos = getActivePos;
            _getWakeIntervalSeconds = getWakeIntervalSeconds;
            _isTaskProcessing = isTaskProcessing;
            _log = log;
            _setConnectButtonState = setConnectButtonState;
            _applyConnectionFields = applyConnectionFields;
            _testConnection = testConnection;
        }

        public void OnServiceStarted()
        {
            if (!IsAutomaticDevicePollingEnabled())
            {
                _log("Prinono otomatik cihaz yoklama kapali. POS manuel islemler icin serbest birakildi.");
                return;
            }

            // Until this moment, GetAutoRetryDelaySeconds returns 2 seconds regardless of
            // failures.
            _warmupUntil = DateTime.Now.AddSeconds(90);
            RunStartupHealthCheck();
            _nextAutoConnectAt = DateTime.Now;
            RunAutoConnectIfNeeded();
            // The first wake ping is at least 5 seconds away; an interval of 3 still waits 5.
            _nextWakePingAt = DateTime.Now.AddSeconds(Math.Max(5, _getWakeIntervalSeconds()));
        }

        /// <summary>
        /// Starts only work that is due and not already running, so calling it often is cheap.
        /// </summary>
        public void Tick()
        {
            if (!IsAutomaticDevicePollingEnabled())
                return;

            RunAutoConnectIfNeeded();
            RunWakePingIfNeeded();
        }

        /// <summary>
        /// Success resets the failure count and, through the true state, pauses auto-connect;
        /// failure makes a round due on the next Tick.
        /// </summary>
        public void NotifyManualConnectionResult(bool connected)
        {
            _lastWakePingOk = connected;

            if (connected)
            {
                _autoConnectFailCount = 0;
                return;
            }

            _nextAutoConnectAt = DateTime.Now;
        }

        /// <summary>
        /// Clearing the state and making the schedule due forces an auto-connect round on the next
        /// Tick.
        /// </summary>
        public void MarkConnectionDirty(string reason)
        {
            if (!IsAutomaticDevicePollingEnabled())
            {
                _log("Prinono baglanti yenileme istegi kaydedildi fakat otomatik cihaz yoklama kapali: " + reason);
                return;
            }

            _lastWakePingOk = false;
            _nextAutoConnectAt = DateTime.Now;
            _log("Prinono baglanti yenileme tetiklendi: " + reason);
        }

        private bool IsAutomaticDevicePollingEnabled()
        {
            // A wake interval of zero or less turns off every automatic check, including
            // auto-connect.
            return _getWakeIntervalSeconds() > 0;
        }

        private void RunStartupHealthCheck()
        {
            var pos = _getActivePos();
            if (pos == null)
                return;

            // An exception here leaves _lastWakePingOk unchanged.
            Task.Run(() =>
            {
                try
                {
                    _log("Prinono acilis cihaz kontrolu basladi.");
                    string msg;
                    bool ok = _testConnection(pos, out msg);
                    _log("Prinono acilis cihaz kontrolu: " + (ok ? "AKTIF" : "PASIF") + " - " + msg);
                    _lastWakePingOk = ok;
                }
                catch (Exception ex)
                {
                    _log("Prinono acilis cihaz kontrolu hatasi: " + ex.Message);
                }
            });
        }

        private void RunAutoConnectIfNeeded()
        {
            if (!IsAutomaticDevicePollingEnabled())
                return;

            var pos = _getActivePos();
            // Rounds are also skipped while the host reports a task in progress.
            if (pos == null || _lastWakePingOk == true || DateTime.Now < _nextAutoConnectAt || _isTaskProcessing())
                return;

            if (Interlocked.CompareExchange(ref _autoConnectRunning, 1, 0) != 0)
                return;

            // The schedule is advanced before the task starts; the task overwrites it with its own
            // result when it finishes.
            _nextAutoConnectAt = DateTime.Now.AddSeconds(GetAutoRetryDelaySeconds());

            Task.Run(() =>
            {
                try
                {
                    _applyConnectionFields();

                    string msg = string.Empty;
                    bool ok = false;

                    // Up to three tests per round; a sleep of 700 ms follows every failed test,
                    // including the third, so a fully failing round spends 2.1 s sleeping plus
                    // test time.
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        ok = _testConnection(pos, out msg);
                        _log("Prinono otomatik baglanti deneme " + attempt + "/3: " + (ok ? "AKTIF" : "PASIF") + " - " + msg);

                        if (ok)
                            break;

                        Thread.Sleep(700);
                    }

                    _lastWakePingOk = ok;

                    if (ok)
                    {
                        _autoConnectFailCount = 0;
                        // While the state stays true this time has no effect; a later failed wake
                        // ping or dirty mark sets the state to false and reopens the path.
                        _nextAutoConnectAt = DateTime.Now.AddSeconds(Math.Max(5, _getWakeIntervalSeconds()));
                        _setConnectButtonState(true);
                    }
                    else
                    {
                        // The count rises before the delay is read, so after warmup the third
                        // consecutive failed round already waits 10 seconds.
                        _autoConnectFailCount++;
                        _nextAutoConnectAt = DateTime.Now.AddSeconds(GetAutoRetryDelaySeconds());
                        _setConnectButtonState(false);
                    }
                }
                catch (Exception ex)
                {
                    _lastWakePingOk = false;
                    _nextAutoConnectAt = DateTime.Now.AddSeconds(GetAutoRetryDelaySeconds());
                    _setConnectButtonState(false);
                    _log("Prinono otomatik baglanti hatasi: " + ex.Message);
                }
                finally
                {
                    // Releasing the flag in finally keeps an exception from blocking all later
                    // rounds.
                    Interlocked.Exchange(ref _autoConnectRunning, 0);
                }
            });
        }

        private void RunWakePingIfNeeded()
        {
            var pos = _getActivePos();
            if (pos == null)
                return;

            int interval = _getWakeIntervalSeconds();
            if (interval <= 0 || DateTime.Now < _nextWakePingAt)
                return;

            interval = Math.Max(5, interval);

            if (Interlocked.CompareExchange(ref _wakePingRunning, 1, 0) != 0)
                return;

            // The busy check comes after claiming the flag, so it releases the flag and retries in
            // 5 seconds instead of waiting a full interval.
            if (_isTaskProcessing())
            {
                Interlocked.Exchange(ref _wakePingRunning, 0);
                _nextWakePingAt = DateTime.Now.AddSeconds(5);
                return;
            }

            // The interval is measured from the start of the ping, not from its completion.
            _nextWakePingAt = DateTime.Now.AddSeconds(interval);

            Task.Run(() =>
            {
                try
                {
                    string msg;
                    bool ok = _testConnection(pos, out msg);
                    // A failing ping sets the state to false, which lets auto-connect run on the
                    // next due Tick.
                    if (!_lastWakePingOk.HasValue || _lastWakePingOk.Value != ok)
                        _log("Prinono wake ping durumu: " + (ok ? "AKTIF" : "PASIF") + " - " + msg);

                    _lastWakePingOk = ok;
                }
                catch (Exception ex)
                {
                    // The error is logged only when the previous known state was true or unknown.
                    if (!_lastWakePingOk.HasValue || _lastWakePingOk.Value)
                        _log("Prinono wake ping hatasi: " + ex.Message);

                    _lastWakePingOk = false;
                }
                finally
                {
                    Interlocked.Exchange(ref _wakePingRunning, 0);
                }
            });
        }

        /// <summary>
        /// For example, after warmup with 2 consecutive failures the delay is 5 seconds, and with 3
        /// or more it is 10.
        /// </summary>
        private int GetAutoRetryDelaySeconds()
        {
            if (DateTime.Now < _warmupUntil)
                return 2;

            if (_autoConnectFailCount < 3)
                return 5;

            return 10;
        }
    }
}
