/*
 * Checks the rules under the clients and the native layer. It covers how an address and a default
 * port become a URI, and how a device type packs its family and versions and names its driver. It
 * checks that reader classes are found by device type, even past a broken assembly, and that a
 * mismatched class throws. It also checks that a reader stops reading before it disposes its
 * device.
 */
using Dravario.DAQ.Client;
using Dravario.DAQ.LINCamV4;
using Dravario.DAQ.LINTagV1;
using Dravario.DAQ.Native;
using Xunit;

namespace Dravario.DAQ.Tests;

public class ClientRulesTests
{
    /// <summary>
    /// An address that carries a valid port keeps it; otherwise the default port is used, with 0
    /// meaning 10032. A port past 65535 or one that is not a number is dropped, and an address with
    /// no usable host falls back to 127.0.0.1.
    /// </summary>
    [Theory]
    [InlineData("http://tdc-host:5000", 7000, "http://tdc-host:5000/")]
    [InlineData("tdc-host", 7000, "http://tdc-host:7000/")]
    [InlineData("tdc-host", 0, "http://tdc-host:10032/")]
    [InlineData("tdc-host:70000", 7000, "http://tdc-host:7000/")]
    [InlineData("tdc-host:port", 7000, "http://tdc-host:7000/")]
    [InlineData("http://", 7000, "http://127.0.0.1:7000/")]
    [InlineData("no host", 7000, "http://127.0.0.1:7000/")]
    public void ParseTakesTheAddressAndPortOrFallsBack(string address, int defaultPort, string expected)
    {
        Assert.Equal(expected, ClientUriParser.Parse(address, defaultPort).ToString());
    }

    [Fact]
    public void DeviceTypesPackFamilyVersionAndInternalVersion()
    {
        var type = NativeDeviceType.LINCam.SetVersion(3).SetInternalVersion(2);

        // Version 3 shows in the second byte and internal version 2 in the third, which leaves the
        // family in the lowest byte, 01 for LINCam.
        Assert.Equal(0x020301, (int)type);
        Assert.Equal(3, type.Version());
        Assert.Equal(2, type.InternalVersion());
        Assert.True(type.IsInternal() && type.IsLINCam() && !type.IsLINTag());
        // The driver name gains an internal-version part only when one is set, as the v1 and v4
        // names below show.
        Assert.Equal("LINCam.v3.i2.Driver", type.DriverDllName());
        Assert.Equal("LINTag.v1.Driver", NativeDeviceType.LINTag.SetVersion(1).DriverDllName());
        Assert.Equal("LINCam.v4.Driver", NativeDeviceType.LINCam.SetVersion(4).DriverDllName());
    }

    [Fact]
    public void ReaderClassesAreFoundByTheirDeviceType()
    {
        Assert.Equal(typeof(LINTagV1Reader), NativeDeviceType.LINTag.SetVersion(1).FindNativeReaderClass());
        Assert.Equal(typeof(LINCamV4Reader), NativeDeviceType.LINCam.SetVersion(4).FindNativeReaderClass());
        Assert.Null(NativeDeviceType.LINTag.SetVersion(9).FindNativeReaderClass());
        // An assembly whose types fail to load does not stop the search through the other
        // assemblies.
        Assert.Equal(typeof(LINTagV1Reader), NativeDeviceType.LINTag.SetVersion(1).FindNativeReaderClass([typeof(LINTagV1Reader).Assembly, new BrokenAssembly()]));

        // A candidate class is checked by its static NativeDeviceType. Here it reports v3 while v2
        // is asked for, so the search throws and names that property.
        var mismatch = Assert.Throws<ArgumentException>(() => NativeDeviceType.LINTag.SetVersion(2).FindNativeReaderClass([typeof(LINTagV2Reader)]));
        Assert.Contains("LINTagV2Reader.NativeDeviceType", mismatch.Message);
    }

    /// <summary> A device whose reads take a while, noting a dispose that comes during one. </summary>
    private class SlowDevice : INativeDevice
    {
        /// <summary>
        /// Set as each read begins, so the test can dispose while a read is under way.
        /// </summary>
        public readonly ManualResetEventSlim Reading = new();
        public volatile bool Busy, DisposedWhileBusy;
        public int Id => 1;
        public NativeDeviceType DeviceType => NativeDeviceType.LINTag;
        public void Read(out byte[] status, out byte[] data)
        {
            Busy = true;
            Reading.Set();
            // Holds the read open long enough for a dispose to land inside it.
            Thread.Sleep(300);
            Busy = false;
            (status, data) = ([], []);
        }
        public void Write(byte[] settings) { }
        /// <summary>
        /// Records true if Dispose is called while Busy is still set.
        /// </summary>
        public void Dispose() => DisposedWhileBusy |= Busy;
    }

    [Fact]
    public void ReaderStopsReadingBeforeItDisposesTheDevice()
    {
        var device = new SlowDevice();
        var reader = new NativeDeviceReader(device, 1);
        // The reader reads on its own once built; waiting here puts the dispose inside a read.
        device.Reading.Wait();
        reader.Dispose();
        Assert.False(device.DisposedWhileBusy);
    }

    /// <summary> An assembly one of whose types fails to load. </summary>
    private class BrokenAssembly : System.Reflection.Assembly
    {
        /// <summary>
        /// The null entry stands for the type that failed, next to one that loaded.
        /// </summary>
        public override Type[] GetTypes() => throw new System.Reflection.ReflectionTypeLoadException([typeof(int), null], [new TypeLoadException()]);
    }

    private class LINTagV2Reader
    {
        /// <summary>
        /// Its name says v2 but it reports v3, which is the mismatch checked above.
        /// </summary>
        public static NativeDeviceType NativeDeviceType => NativeDeviceType.LINTag.SetVersion(3);
    }
}
