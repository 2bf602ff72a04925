/*
 * What a device wrapper is given as its owner: the host's resources, the extension's settings
 * and its trace.
 */
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.SDK.Device
{
    public interface ICPLLCOwner
    {
        DriverImplementationResources Resources { get; }
        CPLLCSDKDataDrivenSet DataDrivenSet { get; }
        void toConsole(string text);
    }
}
