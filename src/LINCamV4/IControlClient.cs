/*
 * Binds the generic control client to LINCam v4's Settings and State messages.
 */
using Dravario.Proto.DAQ.LINCamV4;
using Dravario.DAQ.Client;

namespace Dravario.DAQ.LINCamV4;

public interface IControlClient : IControlClientT<Settings, State>
{
}
