/*
 * Streams raw device data over an HTTP response body. Frames from the reader's NewData event go
 * into a bounded channel, and the request loop drains that channel into the response's PipeWriter
 * until the request is cancelled or the queue overflows. Headers are flushed before any data. On
 * every exit path the handler is removed and the body is completed.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Dravario.DAQ.Native;
using Dravario.Proto.DAQ;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Dravario.DAQ.Service
{
  public class NativeReaderDataService
  {
    private INativeDeviceReader _reader;
    private ILogger _logger;

    public NativeReaderDataService(INativeDeviceReader reader, ILogger<NativeReaderDataService> logger)
    {
      _reader = reader;
      _logger = logger;
    }

    public async Task StreamData(HttpResponse httpResponse, CancellationToken cancellationToken = default)
    {
      using var ctsInner = new CancellationTokenSource();
      using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctsInner.Token, cancellationToken);
      var token = cts.Token;

      // There is one event writer and one loop reader; in Wait mode TryWrite returns false once
      // 1024 frames are waiting, which OnNewData treats as overflow.
      var queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(1024)
      {
        SingleReader = true,
        SingleWriter = true,
        FullMode = BoundedChannelFullMode.Wait,
        AllowSynchronousContinuations = true,
      });

      void OnNewData(object? s, byte[] data)
      {
        if (token.IsCancellationRequested) return;
        if (!queue.Writer.TryWrite(data)) 
        { 
          _logger.LogError("Device data queue is full");
          cts.Cancel(); 
        }
      }

      var writer = httpResponse.BodyWriter;
      // Copies a frame into the pipe without flushing, so several frames can go out in one flush.
      void SendChunk(byte[] chunk)
      {
        // Let PipeWriter manage buffers.
        var dst = writer.GetMemory(chunk.Length);
        chunk.CopyTo(dst);
        writer.Advance(chunk.Length);
      }

      try
      {
        var headers = httpResponse.Headers;
        headers.ContentType = "application/octet-stream";
        headers.CacheControl = "no-cache";
        headers.ETag = $"{_reader.Device.DeviceType}/{_reader.Device.Id}";
        // Send the headers now: empty frames from an idle device would not, and the client counts
        // as connected only once it has them.
        await writer.FlushAsync(token);

        _reader.NewData += OnNewData;
        while (!token.IsCancellationRequested)
        {
          var frame = await queue.Reader.ReadAsync(token);

          // A lone frame is written and flushed at once; when more are waiting, all queued frames
          // are copied and then flushed together, so one flush covers a backlog.
          if (queue.Reader.Count == 0)
          {
            await writer.WriteAsync(frame, token);
          }
          else
          {
            SendChunk(frame);

            while (queue.Reader.TryRead(out var next))
            {
              SendChunk(next);
            }

            await writer.FlushAsync(token);
          }
        }
      }
      finally
      {
        _reader.NewData -= OnNewData;
        queue.Writer.Complete();

        // End response body
        await httpResponse.CompleteAsync();
      }
    }
  }
}
