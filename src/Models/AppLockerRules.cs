namespace PolicyEditor.Models;

public enum AppLockerAction    { Allow, Deny }
public enum AppLockerCollection { Exe, Msi, Script, Appx }
/// <summary>
/// Hash exists here, but the edit dialog offers only Path and Publisher.
/// </summary>
public enum AppLockerRuleType  { Path, Hash, Publisher }
