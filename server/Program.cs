// Serves one device: `LINTag 1` or `LINCam 4`. gRPC control (NativeReaderControlService) and the
// data stream (GET /data) share one HTTP/2 cleartext endpoint, by default the clients' default
// address; --urls moves it.
using Dravario.DAQ.Native;
using Dravario.DAQ.Service;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var deviceType = Enum.Parse<NativeDeviceType>(args[0], ignoreCase: true).SetVersion(int.Parse(args[1]));
using var reader = deviceType.CreateNativeReader() ?? throw new ArgumentException($"No reader for {deviceType}");

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:10032");
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureEndpointDefaults(endpoint => endpoint.Protocols = HttpProtocols.Http2));
builder.Services.AddGrpc();
builder.Services.AddSingleton(reader);
builder.Services.AddSingleton<NativeReaderDataService>();

var app = builder.Build();
app.MapGrpcService<NativeReaderControlService>();
app.MapGet("/data", (HttpContext context, NativeReaderDataService data) => data.StreamData(context.Response, context.RequestAborted));
app.Run();
