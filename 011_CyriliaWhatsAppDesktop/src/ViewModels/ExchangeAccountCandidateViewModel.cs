using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// One Exchange account offered for import, with the preview's verdict on it.
/// </summary>
public sealed class ExchangeAccountCandidateViewModel(AccountImportPreviewItem item)
{
    public ExchangeAccountCandidate Candidate { get; } = item.Candidate;
    public AccountImportStatus Status { get; } = item.Status;
    public string ReasonCode { get; } = item.ReasonCode;
    public long? ExistingNotificationAccountId { get; } = item.ExistingNotificationAccountId;
    public bool CanImport { get; } = item.CanImport;
    public string SourceIdentity => Candidate.SourceIdentity;
    public string SourceSchema => Candidate.SourceSchema;
    public string SourceAccountKey => Candidate.SourceAccountKey;
    public long ExchangeAccountId => Candidate.ExchangeAccountId;
    public string? AccountNumber => Candidate.AccountNumber;
    public string? AccountName => Candidate.AccountName;
}
