/*
 * Resolves a font family name against the Google Fonts source repository, downloads its font files
 * and installs them into the local downloaded-font store. GetPackageInfoAsync turns the name into
 * a slug, probes each license root for a METADATA.pb file and parses it into a package listing
 * font files with style and weight. That package then feeds either EnsurePreviewFontAsync, which
 * caches one near-regular file for previewing, or InstallFamilyAsync, which downloads a chosen
 * subset into a staging folder, checks that WPF can load it, moves it into place and saves a
 * record. All requests share one HttpClient, and font file names taken from metadata are checked
 * to stay inside their target folder before anything is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace Mitania
{
    internal static class GoogleFontsRepositoryService
    {
        /// <summary>
        /// Shared for the class's lifetime so connections are reused; the 25-second timeout and
        /// user agent set in CreateHttpClient apply to every request.
        /// </summary>
        private static readonly HttpClient Http = CreateHttpClient();
        /// <summary>
        /// Probed in this order, and the first root whose metadata yields at least one font file
        /// wins, so a family present under several roots resolves to the earliest.
        /// </summary>
        private static readonly string[] RepositoryRoots = { "ofl", "apache", "ufl" };

        /// <summary>
        /// The lazy match stops at the first closing brace, capturing one fonts block at a time;
        /// this relies on blocks containing no nested braces.
        /// </summary>
        private static readonly Regex FontBlockRegex = new(@"fonts\s*\{(?<body>.*?)\}", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Only quoted .ttf or .otf names are accepted, case-insensitively; a block whose filename
        /// has another extension produces no file entry.
        /// </summary>
        private static readonly Regex FilenameRegex = new(@"filename\s*:\s*\""(?<value>[^\""]+\.(?:ttf|otf))\""", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex StyleRegex = new(@"style\s*:\s*\""(?<value>[^\""]+)\""", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Captures plain digits only, so a weight that is not a non-negative integer literal is
        /// not matched and the default of 400 stays.
        /// </summary>
        private static readonly Regex WeightRegex = new(@"weight\s*:\s*(?<value>\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// License and category are read from the first match anywhere in the metadata, not per
        /// block; a missing field gives an empty string.
        /// </summary>
        private static readonly Regex LicenseRegex = new(@"license\s*:\s*\""(?<value>[^\""]+)\""", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex CategoryRegex = new(@"category\s*:\s*\""(?<value>[^\""]+)\""", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// A missing metadata file (404 or request failure) moves on to the next root, and
        /// exhausting every root throws InvalidOperationException; cancellation and timeouts are
        /// not swallowed and propagate to the caller.
        /// </summary>
        internal static async Task<GoogleFontPackageInfo> GetPackageInfoAsync(string family, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(family)) throw new ArgumentException("Famiglia font non valida.", nameof(family));
            // Example: "Open Sans" becomes "opensans", which is the folder name looked up under
            // each root.
            string slug = BuildRepositorySlug(family);
            foreach (string root in RepositoryRoots)
            {
                string? metadata = await TryDownloadStringAsync(BuildRawUrl(root, slug, "METADATA.pb"), cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(metadata))
                {
                    var parsed = ParsePackageInfo(family.Trim(), root, slug, metadata);
                    // Metadata that names no .ttf or .otf file is treated like a missing family,
                    // and the next root is tried.
                    if (parsed.Files.Count > 0) return parsed;
                }
            }
            throw new InvalidOperationException("Non riesco a trovare '" + family + "' nel repository Google Fonts.");
        }

        /// <summary>
        /// The preview file is cached per family under the catalog cache's Preview folder and
        /// downloaded only when absent or zero-length, so repeated previews reuse it; a package
        /// with no files makes SelectPreviewFile throw.
        /// </summary>
        internal static async Task<FontFamily> EnsurePreviewFontAsync(GoogleFontPackageInfo package, CancellationToken cancellationToken)
        {
            string previewRoot = Path.Combine(VectorforgeDownloadedFontStore.CatalogCacheDirectory, "Preview", VectorforgeDownloadedFontStore.MakeSafeDirectoryName(package.Family));
            Directory.CreateDirectory(previewRoot);
            GoogleFontFileInfo file = SelectPreviewFile(package.Files);
            string target = CombineInsideDirectory(previewRoot, file.FileName);
            if (!File.Exists(target) || new FileInfo(target).Length == 0)
            {
                // DownloadFileAsync writes through a temporary file, so an interrupted download
                // leaves no partial file at target to satisfy the existence check next time.
                await DownloadFileAsync(BuildRawUrl(package.RepositoryRoot, package.RepositorySlug, file.FileName), target, cancellationToken);
            }
            var localPreview = VectorforgeDownloadedFontStore.TryCreateFontFamilyFromDirectory(previewRoot, package.Family);
            if (localPreview != null) return localPreview;
            return new FontFamily(new Uri(AppendDirectorySeparator(previewRoot), UriKind.Absolute).AbsoluteUri + "#" + package.Family);
        }

        /// <summary>
        /// Downloads into a uniquely named staging folder, validates it, then replaces the family
        /// directory with it, so an existing install stays untouched until validation passes;
        /// progress receives one message per file and a final one.
        /// </summary>
        internal static async Task<DownloadedFontRecord> InstallFamilyAsync(GoogleFontPackageInfo package, IProgress<string>? progress, CancellationToken cancellationToken)
        {
            if (package.Files.Count == 0) throw new InvalidOperationException("Il font non contiene file installabili.");
            string targetDirectory = VectorforgeDownloadedFontStore.GetFamilyDirectory(package.Family);
            string parent = Path.GetDirectoryName(targetDirectory) ?? VectorforgeDownloadedFontStore.RootDirectory;
            // The GUID suffix prevents collisions between concurrent or leftover staging folders
            // for the same family, and placing staging beside the target keeps the later
            // Directory.Move within one volume.
            string staging = Path.Combine(parent, "__vf_font_download_" + VectorforgeDownloadedFontStore.MakeSafeDirectoryName(package.Family) + "_" + Guid.NewGuid().ToString("N"));
            try
            {
                if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
                Directory.CreateDirectory(staging);
                var selectedFiles = SelectUsefulFiles(package.Files);
                int index = 0;
                foreach (var file in selectedFiles)
                {
                    // Checked before each file so cancellation stops between downloads; the
                    // finally block then removes the staging folder.
                    cancellationToken.ThrowIfCancellationRequested();
                    index++;
                    progress?.Report($"Scarico {index}/{selectedFiles.Count}: {file.FileName}");
                    string fileTarget = CombineInsideDirectory(staging, file.FileName);
                    await DownloadFileAsync(BuildRawUrl(package.RepositoryRoot, package.RepositorySlug, file.FileName), fileTarget, cancellationToken);
                }
                // Stores the metadata text already downloaded next to the fonts instead of
                // fetching it again.
                File.WriteAllText(Path.Combine(staging, "METADATA.pb"), package.MetadataText, Encoding.UTF8);
                // Best-effort: if none of the candidate license names is found, installation
                // continues without a license file.
                await TryDownloadLicenseAsync(package, staging, cancellationToken);
                // Validating inside staging before deleting anything means a bad download leaves
                // any previous version of the family in place.
                if (VectorforgeDownloadedFontStore.TryCreateFontFamilyFromDirectory(staging, package.Family) == null)
                {
                    throw new InvalidDataException("I file scaricati non contengono un font WPF utilizzabile.");
                }
                // From here the old directory is gone before the move, so a failing Directory.Move
                // leaves the family with no installed directory.
                if (Directory.Exists(targetDirectory)) Directory.Delete(targetDirectory, recursive: true);
                Directory.Move(staging, targetDirectory);
                // Loading is checked again at the final path; on failure the moved directory is
                // deleted (errors ignored), leaving the family uninstalled rather than
                // half-installed.
                if (VectorforgeDownloadedFontStore.TryCreateFontFamilyFromDirectory(targetDirectory, package.Family) == null)
                {
                    try { Directory.Delete(targetDirectory, recursive: true); } catch { }
                    throw new InvalidDataException("Il font e stato scaricato, ma WPF non riesce a caricarlo dal percorso definitivo.");
                }
                // The recorded file list is deduplicated case-insensitively, matching the names
                // written to disk.
                var record = new DownloadedFontRecord
                {
                    Family = package.Family,
                    Category = GoogleFontsCatalogService.NormalizeCategory(package.Category),
                    License = package.License,
                    RepositoryRoot = package.RepositoryRoot,
                    DirectoryName = Path.GetFileName(targetDirectory),
                    Files = selectedFiles.Select(file => file.FileName).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    InstalledUtc = DateTime.UtcNow
                };
                VectorforgeDownloadedFontStore.SaveRecord(record);
                progress?.Report("Font aggiunto a Vectorforge.");
                return record;
            }
            finally
            {
                // Also runs after success, when staging has already been moved and no longer
                // exists; cleanup errors are ignored so they cannot replace the exception being
                // thrown.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); } catch { }
            }
        }

        /// <summary>
        /// Each fonts block with a valid filename becomes one entry, with style defaulting to
        /// "normal" and weight to 400; e.g. a block with filename "X-Italic.ttf", style "italic",
        /// weight 700 gives ("X-Italic.ttf", "italic", 700).
        /// </summary>
        private static GoogleFontPackageInfo ParsePackageInfo(string family, string root, string slug, string metadata)
        {
            var files = new List<GoogleFontFileInfo>();
            foreach (Match block in FontBlockRegex.Matches(metadata))
            {
                string body = block.Groups["body"].Value;
                Match fileMatch = FilenameRegex.Match(body);
                if (!fileMatch.Success) continue;
                string style = StyleRegex.Match(body).Groups["value"].Value;
                if (string.IsNullOrWhiteSpace(style)) style = "normal";
                int weight = 400;
                Match weightMatch = WeightRegex.Match(body);
                if (weightMatch.Success)
                {
                    // If the digits overflow int, TryParse leaves weight at 0, which the next line
                    // turns back into 400; an explicit weight of 0 becomes 400 too.
                    int.TryParse(weightMatch.Groups["value"].Value, out weight);
                    if (weight <= 0) weight = 400;
                }
                files.Add(new GoogleFontFileInfo { FileName = fileMatch.Groups["value"].Value, Style = style, Weight = weight });
            }
            // When no block matched, every filename in the whole text is collected instead,
            // without setting style or weight.
            if (files.Count == 0)
            {
                foreach (Match match in FilenameRegex.Matches(metadata))
                {
                    files.Add(new GoogleFontFileInfo { FileName = match.Groups["value"].Value });
                }
            }
            // Blank names are dropped and duplicate names (case-insensitive) collapse to their
            // first occurrence, keeping metadata order.
            return new GoogleFontPackageInfo
            {
                Family = family,
                RepositoryRoot = root,
                RepositorySlug = slug,
                MetadataText = metadata,
                License = LicenseRegex.Match(metadata).Groups["value"].Value,
                Category = CategoryRegex.Match(metadata).Groups["value"].Value,
                Files = files.Where(file => !string.IsNullOrWhiteSpace(file.FileName))
                             .GroupBy(file => file.FileName, StringComparer.OrdinalIgnoreCase)
                             .Select(group => group.First())
                             .ToList()
            };
        }

        /// <summary>
        /// Families with at most four files are kept whole; larger ones are cut to the closest
        /// regular, italic, bold and bold-italic matches. Example: normal and italic at 100–900 (18
        /// files) yield normal 400, italic 400, normal 700 and italic 700.
        /// </summary>
        private static List<GoogleFontFileInfo> SelectUsefulFiles(List<GoogleFontFileInfo> files)
        {
            if (files.Count <= 4) return files.DistinctBy(file => file.FileName, StringComparer.OrdinalIgnoreCase).ToList();
            var selected = new List<GoogleFontFileInfo>();
            AddClosest(selected, files, "normal", 400);
            AddClosest(selected, files, "italic", 400);
            AddClosest(selected, files, "normal", 700);
            AddClosest(selected, files, "italic", 700);
            // When no file's style equals normal or italic, the first file is taken so
            // installation still has one font.
            if (selected.Count == 0) selected.Add(files[0]);
            return selected.DistinctBy(file => file.FileName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static void AddClosest(List<GoogleFontFileInfo> target, List<GoogleFontFileInfo> files, string style, int weight)
        {
            // OrderBy is stable, so equal distances keep metadata order; for target 400 with
            // weights 300 and 500, whichever appears first is chosen.
            var best = files
                .Where(file => string.Equals(file.Style, style, StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => Math.Abs(file.Weight - weight))
                .FirstOrDefault();
            if (best != null) target.Add(best);
        }

        /// <summary>
        /// Prefers normal style first and then the weight nearest 400; e.g. between italic 400 and
        /// normal 700, normal 700 is chosen.
        /// </summary>
        private static GoogleFontFileInfo SelectPreviewFile(List<GoogleFontFileInfo> files)
        {
            return files
                .OrderBy(file => string.Equals(file.Style, "normal", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(file => Math.Abs(file.Weight - 400))
                .First();
        }

        private static async Task TryDownloadLicenseAsync(GoogleFontPackageInfo package, string targetDirectory, CancellationToken cancellationToken)
        {
            // Candidate license names depend on the root; any root other than ofl and ufl, such as
            // apache, uses the last list, and names are tried in order.
            string[] names = package.RepositoryRoot switch
            {
                "ofl" => new[] { "OFL.txt" },
                "ufl" => new[] { "UFL.txt", "LICENSE.txt" },
                _ => new[] { "LICENSE.txt", "Apache2.txt" }
            };
            foreach (string name in names)
            {
                string? text = await TryDownloadStringAsync(BuildRawUrl(package.RepositoryRoot, package.RepositorySlug, name), cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    File.WriteAllText(Path.Combine(targetDirectory, name), text, Encoding.UTF8);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns null for 404 and for HttpRequestException, which includes other error statuses
        /// raised by EnsureSuccessStatusCode; cancellation and timeouts are not caught.
        /// </summary>
        private static async Task<string?> TryDownloadStringAsync(string url, CancellationToken cancellationToken)
        {
            try
            {
                using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                return null;
            }
        }

        /// <summary>
        /// Streams the body into destination plus ".tmp" and moves it over destination only when
        /// non-empty; the finally block deletes any leftover temp file, while HTTP errors
        /// propagate, unlike TryDownloadStringAsync.
        /// </summary>
        private static async Task DownloadFileAsync(string url, string destination, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            string temp = destination + ".tmp";
            try
            {
                // ResponseHeadersRead lets the body stream to disk instead of being buffered whole
                // in memory first.
                using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var target = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
                await target.FlushAsync(cancellationToken).ConfigureAwait(false);
                // The stream must be closed before its length is read and the file moved; the
                // later await-using disposal then has nothing left to do.
                target.Dispose();
                if (new FileInfo(temp).Length == 0) throw new InvalidDataException("Google Fonts ha restituito un file vuoto.");
                File.Move(temp, destination, overwrite: true);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// Lowercases and keeps only ASCII letters and digits, so spaces, hyphens and non-ASCII
        /// letters are dropped.
        /// </summary>
        private static string BuildRepositorySlug(string family)
        {
            StringBuilder builder = new StringBuilder();
            string lower = family.ToLowerInvariant();
            foreach (char ch in lower)
            {
                if (char.IsLetterOrDigit(ch) && ch <= 127) builder.Append(ch);
            }
            return builder.ToString();
        }

        private static string BuildRawUrl(string root, string slug, string fileName)
        {
            // Each path segment is percent-escaped while slashes are kept, so "static/A B.ttf"
            // becomes "static/A%20B.ttf" and still points into a subfolder.
            string safePath = string.Join("/", fileName.Split('/').Select(Uri.EscapeDataString));
            return $"https://raw.githubusercontent.com/google/fonts/main/{root}/{slug}/{safePath}";
        }

        private static HttpClient CreateHttpClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Vectorforge/1.0 (+Google Fonts downloader)");
            return client;
        }

        /// <summary>
        /// Rejects rooted names and names whose normalized path leaves the base, such as
        /// "../x.ttf"; the trailing separator on root stops a sibling like "Preview2" from passing
        /// a prefix check against "Preview".
        /// </summary>
        private static string CombineInsideDirectory(string baseDirectory, string relativePath)
        {
            string root = AppendDirectorySeparator(Path.GetFullPath(baseDirectory));
            string full = Path.GetFullPath(Path.Combine(root, relativePath));
            if (Path.IsPathRooted(relativePath) || !full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Nome file non valido nel repository: " + relativePath);
            }
            return full;
        }

        private static string AppendDirectorySeparator(string path)
        {
            if (path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar)) return path;
            return path + Path.DirectorySeparatorChar;
        }
    }
}
