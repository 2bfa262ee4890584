/*
 * Names the LINTagV1 control client: ControlClientT over Settings and State, implementing
 * IControlClient and adding no members.
 */
using Google.Protobuf;
using Grpc.Net.Client;
using Dravario.Base;
using Dravario.DAQ.Client;
using Dravario.Proto;
using Dravario.Proto.DAQ.LINTagV1;

namespace Dravario.DAQ.LINTagV1
{
    public class ControlClient : ControlClientT<Settings, State>, IControlClient
    {

    }
}
