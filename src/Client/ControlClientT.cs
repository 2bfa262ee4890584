/*
 * Keeps a bidirectional gRPC control stream open to one server, sending typed protobuf settings
 * and receiving typed status, both wrapped as raw bytes. Update queues settings. A sender task
 * drains the queue, merges the queued messages and writes one message. A receiver task parses each
 * status and raises StateReceived. A watchdog checks that status keeps arriving. The sender and
 * receiver cancel a shared inner token when they end, and the watchdog cancels it on a stall,
 * which stops the others and returns to the base class's reconnect loop.
 */
using Google.Protobuf;
using Grpc.Net.Client;
using Dravario.Proto.DAQ;
using static Dravario.Proto.DAQ.NativeReaderService;
using Grpc.Core;
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Dravario.DAQ.Client;

public class ControlClientT<TSettings, TState> : StableClient, IControlClientT<TSettings, TState>
    where TSettings : IMessage<TSettings>, new()
    where TState : IMessage<TState>, new()
{
    private static MessageParser<TState> StatusParser { get; }

    /// <summary>
    /// TState's static Parser is found by reflection once per closed type, because the IMessage
    /// constraint does not expose it; a type without a public static Parser makes this initializer
    /// throw.
    /// </summary>
    static ControlClientT()
    {
        var prop = typeof(TState).GetProperty("Parser", BindingFlags.FlattenHierarchy | BindingFlags.Static | BindingFlags.Public);
        StatusParser = (MessageParser<TState>)prop!.GetValue(null)!;
    }

    /// <summary>
    /// Holds at most 10 pending settings; when it is full, TryWrite in Update returns false and
    /// that update is dropped.
    /// </summary>
    private readonly Channel<TSettings> _settingsQueue = Channel.CreateBounded<TSettings>(10);

    public event EventHandler<TState>? StateReceived;

    public void Update(TSettings settings)
    {
        _settingsQueue.Writer.TryWrite(settings);
    }

    protected override async Task ReadData(Uri uri, CancellationToken cancellationToken)
    {
        var config = new GrpcChannelOptions
        {
            HttpHandler = new SocketsHttpHandler { UseProxy = false },
            DisposeHttpClient = true,
        };

        // Proxy use is turned off and the channel owns its handler; NotifyConnected runs only
        // after ConnectAsync succeeds.
        using var channel = GrpcChannel.ForAddress(uri, config);
        await channel.ConnectAsync(cancellationToken);
        NotifyConnected(uri);

        var client = new NativeReaderServiceClient(channel);

        // The inner source lets any task end this session without cancelling the caller's token;
        // the linked token fires on either.
        using (var ctsInner = new CancellationTokenSource())
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ctsInner.Token, cancellationToken))
        {
            var token = cts.Token;
            var control = client.Control(cancellationToken: token);

            using var toServer = Task.Run(async () =>
            {
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        // Waits for one message, then merges every further queued one into it, so
                        // later set scalar fields override and repeated fields append. Example:
                        // {a=1} then {b=2} sends {a=1,b=2}. The first queued object is changed in
                        // place.
                        var baseSettings = await _settingsQueue.Reader.ReadAsync(token);
                        var lastSettings = baseSettings;

                        while (_settingsQueue.Reader.TryRead(out var nextSettings))
                        {
                            if (nextSettings is not null)
                            {
                                lastSettings.MergeFrom(nextSettings);
                            }
                        }

                        var ns = new NativeSettings
                        {
                            RawSettings = lastSettings.ToByteString()
                        };

                        await control.RequestStream.WriteAsync(ns, token);
                    }
                }
                finally
                {
                    ctsInner.Cancel();
                }
            }, token);

            // Only compared for change, so the watchdog can tell whether any status arrived in the
            // last interval.
            long incomings = 1;

            using var fromServer = Task.Run(async () =>
            {
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        // Stream errors and cancellation are swallowed here, but the finally still
                        // ends the session so the base reconnects.
                        await foreach (var msg in control.ResponseStream.ReadAllAsync(token))
                        {
                            Interlocked.Increment(ref incomings);
                            var status = StatusParser.ParseFrom(msg.RawStatus);
                            StateReceived?.Invoke(this, status);
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    ctsInner.Cancel();
                }
            }, token);

            using var watchDog = Task.Run(async () =>
            {
                // Checks once per ClientTimeout (300 ms by default) and cancels if the counter did
                // not move, so the server must send status more often than that.
                long prevIn = Interlocked.Read(ref incomings);

                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(ClientTimeout, token);
                    var currIn = Interlocked.Read(ref incomings);
                    if (prevIn == currIn)
                    {
                        ctsInner.Cancel();
                        return;
                    }
                    prevIn = currIn;
                }
            }, token);

            // A task ended by cancellation makes this await throw, and the base class worker
            // catches it.
            await Task.WhenAll(toServer, fromServer, watchDog);
        }

    }

    /// <summary>
    /// Completes the settings queue only on the first disposing call, after the base has cancelled
    /// its worker.
    /// </summary>
    protected override bool Dispose(bool disposing)
    {
        if (!base.Dispose(disposing)) { return false; }
        _settingsQueue.Writer.Complete();
        return true;
    }
}
