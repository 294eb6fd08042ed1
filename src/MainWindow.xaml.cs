/*
 * Code-behind for the main window. It sets a view model as DataContext, sends tree and list
 * selections to the description pane, and opens the edit and program-control dialogs. After the
 * view model changes a setting (reset, accepted dialog or refresh), Items.Refresh makes the list
 * re-read its rows so they show the new values. F5 calls the same refresh handler through a
 * command that is always enabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PolicyEditor.Dialogs;
using PolicyEditor.Models;

namespace PolicyEditor;

public partial class MainWindow : Window
{
    /// <summary>
    /// The cast fails if DataContext holds any type other than MainViewModel, so handlers depend on
    /// the constructor having set it.
    /// </summary>
    private ViewModels.MainViewModel Vm => (ViewModels.MainViewModel)DataContext;

    public MainWindow()
    {
        InitializeComponent();
        // DataContext must be set before any handler reads Vm.
        DataContext = new ViewModels.MainViewModel();
        // F5 = 更新
        InputBindings.Add(new KeyBinding(
            new SimpleCommand(() => Refresh_Click(this, new RoutedEventArgs())),
            Key.F5, ModifierKeys.None));
    }

    // ── ツリー選択 → 説明欄更新 ──
    private void PolicyTree_SelectedItemChanged(object sender,
        RoutedPropertyChangedEventArgs<object> e)
    {
        // Skips values that are not a PolicyNode, such as null when the selection is cleared.
        if (e.NewValue is not PolicyNode node) return;
        Vm.SelectedNode       = node;
        CategoryPathText.Text = node.Name;
        // No setting is chosen yet under the new node, so the pane falls back to its placeholder
        // text.
        DescriptionPanel.Text = "設定を選択すると説明が表示されます。";
        DescHeaderText.Text   = "説明";
    }

    // ── リストをダブルクリックで編集ダイアログ ──
    private void SettingsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SettingsListView.SelectedItem is PolicySetting ps)
            OpenSettingDialog(ps);
    }

    // ── ボタン: ✏ 編集 ──
    private void EditSetting_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedSetting is not null)
            OpenSettingDialog(Vm.SelectedSetting);
    }

    // ── ボタン: ↺ リセット ──
    private void ResetSetting_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedSetting is null) return;
        Vm.ResetSetting(Vm.SelectedSetting);
        // The setting is changed in place, so the list re-reads its rows to show the reset value.
        SettingsListView.Items.Refresh();
    }

    // ── 編集ダイアログ起動 ──
    private void OpenSettingDialog(PolicySetting setting)
    {
        var dlg = new PolicySettingDialog(setting, Vm) { Owner = this };
        // ShowDialog returns a nullable bool, and only true (accepted) refreshes the list;
        // cancelling or closing leaves it unchanged.
        if (dlg.ShowDialog() == true)
            SettingsListView.Items.Refresh();
    }

    // ── リスト選択変更 → 説明欄更新 ──
    private void SettingsListView_SelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        if (SettingsListView.SelectedItem is PolicySetting ps)
        {
            DescHeaderText.Text   = ps.Name;
            DescriptionPanel.Text = ps.Description;
        }
    }

    // ── ボタン: プログラム制御 ──
    private void OpenAppLocker_Click(object sender, RoutedEventArgs e)
    {
        new AppLockerDialog { Owner = this }.ShowDialog();
    }

    // ── ボタン / メニュー: 更新 ──
    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        Vm.RefreshAllCommand.Execute(null);
        SettingsListView.Items.Refresh();
    }

    // ── メニュー: 終了 ──
    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    // ── メニュー: バージョン情報 ──
    private void About_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "Windows 11 Home ローカル ポリシー エディター\n\n" +
            "バージョン 1.0.0\n\n" +
            "gpedit.msc が使用できない Windows 11 Home 向けに、\n" +
            "レジストリ経由でグループポリシー相当の設定を\n" +
            "GUI から変更できるツールです。\n\n" +
            "AppLocker は Application Identity サービス (AppIDSvc) を\n" +
            "利用して Windows 11 Home でも動作します。\n\n" +
            "⚠ 設定変更には管理者権限が必要です。",
            "このツールについて",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    protected override void OnContentRendered(EventArgs e)
    {
        // OnContentRendered fires after the first render, so selection changes before that point
        // do not update the description pane.
        base.OnContentRendered(e);
        // SelectionChanged の登録
        SettingsListView.SelectionChanged += SettingsListView_SelectionChanged;
    }
}

// ── 汎用コマンド ──
public class SimpleCommand : ICommand
{
    private readonly Action _execute;
    public SimpleCommand(Action execute) => _execute = execute;
    /// <summary>
    /// Always executable, so CanExecuteChanged has empty accessors and never notifies subscribers.
    /// </summary>
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _execute();
    public event EventHandler? CanExecuteChanged { add { } remove { } }
}
