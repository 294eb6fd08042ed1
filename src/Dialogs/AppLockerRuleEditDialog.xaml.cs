/*
 * Lets the user create or edit an AppLocker rule in a modal window and hands back a new rule
 * object through Result when OK succeeds. The constructor copies an existing rule into the fields,
 * selecting combo items whose string Tag equals the enum member name. OkBtn_Click checks the name,
 * maps the selected tags back to enum values and closes the window. Result stays null on cancel,
 * and the passed-in rule is never modified.
 */
using System.Windows;
using System.Windows.Controls;
using PolicyEditor.Models;

namespace PolicyEditor.Dialogs;

public partial class AppLockerRuleEditDialog : Window
{
    public AppLockerRule? Result { get; private set; }
    /// <summary>
    /// Read only in OkBtn_Click, to carry the existing Version into the new rule.
    /// </summary>
    private readonly AppLockerRule? _original;

    /// <summary>
    /// Passing null opens an empty dialog for a new rule, and the combos keep their initial
    /// selection.
    /// </summary>
    public AppLockerRuleEditDialog(AppLockerRule? rule)
    {
        InitializeComponent();
        _original = rule;

        if (rule is not null)
        {
            NameBox.Text        = rule.Name;
            DescriptionBox.Text = rule.Description;

            // The cast needs every item's Tag to be a string that spells the enum member exactly;
            // if no tag matches, the selection is left as it was.
            foreach (ComboBoxItem item in ActionCombo.Items)
                if ((string)item.Tag! == rule.Action.ToString()) { item.IsSelected = true; break; }

            foreach (ComboBoxItem item in CollectionCombo.Items)
                if ((string)item.Tag! == rule.Collection.ToString()) { item.IsSelected = true; break; }

            foreach (ComboBoxItem item in RuleTypeCombo.Items)
                if ((string)item.Tag! == rule.RuleType.ToString()) { item.IsSelected = true; break; }

            UserCombo.Text      = rule.UserOrGroup;
            PathBox.Text        = rule.Path;
            PublisherBox.Text   = rule.PublisherName;
            ProductBox.Text     = rule.ProductName;
            BinaryBox.Text      = rule.BinaryName;
        }
    }

    private void RuleTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early while the named panels are still unassigned, as they are while
        // InitializeComponent is loading the XAML.
        if (PathPanel is null || PublisherPanel is null) return;
        // Any other tag, or no selection, collapses both panels; for example, tag "Publisher"
        // shows only PublisherPanel.
        var tag = (RuleTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        PathPanel.Visibility      = tag == "Path"      ? Visibility.Visible : Visibility.Collapsed;
        PublisherPanel.Visibility = tag == "Publisher" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BrowseBtn_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "実行ファイルを選択",
            Filter = "実行ファイル (*.exe;*.com;*.msi;*.ps1;*.bat;*.cmd;*.appx)" +
                     "|*.exe;*.com;*.msi;*.ps1;*.bat;*.cmd;*.appx|すべてのファイル (*.*)|*.*"
        };
        // ShowDialog returns a nullable bool, so PathBox is replaced only when the user confirms a
        // file.
        if (dlg.ShowDialog() == true)
            PathBox.Text = dlg.FileName;
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        // Name is the only required field, and whitespace counts as empty; returning keeps the
        // dialog open for correction.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show("名前を入力してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Any tag other than "Deny", including no selection, gives Allow.
        var action = (ActionCombo.SelectedItem as ComboBoxItem)?.Tag as string == "Deny"
            ? AppLockerAction.Deny : AppLockerAction.Allow;

        // An unknown or missing tag falls back to Exe.
        var collection = ((CollectionCombo.SelectedItem as ComboBoxItem)?.Tag as string) switch
        {
            "Msi"    => AppLockerCollection.Msi,
            "Script" => AppLockerCollection.Script,
            "Appx"   => AppLockerCollection.Appx,
            _        => AppLockerCollection.Exe
        };

        // Anything but "Publisher" gives a Path rule.
        var ruleType = (RuleTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string == "Publisher"
            ? AppLockerRuleType.Publisher : AppLockerRuleType.Path;

        // Path and publisher fields are both kept whatever the rule type, so switching type in the
        // dialog does not lose the hidden values. The dialog has no version field, so an edited
        // rule keeps its Version.
        Result = new AppLockerRule
        {
            Name          = NameBox.Text.Trim(),
            Description   = DescriptionBox.Text.Trim(),
            Action        = action,
            Collection    = collection,
            RuleType      = ruleType,
            UserOrGroup   = UserCombo.Text.Trim(),
            Path          = PathBox.Text.Trim(),
            PublisherName = PublisherBox.Text.Trim(),
            ProductName   = ProductBox.Text.Trim(),
            BinaryName    = BinaryBox.Text.Trim(),
            Version       = _original?.Version ?? "*"
        };

        // Result is set first so that it is ready when ShowDialog returns true to the caller.
        DialogResult = true;
    }

    /// <summary>
    /// Result stays null, so callers must not use it after a cancel.
    /// </summary>
    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
