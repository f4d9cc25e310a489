/*
 * Empty marker type that lets records and init-only setters compile on older target frameworks.
 */
namespace System.Runtime.CompilerServices;

internal sealed class IsExternalInit
{
}
