/*
 * Provides the marker type required by init accessors and records.
 */
namespace System.Runtime.CompilerServices;

internal sealed class IsExternalInit
{
}
