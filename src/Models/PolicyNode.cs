/*
 * A tree node for the policy browser that holds child nodes, the settings shown for it, and
 * bindable expand and select flags.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PolicyEditor.Models;

public partial class PolicyNode : ObservableObject
{
    public required string Name { get; init; }
    public string? Icon { get; init; }
    public ObservableCollection<PolicyNode> Children { get; } = [];
    public List<PolicySetting> Settings { get; } = [];
    /// <summary>
    /// Recomputed on each read from the live Children count.
    /// </summary>
    public bool IsLeaf => Children.Count == 0;

    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isSelected;
}
