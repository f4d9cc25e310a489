/*
 * Read-only view of one provider template revision. It takes two identity labels from the message
 * template snapshot and shows the revision's raw variables schema JSON and content manifest JSON.
 */
using System.Text.Json;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class ProviderTemplateReviewView : UserControl
    {
        public ProviderTemplateReviewView(MessageTemplateSnapshot snapshot, ProviderTemplateRevision revision)
        {
            Identity = MessageIdentityLabels.Template(snapshot);
            Reference = MessageIdentityLabels.TemplateReference(snapshot);
            Schema = revision.VariablesSchemaJson;
            Manifest = revision.ContentManifestJson;
            InitializeComponent();
            // The properties are get-only and raise no change notification, so they are assigned
            // before the control binds to itself here.
            DataContext = this;
        }
        public string Identity { get; }
        public string Reference { get; }
        public string Schema { get; }
        public string Manifest { get; }
    }
