/*
 * Declares the marker type that init accessors and records require on older frameworks.
 */
namespace System.Runtime.CompilerServices;

internal sealed class IsExternalInit
{
}
