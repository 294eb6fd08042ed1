/*
 * Backs the main window with a fixed tree of policy categories whose settings each map to one
 * registry value, and mirrors that registry state in the setting objects. Construction reads every
 * setting through RefreshAll. Selecting a node shows that node's settings and raises
 * IsAppLockerSelected for the AppLocker node. The Apply and Reset methods write or delete one
 * value, then update the setting object and the status line without rereading the registry, so a
 * change made elsewhere shows only after the next refresh.
 */
using System.Collections.ObjectModel;
using System.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PolicyEditor.Models;

namespace PolicyEditor.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// This names the AppLocker node in the tree and is also how IsAppLockerSelected recognises it,
    /// so any other node given this name would count too.
    /// </summary>
    private const string AppLockerNodeName = "プログラム制御 (AppLocker)";

    /// <summary>
    /// The tree is built once per instance, so each view model owns its own setting objects and
    /// their states.
    /// </summary>
    public ObservableCollection<PolicyNode> TreeRoots { get; } = BuildTree();

    /// <summary>
    /// The generated SelectedNode setter also raises a change for IsAppLockerSelected, which
    /// derives from it and has no setter of its own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAppLockerSelected))]
    private PolicyNode? _selectedNode;
    /// <summary>
    /// OnSelectedNodeChanged replaces this with the selected node's list.
    /// </summary>
    [ObservableProperty] private List<PolicySetting> _currentSettings = [];
    [ObservableProperty] private PolicySetting? _selectedSetting;
    [ObservableProperty] private string _statusMessage = "";

    /// <summary>
    /// Nodes are compared by name, so a node without settings under another name, such as a root,
    /// reads false.
    /// </summary>
    public bool IsAppLockerSelected => SelectedNode?.Name == AppLockerNodeName;

    /// <summary>
    /// Every setting's state is read from the registry as soon as the view model exists.
    /// </summary>
    public MainViewModel() => RefreshAll();

    /// <summary>
    /// This shows the node's own Settings list, not a copy, so a change to a setting object appears
    /// in both places; no selection gives an empty list.
    /// </summary>
    partial void OnSelectedNodeChanged(PolicyNode? value) => CurrentSettings = value?.Settings ?? [];

    // ── すべての設定をレジストリから読み直す ──
    [RelayCommand]
    private void RefreshAll()
    {
        var settings = AllSettings(TreeRoots).ToList();
        foreach (var s in settings)
        {
            // A missing key gives null here, and so does a missing value, so both read as
            // NotConfigured.
            using var key = Root(s.Hive).OpenSubKey(s.RegistryPath);
            // The value's text form is kept, so a DWORD 0 becomes "0".
            s.CurrentRawValue = key?.GetValue(s.ValueName)?.ToString();
            // A dropdown with any value counts as Enabled, even when that value is 0. A toggle is
            // Disabled only when the text equals DisabledValue's text, so "5" where DisabledValue
            // is 0 reads Enabled.
            s.State = s.CurrentRawValue is null ? SettingState.NotConfigured
                : s.Type == SettingType.Dropdown || s.CurrentRawValue != s.DisabledValue.ToString()
                    ? SettingState.Enabled
                    : SettingState.Disabled;
        }
        // The count covers every setting in the tree, configured or not.
        StatusMessage = $"{settings.Count} 件の設定を読み込みました。";
    }

    /// <summary>
    /// Deleting the value makes the setting read as NotConfigured.
    /// </summary>
    public bool ResetSetting(PolicySetting setting) => Write(setting, null, SettingState.NotConfigured);

    public bool ApplySettingEnabled(PolicySetting setting) =>
        Write(setting, setting.EnabledValue, SettingState.Enabled);

    public bool ApplySettingDisabled(PolicySetting setting) =>
        Write(setting, setting.DisabledValue, SettingState.Disabled);

    /// <summary>
    /// The value is written as given, without checking it against the setting's options, and a
    /// value with no matching option still counts as Enabled.
    /// </summary>
    public bool ApplySettingDropdown(PolicySetting setting, int value) =>
        Write(setting, value, SettingState.Enabled);

    /// <summary>
    /// Writes the value as a REG_DWORD, creating the key where missing; null deletes the value.
    /// A refused write returns false and leaves the setting's state as it was.
    /// </summary>
    private bool Write(PolicySetting setting, int? value, SettingState state)
    {
        // For a reset, a missing key or value is not an error and the call still returns true.
        // Otherwise CreateSubKey makes every missing key on the path, such as AU under
        // WindowsUpdate on the first write.
        try
        {
            if (value is null)
            {
                using var key = Root(setting.Hive).OpenSubKey(setting.RegistryPath, true);
                key?.DeleteValue(setting.ValueName, throwOnMissingValue: false);
            }
            else
            {
                using var key = Root(setting.Hive).CreateSubKey(setting.RegistryPath);
                key.SetValue(setting.ValueName, value.Value, RegistryValueKind.DWord);
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException)
        {
            // Only access-denied errors are caught and reported here; any other exception reaches
            // the caller.
            StatusMessage = $"「{setting.Name}」を変更できませんでした: {e.Message}";
            return false;
        }
        // State and raw value are set from what was written rather than reread, so the raw value
        // is the number's text or null, the same text RefreshAll would read back.
        setting.State = state;
        setting.CurrentRawValue = value?.ToString();
        // The message is built after the state update so the label shows the new state, for
        // example a dropdown's option label for value 3.
        StatusMessage = $"「{setting.Name}」を「{setting.StateLabelWithDropdown}」に設定しました。";
        return true;
    }

    /// <summary>
    /// Any hive other than LocalMachine maps to CurrentUser.
    /// </summary>
    private static RegistryKey Root(HiveType hive) =>
        hive == HiveType.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser;

    /// <summary>
    /// The walk is depth-first: each node's own settings come before those of its children, and the
    /// recursion reaches every level.
    /// </summary>
    private static IEnumerable<PolicySetting> AllSettings(IEnumerable<PolicyNode> nodes) =>
        nodes.SelectMany(n => n.Settings.Concat(AllSettings(n.Children)));

    // ── ポリシー一覧 ──
    private static ObservableCollection<PolicyNode> BuildTree() =>
    [
        new()
        {
            // Categories nest through Children, and only leaf categories here carry Settings.
            // Names need not be unique, since both roots have a "システム" category.
            Name = "コンピューターの構成",
            Children =
            {
                new()
                {
                    Name = "Windows Update",
                    Settings =
                    {
                        new()
                        {
                            // Entries without a Type or values take the model's defaults; the
                            // tests show WU_NoAutoUpdate writing 1 when enabled and 0 when
                            // disabled.
                            Id             = "WU_NoAutoUpdate",
                            Name           = "自動更新を無効にする",
                            Description    = "有効にすると、Windows Update による更新プログラムの自動ダウンロードとインストールを行いません。",
                            Hive           = HiveType.LocalMachine,
                            RegistryPath   = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
                            ValueName      = "NoAutoUpdate"
                        },
                        new()
                        {
                            Id             = "WU_AUOptions",
                            Name           = "自動更新を構成する",
                            Description    = "更新プログラムをダウンロードしてインストールする方法を選択します。",
                            Type           = SettingType.Dropdown,
                            Hive           = HiveType.LocalMachine,
                            RegistryPath   = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
                            ValueName      = "AUOptions",
                            Options =
                            [
                                new() { Label = "ダウンロードとインストールを通知", Value = 2 },
                                new() { Label = "自動ダウンロードしインストールを通知", Value = 3 },
                                new() { Label = "自動ダウンロードしインストールをスケジュール", Value = 4 },
                                new() { Label = "ローカルの管理者が設定を選択できるようにする", Value = 5 }
                            ]
                        },
                        new()
                        {
                            Id             = "WU_NoAutoRebootWithLoggedOnUsers",
                            Name           = "ログオンしているユーザーがいる場合は自動的に再起動しない",
                            Description    = "有効にすると、更新プログラムのインストール後もユーザーがサインインしている間は自動的に再起動しません。",
                            Hive           = HiveType.LocalMachine,
                            RegistryPath   = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
                            ValueName      = "NoAutoRebootWithLoggedOnUsers"
                        }
                    }
                },
                new()
                {
                    Name = "データの収集とプレビュー ビルド",
                    Settings =
                    {
                        new()
                        {
                            // Option values need not be consecutive; the number written is the
                            // option's Value, such as 3 for the third entry.
                            Id             = "DC_AllowTelemetry",
                            Name           = "診断データを許可する",
                            Description    = "Microsoft に送信される診断データの量を選択します。",
                            Type           = SettingType.Dropdown,
                            Hive           = HiveType.LocalMachine,
                            RegistryPath   = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                            ValueName      = "AllowTelemetry",
                            Options =
                            [
                                new() { Label = "診断データをオフにする", Value = 0 },
                                new() { Label = "必須の診断データを送信する", Value = 1 },
                                new() { Label = "オプションの診断データを送信する", Value = 3 }
                            ]
                        }
                    }
                },
                new()
                {
                    Name = "システム",
                    Settings =
                    {
                        new()
                        {
                            Id             = "DG_EnableVirtualizationBasedSecurity",
                            Name           = "仮想化ベースのセキュリティを有効にする",
                            Description    = "仮想化ベースのセキュリティ (VBS) を有効にします。",
                            Hive           = HiveType.LocalMachine,
                            RegistryPath   = @"SOFTWARE\Policies\Microsoft\Windows\DeviceGuard",
                            ValueName      = "EnableVirtualizationBasedSecurity",
                            RequiresReboot = true
                        },
                        new()
                        {
                            Id             = "OD_DisableFileSyncNGSC",
                            Name           = "OneDrive をファイル記憶域として使用できないようにする",
                            Description    = "有効にすると、OneDrive アプリを使用したファイルの同期ができなくなります。",
                            Hive           = HiveType.LocalMachine,
                            RegistryPath   = @"SOFTWARE\Policies\Microsoft\Windows\OneDrive",
                            ValueName      = "DisableFileSyncNGSC"
                        }
                    }
                },
                new()
                {
                    Name = "Windows の設定",
                    Children = { new() { Name = AppLockerNodeName } }
                }
            }
        },
        new()
        {
            Name = "ユーザーの構成",
            Children =
            {
                new()
                {
                    Name = "システム",
                    Settings =
                    {
                        new()
                        {
                            // CurrentUser settings are written under the hive of the account
                            // running the program.
                            Id             = "SYS_DisableCMD",
                            Name           = "コマンド プロンプトへのアクセス禁止",
                            Description    = "コマンド プロンプト (cmd.exe) の実行を禁止します。スクリプトの処理も無効にするかを選択します。",
                            Type           = SettingType.Dropdown,
                            Hive           = HiveType.CurrentUser,
                            RegistryPath   = @"Software\Policies\Microsoft\Windows\System",
                            ValueName      = "DisableCMD",
                            Options =
                            [
                                new() { Label = "スクリプトの処理も無効にする", Value = 1 },
                                new() { Label = "スクリプトの処理は許可する", Value = 2 }
                            ]
                        },
                        new()
                        {
                            Id             = "SYS_DisableRegistryTools",
                            Name           = "レジストリ編集ツールへのアクセスを禁止する",
                            Description    = "有効にすると、レジストリ エディター (regedit.exe) を起動できなくなります。",
                            Hive           = HiveType.CurrentUser,
                            RegistryPath   = @"Software\Microsoft\Windows\CurrentVersion\Policies\System",
                            ValueName      = "DisableRegistryTools"
                        }
                    }
                },
                new()
                {
                    Name = "スタート メニューとタスク バー",
                    Settings =
                    {
                        new()
                        {
                            // Some entries live under
                            // Software\Microsoft\Windows\CurrentVersion\Policies rather than
                            // Software\Policies, and each path is used exactly as given.
                            Id             = "EX_NoRun",
                            Name           = "[ファイル名を指定して実行] をスタート メニューから削除する",
                            Description    = "有効にすると、[ファイル名を指定して実行] を使用できなくなります。",
                            Hive           = HiveType.CurrentUser,
                            RegistryPath   = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                            ValueName      = "NoRun"
                        },
                        new()
                        {
                            Id             = "PN_NoToastApplicationNotification",
                            Name           = "トースト通知をオフにする",
                            Description    = "有効にすると、アプリからのトースト通知が表示されなくなります。",
                            Hive           = HiveType.CurrentUser,
                            RegistryPath   = @"Software\Policies\Microsoft\Windows\CurrentVersion\PushNotifications",
                            ValueName      = "NoToastApplicationNotification"
                        }
                    }
                },
                new()
                {
                    Name = "Windows Copilot",
                    Settings =
                    {
                        new()
                        {
                            Id             = "WC_TurnOffWindowsCopilot",
                            Name           = "Windows Copilot をオフにする",
                            Description    = "有効にすると、Windows Copilot を使用できなくなります。",
                            Hive           = HiveType.CurrentUser,
                            RegistryPath   = @"Software\Policies\Microsoft\Windows\WindowsCopilot",
                            ValueName      = "TurnOffWindowsCopilot"
                        }
                    }
                }
            }
        }
    ];
}
