using System.ComponentModel;
using Cyrilia.WhatsApp.Application.Formatting;

namespace Cyrilia.WhatsApp.Desktop.Services;

/// <summary>
/// The money format options shared by every screen; a change notifies the views that format money.
/// </summary>
public sealed class MoneyDisplaySettings : INotifyPropertyChanged
{
    private MoneyFormatOptions _options = MoneyFormatOptions.Default;

    public static MoneyDisplaySettings Current { get; } = new();

    public MoneyFormatOptions Options
    {
        get => _options;
        set
        {
            _options = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Options)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
