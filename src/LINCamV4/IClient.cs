/*
 * Joins settings/state control with DataPack streaming, plus setters for single device settings.
 */
using Dravario.Proto.DAQ.LINCamV4;
using Dravario.DAQ.Client;

namespace Dravario.DAQ.LINCamV4;

public interface IClient : IControlClientT<Settings, State>, IDataClientT<DataPack>
{
    void SetFGenDivider(uint divider);
    void SetHVLevel(uint level);
    void SetCfdZero(uint zero);
    void SetCfdThreshold(uint threshold);
    void SetPhotocathodeOn(bool value);
}
