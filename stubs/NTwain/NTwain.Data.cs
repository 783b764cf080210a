// Stand-in for NTwain (see NTwain.cs): the data types Services/TwainScan.cs names.
using System.Reflection;

namespace NTwain.Data;

public enum ReturnCode
{
    Success,
    Failure,
}

public enum DataGroups
{
    Image,
}

/// <summary>Why a source was disabled; CloseDSReq is the source asking to be closed.</summary>
public enum Message
{
    Null,
    CloseDSReq,
}

/// <summary>The application's identity towards the TWAIN manager.</summary>
public sealed class TWIdentity
{
    private TWIdentity()
    {
    }

    public static TWIdentity CreateFromAssembly(DataGroups supportedGroups, Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        return new TWIdentity();
    }
}
