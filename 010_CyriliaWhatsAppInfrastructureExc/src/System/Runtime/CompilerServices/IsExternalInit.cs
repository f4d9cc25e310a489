/*
 * Supplies the marker type C# needs for init accessors on older frameworks.
 */
namespace System.Runtime.CompilerServices;

/// <summary>
/// Empty by design: only its name and namespace matter.
/// </summary>
internal sealed class IsExternalInit
{
}
