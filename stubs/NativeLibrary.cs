// Stand-in for the NativeLibraryLoader package, which no registry serves: hands on to
// System.Runtime.InteropServices.NativeLibrary.
using System.Runtime.InteropServices;

namespace NativeLibraryLoader;

public class NativeLibrary : IDisposable
{
    private nint _handle;

    /// <summary> Loads the first of the names that loads. </summary>
    public NativeLibrary(string[] names)
    {
        foreach (var name in names)
            if (System.Runtime.InteropServices.NativeLibrary.TryLoad(name, out _handle))
                return;
        throw new DllNotFoundException("None of these libraries loads: " + string.Join(", ", names));
    }

    /// <summary> The exported function as a delegate, or null when the library has no such export. </summary>
    public T? LoadFunction<T>(string name) where T : Delegate =>
        System.Runtime.InteropServices.NativeLibrary.TryGetExport(_handle, name, out var address)
            ? Marshal.GetDelegateForFunctionPointer<T>(address)
            : null;

    public void Dispose()
    {
        if (_handle == 0) return;
        System.Runtime.InteropServices.NativeLibrary.Free(_handle);
        _handle = 0;
    }
}
