/*
 * Supplies the type that init accessors and records need on target frameworks that don't define
 * it.
 */
namespace System.Runtime.CompilerServices;

internal sealed class IsExternalInit
{
}
