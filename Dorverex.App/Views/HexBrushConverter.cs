/*
 * Turns a bound colour string into a SolidColorBrush for one-way bindings; a non-string value or
 * text that Color.TryParse rejects yields null, and converting back throws.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Dorverex.App.Views;

/// <summary>Turns a "#RRGGBB" string into a brush (the colour swatches).</summary>
public sealed class HexBrushConverter : IValueConverter
{
    /// <summary>
    /// The converter holds no state, so one shared instance serves every binding.
    /// </summary>
    public static readonly HexBrushConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string hex && Color.TryParse(hex, out var color) ? new SolidColorBrush(color) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
