using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Dravario.DAQ.Client;

/// <summary>
/// Stable bi-directional gRPC client
/// This client should handle connection media changes without problems
/// the client is notified about server changes and waits for messages from
/// either client write or read channel. If the channel is not worked for time,
/// that should work according the protocol, client terminates and tries to reconnect
/// again.
/// 
/// If the client is disposed, all serverl loops are terminated and
/// internal resources cleaned
/// </summary>
public abstract class StableClient : IStableClient
{
    public event EventHandler<Uri>? ClientConnected;
    /// <summary>
    /// Also the watchdog interval of the control session.
    /// </summary>
    public TimeSpan ClientTimeout { get; set; } = TimeSpan.FromMilliseconds(300);

    private readonly Task _worker;

    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Extra addresses are dropped when three wait; MainLoop keeps only the newest anyway.
    /// </summary>
    private readonly Channel<Uri> _uriQueue = Channel.CreateBounded<Uri>(3);
    private Uri _lastUri;

    public StableClient()
    {
        _lastUri = ClientUriParser.Default.Uri;

        _worker = Task.Run(async () =>
        {
            var token = _cancellationTokenSource.Token;

            // Any failure of MainLoop is swallowed and it restarts with the last address until
            // Dispose cancels the token.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Queuing the address is what lets MainLoop's first ReadAsync return.
                    Uri = _lastUri;
                    await MainLoop(token);
                }
                catch  (Exception) { }
            }
        });
    }

    protected abstract Task ReadData(Uri uri, CancellationToken cancellationToken);

    public Uri Uri
    {
        get => _lastUri;
        set
        {
            _lastUri = value;
            _uriQueue.Writer.TryWrite(value);
        }
    }

    private async Task MainLoop(CancellationToken clientToken)
    {
        var uri = await _uriQueue.Reader.ReadAsync(clientToken);

        while (!clientToken.IsCancellationRequested)
        {
            using var ctsInner = new CancellationTokenSource();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctsInner.Token, clientToken);
            var token = cts.Token;

            // Drain the queue so a burst of address changes connects only to the newest.
            while (_uriQueue.Reader.TryRead(out var q))
            {
                if (q != default)
                {
                    uri = q;
                }
            }

            using var rdUri = _uriQueue.Reader.ReadAsync(token).AsTask();
            using var rdData = ReadData(uri, token);

            // Blocks until a new address arrives or the session ends.
            int whichTask = Task.WaitAny([rdUri, rdData], token);

            // if new address arrived, update now and close the loop
            if (whichTask == 0 && rdUri.IsCompletedSuccessfully)
            {
                uri = rdUri.Result;
                Uri = uri;
            }

            // A null Uri tells subscribers the session has ended.
            ClientConnected?.Invoke(this, null!);

            if (token.IsCancellationRequested) { break; }

            // here we need to cancel the inner port to gracefuly ffree
            // the server resources
            ctsInner.Cancel();

            // wait two after the server cleans resources
            await Task.WhenAll(rdUri, rdData);
        }
    }

    protected void NotifyConnected(Uri uri)
    {
        ClientConnected?.Invoke(this, uri);
    }



    private int disposed_;

    /// <summary>
    /// Only the first disposing call returns true, so derived classes clean up exactly once.
    /// </summary>
    protected virtual bool Dispose(bool disposing)
    {
        if (!disposing) { return false; }

        var disposedNow = Interlocked.Increment(ref disposed_);

        if (disposedNow != 1) { return false; }

        _cancellationTokenSource.Cancel();
        // Wakes any ReadAsync still waiting for an address.
        _uriQueue.Writer.Complete();
        // A worker still ending after the short wait cannot be disposed yet; it ends on its own.
        if (_worker.Wait(10)) _worker.Dispose();
        _cancellationTokenSource.Dispose();

        return true;
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
