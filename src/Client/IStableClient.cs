/*
 * Contract shared by reconnecting clients: a connection event and a liveness timeout.
 */
using System;

namespace Dravario.DAQ.Client;

public interface IStableClient : IDisposable
{
    event EventHandler<Uri> ClientConnected;
    TimeSpan ClientTimeout { get; set; }
}
