using System;
using Mitania.Localization;

namespace Mitania
{
    /// <summary>
    /// Short wrappers: T and the first F take Italian source text, K and the second F take a
    /// resource key; the two-argument T takes a resource key and the text shown when it is missing.
    /// </summary>
    internal static class Loc
    {
        internal static string T(string italianSource) => LocalizationService.TranslateRuntimeText(italianSource);
        internal static string T(string key, string fallback) => LocalizationService.Get(key) is var text && text != key ? text : fallback;
        internal static string K(string key) => LocalizationService.Get(key);
        internal static string F(string italianSource, params object[] args) => LocalizationService.FormatSource(italianSource, args);
        internal static string F(string key, FormattableString value) => LocalizationService.Format(key, value);
    }
}
