/*
 * Supplies the marker type init-only setters and records need on older frameworks.
 */
namespace System.Runtime.CompilerServices
{
    internal sealed class IsExternalInit
    {
    }
}
