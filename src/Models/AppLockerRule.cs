/*
 * Defines one AppLocker rule as a change-notifying object for binding in the rule list and edit
 * dialog, plus the enums for its action, rule type and file collection. Path and publisher rules
 * use separate field groups, and the label properties turn the enums into display text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PolicyEditor.Models;

public enum AppLockerAction { Allow, Deny }

public enum AppLockerRuleType { Path, Hash, Publisher }

public enum AppLockerCollection { Exe, Msi, Script, Appx }

public partial class AppLockerRule : ObservableObject
{
    /// <summary>
    /// Generated per instance as an uppercase hyphenated GUID, so each new rule has a distinct Id
    /// unless an initializer sets one.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("D").ToUpperInvariant();
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private AppLockerAction _action = AppLockerAction.Allow;
    [ObservableProperty] private string _userOrGroup = "Everyone";
    [ObservableProperty] private AppLockerRuleType _ruleType = AppLockerRuleType.Path;
    [ObservableProperty] private AppLockerCollection _collection = AppLockerCollection.Exe;

    // Path rule
    [ObservableProperty] private string _path = "";

    // Publisher rule
    [ObservableProperty] private string _publisherName = "";
    [ObservableProperty] private string _productName = "";
    [ObservableProperty] private string _binaryName = "";
    /// <summary>
    /// Defaults to the wildcard, so a publisher rule matches any version unless narrowed.
    /// </summary>
    [ObservableProperty] private string _version = "*";

    public string ActionLabel => Action == AppLockerAction.Allow ? "許可" : "拒否";
    /// <summary>
    /// An enum value outside the four named cases falls back to its ToString, so a cast value of 9
    /// would display as "9".
    /// </summary>
    public string CollectionLabel => Collection switch
    {
        AppLockerCollection.Exe    => "実行可能ファイル",
        AppLockerCollection.Msi    => "Windowsインストーラー",
        AppLockerCollection.Script => "スクリプト",
        AppLockerCollection.Appx   => "パッケージアプリ",
        _ => Collection.ToString()
    };
}
