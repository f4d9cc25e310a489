/*
 * Supplies the marker type that init-only setters require on older frameworks.
 */
namespace System.Runtime.CompilerServices;

internal sealed class IsExternalInit
{
}
