/*
 * Supplies the marker type that the C# compiler requires for init-only setters and records.
 */
#pragma warning disable CS0169

namespace System.Runtime.CompilerServices
{
    internal sealed class IsExternalInit { }
}
