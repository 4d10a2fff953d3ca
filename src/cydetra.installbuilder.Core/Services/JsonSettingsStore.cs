/*
 * Loads and saves AppSettings as indented JSON at the single path given to the constructor.
 * LoadAsync returns defaults when the file is absent or holds JSON null, then upgrades a fixed set
 * of old default colors. SaveAsync creates the folder and overwrites the file. Upgraded values
 * reach disk only on the next SaveAsync.
 */
using System.Text.Json;
using cydetra.installbuilder.Core.Interfaces;
using cydetra.installbuilder.Core.Models;

namespace cydetra.installbuilder.Core.Services;

public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _settingsPath;

    public JsonSettingsStore(string settingsPath) => _settingsPath = settingsPath;

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken)
    {
        // A missing file is not created here; it first appears when SaveAsync runs.
        if (!File.Exists(_settingsPath))
        {
            return new AppSettings();
        }

        await using var stream = File.OpenRead(_settingsPath);
        // Properties absent from the file keep their AppSettings initializer values, and malformed
        // JSON throws without being caught here.
        var settings = await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        return NormalizeLegacyDefaults(settings ?? new AppSettings());
    }

    private static AppSettings NormalizeLegacyDefaults(AppSettings settings)
    {
        // Upgrade old defaults to the new brand palette
        // without overriding user-defined custom colors.
        if (string.Equals(settings.DefaultHeaderBackgroundColor, "#FFEEE7DE", StringComparison.OrdinalIgnoreCase))
        {
            settings.DefaultHeaderBackgroundColor = "#FFF4E6F2";
        }

        if (string.Equals(settings.DefaultPrimaryButtonBackgroundColor, "#FF005B5C", StringComparison.OrdinalIgnoreCase))
        {
            settings.DefaultPrimaryButtonBackgroundColor = "#FF6D3FA9";
        }

        if (string.Equals(settings.DefaultSecondaryButtonBackgroundColor, "#FFE7ECEA", StringComparison.OrdinalIgnoreCase))
        {
            settings.DefaultSecondaryButtonBackgroundColor = "#FFFFFFFF";
        }

        // Two older values both map to the same new secondary text color.
        if (string.Equals(settings.DefaultSecondaryButtonTextColor, "#FF1F2A2A", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(settings.DefaultSecondaryButtonTextColor, "#FF005B5C", StringComparison.OrdinalIgnoreCase))
        {
            settings.DefaultSecondaryButtonTextColor = "#FF6D3FA9";
        }

        return settings;
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        var folder = Path.GetDirectoryName(_settingsPath);
        // A bare file name gives an empty folder, so no directory is created and the file lands in
        // the current directory.
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        await using var stream = File.Create(_settingsPath);
        await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken).ConfigureAwait(false);
    }
}
