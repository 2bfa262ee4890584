// Stand-in for the maker's Dravario.Base status type, which no registry serves: a native status
// code, where 0 is success.
namespace Dravario.Base;

public readonly record struct Status(long Code)
{
    public static Status FromNative(nint code) => new(code);

    public static void Throw(Status status)
    {
        if (status.Code != 0)
            throw new InvalidOperationException($"Native call failed with status {status.Code}");
    }
}
