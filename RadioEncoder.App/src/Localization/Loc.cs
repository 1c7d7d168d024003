/*
 * Looks up the program's display strings by key in the Strings tables (Strings.resx in English,
 * Strings.de.resx in German). Apply picks the table from the settings: the stored language once one
 * was picked, else the system's UI language when the catalog has it, else English. A key that a
 * table lacks falls back to English, which the ResourceManager does by itself. A language change
 * raises the indexer's change notification, so XAML bindings to [Key] read their text again.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Windows.Data;

namespace RadioEncoder.App.Localization;

/// <summary>
/// The localized string table, bound from XAML as
/// <c>{Binding [Key], Source={x:Static loc:Loc.Instance}}</c> and read from code as
/// <c>Loc.Instance["Key"]</c>.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();

    private static readonly ResourceManager Strings =
        new("RadioEncoder.App.src.Localization.Strings", typeof(Loc).Assembly);

    /// <summary>The UI language Windows started the program with, taken before anything changes it.</summary>
    private static readonly CultureInfo SystemCulture = CultureInfo.CurrentUICulture;

    private CultureInfo _culture = CultureInfo.GetCultureInfo("en");

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The text for key in the current language; an unknown key shows as itself.</summary>
    public string this[string key] => Strings.GetString(key, _culture) ?? key;

    /// <summary>
    /// Switches to the stored language tag when a language was picked and the tag is not the
    /// system default (null or empty); otherwise to the system's UI language if the catalog has it,
    /// else English.
    /// </summary>
    public void Apply(bool languagePicked, string? tag)
    {
        var name = languagePicked && !string.IsNullOrEmpty(tag)
            ? tag
            : SupportedLanguages.All.Any(o => o.Tag == SystemCulture.TwoLetterISOLanguageName)
                ? SystemCulture.TwoLetterISOLanguageName
                : "en";
        _culture = CultureInfo.GetCultureInfo(name);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Binding.IndexerName));
    }
}
