/*
 * Contract for a reconnecting client that raises one event per decoded value.
 */
using System;

namespace Dravario.DAQ.Client;

public interface IDataClientT<T> : IStableClient, IDisposable
{
    event EventHandler<T> DataReceived;
}
