/*
 * Checks MainViewModel against the in-memory registry: reading state at construction, node
 * selection and its notifications, writing, deleting and rereading values, and the label
 * StateLabelWithDropdown gives. The constructor deletes both hives' Software trees, so each test
 * starts with nothing configured.
 */
using Microsoft.Win32;
using PolicyEditor.Models;
using PolicyEditor.ViewModels;
using Xunit;

// The registry and service stand-ins are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PolicyEditor.Tests;

public class MainViewModelTests
{
    private const string AuPath = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";

    public MainViewModelTests()
    {
        Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree("Software", throwOnMissingSubKey: false);
    }

    /// <summary>
    /// Flattens the tree depth-first, each node before its descendants, so a search reaches every
    /// category.
    /// </summary>
    private static IEnumerable<PolicyNode> Nodes(IEnumerable<PolicyNode> nodes) =>
        nodes.SelectMany(n => Nodes(n.Children).Prepend(n));

    /// <summary>
    /// Single throws if the Id is missing or appears twice, so a mistyped Id fails the test.
    /// </summary>
    private static PolicySetting Setting(MainViewModel vm, string id) =>
        Nodes(vm.TreeRoots).SelectMany(n => n.Settings).Single(s => s.Id == id);

    [Fact]
    public void Start_ReadsEachSettingsStateFromTheRegistry()
    {
        // Values are written before construction because the view model reads the registry only
        // when it is built or refreshed.
        using (var key = Registry.LocalMachine.CreateSubKey(AuPath))
            key.SetValue("NoAutoUpdate", 0, RegistryValueKind.DWord);
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection"))
            key.SetValue("AllowTelemetry", 0, RegistryValueKind.DWord);
        using (var sys = Registry.CurrentUser.CreateSubKey(@"Software\Policies\Microsoft\Windows\System"))
            sys.SetValue("DisableCMD", 2, RegistryValueKind.DWord);
        using (var ex = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer"))
            ex.SetValue("NoRun", 1, RegistryValueKind.DWord);

        var vm = new MainViewModel();

        // 0 equals this toggle's disabled value, so it reads Disabled.
        Assert.Equal(SettingState.Disabled, Setting(vm, "WU_NoAutoUpdate").State);
        Assert.Equal(SettingState.Enabled, Setting(vm, "EX_NoRun").State);
        var telemetry = Setting(vm, "DC_AllowTelemetry");
        // The same 0 on a dropdown reads Enabled, since any dropdown value counts as enabled.
        Assert.Equal((SettingState.Enabled, "0"), (telemetry.State, telemetry.CurrentRawValue));
        // The stored 2 shows as the label of the option whose Value is 2.
        Assert.Equal("スクリプトの処理は許可する", Setting(vm, "SYS_DisableCMD").StateLabelWithDropdown);
        var missing = Setting(vm, "WU_AUOptions");
        Assert.Equal((SettingState.NotConfigured, null), (missing.State, missing.CurrentRawValue));
        // The status message's count must match the sum of settings over every node.
        Assert.Contains(Nodes(vm.TreeRoots).Sum(n => n.Settings.Count).ToString(), vm.StatusMessage);
    }

    [Fact]
    public void SelectingANode_ListsItsSettings_AndFlagsTheAppLockerNode()
    {
        var vm = new MainViewModel();
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // In this order the first node with settings is a category, since the roots hold none.
        var category = Nodes(vm.TreeRoots).First(n => n.Settings.Count > 0);
        var appLocker = Nodes(vm.TreeRoots).Single(n => n.Name == "プログラム制御 (AppLocker)");

        vm.SelectedNode = category;
        // This must be the node's own list, not a copy.
        Assert.Same(category.Settings, vm.CurrentSettings);
        Assert.False(vm.IsAppLockerSelected);

        vm.SelectedNode = appLocker;
        // The AppLocker node carries no settings of its own.
        Assert.Empty(vm.CurrentSettings);
        Assert.True(vm.IsAppLockerSelected);
        // Both notifications must fire: IsAppLockerSelected through NotifyPropertyChangedFor,
        // CurrentSettings through its setter.
        Assert.Contains(nameof(MainViewModel.IsAppLockerSelected), changed);
        Assert.Contains(nameof(MainViewModel.CurrentSettings), changed);
    }

    [Fact]
    public void EnableDisableAndDropdown_WriteDwordValues_CreatingTheKey()
    {
        var vm = new MainViewModel();
        var toggle = Setting(vm, "WU_NoAutoUpdate");
        var dropdown = Setting(vm, "WU_AUOptions");

        // The AU key does not exist yet, so this write must create it.
        Assert.True(vm.ApplySettingEnabled(toggle));
        Assert.Equal(1, Registry.LocalMachine.OpenSubKey(AuPath)!.GetValue("NoAutoUpdate"));
        Assert.Equal(SettingState.Enabled, toggle.State);

        Assert.True(vm.ApplySettingDisabled(toggle));
        Assert.Equal(0, Registry.LocalMachine.OpenSubKey(AuPath)!.GetValue("NoAutoUpdate"));
        // The raw value is updated from the written number, without a reread.
        Assert.Equal((SettingState.Disabled, "0"), (toggle.State, toggle.CurrentRawValue));

        Assert.True(vm.ApplySettingDropdown(dropdown, 3));
        Assert.Equal(3, Registry.LocalMachine.OpenSubKey(AuPath)!.GetValue("AUOptions"));
        // 3 selects the second option's label.
        Assert.Equal("自動ダウンロードしインストールを通知", dropdown.StateLabelWithDropdown);
        Assert.Contains(dropdown.Name, vm.StatusMessage);
    }

    [Fact]
    public void Reset_DeletesTheValue_AndAMissingValueIsNoError()
    {
        var vm = new MainViewModel();
        var setting = Setting(vm, "SYS_DisableRegistryTools");
        vm.ApplySettingEnabled(setting);

        Assert.True(vm.ResetSetting(setting));
        // The key remains after the reset; only the value is gone.
        Assert.Null(Registry.CurrentUser.OpenSubKey(setting.RegistryPath)!.GetValue(setting.ValueName));
        Assert.Equal((SettingState.NotConfigured, null), (setting.State, setting.CurrentRawValue));
        // Resetting a value that is already missing still succeeds.
        Assert.True(vm.ResetSetting(setting));
        // This setting's key was never created, so the delete finds no key and still succeeds.
        Assert.True(vm.ResetSetting(Setting(vm, "OD_DisableFileSyncNGSC")));
    }

    [Fact]
    public void Refresh_PicksUpAValueChangedInTheRegistry()
    {
        var vm = new MainViewModel();
        var setting = Setting(vm, "DC_AllowTelemetry");
        // The value is written outside the view model, so nothing changes until the refresh
        // command runs.
        using (var key = Registry.LocalMachine.CreateSubKey(setting.RegistryPath))
            key.SetValue(setting.ValueName, 1, RegistryValueKind.DWord);

        vm.RefreshAllCommand.Execute(null);

        Assert.Equal("必須の診断データを送信する", setting.StateLabelWithDropdown);
    }

    [Fact]
    public void StateLabelWithDropdown_FallsBackToStateLabel()
    {
        // Both options share Value 1, so the label comes from the first match.
        PolicySetting Dropdown(string? raw) => new()
        {
            Id = "x", Name = "x", RegistryPath = "x", ValueName = "x", Type = SettingType.Dropdown,
            State = SettingState.Enabled, CurrentRawValue = raw,
            Options = [new() { Label = "A", Value = 1 }, new() { Label = "B", Value = 1 }]
        };

        Assert.Equal("A", Dropdown("1").StateLabelWithDropdown);
        // No raw value, a non-numeric one and one matching no option all fall back to the state
        // label.
        Assert.Equal("有効", Dropdown(null).StateLabelWithDropdown);
        Assert.Equal("有効", Dropdown("abc").StateLabelWithDropdown);
        Assert.Equal("有効", Dropdown("7").StateLabelWithDropdown);
        var toggle = new PolicySetting
        {
            Id = "y", Name = "y", RegistryPath = "y", ValueName = "y",
            State = SettingState.Disabled, CurrentRawValue = "1"
        };
        // For a toggle the label follows State, not the raw "1".
        Assert.Equal("無効", toggle.StateLabelWithDropdown);
    }
}
