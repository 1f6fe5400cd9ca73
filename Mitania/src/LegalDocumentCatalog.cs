/*
 * Loads legal texts embedded in the assembly as resources. It tries the current UI language first,
 * then the "it" resource. If neither yields non-blank text, it returns a fixed message, so callers
 * always get a string and never null.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Mitania.Localization;

namespace Mitania
{
    internal static class LegalDocumentCatalog
    {
        private const string ResourcePrefix = "Mitania.Legal.";

        internal static string GetEula() => LoadLocalizedDocument("EULA");

        internal static string GetOperationalDisclaimer() => LoadLocalizedDocument("OperationalDisclaimer");

        private static string LoadLocalizedDocument(string documentName)
        {
            var language = LocalizationService.NormalizeLanguageCode(LocalizationService.CurrentLanguageCode);
            // A missing resource and a whitespace-only resource are treated alike. Either one
            // falls through to the "it" copy, so a blank translation never hides the fallback
            // text.
            var content = TryLoad(documentName, language);
            if (!string.IsNullOrWhiteSpace(content)) return content;

            content = TryLoad(documentName, "it");
            return string.IsNullOrWhiteSpace(content) ? "Documento legale non disponibile." : content;
        }

        private static string? TryLoad(string documentName, string language)
        {
            // The name must match the embedded resource exactly, e.g. "Mitania.Legal.EULA.en.txt".
            var resourceName = $"{ResourcePrefix}{documentName}.{language}.txt";
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            // A null stream means no resource has this exact name, for example a language code
            // with no translation shipped.
            if (stream is null) return null;

            // BOM detection makes files saved with or without a UTF-8 byte order mark read the
            // same. Trim removes surrounding blank lines, so whitespace-only content comes back
            // empty.
            using var reader = new StreamReader(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd().Trim();
        }
    }
}
