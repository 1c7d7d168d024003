/*
 * The language catalog the picker offers: "System default" first, then every language the program
 * has a string table for, each named in its own language.
 */
namespace RadioEncoder.App.Localization;

/// <summary>One entry of the language picker.</summary>
public sealed class LanguageOption(string? tag, string? nativeName)
{
    /// <summary>The culture name stored as Settings.Language; empty for the system default.</summary>
    public string? Tag { get; } = tag;

    /// <summary>The language's own name; the system default is named in the current language.</summary>
    public string NativeName => nativeName ?? Loc.Instance["Settings_Language_System"];
}

/// <summary>The languages with a string table (Strings.resx, Strings.de.resx).</summary>
public static class SupportedLanguages
{
    public static LanguageOption SystemDefault { get; } = new("", null);

    public static IReadOnlyList<LanguageOption> All { get; } =
    [
        new("en", "English"),
        new("de", "Deutsch"),
    ];
}
