/*
 * Contract for a reconnecting client that sends protobuf settings of one type and reports protobuf
 * status of another.
 */
using Google.Protobuf;
using System;

namespace Dravario.DAQ.Client;

public interface IControlClientT<TSettings, TStatus> : IStableClient, IDisposable
    where TSettings: IMessage<TSettings>, new()
    where TStatus: IMessage<TStatus>, new()
{
    event EventHandler<TStatus>? StateReceived;

    void Update(TSettings settings);
}
