/*
 * Drives a camera control panel. While activated, it subscribes to the client's connection and
 * state events and buffers each incoming State pack. A timer then replays the buffered packs into
 * bindable properties every 400 ms, so the UI is not updated at the client's own higher rate.
 * `_timer_guard` and the `_statePacks` list are shared between the event thread and the timer
 * thread. Commands send Settings back through the client.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravario.DAQ.LINCamV4;
using Dravario.DAQ.Utils;
using Dravario.Proto.DAQ.LINCamV4;
using System;
using System.Collections.Generic;
using System.Threading;
using Dravario.Base;
using ProtoClockConfig = Dravario.Proto.DAQ.LINCamV4.ClockConfig;

namespace Dravario.DAQ.ModelView
{
    public partial class LINCamV4ControlMV : ObservableRecipient
    {
        /// <summary>
        /// Null when the parameterless constructor is used; every method that touches the client
        /// checks for that and returns early.
        /// </summary>
        private readonly IControlClient _client;
        /// <summary>
        /// Created in OnActivated and disposed in OnDeactivated, both under `_timer_guard`, so
        /// activating twice never starts a second timer.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// TdcPeriodStr is derived from this value, so a change here also raises its change
        /// notification.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor (nameof(TdcPeriodStr))]
        private double _tdcFrequency;
        [ObservableProperty]
        private bool _externalTdcClock;
        [ObservableProperty]
        private bool _connected;

        [ObservableProperty]
        private uint _mcpVoltage;
        [ObservableProperty]
        private bool _beeping;
        [ObservableProperty]
        private bool _photocathodeOn;
        [ObservableProperty]
        private bool _photocathodeStats;
        [ObservableProperty]
        private bool _coolPlugged;

        // these are here because the client updates have a considerably higher frequency compared with GUI
        private bool _stateDirty;
        /// <summary>
        /// Guards `_timer` and `_stateDirty`. Both OnStatusReceived and UpdateObservables take this
        /// lock before the `_statePacks` lock, always in that order.
        /// </summary>
        private object _timer_guard = new object();
        private List<State> _statePacks = new List<State>();
        /// <summary>
        /// Each average is sized by `_avgLength` (300). Static initializers run before instance
        /// field initializers, so the value is ready here even though it is declared further down.
        /// </summary>
        private MovingAverage _avgDetectorTmpr = new MovingAverage(_avgLength);
        private MovingAverage _avgFpgaTmpr = new MovingAverage(_avgLength);
        private MovingAverage _avgMcpCps = new MovingAverage(_avgLength);
        private MovingAverage _avgCsaCps = new MovingAverage(_avgLength);
        private MovingAverage _avgTdcStopCps = new MovingAverage(_avgLength);

        [ObservableProperty]
        private string _fpgaBuildHash = string.Empty;
        [ObservableProperty]
        private string _fpgaBoard = string.Empty;
        [ObservableProperty]
        private string _mainBoardRevision = string.Empty;
        [ObservableProperty]
        private string _systemGuid = "";
        [ObservableProperty]
        private string _serialNumber = "X123-Y456";
        [ObservableProperty]
        private string _fpgaBuildTime = "";
        [ObservableProperty]
        string _countMcp = "";
        [ObservableProperty]
        string _laserFrequency = "";
        [ObservableProperty]
        string _laserFrequencyMagnitude = "";
        [ObservableProperty]
        string _fpgaTemperature = "";
        [ObservableProperty]
        string _detectorTemperature = "";

        /// <summary>
        /// For example, TdcFrequency 300 gives 1000 / 300 = 3.333…, shown as "3.33"; 250 gives "4".
        /// </summary>
        public string TdcPeriodStr => $"{1000.0 / TdcFrequency:.##}";
        public LINCamV4ControlMV()
        {
        }
        public LINCamV4ControlMV(IControlClient client)
        {
            _client = client;
        }
        protected override void OnActivated()
        {
            base.OnActivated();
            if (_client is null) return;
            _client.ClientConnected += OnClientConnected;
            _client.StateReceived += OnStatusReceived;
            lock (_timer_guard)
            {
                if (_timer is null)
                {
                    // The first tick comes after 100 ms, then one every 400 ms on a thread-pool
                    // thread, so property notifications are raised from that thread.
                    _timer = new Timer((_ => UpdateObservables()), null, dueTime: 100, period: 400);
                }
            }
        }
        protected override void OnDeactivated()
        {
            base.OnDeactivated();
            if (_client is null) return;
            _client.ClientConnected -= OnClientConnected;
            _client.StateReceived -= OnStatusReceived;
            lock (_timer_guard)
            {
                if (_timer is not null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }
        /// <summary>
        /// Runs on whichever thread the client raises the event on; it only queues the pack and
        /// marks the buffer dirty, leaving the property updates to the timer.
        /// </summary>
        private void OnStatusReceived(object? sender, State e)
        {
            Connected = _client is not null;
            if (_client is null) return;
            lock (_timer_guard)
            {
                _stateDirty = true;
                lock (_statePacks)
                {
                    _statePacks.Add(e);
                }
            }
        }
        private void UpdateObservables() // here we update the vm props with a lower rate, compared to OnStatusReceived
        {
            lock (_timer_guard)
            {
                // Ticks with nothing new since the last replay do no work.
                if (_stateDirty)
                {
                    lock (_statePacks)
                    {
                        // Packs are replayed in arrival order, so every pack's samples reach the
                        // moving averages, while the plain properties end with the last pack's
                        // values.
                        foreach (var state in _statePacks) UpdateObservablesImpl(state);
                        // Clearing under the same lock as the add in OnStatusReceived means no
                        // pack can arrive between the replay and the clear and be lost.
                        _statePacks.Clear();
                    }
                    _stateDirty = false;
                }
            }
        }
        private void UpdateObservablesImpl(State state)
        {
            SystemGuid              = state.Profile.SystemGuid;
            McpVoltage              = state.Telemetry.ActualHv;
            Beeping                 = state.Telemetry.BeepIsOn;
            if (state.Settings is not null)
            {
                PhotocathodeOn          = state.Settings.PhotocathodeOn;
            }
            PhotocathodeStats       = state.Telemetry.PhotocathodeIsOn;
            CoolPlugged             = state.Telemetry.PhotocathodeIsOn;
            DetectorTemperature     = FormatTemperature(_avgDetectorTmpr.AddRange(state.Telemetry.DetectorTemperature).GetAverage(0));
            FpgaTemperature         = FormatTemperature(_avgFpgaTmpr.AddRange(state.Telemetry.FpgaTemperature).GetAverage(0));
            // TelemetryTickPs is the tick length in picoseconds, so this is ticks per second. For
            // example, a 1 ms tick (1e9 ps) gives a factor of 1000, turning counts per tick into
            // counts per second.
            var cps_conv_factor = 1e12 / state.Telemetry.TelemetryTickPs;
            CountMcp                = FormatCps(_avgMcpCps.AddRange(state.Telemetry.CountMcp).GetAverage() * cps_conv_factor);
            // For example, an average of 80,000 counts per tick with a factor of 1000 gives 8e7,
            // which becomes ("80.0", "MHz").
            var (freq, freq_unit) = FormatCpsGeneric(_avgTdcStopCps.AddRange(state.Telemetry.CountTdcRef).GetAverage() * cps_conv_factor); 
            LaserFrequency          = freq;
            LaserFrequencyMagnitude = freq_unit;

            FpgaBoard               = state.Telemetry.FpgaBoard;
            FpgaBuildHash           = state.Telemetry.FpgaBuildHash;
            MainBoardRevision       = state.Telemetry.MainBoardRevision;
            if (state.Telemetry.FpgaBuildTime is not null)
            {
                // The wire value is read as .NET ticks (100 ns units since year 1), with an
                // unspecified DateTimeKind.
                var d = new DateTime(state.Telemetry.FpgaBuildTime.Ticks);
                FpgaBuildTime           = d.ToString("yyyy-MM-dd HH:mm:ss");
            }
            SerialNumber            = state.Profile.SerialNumber;
            TdcFrequency            = state.Telemetry.ClockFrequency;
            // True only when the reported clock config equals External; every other value counts
            // as internal.
            ExternalTdcClock        = state.Telemetry.ActualClockConfig == ProtoClockConfig.External;
        }
        private (string, string) FormatCpsGeneric(double freq)
        {
            // Thresholds are checked from largest to smallest. 1234.5 gives "1.2" kHz; the ".0"
            // pattern has no leading digit, so 0.5 gives ".5" Hz.
            if (freq >= 1e6) return (string.Format("{0:.0}", freq * 1e-6), "MHz");
            if (freq >= 1e3) return (string.Format("{0:.0}", freq * 1e-3), "kHz");
            return (string.Format("{0:.0}", freq), "Hz");
        }
        private static readonly int _avgLength = 300;
        /// <summary>
        /// A sign is added only for positive values: 23.46 gives "+23.5", -5 gives "-5.0", and 0
        /// gives ".0".
        /// </summary>
        private string FormatTemperature(double temperature)
        {
            string format = "{0:.0}";
            if (temperature > 0) format = "+" + format;
            return string.Format(format, temperature);
        }
        private static string FormatCps(double counts)
        {
            // The result is in thousands of counts. For example, 4560 gives 4.56, shown as "4.56";
            // 250000 gives 250, which the int cast truncates to "250".
            var cps = counts * 0.001;
            if (cps < 1)   return string.Format("{0:0.000}", cps); // "0.000"
            if (cps < 10)  return string.Format("{0:.00}", cps); // "9.00"
            if (cps < 100) return string.Format("{0:.0}", cps); // "99.0"
            return string.Format("{0}", (int)cps); // "100"
        }
        /// <summary> A null Uri means the client's stream disconnected. </summary>
        private void OnClientConnected(object? sender, Uri e)
        {
            Connected = e is not null;
        }
        public string BuildHash => BuildInfo.Hash;
        public string BuildTime => BuildInfo.Time;

        [RelayCommand]
        public void TogglePhotocathodeOn()
        {
            if (_client is null) return;
            // The binding has already flipped PhotocathodeOn, so its current value is sent as the
            // requested state; no other Settings field is set.
            _client.Update(new Settings { PhotocathodeOn = PhotocathodeOn });
        }

#pragma warning disable CA1822
        [RelayCommand] 
        public void ToggleClockConfig()
        {
            if (_client is null) return;
            Connected = false; // temporarily pretend we're not connected
            // Connected goes back to true on the next state pack or connection event.
            _client.Update(new Settings { 
                ClockConfig = ProtoClockConfig.Automatic 
            });
        }
#pragma warning restore CA1822

    }
}
