/*
 * Wraps a LINTagV1 device's control and data connections in one observable client. The data client
 * decodes its bytes with DataPack.FromRaw and raises DataReceived itself; the control client
 * delivers State messages, from which both the bound State and its Settings are taken, and carries
 * the settings sent through Update. Each client's ClientConnected event sets its own flag,
 * Connected needs both, and Dispose detaches the handlers and disposes both clients once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using Dravario.DAQ.Client;
using Dravario.Proto;
using Dravario.Proto.DAQ.LINTagV1;
using System;
using System.Threading;

namespace Dravario.DAQ.LINTagV1
{
    public partial class Client : ObservableObject, IClient
    {
        [ObservableProperty]
        Settings _settings = new Settings();

        /// <summary>
        /// Set to an empty State in the constructor, so bindings see a non-null value before the
        /// first message arrives.
        /// </summary>
        [ObservableProperty]
        State _state;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(Connected))]
        bool _dataConnected = false;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(Connected))]
        bool _controlConnected = false;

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
            add => DataClient.DataReceived += value;
            remove => DataClient.DataReceived -= value;
        }

        public event EventHandler<Uri?>? ClientConnected
        {
            add => ControlClient.ClientConnected += value;
            remove => ControlClient.ClientConnected -= value;
        }

        /// <summary>
        /// DataPack.FromRaw is static, so unlike an instance method it can be named in this
        /// initializer.
        /// </summary>
        public DataClientT<DataPack> DataClient { get; init; } = new(DataPack.FromRaw);
        public ControlClientT<Settings, State> ControlClient { get; init; } = new();

        public Client()
        {
            State = new();
            StateReceived += OnStatusReceived;
            DataReceived += OnDataReceived;
            ControlClient.ClientConnected += OnConnected;
            DataClient.ClientConnected += OnConnected;
        }

        private void OnDataReceived(object? f, DataPack e)
        {
        }

        /// <summary>
        /// A non-null Uri means connected and null disconnected; the two independent reference
        /// checks pick which flag to set.
        /// </summary>
        private void OnConnected(object? sender, Uri? e)
        {
            if (sender == null) return;
            if (DataClient == sender) DataConnected = e != null;
            if (ControlClient == sender) ControlConnected = e != null;
        }

        /// <summary>
        /// Both bound values follow each State message: Settings from the message's own Settings,
        /// State from the message itself.
        /// </summary>
        private void OnStatusReceived(object? e, State s)
        {
            Settings = s.Settings;
            State = s;
        }

        public bool Connected => DataConnected && ControlConnected;

        public void Update(Settings settings) => ControlClient.Update(settings);

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;

            // Only the first caller sees 1; later or concurrent calls return, so the teardown runs
            // once.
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
