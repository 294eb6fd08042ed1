/*
 * Turns a setting's SettingState into the brushes of its status badge, with one converter for the
 * background and one for the text. Enabled and Disabled each get their own colour, and anything
 * else, whether NotConfigured, null or a value of another type, gets the third.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using PolicyEditor.Models;

namespace PolicyEditor.Converters;

/// <summary>
/// SettingState → 状態バッジの背景色
/// </summary>
public class StatusToBgConverter : IValueConverter
{
    /// <summary>
    /// A new brush is made on every call.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        SettingState.Enabled  => new SolidColorBrush(Color.FromRgb(212, 237, 218)),
        SettingState.Disabled => new SolidColorBrush(Color.FromRgb(248, 215, 218)),
        _                     => new SolidColorBrush(Color.FromRgb(233, 236, 239))
    };

    /// <summary>
    /// This throws, so these converters fit only one-way bindings.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// SettingState → 状態バッジの文字色
/// </summary>
public class StatusToForegroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        SettingState.Enabled  => new SolidColorBrush(Color.FromRgb(21, 87, 36)),
        SettingState.Disabled => new SolidColorBrush(Color.FromRgb(114, 28, 36)),
        _                     => new SolidColorBrush(Color.FromRgb(80, 80, 80))
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
