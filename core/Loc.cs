using System.Globalization;

namespace GameTrainer.Core;

public enum AppLang { FR, EN }

/// <summary>The UI text layer: French and English, switched at run time.</summary>
public static partial class Loc
{
    static AppLang _current = AppLang.FR;

    /// <summary>Raised on every language change; may come from any thread.</summary>
    public static event Action<AppLang>? Changed;

    public static AppLang Current => _current;
    public static string Code => _current == AppLang.EN ? "en" : "fr";
    public static bool IsEn => _current == AppLang.EN;

    /// <summary>The saved language code, or else the system's UI language (French for French, English otherwise).</summary>
    public static AppLang ResolveStartup(string? savedLanguage)
    {
        var code = string.IsNullOrWhiteSpace(savedLanguage) ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : savedLanguage.Trim();
        return code.StartsWith("fr", StringComparison.OrdinalIgnoreCase) ? AppLang.FR : AppLang.EN;
    }

    public static void Set(AppLang lang)
    {
        _current = lang;
        Changed?.Invoke(lang);
    }

    public static void Toggle() => Set(IsEn ? AppLang.FR : AppLang.EN);

    public static string Pick(string fr, string en) => IsEn ? en : fr;

    /// <summary>The text of <paramref name="key"/> in the current language; the key itself when unknown.</summary>
    public static string T(string key) => Texts.TryGetValue(key, out var t) ? Pick(t.Fr, t.En) : key;

    public static string F(string key, params object?[] args) => string.Format(CultureInfo.CurrentCulture, T(key), args);
}
