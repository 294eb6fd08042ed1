/*
 * Lets the user view and control the application identity service, edit a local list of AppLocker
 * rules and push that list to AppLocker or clear it. Every service, load, apply and clear
 * operation goes through the one _svc instance. Rule edits only change the in-memory _rules
 * collection until the apply step sends a copy of it to the service. Each button handler writes
 * the service's message to ApplyStatusText. The start and stop handlers then re-query the service
 * status rather than trusting the returned flag.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using PolicyEditor.Models;
using PolicyEditor.Services;

namespace PolicyEditor.Dialogs;

public partial class AppLockerDialog : Window
{
    /// <summary>
    /// Shared by every handler, so all service calls in this window go through one instance.
    /// </summary>
    private readonly AppLockerService _svc = new();
    /// <summary>
    /// Bound as the list view's ItemsSource in the constructor, so adds, removals and index
    /// replacements show up in the list without manual refresh.
    /// </summary>
    private readonly ObservableCollection<AppLockerRule> _rules = [];

    public AppLockerDialog()
    {
        InitializeComponent();
        RulesListView.ItemsSource = _rules;
        RefreshServiceStatus();
    }

    /// <summary>
    /// Re-reads the running state and updates the colored dot, the text and the two service
    /// buttons. Start and Stop are always enabled opposite to each other, so only the action that
    /// changes the current state can be clicked.
    /// </summary>
    private void RefreshServiceStatus()
    {
        bool running = _svc.IsServiceRunning();
        ServiceStatusDot.Fill    = running
            ? new SolidColorBrush(Color.FromRgb(40, 167, 69))
            : new SolidColorBrush(Color.FromRgb(220, 53, 69));
        ServiceStatusText.Text   = running ? "AppIDSvc: 実行中 ✔" : "AppIDSvc: 停止中 — AppLocker を使用するにはサービスを開始してください";
        StartServiceBtn.IsEnabled = !running;
        StopServiceBtn.IsEnabled  = running;
    }

    private void StartServiceBtn_Click(object sender, RoutedEventArgs e)
    {
        // The success flag is ignored; the refresh below shows the state the service reports
        // afterwards.
        var (_, msg) = _svc.EnsureServiceRunning();
        ApplyStatusText.Text = msg;
        RefreshServiceStatus();
    }

    private void StopServiceBtn_Click(object sender, RoutedEventArgs e)
    {
        var (_, msg) = _svc.DisableService();
        ApplyStatusText.Text = msg;
        RefreshServiceStatus();
    }

    private void LoadPolicyBtn_Click(object sender, RoutedEventArgs e)
    {
        var (rules, err) = _svc.GetCurrentRules();
        // The list is cleared even when an error comes back, so a failed load leaves it holding
        // whatever rules were returned.
        _rules.Clear();
        foreach (var r in rules) _rules.Add(r);
        ApplyStatusText.Text = err is null
            ? $"ポリシーを読み込みました ({rules.Count} 件)"
            : "読み込みエラー: " + err;
    }

    private void AddRuleBtn_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new AppLockerRuleEditDialog(null) { Owner = this };
        // Only an accepted dialog with a non-null Result adds a rule; cancelling leaves the list
        // untouched.
        if (dlg.ShowDialog() == true && dlg.Result is { } r)
            _rules.Add(r);
    }

    private void EditRuleBtn_Click(object sender, RoutedEventArgs e)
    {
        if (RulesListView.SelectedItem is not AppLockerRule selected) return;
        // The edit dialog receives the selected rule, and the rule comes back through Result.
        var dlg = new AppLockerRuleEditDialog(selected) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.Result is { } r)
        {
            // The list slot is replaced with the returned object instead of copying fields into
            // the old one. The index check skips the update if the selected rule is no longer in
            // the list.
            int idx = _rules.IndexOf(selected);
            if (idx >= 0) _rules[idx] = r;
        }
    }

    private void DeleteRuleBtn_Click(object sender, RoutedEventArgs e)
    {
        if (RulesListView.SelectedItem is not AppLockerRule selected) return;
        if (MessageBox.Show($"ルール「{selected.Name}」を削除しますか？", "確認",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            _rules.Remove(selected);
    }

    private void RulesListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Edit and Delete depend on a selection, so they are switched on and off together with it.
        EditRuleBtn.IsEnabled   = RulesListView.SelectedItem is not null;
        DeleteRuleBtn.IsEnabled = RulesListView.SelectedItem is not null;
    }

    private void RulesListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Reuses the Edit handler; MouseButtonEventArgs derives from RoutedEventArgs, so it can be
        // passed through.
        if (RulesListView.SelectedItem is not null)
            EditRuleBtn_Click(sender, e);
    }

    private void AddDefaultRulesBtn_Click(object sender, RoutedEventArgs e)
    {
        var defaults = GetDefaultRules();
        // Appends without checking for existing rules. Clicking twice adds three more rules, and
        // each copy gets its own fresh Id.
        foreach (var r in defaults) _rules.Add(r);
        ApplyStatusText.Text = $"既定のルールを {defaults.Count} 件追加しました。";
    }

    /// <summary>
    /// Builds new instances on each call, so the added rules never share objects with earlier ones.
    /// All three are Exe path rules: two for Everyone under the program and Windows folders, and
    /// one "*" rule for Administrators.
    /// </summary>
    private static List<AppLockerRule> GetDefaultRules() =>
    [
        new()
        {
            Name        = "すべてのファイル - Program Files",
            Description = "Program Files 以下の実行ファイルをすべてのユーザーに許可",
            Action      = AppLockerAction.Allow,
            UserOrGroup = "Everyone",
            RuleType    = AppLockerRuleType.Path,
            Collection  = AppLockerCollection.Exe,
            Path        = "%PROGRAMFILES%\\*"
        },
        new()
        {
            Name        = "すべてのファイル - Windows",
            Description = "Windows フォルダ以下の実行ファイルをすべてのユーザーに許可",
            Action      = AppLockerAction.Allow,
            UserOrGroup = "Everyone",
            RuleType    = AppLockerRuleType.Path,
            Collection  = AppLockerCollection.Exe,
            Path        = "%WINDIR%\\*"
        },
        new()
        {
            Name        = "管理者 - すべてのファイル",
            Description = "Administrators グループにはすべての実行を許可",
            Action      = AppLockerAction.Allow,
            UserOrGroup = "Administrators",
            RuleType    = AppLockerRuleType.Path,
            Collection  = AppLockerCollection.Exe,
            Path        = "*"
        },
    ];

    private void ApplyPolicyBtn_Click(object sender, RoutedEventArgs e)
    {
        // The service check runs before the confirmation prompt, so the user is not asked to
        // confirm an apply that would be refused.
        if (!_svc.IsServiceRunning())
        {
            MessageBox.Show("AppIDSvc が実行されていません。先にサービスを開始してください。",
                "サービス停止中", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show(
            "現在のポリシー一覧を AppLocker に適用します。\n\n" +
            "⚠ 適切なルールがない場合、アプリが起動できなくなる可能性があります。\n" +
            "「管理者 - すべてのファイル」ルールが含まれているか確認してください。\n\n" +
            "続行しますか？",
            "AppLocker ポリシー適用", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // ToList passes a snapshot, so later edits in the dialog do not change the list the
        // service received. The message is shown in the status line either way and also in an
        // error box on failure.
        var (ok, msg) = _svc.ApplyRules(_rules.ToList(), true, false, false, false);
        ApplyStatusText.Text = msg;
        if (!ok) MessageBox.Show("ポリシーの適用に失敗しました。\n\n" + msg,
            "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private void ClearPolicyBtn_Click(object sender, RoutedEventArgs e)
    {
        // Clearing goes straight to the service and leaves the local _rules list as it is.
        if (MessageBox.Show("AppLocker のポリシーをすべてクリアします。\nよろしいですか？",
            "確認", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var (_, msg) = _svc.ClearPolicy();
        ApplyStatusText.Text = msg;
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
}
