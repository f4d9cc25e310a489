/*
 * Pairs an optional producer kind with its display label.
 */
using Cyrilia.WhatsApp.Application.Messaging;
namespace Cyrilia.WhatsApp.Desktop.Presentation.Templates;
public sealed record TemplateScopeChoice(TemplateProducerKind? Kind, string Label);
