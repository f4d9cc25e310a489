/*
 * Lets init-only property setters compile on targets that lack this type.
 */
namespace System.Runtime.CompilerServices
{
    internal sealed class IsExternalInit { }
}
