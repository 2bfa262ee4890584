/*
 * Binds the generic control client to LINTag v1's Settings and State messages.
 */
using Dravario.Proto.DAQ.LINTagV1;
using Dravario.DAQ.Client;

namespace Dravario.DAQ.LINTagV1;

public interface IControlClient : IControlClientT<Settings, State>
{
}
