/*
 * Switches the UI language at runtime by swapping the application's string dictionary. Apply first
 * records the culture, then removes each merged dictionary whose Source contains the Strings path,
 * and finally adds the pack URI for Strings.{code}.xaml.
 */
using System.Globalization;
using System.Windows;

namespace cydetra.UI.Services;

/// <summary>
/// Einfacher Lokalisierungs-Service. Lädt Stringtabellen aus Resources/Strings/*.xaml
/// und hält den aktuell gewählten Culture-Code verfügbar.
/// </summary>
public class LocalizationService
{
    /// <summary>
    /// Starts as German until Apply is called.
    /// </summary>
    public CultureInfo CurrentCulture { get; private set; } = new("de");

    public void Apply(string cultureCode)
    {
        // This runs first, so CurrentCulture updates even when no Application exists.
        CurrentCulture = new CultureInfo(cultureCode);

        var app = Application.Current;
        if (app is null) return;

        // Alte String-Dictionaries entfernen
        for (int i = app.Resources.MergedDictionaries.Count - 1; i >= 0; i--)
        {
            // The loop walks backwards so that RemoveAt does not shift dictionaries that are still
            // to be checked.
            var dict = app.Resources.MergedDictionaries[i];
            if (dict.Source != null && dict.Source.ToString().Contains("Resources/Strings/Strings."))
                app.Resources.MergedDictionaries.RemoveAt(i);
        }

        // Neue Sprach-Datei laden
        app.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new System.Uri(
                $"pack://application:,,,/cydetra.UI;component/Resources/Strings/Strings.{cultureCode}.xaml")
        });
    }
}
