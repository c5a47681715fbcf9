using System.Globalization;
using System.Windows;
using System.Windows.Data;
using GameTrainer.Core;

namespace GameTrainer.App;

/// <summary>Synlig när värdet är lika med <see cref="Match"/>; omvänt när <see cref="Invert"/> är satt.</summary>
public sealed class TagIsVisibility : IValueConverter
{
    public string Match { get; set; } = "";
    public bool Invert { get; set; }

    /// <summary>
    /// The comparison is ordinal and case-sensitive. A non-string value counts as null, so it never
    /// matches a non-null Match. Invert flips the result.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        (string.Equals(value as string, Match, StringComparison.Ordinal) != Invert) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// One-way only; values are never written back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
