/*
 * Serves a gRPC interface to a native device reader. Info reports the device id and type. Control
 * runs a two-way stream: each incoming NativeSettings payload is written raw to the device, while
 * status blocks raised by the reader's NewStatus event are queued and sent back as NativeStatus
 * messages. Both directions share one linked cancellation token, so the client cancelling, the
 * queue filling or either direction ending stops the whole call.
 */
using Grpc.Core;
using Dravario.DAQ.Native;
using Dravario.Proto.DAQ;
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Dravario.DAQ.Service
{
  public sealed class NativeReaderControlService : NativeReaderService.NativeReaderServiceBase
  {
    private INativeDeviceReader _reader;
    public NativeReaderControlService(INativeDeviceReader reader)
    {
      _reader = reader;
    }

    public override Task<InfoResponse> Info(InfoRequest request, ServerCallContext context)
    {
      var device = _reader.Device;
      return Task.FromResult(new InfoResponse
      {
        DeviceId = device.Id,
        DeviceType = (int)device.DeviceType
      });
    }


    public override async Task Control(IAsyncStreamReader<NativeSettings> requestStream, IServerStreamWriter<NativeStatus> responseStream, ServerCallContext context)
    {
      using var ctsInner = new CancellationTokenSource();
      // Cancelling ctsInner or the client's call token cancels token, which every loop and queue
      // read below observes.
      using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctsInner.Token, context.CancellationToken);
      var token = cts.Token;

      var device = _reader.Device;

      // Writes each incoming settings payload to the device as raw bytes; it ends when the client
      // closes its request stream or the token is cancelled.
      var readTask = Task.Run(async () =>
      {
        await foreach (var settings in requestStream.ReadAllAsync(token))
        {
          var buffer = settings.RawSettings.ToByteArray();
          device.Write(buffer);
        }
      });

      var queue = Channel.CreateBounded<byte[]>(capacity: 100);
      void OnNewStatus(object? s, byte[] data)
      {
        if (token.IsCancellationRequested) return;
        // Runs on the event raiser's thread, so it never waits: when 100 statuses are already
        // queued, the call is cancelled instead of blocking the reader.
        if (!queue.Writer.TryWrite(data)) cts.Cancel();
      }

      var syncTask = Task.Run(async () =>
      {
        var deviceType = (int)device.DeviceType;
        while (!token.IsCancellationRequested)
        {
          var data = await queue.Reader.ReadAsync(token);
          var response = new NativeStatus
          {
            DeviceType = deviceType,
            RawStatus = Google.Protobuf.ByteString.CopyFrom(data),
          };
          await responseStream.WriteAsync(response, token);
        }
      });

      try
      {
        _reader.NewStatus += OnNewStatus;
        // Ends when either task ends, including a client that closes its request stream; a fault
        // of that task ends the call with it.
        await await Task.WhenAny(readTask, syncTask);
      }
      finally
      {
        // The other task stops too.
        ctsInner.Cancel();
        _reader.NewStatus -= OnNewStatus;
        queue.Writer.Complete();
      }
    }
  }
}
