using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Dorverex.Core.I18n;

namespace Dorverex.App;

/// <summary>
/// Live string lookup in XAML: <c>{T Key=foo_bar}</c>.
///
/// This is a markup extension that returns a binding to the localizer's
/// indexer instead of a fixed value, so the text follows the current
/// language without extra wiring on the controls.
/// </summary>
public sealed class T : MarkupExtension
{
    public string Key { get; set; } = "";

    public T() { }
    public T(string key) => Key = key;

    /// <summary>
    /// The binding path "[Key]" targets the localizer's indexer, so a language change raised on
    /// Loc.Instance refreshes every bound text. An empty Key yields the path "[]".
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding($"[{Key}]", BindingMode.OneWay) { Source = Loc.Instance };
}
