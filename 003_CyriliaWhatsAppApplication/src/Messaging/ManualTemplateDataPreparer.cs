using System.Text.Json;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class ManualTemplateDataPreparer
{
    public static string Label(ManualTemplateDocumentKind kind) => kind switch
    {
        ManualTemplateDocumentKind.DetailedStatement => "كشف حساب تفصيلي",
        ManualTemplateDocumentKind.BalanceConfirmation => "مصادقة رصيد",
        ManualTemplateDocumentKind.TransferOutgoing => "إرسال حوالة",
        ManualTemplateDocumentKind.TransferDisbursed => "استلام حوالة",
        ManualTemplateDocumentKind.ExchangeRates => "أسعار الصرف",
        ManualTemplateDocumentKind.NotificationLog => "سجل الإشعارات",
        ManualTemplateDocumentKind.DailyDocumentsIndex => "مستندات اليوم",
        ManualTemplateDocumentKind.DailyEntryNotice => "إشعار قيد يومية",
        _ => kind.ToString()
    };

    /// <summary>
    /// The revision manifest names its document in "documentType"; only DailyEntryNotice may use
    /// Text output.
    /// </summary>
    public static ManualTemplateDocumentKind ResolveKind(ProviderTemplateRevision revision, ProviderTemplateOutputType output)
    {
        using var manifest = JsonDocument.Parse(revision.ContentManifestJson);
        if (manifest.RootElement.ValueKind != JsonValueKind.Object
            || !manifest.RootElement.TryGetProperty("documentType", out var value) || value.ValueKind != JsonValueKind.String
            || !Enum.TryParse<ManualTemplateDocumentKind>(value.GetString(), false, out var kind) || !Enum.IsDefined(kind)
            || output == ProviderTemplateOutputType.Text && kind != ManualTemplateDocumentKind.DailyEntryNotice)
            throw new ManualTemplateDataException("Unsupported template layout.");
        return kind;
    }
}
