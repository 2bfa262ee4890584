/*
 * Treats each device type value as a packed integer. The low byte is the base kind (LINCam or
 * LINTag), the next byte is the version, and the third byte is an internal version, where a
 * nonzero value marks an internal build. Readers and setters work on these bytes. The driver and
 * reader class names are built from them. The reader class is then found among loaded assemblies
 * by name, checked against its static NativeDeviceType property, and created through its
 * parameterless constructor.
 */
using System.Reflection;

namespace Dravario.DAQ.Native;

public static class NativeDeviceTypeExtension
{
    public static int Version(this NativeDeviceType deviceType)
    {
        var n = (int)deviceType;
        return (n >> 8) & 0xff;
    }


    public static int InternalVersion(this NativeDeviceType deviceType)
    {
        var n = (int)deviceType;
        return (n >> 16) & 0xff;
    }



    public static bool IsInternal(this NativeDeviceType deviceType)
    {
        var n = (int)deviceType;
        var iv = (n >> 16) & 0xff;
        return iv != 0;
    }


    public static bool IsLINCam(this NativeDeviceType deviceType)
    {
        var n = (int)deviceType;
        var dt = (NativeDeviceType)(n & 0xff);
        return dt == NativeDeviceType.LINCam;
    }



    public static bool IsLINTag(this NativeDeviceType deviceType)
    {
        var n = (int)deviceType;
        var dt = (NativeDeviceType)(n & 0xff);
        return dt == NativeDeviceType.LINTag;
    }

    public static NativeDeviceType SetVersion(this NativeDeviceType deviceType, int version)
    {
        // The mask keeps the base and internal bytes and clears the old version. The version is
        // not masked, so bits above 255 spill into the internal-version byte.
        var n = (int)deviceType & 0x00ff00ff;
        return (NativeDeviceType)(n | (version << 8));
    }


    public static NativeDeviceType SetInternalVersion(this NativeDeviceType deviceType, int version)
    {
        // Keeps the base and version bytes and clears everything above them. For example, a
        // version 2 type given 3 becomes base | 0x0200 | 0x030000.
        var n = (int)deviceType & 0xffff;
        return (NativeDeviceType)(n | (version << 16));
    }

    internal static string DriverDllName(this NativeDeviceType deviceType)
    {
        // Any base kind other than LINCam is named LINTag.
        var driverName = IsLINCam(deviceType) ? "LINCam" : "LINTag";
        if (IsInternal(deviceType))
            return $"{driverName}.v{Version(deviceType)}.i{InternalVersion(deviceType)}.Driver";

        return $"{driverName}.v{Version(deviceType)}.Driver";

    }

    internal static string NativeReaderClassName(this NativeDeviceType deviceType)
    {
        // For example, LINCam with version 2 gives "LINCamV2Reader", or "LINCamV2I3Reader" when
        // the internal version is 3.
        var driverName = IsLINCam(deviceType) ? "LINCam" : "LINTag";
        if (IsInternal(deviceType))
            return $"{driverName}V{Version(deviceType)}I{InternalVersion(deviceType)}Reader";

        return $"{driverName}V{Version(deviceType)}Reader";
    }


    public static Type? FindNativeReaderClass(this NativeDeviceType deviceType)
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        return FindNativeReaderClass(deviceType, assemblies);
    }


    internal static Type? FindNativeReaderClass(this NativeDeviceType deviceType, Assembly[] assemblies)
    {
        var className = NativeReaderClassName(deviceType);
        // Assemblies are searched from last to first, and the first match returns.
        for (var i = assemblies.Length - 1; i >= 0; --i)
        {
            var assembly = assemblies[i];
            // GetTypes throws if any type in an assembly fails to load; the types that did load
            // are searched.
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.OfType<Type>().ToArray(); }
            var res = FindNativeReaderClass(deviceType, className, types);
            if (res != null)
                return res;
        }
        return null;
    }


    internal static Type? FindNativeReaderClass(this NativeDeviceType deviceType, Type[] types)
    {
        var className = NativeReaderClassName(deviceType);
        return FindNativeReaderClass(deviceType, className, types);
    }

    internal static Type? FindNativeReaderClass(this NativeDeviceType deviceType, string className, Type[] types)
    {
        foreach (var type in types)
        {
            // Only the simple type name is compared, so namespaces are ignored.
            if (type.Name != className)
                continue;

            // FlattenHierarchy lets the static property be inherited. A class whose name matches
            // but whose property is missing or holds another type value throws instead of being
            // skipped.
            var pdt = type.GetProperty("NativeDeviceType", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)
                ?? throw new ArgumentNullException("NativeDeviceType property not found in " + className) ;
            var tv = pdt.GetValue(null) ?? throw new ArgumentNullException($"Should never happen: {deviceType}, {className}, {type}");
            var dt = (NativeDeviceType)tv;
            if (dt != deviceType)
                throw new ArgumentException($"{className}.NativeDeviceType != {deviceType}, got {dt}");

            return type;

        }

        return null;
    }


    internal static INativeDeviceReader? CreateNativeReader(this NativeDeviceType deviceType)
    {
        // Returns null when no matching class is loaded. It throws when the class has no public
        // parameterless constructor.
        var cls = FindNativeReaderClass(deviceType);
        if (cls == null)
            return null;

        var constructor = cls.GetConstructor([]) ?? throw new ArgumentException($"{cls} has no default constructor");

        var res = (INativeDeviceReader?)constructor.Invoke(null);
        return res;
    }
}
