/*
 * Renders a multi-line Arabic summary of an operation's review settings: content, format and
 * balance flag, then destinations and phone mode, document selections, and template
 * customizations. Numeric codes are mapped to labels by switch expressions and two helpers.
 */
using System.Linq;
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

internal static class AccountLifecycleReviewText
{
    internal static string Describe(string heading, AccountOperationItem operation, AccountOperationReviewSettings settings)
    {
        // Only 0 and 1 are named; any other value falls to the last label, so a DestinationPolicy
        // of 2 reads as phones and groups.
        var destination = operation.DestinationPolicy switch { 0 => "الهواتف", 1 => "المجموعات", _ => "الهواتف والمجموعات" };
        var phones = operation.PhoneSelectionMode switch { 0 => "الرئيسي", 1 => "الكل", _ => "المحدد" };
        var content = operation.ContentMode switch { 0 => "نص ومستند", 1 => "مستند", _ => "نص" };
        var format = operation.RenderFormat is 2 ? "PDF" : operation.RenderFormat is 1 ? "صورة" : "حسب الإعداد";
        // Each document shows its name, or all-documents when the name is null, or an
        // invalid-selection note. Its enabled state and optional direction follow in parentheses,
        // and entries are joined with an Arabic comma.
        var documents = string.Join("، ", settings.Documents.Select(document => (document.IsValid ? document.Name ?? "كل المستندات" : "اختيار غير صالح؛ يحتاج مراجعة") + " (" + (document.IsEnabled ? "مفعّل" : "معطل") + (document.Direction is null ? string.Empty : "; " + Direction(document.Direction.Value)) + ")"));
        // Only method 0 is local generation; every other method value is described as Belritra with
        // its name, revision and output.
        var templates = string.Join("، ", settings.Templates.Select(template => (template.IsDocumentRule ? "قاعدة مستند: " : "العملية: ") + (template.Method == 0 ? "توليد محلي" : "Belritra — " + (template.Name ?? "غير معيّن") + "، إصدار " + template.Revision + "، " + Output(template.Output))));
        // An empty template list prints a prompt to check the default template instead of leaving
        // the line blank.
        return heading + "\nالمحتوى: " + content + " — الصيغة: " + format + " — إظهار الرصيد: " + (operation.ShowBalance ? "نعم" : "لا") + "\nالوجهات: " + destination + " — الهواتف: " + phones + "\nالمستندات: " + (settings.AllDocuments ? "الكل" : "المحدد فقط") + " — " + documents + "\nالقوالب: " + (templates.Length == 0 ? "لا يوجد تخصيص؛ راجع القالب الافتراضي" : templates);
    }

    private static string Direction(byte direction) => direction switch { 1 => "موجب", 2 => "سالب", _ => "كل الاتجاهات" };
    private static string Output(byte? output) => output switch { 1 => "نص", 2 => "صورة", 3 => "PDF", _ => "غير محدد" };
}
