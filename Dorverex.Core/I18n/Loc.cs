using System.ComponentModel;
using System.Globalization;

namespace Dorverex.Core.I18n;

/// <summary>
/// Bilingual runtime-switchable string provider (HU/EN) with <see cref="Get"/>/<see cref="T"/>/<see cref="F"/>
/// and the language resolver.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static readonly Loc Instance = new();

    private Lang _lang = Lang.En;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Lang Language
    {
        get => _lang;
        set
        {
            if (_lang == value) return;
            _lang = value;
            // An empty property name tells bindings that everything changed; the "Item" and
            // "Item[]" raises cover binding engines that watch the indexer by either name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    /// <summary>Indexer for bindings; refreshed when the language changes.</summary>
    public string this[string key] => Get(key);

    public static string Get(string key)
    {
        // Reads the shared instance, so static callers follow whatever language Instance was last
        // set to.
        var dict = Instance._lang == Lang.Hu ? Strings.Hu : Strings.En;
        if (dict.TryGetValue(key, out var v)) return v;
        // A key missing in Hungarian falls back to English, and a key missing in both returns the
        // key itself so gaps show on screen instead of blanking.
        return Strings.En.TryGetValue(key, out var fallback) ? fallback : key;
    }

    /// <summary>Short alias used throughout the UI code.</summary>
    public static string T(string key) => Get(key);

    public static string F(string key, params (string Name, object Value)[] args)
    {
        var s = Get(key);
        // Placeholders are literal "{name}" text, replaced in order; a missing argument leaves its
        // placeholder visible.
        foreach (var (name, value) in args) s = s.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.CurrentCulture)!);
        return s;
    }

    /// Resolves "auto"/"en"/"hu" preference to a concrete lang.
    public static Lang Resolve(string preference, CultureInfo? culture = null) => preference switch
    {
        "hu" => Lang.Hu,
        "en" => Lang.En,
        _ => (culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName
            .Equals("hu", StringComparison.OrdinalIgnoreCase) ? Lang.Hu : Lang.En,
    };
}
