namespace Cyrilia.WhatsApp.Application.Accounts;

/// <summary>
/// Safe descriptive identifiers for downloaded data operations. These are not executable
/// source commands and carry no connection details, source text, or credentials.
/// </summary>
public static class AccountOperationCatalog
{
    public static IReadOnlyList<string> Supported { get; } =
    [
        "DailyEntry",
        "TransferOutgoing",
        "TransferDisbursed"
    ];

    /// <summary>
    /// Null or blank codes fail; others are trimmed and matched ignoring case, so " dailyentry "
    /// passes.
    /// </summary>
    public static bool IsSupported(string? code)
        => !string.IsNullOrWhiteSpace(code) && Supported.Contains(code.Trim(), StringComparer.OrdinalIgnoreCase);
}
