/*
 * Builds rows for groups reported by the provider, each linked to its local GroupRowEditor when
 * one exists. When live data is not used, FromCache builds a row from the local configuration
 * alone; it is marked as saved data and its receive status shows as unknown. ApplyDetails updates
 * the participant count once group details arrive, and AttachConfiguration links a configuration
 * later and notifies the labels that depend on it. Participant rows and the two option records
 * supply display text for member lists and selection lists.
 */
using System.ComponentModel;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Groups;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Services;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class ProviderGroupRow : INotifyPropertyChanged
{
    private int _participantCount;
    private GroupRowEditor? _configuration;

    public ProviderGroupRow(ProviderGroup group, GroupRowEditor? configuration, bool isCached = false)
    {
        Id = group.Id;
        Name = group.Name;
        // A cached row never reports a receive status, so ReceiveLabel shows the unknown text even
        // though FromCache passes true.
        CanReceive = isCached ? null : group.CanReceive;
        IsReadOnly = group.IsReadOnly;
        IsLocked = group.IsLocked;
        IsAnnounce = group.IsAnnounce;
        _participantCount = group.ParticipantCount;
        _configuration = configuration;
        IsCached = isCached;
    }

    public string Id { get; }
    public string Name { get; }
    public bool? CanReceive { get; }
    public bool? IsReadOnly { get; }
    public bool? IsLocked { get; }
    public bool? IsAnnounce { get; }
    public bool IsCached { get; }

    public int ParticipantCount
    {
        get => _participantCount;
        private set
        {
            _participantCount = value;
            OnPropertyChanged();
        }
    }

    public bool IsConfigured => _configuration is not null;
    public GroupRowEditor? LocalConfiguration => _configuration;

    public string ReceiveLabel => CanReceive switch
    {
        true => "متاحة للإرسال",
        false => "للقراءة فقط",
        _ => ReplacementText.GroupUnknownLocal
    };

    public string ConfigurationLabel => IsConfigured
        ? ReplacementText.GroupConfigured
        : ReplacementText.GroupNotConfigured;

    public string TypeLabel => IsAnnounce == true ? "إعلانات" : "مجموعة";
    public string SourceLabel => IsCached ? ReplacementText.GroupSavedSource : ReplacementText.GroupLiveSource;

    /// <summary>
    /// Fills the provider-side flags with null and the participant count with 0, since only the
    /// local id and name are known.
    /// </summary>
    public static ProviderGroupRow FromCache(GroupRowEditor group) => new(
        new ProviderGroup(group.ProviderGroupId, group.GroupName, true, null, null, null, 0), group, isCached: true);

    /// <summary>
    /// Only the participant count is taken from the details; name and flags keep their first
    /// values.
    /// </summary>
    public void ApplyDetails(ProviderGroup group) => ParticipantCount = group.ParticipantCount;

    public void AttachConfiguration(GroupRowEditor configuration)
    {
        _configuration = configuration;
        // IsConfigured, LocalConfiguration and ConfigurationLabel all depend on the configuration
        // field, so each is notified separately.
        OnPropertyChanged(nameof(IsConfigured));
        OnPropertyChanged(nameof(LocalConfiguration));
        OnPropertyChanged(nameof(ConfigurationLabel));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class ProviderGroupParticipantRow
{
    public ProviderGroupParticipantRow(ProviderGroupParticipant participant)
    {
        Id = participant.Id;
        // With no phone number supplied, the phone is taken from the id.
        PhoneNumber = participant.PhoneNumber ?? ParticipantPhone(participant.Id);
        DisplayName = string.IsNullOrWhiteSpace(participant.DisplayName)
            ? "—"
            : participant.DisplayName!;
        // Super-admin takes precedence over admin; an unknown admin flag counts as an ordinary
        // member.
        RoleLabel = participant.IsSuperAdmin
            ? "المالك"
            : participant.IsAdmin == true
                ? "مشرف"
                : "عضو";
    }

    public string Id { get; }
    public string PhoneNumber { get; }
    public string DisplayName { get; }
    public string RoleLabel { get; }

    private static string ParticipantPhone(string id)
    {
        int separator = id.IndexOf('@');
        // The part before '@' is used, for example "12345@host" gives "12345"; an id with no '@',
        // or starting with it, is returned whole.
        return separator > 0 ? id[..separator] : id;
    }
}

public sealed record GroupPolicyOption(byte Value, string Label);
public sealed record ProviderGroupFilterOption(string Key, string Label);
