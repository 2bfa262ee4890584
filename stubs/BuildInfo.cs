// Stand-in for the maker's Dravario.Base build information, which no registry serves: read from
// the running assembly.
using System.Reflection;

namespace Dravario.Base;

public static class BuildInfo
{
    private static Assembly Assembly => Assembly.GetEntryAssembly() ?? typeof(BuildInfo).Assembly;

    public static string Hash =>
        Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    public static string Time =>
        Assembly.Location.Length == 0 ? "" : File.GetLastWriteTime(Assembly.Location).ToString("yyyy-MM-dd HH:mm:ss");
}
