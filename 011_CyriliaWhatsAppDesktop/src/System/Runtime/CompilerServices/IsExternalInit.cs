/*
 * Declares the marker type that C# init-only setters need when the framework lacks it.
 */
namespace System.Runtime.CompilerServices;

internal sealed class IsExternalInit
{
}
