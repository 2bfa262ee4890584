/*
 * Reads one long HTTP/2 response from the server's "data" path and turns its bytes into values of
 * T through a caller-supplied decoder. DataReceived is raised once per read. Bytes the decoder
 * leaves are returned as a tail, moved to the buffer front and prefixed to the next read.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Dravario.DAQ.Client;

public class DataClientT<T>(DataClientT<T>.FromRawDelegate fromRaw) : StableClient, IDataClientT<T>
{
    private FromRawDelegate _fromRaw = fromRaw;
    public event EventHandler<T>? DataReceived;

    protected override async Task ReadData(Uri uri, CancellationToken cancellationToken)
    {
        using var handler = new HttpClientHandler{ UseProxy = false };
        using var httpClient = new HttpClient(handler)
        {
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher,
            BaseAddress = uri
        };

        using var dataStream = await httpClient.GetStreamAsync("data", cancellationToken);
        NotifyConnected(uri);
        await ReadFromStream(dataStream, cancellationToken);
    }

    internal async Task ReadFromStream(Stream stream, CancellationToken cancellationToken = default)
    {
        var buffer = new TailedBufferT<byte>(64 * 1024);

        while (!cancellationToken.IsCancellationRequested)
        {
            // Reads into the space after the kept tail. Example: 100 tail bytes and a 4000-byte
            // read pass rawLen 4100.
            int rd = await stream.ReadAsync(buffer.AsMemory(), cancellationToken);
            // Zero bytes means the stream ended; returning lets the base reconnect.
            if (rd == 0) { break; }
            var dp = _fromRaw(buffer.Array, rd+ buffer.Tail, out ArraySegment<byte> tail);
            buffer.CopyTail(tail);
            // Fires after every read, even if the decoder completed nothing.
            DataReceived?.Invoke(this, dp);
        }
    }

    /// <summary>
    /// Must return the decoded value and set tail to the unconsumed bytes within rawData.
    /// </summary>
    public delegate T FromRawDelegate(byte[] rawData, int rawLen, out ArraySegment<byte> tail);
}
