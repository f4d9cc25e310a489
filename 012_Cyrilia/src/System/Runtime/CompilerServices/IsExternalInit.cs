/*
 * Empty marker type the compiler needs to emit init-only setters and records.
 */
namespace System.Runtime.CompilerServices
{
    internal sealed class IsExternalInit
    {
    }
}
