namespace System.Runtime.CompilerServices;

/// <summary>
/// Lets records and init accessors compile on .NET Framework, which lacks this type.
/// </summary>
internal sealed class IsExternalInit;
