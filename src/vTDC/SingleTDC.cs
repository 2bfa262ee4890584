/*
 * Connects to one LINTagV1 device at a URI and, when an IRIG channel is chosen, decodes IRIG time
 * messages from its data in the background. Data packs raised by the client are written into an
 * unbounded channel. A long-running task reads them, feeds every event to the IRIG handler and
 * keeps the latest 120 messages in a queue guarded by _lock. Channel 8 means no IRIG decoding. The
 * constructor starts the listener at once, and deinit stops it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Dravario.DAQ.Enums;
using Dravario.DAQ.LINTagV1;
using Dravario.DAQ.vTDC.Irig;
using Dravario.Proto.DAQ.LINTagV1;


namespace Dravario.DAQ.vTDC
{
    public class singleTDC
    {
        private readonly string _uri;
        /// <summary>
        /// Values 0–7 select an IRIG input; 8 turns decoding off, and the handler then stays null.
        /// </summary>
        private uint _irigChannel;
        private TdcDeviceState _status;
        public TdcDeviceState Status => _status;

        private LINTagV1.Client _client;

        private Channel<DataPack> _dataChannel;
        private object _lock;
        private CancellationTokenSource _cts;
        private CancellationToken _ct;
        private Task _dataTask;

        private IrigStreamHandler _irigStreamHandler;
        /// <summary>
        /// The listener task and IrigMessages both use this queue; touch it only under _lock.
        /// </summary>
        private Queue<IrigMessage> _irigMessages;
        public Queue<IrigMessage> IrigMessages
        {
            get
            {
                lock (_lock)
                {
                    // A copy, as the listener goes on enqueueing into the queue itself.
                    return new Queue<IrigMessage>(_irigMessages);
                }
            }
        }

        /// <summary>
        /// Forwards straight to the client's event, so handlers attach to the client itself; the
        /// constructor uses this to hook up ClientOnDataReceived.
        /// </summary>
        public event EventHandler<DataPack> DataReceived
        {
            add => _client.DataReceived += value;
            remove => _client.DataReceived -= value;
        }

        public event EventHandler<State> StateReceived
        {
            add => _client.StateReceived += value;
            remove => _client.StateReceived -= value;
        }
        
        private State _currentState = new State();

        public singleTDC(string uri, uint irigChannel=8)
        {
            if (irigChannel < 0 || irigChannel > 8)
            {
                throw new Exception("Valid IRIG Channel between 0 and 8 needed!");
            }

            _cts = new CancellationTokenSource();
            _ct = _cts.Token;

            _uri = uri;
            _irigChannel = irigChannel;
            _status = TdcDeviceState.Connecting;
            _lock = new object();
            _client = new LINTagV1.Client();
            _client.ClientConnected += ClientOnClientConnected;
            DataReceived += ClientOnDataReceived;
            StateReceived += ClientOnStateReceived;
            
            _client.ControlClient.Uri = new Uri(_uri);
            _client.DataClient.Uri = new Uri(_uri);

            _dataChannel = Channel.CreateUnbounded<DataPack>();
            // The initial capacity is 121 because a message is enqueued before the oldest is
            // dropped, so the count briefly reaches 121.
            _irigMessages = new Queue<IrigMessage>(121);
            
            if (_irigChannel != 8)
            {
                // Decodes from the chosen channel paired with channel + 8 (for example 3 and 11);
                // static calibration is switched on for both.
                _irigStreamHandler = new IrigStreamHandler((int)_irigChannel, (int)_irigChannel + 8);
                var settings = new Settings();
                settings.StaticCalibration[_irigChannel] = true;
                settings.StaticCalibration[_irigChannel + 8] = true;
                _client.Update(settings);
            }

            // Runs last so the listener starts with the handler and the channel already set.
            init();
        }

        private void ClientOnStateReceived(object sender, State e)
        {
            _currentState = e;
        }

        private void ClientOnDataReceived(object sender, DataPack e)
        {
            // The channel is unbounded, so the write completes at once while the channel is open,
            // and packs queue up if the listener falls behind.
            _dataChannel.Writer.WriteAsync(e);
        }

        private void ClientOnClientConnected(object? sender, Uri e)
        {
            if (e == null)
            {
                // A null URI is treated as a lost connection.
                _status = TdcDeviceState.Connecting;
            }
            else
            {
                _status = TdcDeviceState.Online;
            }
        }

        public void enableExternal10MHzClock()
        {
            Settings settings = new Settings();
            settings.ClockConfig = ClockConfig.Pll10Mhz;
            _client.Update(settings);
        }

        private void init()
        {
            // Unwrap makes _dataTask track the whole async listener, not just the task that
            // started it.
            _dataTask = new TaskFactory().StartNew(() => listenForData(), TaskCreationOptions.LongRunning).Unwrap();
        }

        public void deinit()
        {
            // Completing the writer lets the reader finish once the channel is drained; cancelling
            // also stops a read that is waiting.
            _dataChannel.Writer.Complete();
            _cts.Cancel();
            _cts.Dispose();
        }

        /// <summary>
        /// Runs on the task started by init. It ends when the channel completes or when cancellation
        /// is requested.
        /// </summary>
        private async Task listenForData()
        {
            if (_ct.IsCancellationRequested) return;

            await foreach (DataPack item in _dataChannel.Reader.ReadAllAsync(_ct))
            {
                if (_irigStreamHandler != null)
                {
                    if (_irigChannel != 8)
                    {
                        for (int i = 0; i < item.Data.Length; i++)
                        {
                            _irigStreamHandler.EnqueueRawEvents(item.Data[i]);
                            if (_irigStreamHandler.NewIrigWordReady)
                            {
                                var message = _irigStreamHandler.RetrieveLatestIrigMessage();
                                // A null message is skipped; decoding goes on with the next
                                // event.
                                if (message == null)
                                {
                                    continue;
                                }
                                else
                                {
                                    lock (_lock)
                                    {
                                        _irigMessages.Enqueue(message);
                                        // Keeps at most 120 messages, dropping the oldest first.
                                        if (_irigMessages.Count > 120)
                                        {
                                            _irigMessages.Dequeue();
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Checked after each pack as well, so a cancel ends the loop between packs.
                    if (_ct.IsCancellationRequested) return;
                }
            }
        }
    }
}
