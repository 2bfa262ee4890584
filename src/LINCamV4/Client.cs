/*
 * Wraps a LINCamV4 device's control and data connections in one observable client for MVVM
 * bindings. The control client delivers State messages, whose Settings replace the bound Settings,
 * and carries the settings updates sent by the five commands. The data client pushes received
 * bytes into a DataPackBuilder, whose finished packs surface through DataReceived. Each client's
 * ClientConnected event sets its own flag, and Dispose detaches the handlers and disposes both
 * clients once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using Dravario.DAQ.Client;
using Dravario.Proto;
using Dravario.Proto.DAQ.LINCamV4;
using System;
using System.Threading;

namespace Dravario.DAQ.LINCamV4
{
    public partial class Client : ObservableObject, IClient
    {
        [ObservableProperty]
        Settings _settings = new Settings();

        /// <summary>
        /// Connected depends on both flags, so each flag also raises a change notification for
        /// Connected; the control flag also re-evaluates the commands that depend on it.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Connected))]
        bool _dataConnected = false;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(Connected))]
        [NotifyCanExecuteChangedFor(nameof(SetCfdThresholdCommand), nameof(SetCfdZeroCommand), nameof(SetFGenDividerCommand), nameof(SetHVLevelCommand), nameof(SetPhotocathodeOnCommand))]
        bool _controlConnected = false;

        public bool Connected => DataConnected && ControlConnected;

        public ControlClientT<Settings, State> ControlClient { get; init; } = new();
        /// <summary>
        /// Assembles DataPacks from the raw data stream: DataClient pushes into it, and
        /// DataReceived subscribes to its OnNewDataPack event.
        /// </summary>
        DataPackBuilder _dataPackBuilder = new();

        public Client()
        {
            Settings = new();

            StateReceived += OnStatusReceived;
            DataReceived += OnDataReceived;

            ControlClient.ClientConnected += OnConnected;

            // DataClient is created here rather than in an initializer because its callback is the
            // instance method _dataPackBuilder.Push, which a field initializer may not reference;
            // it must exist before the next line subscribes to it.
            DataClient = new(_dataPackBuilder.Push);
            DataClient.ClientConnected += OnConnected;
        }

        private void OnDataReceived(object? f, DataPack e)
        {
        }

        /// <summary>
        /// A non-null Uri means the sender connected and null means it disconnected; the sender is
        /// compared by reference to tell the data client from the control client.
        /// </summary>
        private void OnConnected(object? sender, Uri? e)
        {
            if (sender == null) return;
            if (DataClient == sender)
            {
                DataConnected = e != null;
                // Reset runs on every data connection change, connect and disconnect alike.
                _dataPackBuilder.Reset();
            }
            if (ControlClient == sender) ControlConnected = e != null;
        }

        private void OnStatusReceived(object? e, State s)
        {
            // Each State message replaces the whole Settings object with the one it carries.
            Settings = s.Settings;
        }

        public DataClientT<ValueTuple> DataClient { get; init; }

        /// <summary>
        /// Only the control client's timeout is read and set here; DataClient is not touched.
        /// </summary>
        public TimeSpan ClientTimeout
        {
            get => ControlClient.ClientTimeout;
            set => ControlClient.ClientTimeout = value;
        }

        public event EventHandler<State>? StateReceived
        {
            add => ControlClient.StateReceived += value;
            remove => ControlClient.StateReceived -= value;
        }

        public event EventHandler<DataPack>? DataReceived
        {
            add => _dataPackBuilder.OnNewDataPack += value;
            remove => _dataPackBuilder.OnNewDataPack -= value;
        }

        /// <summary>
        /// Only control-link changes reach these subscribers; data-link changes show only through
        /// DataConnected and Connected.
        /// </summary>
        public event EventHandler<Uri?>? ClientConnected
        {
            add => ControlClient.ClientConnected += value;
            remove => ControlClient.ClientConnected -= value;
        }

        /// <summary>
        /// The generated SetCfdThresholdCommand is enabled only while ControlConnected is true;
        /// this and the other four commands each send a Settings message with just their one field
        /// assigned.
        /// </summary>
        [RelayCommand(CanExecute = nameof(ControlConnected))]
        public void SetCfdThreshold(uint threshold)
        {
            Update(new() { CfdThreshold = threshold });
        }

        [RelayCommand(CanExecute = nameof(ControlConnected))]
        public void SetCfdZero(uint zero)
        {
            Update(new() { CfdZero = zero });
        }

        [RelayCommand(CanExecute = nameof(ControlConnected))]
        public void SetFGenDivider(uint divider)
        {
            Update(new() { FgenDivider = divider });
        }

        [RelayCommand(CanExecute = nameof(ControlConnected))]
        public void SetHVLevel(uint level)
        {
            Update(new() { HvLevel = level });
        }

        [RelayCommand(CanExecute = nameof(ControlConnected))]
        public void SetPhotocathodeOn(bool value)
        {
            Update(new() { PhotocathodeOn = value });
        }

        public void Update(Settings settings)
        {
            ControlClient.Update(settings);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;

            // Only the first caller sees 1; later or concurrent calls see 2 or more and return, so
            // the teardown runs once.
            int disposedNow = Interlocked.Increment(ref disposed_);
            if (disposedNow != 1) return;

            ControlClient.ClientConnected -= OnConnected;
            DataClient.ClientConnected -= OnConnected;
            StateReceived -= OnStatusReceived;

            DataClient.Dispose();
            ControlClient.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private int disposed_ = 0;
    }
}
