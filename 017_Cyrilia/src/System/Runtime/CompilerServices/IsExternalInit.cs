/*
 * Supplies the marker type that C# needs for init accessors and records on targets that lack it.
 */
namespace System.Runtime.CompilerServices;

internal sealed class IsExternalInit
{
}
