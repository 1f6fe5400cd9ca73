/*
 * Keeps the user's chosen language code per Windows user in an HKCU registry value and in a text
 * file under local application data. Reads try the registry first and use the file only when the
 * registry gives no usable text. Writes go to both stores. Codes are passed through
 * LocalizationService.NormalizeLanguageCode on the way in and on the way out. TryLoad swallows
 * every read error and returns null.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Mitania.Localization;

internal static class LanguagePreferenceStore
{
    private const string RegistryPath = @"Software\Mitania";
    private const string RegistryValueName = "LanguageCode";

    private static string FallbackFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Vectorforge",
            "language.txt");

    /// <summary>
    /// Runs a full TryLoad, touching the registry and possibly the file, on every access.
    /// </summary>
    internal static bool HasSavedLanguage => !string.IsNullOrWhiteSpace(TryLoad());

    internal static string? TryLoad()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // A value that is not a string, or is blank, falls through to the file instead of
            // returning.
            if (key?.GetValue(RegistryValueName) is string code && !string.IsNullOrWhiteSpace(code))
            {
                return LocalizationService.NormalizeLanguageCode(code);
            }
        }
        catch
        {
            // Registry is the primary store. A damaged hive should not block startup.
        }

        try
        {
            if (File.Exists(FallbackFilePath))
            {
                string code = File.ReadAllText(FallbackFilePath).Trim();
                if (!string.IsNullOrWhiteSpace(code))
                {
                    return LocalizationService.NormalizeLanguageCode(code);
                }
            }
        }
        catch
        {
            // Fall back to automatic Windows-language detection.
        }

        return null;
    }

    internal static void Save(string? code)
    {
        // Normalizing once before both writes keeps the registry and the file holding identical
        // text.
        string normalized = LocalizationService.NormalizeLanguageCode(code);
        bool savedInRegistry = false;

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true);
            key.SetValue(RegistryValueName, normalized, RegistryValueKind.String);
            savedInRegistry = true;
        }
        catch
        {
            // The local fallback file below keeps the app preference available on
            // systems where HKCU is restricted by policy.
        }

        // This catch filter only applies when the registry write succeeded. If both stores fail,
        // the file exception reaches the caller, so Save throws only when neither store was
        // written.
        try
        {
            string? directory = Path.GetDirectoryName(FallbackFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(FallbackFilePath, normalized);
        }
        catch when (savedInRegistry)
        {
            // The registry already holds the preference.
        }
    }
}
