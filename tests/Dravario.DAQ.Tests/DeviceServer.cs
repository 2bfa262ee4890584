using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Dravario.Proto.DAQ;
using Grpc.Net.Client;

namespace Dravario.DAQ.Tests;

/// <summary>
/// The server's own start run as a process on a free loopback port, over the driver stand-in with
/// its own data and status files.
/// </summary>
public sealed class DeviceServer : IDisposable
{
    private readonly Process _process;
    private readonly string _dataPath = Path.GetTempFileName();
    private readonly string _statusPath = Path.GetTempFileName();
    private volatile bool _streaming;

    public Uri Uri { get; }

    public DeviceServer(string family, int version, byte[]? status = null)
    {
        File.Delete(_dataPath);
        File.WriteAllBytes(_statusPath, status ?? []);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Uri = new Uri($"http://127.0.0.1:{port}");

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Dravario.DAQ.Server.dll"), family, version.ToString(), "--urls", Uri.ToString() })
            start.ArgumentList.Add(arg);
        start.Environment["DAQ_DRIVER_DATA"] = _dataPath;
        start.Environment["DAQ_DRIVER_STATUS"] = _statusPath;
        _process = Process.Start(start)!;

        string? line;
        while ((line = _process.StandardOutput.ReadLine()) != null && !line.Contains("Application started")) { }
        if (line == null) throw new InvalidOperationException($"The server for {family} {version} did not start");
        Task.Run(() =>
        {
            while ((line = _process.StandardOutput.ReadLine()) != null)
                _streaming |= line.Contains("GET /data");
        });

        // One control call up to its first status warms the server, so that its first status to
        // a client comes within the client's timeout; a client reconnecting then drops what it sent.
        using var channel = GrpcChannel.ForAddress(Uri);
        using var call = new NativeReaderService.NativeReaderServiceClient(channel).Control();
        call.ResponseStream.MoveNext(default).Wait();
    }

    /// <summary>
    /// Once a client is on the data stream, the device acquires these bytes: the data file is
    /// written aside, then renamed into place.
    /// </summary>
    public void Acquire(byte[] data)
    {
        WaitFor(() => _streaming, "a client on the data stream");
        Thread.Sleep(200); // the stream subscribes to the device just after the request is logged
        File.WriteAllBytes(_dataPath + ".part", data);
        File.Move(_dataPath + ".part", _dataPath);
    }

    public static void WaitFor(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
        File.Delete(_dataPath);
        File.Delete(_statusPath);
    }
}
