/*
 * Label records pair daily entry methods, source documents and directions with display text, and a
 * row record shows one rule's fields as strings.
 */
using Cyrilia.WhatsApp.Application.Messaging;
namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed record DailyEntryMethodChoice(DailyEntryRuleMethod Value,string Label);
public sealed record DailyEntryDocumentChoice(DailyEntrySourceDocumentKey Key,string Label);
public sealed record DailyEntryDirectionChoice(DailyEntryDirection Value,string Label);
/// <summary>
/// Any value other than Any or Positive falls into the last arm and gets its label.
/// </summary>
public sealed record DailyEntryRuleRow(DailyEntryDocumentRule Rule,string Document,string Method,string Template,string Status){public string Direction=>Rule.Direction switch{DailyEntryDirection.Any=>"الكل",DailyEntryDirection.Positive=>"موجب",_=>"سالب"};}
