/*
 * Observable badge with a label and a kind. The toolkit generates Label and Kind properties that
 * raise change notifications, and the constructor sets them through those properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MineLix.Models;

public partial class StatusBadgeItem : ObservableObject
{
    [ObservableProperty]
    private string _label = string.Empty;

    [ObservableProperty]
    private StatusBadgeKind _kind;

    public StatusBadgeItem(string label, StatusBadgeKind kind)
    {
        Label = label;
        Kind = kind;
    }
}
