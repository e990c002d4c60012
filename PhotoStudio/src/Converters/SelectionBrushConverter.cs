/*
 * Maps a boolean binding value to one of two brushes set on the converter, for one-way use only
 * since ConvertBack throws.
 */
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace PhotoStudio.Converters;

public sealed class SelectionBrushConverter : IValueConverter
{
    public Brush? NormalBrush { get; set; }
    public Brush? SelectedBrush { get; set; }

    /// <summary>
    /// Only a boxed true picks SelectedBrush; false, null or any other value gives NormalBrush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? SelectedBrush! : NormalBrush!;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
