/*
 * Describes one registry-backed policy setting, including its display text, its registry location,
 * the values that mean enabled or disabled, and its dropdown choices. The state and the raw value
 * are mutable, while everything else is fixed at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PolicyEditor.Models;

public enum SettingType { Toggle, Dropdown, Number }
public enum SettingState { NotConfigured, Enabled, Disabled }

public class PolicySetting
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    public string SupportedOn { get; init; } = "Windows 11";
    public SettingType Type { get; init; }

    // Registry binding
    public HiveType Hive { get; init; }
    public required string RegistryPath { get; init; }
    public required string ValueName { get; init; }
    /// <summary>
    /// Enabled writes 1 and Disabled writes 0 unless an initializer overrides them.
    /// </summary>
    public int EnabledValue { get; init; } = 1;
    public int DisabledValue { get; init; }
    public bool RequiresReboot { get; init; }

    // Dropdown options
    public List<DropdownOption> Options { get; init; } = [];

    public SettingState State { get; set; }
    public string? CurrentRawValue { get; set; }

    public string StateLabel => State switch
    {
        SettingState.Enabled    => "有効",
        SettingState.Disabled   => "無効",
        _                       => "未構成"
    };

    /// <summary>
    /// For dropdown settings, shows the label of the option whose Value equals the parsed raw
    /// value. For example, raw "2" with an option of Value 2 labelled "High" gives "High". A
    /// non-dropdown type, a null or non-numeric raw value, or no matching option falls back to
    /// StateLabel.
    /// </summary>
    public string StateLabelWithDropdown
    {
        get
        {
            if (Type != SettingType.Dropdown || CurrentRawValue is null)
                return StateLabel;
            if (!int.TryParse(CurrentRawValue, out int val))
                return StateLabel;
            // FirstOrDefault picks the earliest option if two share a Value.
            return Options.FirstOrDefault(o => o.Value == val)?.Label ?? StateLabel;
        }
    }
}

public class DropdownOption
{
    public required string Label { get; init; }
    public int Value { get; init; }
    public string? Description { get; init; }
}
