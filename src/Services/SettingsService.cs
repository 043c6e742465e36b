/*
 * Keeps the app's settings as a case-insensitive map from key to JSON value, read from and written
 * to one JSON file in a per-user local app-data folder. Callers get an instance from Load, read it
 * with Get, GetString and GetBool, change it with Set, and persist it with Save. Nothing is
 * written until Save runs. The first use of any static member first moves older flat files from
 * the user profile into that folder. Reset deletes the file and empties the instance Load returned
 * last. SmallJsonFile reuses the same folder for small one-key files.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GreenPDF.Services;

public sealed class SettingsService
{
    public static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GreenPDF");
    public static readonly string SettingsPath = Path.Combine(ConfigDir, "greenpdf_settings.json");

    /// <summary>
    /// Static field initializers run before this, so ConfigDir and SettingsPath are ready when
    /// migration runs. SmallJsonFile's use of ConfigDir also triggers it.
    /// </summary>
    static SettingsService() => MigrateLegacyFiles();

    private static void MigrateLegacyFiles()
    {
        try
        {
            // Migrate flat files out of the profile dir into ConfigDir.
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var legacy = new[]
            {
                (Path.Combine(profile, ".greenpdf_settings.json"),  SettingsPath),
                (Path.Combine(profile, "greenpdf_settings.json"),   SettingsPath),
                (Path.Combine(profile, "last_printer.json"),        Path.Combine(ConfigDir, "last_printer.json")),
                (Path.Combine(profile, "last_paper.json"),          Path.Combine(ConfigDir, "last_paper.json")),
            };
            foreach (var (from, to) in legacy)
            {
                // A move is skipped if its source is absent or its target already exists. If both
                // old settings files exist, the first one moves and the second stays put. Any
                // exception stops the remaining moves silently.
                if (!File.Exists(from) || File.Exists(to)) continue;
                Directory.CreateDirectory(ConfigDir);
                File.Move(from, to);
            }
        }
        catch { }
    }
    /// <summary>
    /// Keys match case-insensitively, so "Theme" and "theme" are one entry. In a loaded file, a
    /// later duplicate property overwrites an earlier one.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _data = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The settings last loaded, which Reset empties.</summary>
    private static SettingsService? _loaded;

    private SettingsService() { }

    public static SettingsService Load()
    {
        // _loaded is set before parsing, so Reset can empty this instance even when the file was
        // missing or invalid.
        var svc = _loaded = new SettingsService();
        try
        {
            if (File.Exists(SettingsPath))
            {
                // Parse reads the whole text before any entry is added, so invalid JSON leaves the
                // settings empty rather than partly filled. A root that isn't an object also ends
                // up empty. Clone keeps each value usable after the document is gone.
                foreach (var prop in JsonDocument.Parse(File.ReadAllText(SettingsPath)).RootElement.EnumerateObject())
                    svc._data[prop.Name] = prop.Value.Clone();
            }
        }
        catch { }
        return svc;
    }

    public T? Get<T>(string key, T? fallback = default)
    {
        // A missing key and a value that can't be deserialized as T both give fallback. A stored
        // JSON null for a reference type still returns null.
        if (!_data.TryGetValue(key, out var el)) return fallback;
        try { return JsonSerializer.Deserialize<T>(el); }
        catch { return fallback; }
    }

    /// <summary>
    /// The ?? turns a stored null into fallback.
    /// </summary>
    public string GetString(string key, string fallback = "") => Get<string>(key, fallback) ?? fallback;

    public bool GetBool(string key, bool fallback = false) => Get<bool>(key, fallback);

    /// <summary>
    /// The value is serialized at once but is only held in memory until Save.
    /// </summary>
    public void Set<T>(string key, T value) => _data[key] = JsonSerializer.SerializeToElement(value);

    public void Save()
    {
        try
        {
            // Writes the entries as one JSON object, replacing the whole file. Failures are
            // swallowed, so callers can't tell whether saving worked.
            var json = JsonSerializer.Serialize(_data);
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(SettingsPath, json);
        }
        catch { }
    }

    public static bool Reset()
    {
        // The loaded settings are emptied along with the file, so a later Save can't write the
        // old values back.
        _loaded?._data.Clear();
        // Returns true when no file existed too. Only a delete error gives false.
        try { if (File.Exists(SettingsPath)) File.Delete(SettingsPath); return true; }
        catch { return false; }
    }
}

/// Tiny JSON key/value file helper for small state files (last printer / paper).
public static class SmallJsonFile
{
    public static string? ReadString(string fileName, string key)
    {
        try
        {
            var path = Path.Combine(SettingsService.ConfigDir, fileName);
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Gives null for a missing file, a missing key, or unparsable JSON. A non-string value
            // makes GetString throw, which is caught and also gives null.
            return doc.RootElement.TryGetProperty(key, out var el) ? el.GetString() : null;
        }
        catch { return null; }
    }

    public static void WriteString(string fileName, string key, string value)
    {
        try
        {
            var path = Path.Combine(SettingsService.ConfigDir, fileName);
            Directory.CreateDirectory(SettingsService.ConfigDir);
            // Replaces the whole file with a single key, so any other keys it held are lost.
            File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, string?> { [key] = value }));
        }
        catch { }
    }
}
