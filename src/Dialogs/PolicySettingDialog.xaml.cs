/*
 * Edits one policy setting's state (not configured, enabled or disabled) and, for dropdown
 * settings, the chosen option, writing the change through MainViewModel instead of returning a
 * value. The constructor shows the setting's details and checks the radio that matches its current
 * state. The radio handlers enable the option panel only while Enabled is checked. ApplyChanges
 * picks the view-model call from the checked radio; Apply keeps the window open, and OK closes it
 * only when the change succeeds.
 */
using System.Windows;
using PolicyEditor.Models;
using PolicyEditor.ViewModels;

namespace PolicyEditor.Dialogs;

public partial class PolicySettingDialog : Window
{
    /// <summary>
    /// Passed to the view model on every apply; the dialog never changes it directly.
    /// </summary>
    private readonly PolicySetting _setting;
    private readonly MainViewModel _vm;

    public PolicySettingDialog(PolicySetting setting, MainViewModel vm)
    {
        InitializeComponent();
        _setting = setting;
        _vm = vm;

        TitleText.Text = setting.Name;
        SupportedOnText.Text = $"サポート: {setting.SupportedOn}";
        DescriptionText.Text = setting.Description;
        RebootWarning.Visibility = setting.RequiresReboot
            ? Visibility.Visible : Visibility.Collapsed;

        if (setting.Type == SettingType.Dropdown)
        {
            DropdownPanel.Visibility = Visibility.Visible;
            OptionCombo.ItemsSource = setting.Options;
        }
        else
        {
            DropdownPanel.Visibility = Visibility.Collapsed;
        }

        switch (setting.State)
        {
            case SettingState.Enabled:
                RadioEnabled.IsChecked = true;
                // The stored raw value is parsed as an int and matched against the combo's
                // SelectedValue; for example, "2" selects the option whose value is 2, while a
                // null or non-numeric value leaves no option selected.
                if (setting.Type == SettingType.Dropdown &&
                    setting.CurrentRawValue is not null &&
                    int.TryParse(setting.CurrentRawValue, out var rawOpt))
                    OptionCombo.SelectedValue = rawOpt;
                DropdownPanel.IsEnabled = true;
                break;
            case SettingState.Disabled:
                RadioDisabled.IsChecked = true;
                DropdownPanel.IsEnabled = false;
                break;
            // Not configured, along with any other state, lands here.
            default:
                RadioNotConfigured.IsChecked = true;
                DropdownPanel.IsEnabled = false;
                break;
        }
    }

    private void RadioNotConfigured_Checked(object sender, RoutedEventArgs e)
    {
        // The null check covers Checked events raised while InitializeComponent runs, before
        // DropdownPanel is assigned.
        if (DropdownPanel != null) DropdownPanel.IsEnabled = false;
    }

    private void RadioEnabled_Checked(object sender, RoutedEventArgs e)
    {
        if (DropdownPanel != null) DropdownPanel.IsEnabled = true;
    }

    private void RadioDisabled_Checked(object sender, RoutedEventArgs e)
    {
        if (DropdownPanel != null) DropdownPanel.IsEnabled = false;
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyChanges();
        // 閉じない
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // On failure the dialog stays open so the user can retry or cancel.
        if (ApplyChanges())
            DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Returns the view model's result, or false without calling it when Enabled is checked for a
    /// dropdown setting with no option chosen.
    /// </summary>
    private bool ApplyChanges()
    {
        bool success;

        // If neither Not configured nor Enabled is checked, the final branch applies Disabled.
        if (RadioNotConfigured.IsChecked == true)
        {
            success = _vm.ResetSetting(_setting);
        }
        else if (RadioEnabled.IsChecked == true)
        {
            if (_setting.Type == SettingType.Dropdown)
            {
                if (OptionCombo.SelectedItem == null)
                {
                    MessageBox.Show("オプションを選択してください。", "入力エラー",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                // The cast needs SelectedValue to be a boxed int, which holds only if the option
                // values are ints.
                var val = (int)OptionCombo.SelectedValue;
                success = _vm.ApplySettingDropdown(_setting, val);
            }
            else
            {
                success = _vm.ApplySettingEnabled(_setting);
            }
        }
        else
        {
            success = _vm.ApplySettingDisabled(_setting);
        }

        // Any false result shows the same error, which suggests checking that the program runs as
        // administrator.
        if (!success)
        {
            MessageBox.Show("設定の適用に失敗しました。\n管理者として実行されているか確認してください。",
                "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        return success;
    }
}
