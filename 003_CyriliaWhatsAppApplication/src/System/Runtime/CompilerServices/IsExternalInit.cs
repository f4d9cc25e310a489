namespace System.Runtime.CompilerServices;

/// <summary>
/// Lets <c>init</c>-only setters compile on target frameworks that do not define this type.
/// </summary>
internal sealed class IsExternalInit;
