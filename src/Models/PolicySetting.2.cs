namespace PolicyEditor.Models;

public enum SettingType { Toggle, Dropdown, Number }
/// <summary>
/// NotConfigured is the first member, so it is the default value of this enum.
/// </summary>
public enum SettingState { NotConfigured, Enabled, Disabled }
