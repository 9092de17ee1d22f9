/*
 * Builds the asset library list shown to the editor and copies outside files into the per-user
 * managed library. A scan starts from a process-wide cached list of built-in brushes and installed
 * font families. It walks the chosen root recursively up to a file cap, sends each recognised
 * extension to a kind-specific inspector, then drops images that belong to material bundles and
 * sorts everything by title. Board packages are preflighted first: their checkpoint trailers are
 * walked backwards under size, range and chain-length limits before any document is read, and
 * encrypted packages are listed without being opened. Imports write into a hidden temporary file
 * or folder and commit it with one move, so a cancelled import leaves at most a leftover staging
 * item rather than a partial file under its final name.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Models.Assets;
using InRef.Services.Package;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Markup;
using System.Windows.Media;

using MediaTypeface = System.Windows.Media.Typeface;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// Reads the complete addressable asset library under one selected root.
/// The scanner never decrypts or downloads assets and never asks for a password.
/// </summary>
public sealed partial class LocalAssetLibraryScanner
{
    /// <summary>
    /// Default cap on files a scan enumerates; the constructor clamps any requested cap into
    /// 100–50,000, so passing 0 yields 100.
    /// </summary>
    public const int DefaultMaximumVisitedFiles = 5000;

    // Catalog discovery reads these exact bounded metadata/catalog regions; large
    // blob regions remain streamed elsewhere and are not buffered here.
    private const long MaximumMetadataSectionBytes = 8L * 1024L * 1024L;
    /// <summary>
    /// Ceiling for the active checkpoint's board section (256 MB); material imports reuse the same
    /// value as the per-file limit for non-manifest files.
    /// </summary>
    private const long MaximumBoardSectionBytes = 256L * 1024L * 1024L;
    /// <summary>
    /// Ceiling for the active checkpoint's catalog section (128 MB); older checkpoints in the chain
    /// are held to neither this nor the board limit.
    /// </summary>
    private const long MaximumCatalogSectionBytes = 128L * 1024L * 1024L;
    /// <summary>
    /// Running total for metadata across every checkpoint visited in one preflight: eight maximal 8
    /// MB sections use up exactly 64 MB.
    /// </summary>
    private const long MaximumCheckpointMetadataBudgetBytes = 64L * 1024L * 1024L;
    /// <summary>
    /// Maximum number of trailers one preflight will examine, counting the active one.
    /// </summary>
    private const int MaximumCheckpointChainLength = 256;

    /// <summary>
    /// Files with this extension are listed but never opened; see InspectUnavailableAssetPack.
    /// </summary>
    private const string AssetPackExtension = ".inrefpack";

    /// <summary>
    /// Shared options for checkpoint metadata JSON, so property names match regardless of their
    /// case.
    /// </summary>
    private static readonly JsonSerializerOptions PackageMetadataJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Every extension set compares case-insensitively, so ".PNG" and ".png" classify alike;
    /// Path.GetExtension supplies the leading dot these entries include.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp", ".tif", ".tiff", ".tga", ".targa"
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".webm", ".mov", ".wmv", ".avi", ".mkv", ".mpeg", ".mpg"
    };

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".mp3", ".wma", ".m4a", ".aac", ".flac"
    };

    /// <summary>
    /// Board package extension; these files go through checkpoint preflight rather than loose-file
    /// classification.
    /// </summary>
    private static readonly HashSet<string> PackageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".inref"
    };

    /// <summary>
    /// Font files; for a .ttc collection, InspectFont lists only the first family it finds.
    /// </summary>
    private static readonly HashSet<string> FontExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ttf", ".otf", ".ttc"
    };

    /// <summary>
    /// Brush manifests, read through LocalAssetBrushFile both in scans and in bundle imports.
    /// </summary>
    private static readonly HashSet<string> BrushExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".inrefbrush"
    };

    /// <summary>
    /// Built-in brushes plus installed font families, built once per process on first access and
    /// shared by every scanner instance. Fonts installed after that first build do not appear until
    /// the process restarts. ExecutionAndPublication makes concurrent first scans wait for a single
    /// build.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<LocalAssetLibraryEntry>> VirtualEntries =
        new(BuildVirtualEntries, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Per-instance file cap, already clamped by the constructor.
    /// </summary>
    private readonly int _maximumVisitedFiles;
    /// <summary>
    /// Holds a byte count and a modification value for an image and for its receipt file. As a
    /// record struct it compares by value, so two stamps are equal only when all four numbers
    /// match.
    /// </summary>
    private readonly record struct VaultImageReceiptStamp(
        long ImageBytes,
        long ImageModified,
        long ReceiptBytes,
        long ReceiptModified);
    /// <summary>
    /// Pairs a built entry with the stamp it was built from.
    /// </summary>
    private sealed record VaultImageReceiptCache(
        VaultImageReceiptStamp Stamp,
        LocalAssetLibraryEntry Entry);
    /// <summary>
    /// Per-scanner cache keyed by path with case-insensitive comparison; ConcurrentDictionary
    /// allows access from concurrent scans on the same instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, VaultImageReceiptCache> _vaultImageReceipts =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Collects the entries that exist without any library folder: brushes first, then font
    /// families from FontFamilyCatalog.
    /// </summary>
    private static IReadOnlyList<LocalAssetLibraryEntry> BuildVirtualEntries()
    {
        // Brushes are gathered outside the try, so a failure while listing fonts cannot remove
        // them.
        List<LocalAssetLibraryEntry> virtualEntries = [.. BuildBuiltInBrushEntries()];
        try
        {
            // Names are filtered for blanks, de-duplicated and sorted with the current culture,
            // ignoring case. The id hashes the name, so a given family name yields the same id on
            // every run, e.g. "windows-font:" followed by 32 hex characters.
            virtualEntries.AddRange(
                    FontFamilyCatalog.InstalledFamilyNames
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(name => new LocalAssetLibraryEntry
                    {
                        AssetId = "windows-font:" + CreateStableToken(name),
                        ProviderId = "windows-fonts",
                        ProviderDisplayName = "Windows fonts",
                        Origin = LocalAssetLibraryOrigin.WindowsInstalled,
                        Availability = LocalAssetLibraryAvailability.Installed,
                        UseMode = LocalAssetLibraryUseMode.ApplyFont,
                        Tags = ["font", "typography", "windows", "installed"],
                        Title = name,
                        Description = "Installed Windows font family. InRef stores the family reference and does not copy the system font file.",
                        Kind = LocalAssetLibraryContentKind.Font,
                        FontFamilyName = name,
                        StateMessage = "Uses the Windows-installed family without copying its font file."
                    }));
        }
        catch
        {
            // Font reference discovery must not prevent built-in brushes or a
            // user-selected library from appearing.
        }

        return virtualEntries;
    }

    /// <summary>
    /// Returns packaged brush presets from the application's Assets/Brushes folder. When that
    /// folder is missing, unreadable or yields no readable brush, it returns four hard-coded
    /// presets instead.
    /// </summary>
    private static IEnumerable<LocalAssetLibraryEntry> BuildBuiltInBrushEntries()
    {
        // Resolved against the application base directory, not the working directory, so the
        // result does not depend on where the process was started.
        string assetRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "Brushes");
        if (Directory.Exists(assetRoot))
        {
            List<LocalAssetLibraryEntry> packagedEntries = [];
            try
            {
                // The search is recursive, so brushes in subfolders of the packaged folder are
                // included.
                foreach (string path in Directory.EnumerateFiles(
                    assetRoot, "*.inrefbrush", SearchOption.AllDirectories))
                {
                    // The FileInfo is used only for the write time stored as ModifiedUtc.
                    FileInfo info = new(path);
                    // Files that TryRead rejects are skipped silently and the read error is
                    // discarded, unlike user brushes, which become unreadable entries.
                    if (LocalAssetBrushFile.TryRead(path, out LocalAssetBrushFileInfo? brush, out _) && brush is not null)
                    {
                        LocalAssetBrushPreset preset = brush.Preset;
                        // Built-in ids use the "builtin-brush:" prefix rather than the "brush:"
                        // prefix of user files, so a user file with the same preset id gets a
                        // different id. A blank publisher falls back to "inref-built-in". Tags
                        // merge the file's own tags with fixed ones and drop case-insensitive
                        // duplicates.
                        packagedEntries.Add(new LocalAssetLibraryEntry
                        {
                            AssetId = "builtin-brush:" + preset.PresetId,
                            ProviderId = string.IsNullOrWhiteSpace(preset.PublisherId)
                                ? "inref-built-in" : preset.PublisherId,
                            ProviderDisplayName = "InRef",
                            Origin = LocalAssetLibraryOrigin.BuiltIn,
                            Availability = LocalAssetLibraryAvailability.Installed,
                            UseMode = LocalAssetLibraryUseMode.ApplyBrush,
                            Tags = [.. brush.Tags.Concat(["brush", "drawing", "built-in"])
                                .Distinct(StringComparer.OrdinalIgnoreCase)],
                            PreviewFilePath = preset.ThumbnailSourcePath,
                            Title = preset.Name,
                            Description = preset.Description,
                            Author = brush.Author,
                            LicenceLabel = brush.LicenceLabel,
                            Kind = LocalAssetLibraryContentKind.Brush,
                            ModifiedUtc = info.LastWriteTimeUtc,
                            BrushPreset = preset,
                            StateMessage = "Included brush asset with packaged tip and thumbnail."
                        });
                    }
                }
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
            }
            // An I/O error part-way through keeps the brushes already read; only an empty result
            // falls through to the fallback presets.
            if (packagedEntries.Count > 0) return packagedEntries;
        }

        // Emergency fallback for an incomplete installation. Normal installed
        // and source builds must use packaged asset-library resources instead
        // of embedding visual preset definitions in service code.
        return new[]
        {
            new LocalAssetBrushPreset
            {
                // Fallback presets carry no thumbnail, tip, author or modified time; properties
                // not set here keep LocalAssetBrushPreset's defaults.
                PresetId = "inref.soft-round",
                Name = "Soft Round",
                WidthPx = 32,
                Hardness = 0.15,
                Flow = 0.75,
                Smoothing = 0.20
            },
            new LocalAssetBrushPreset
            {
                PresetId = "inref.hard-round",
                Name = "Hard Round",
                WidthPx = 18,
                Hardness = 0.95,
                Flow = 1.0,
                Smoothing = 0.18
            },
            new LocalAssetBrushPreset
            {
                PresetId = "inref.fine-liner",
                Name = "Fine Liner",
                WidthPx = 3,
                Hardness = 1.0,
                Flow = 1.0,
                Smoothing = 0.32
            },
            new LocalAssetBrushPreset
            {
                PresetId = "inref.highlighter",
                Name = "Highlighter",
                ColorArgb = 0xFFFFE55C,
                WidthPx = 28,
                Opacity = 0.38,
                Hardness = 0.80,
                Flow = 0.48,
                Smoothing = 0.55,
                Highlighter = true
            }
        }.Select(preset => new LocalAssetLibraryEntry
        {
            AssetId = "builtin-brush:" + preset.PresetId,
            ProviderId = "inref-built-in",
            ProviderDisplayName = "InRef",
            Origin = LocalAssetLibraryOrigin.BuiltIn,
            Availability = LocalAssetLibraryAvailability.Installed,
            UseMode = LocalAssetLibraryUseMode.ApplyBrush,
            Tags = ["brush", "drawing", "built-in", "fallback"],
            Title = preset.Name,
            Description = "Emergency built-in brush fallback.",
            Kind = LocalAssetLibraryContentKind.Brush,
            BrushPreset = preset,
            StateMessage = "Fallback preset used because packaged brush assets are unavailable."
        });
    }

    /// <summary>
    /// Picks a display name for a font family. It tries the current UI language, then en-GB, then
    /// any non-blank name, then the fragment after the last '#' in the family source. Example:
    /// source "./fonts/#Sample Sans" with no stored names gives "Sample Sans".
    /// </summary>
    private static string GetLocalizedFamilyName(FontFamily family)
    {
        // XmlLanguage takes the IETF tag of the UI culture, which is how FamilyNames keys its
        // entries.
        XmlLanguage language = XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);
        if (family.FamilyNames.TryGetValue(language, out string? localized) && !string.IsNullOrWhiteSpace(localized))
        {
            return localized.Trim();
        }

        if (family.FamilyNames.TryGetValue(XmlLanguage.GetLanguage("en-GB"), out string? british) &&
            !string.IsNullOrWhiteSpace(british))
        {
            return british.Trim();
        }

        // When several other languages exist, dictionary enumeration order decides which name wins
        // here.
        string? anyName = family.FamilyNames.Values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (!string.IsNullOrWhiteSpace(anyName))
        {
            return anyName.Trim();
        }

        string source = family.Source ?? string.Empty;
        int hashIndex = source.LastIndexOf('#');
        // If '#' is absent or is the last character, the whole source string is returned, trimmed.
        return (hashIndex >= 0 && hashIndex + 1 < source.Length ? source[(hashIndex + 1)..] : source).Trim();
    }

    /// <summary>
    /// Example: a requested cap of 20 becomes 100, and 100000 becomes 50000.
    /// </summary>
    public LocalAssetLibraryScanner(int maximumVisitedFiles = DefaultMaximumVisitedFiles)
    {
        _maximumVisitedFiles = Math.Clamp(maximumVisitedFiles, 100, 50000);
    }

    /// <summary>
    /// Per-user root under local application data; this method does not create it, see
    /// EnsureDefaultLibraryRoot.
    /// </summary>
    public static string GetDefaultLibraryRoot()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "InRef", "AssetLibrary");
    }

    /// <summary>
    /// CreateDirectory succeeds without change when the folder already exists, so repeated calls
    /// just return the same path.
    /// </summary>
    public static string EnsureDefaultLibraryRoot()
    {
        string root = GetDefaultLibraryRoot();
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// Maps a content kind to its subfolder of the default root; any kind not listed, such as
    /// UnreadablePackage, goes to "Other". Only the path is built; the import routines create the
    /// folder.
    /// </summary>
    public static string GetManagedImportRoot(LocalAssetLibraryContentKind kind)
    {
        string childFolder = kind switch
        {
            LocalAssetLibraryContentKind.Image => "Images",
            LocalAssetLibraryContentKind.Video => "Videos",
            LocalAssetLibraryContentKind.Model => "Models",
            LocalAssetLibraryContentKind.Audio => "Audio",
            LocalAssetLibraryContentKind.Font => "Fonts",
            LocalAssetLibraryContentKind.Brush => "Brushes",
            LocalAssetLibraryContentKind.BoardPackage => "Boards",
            LocalAssetLibraryContentKind.AssetPack => "Packs",
            LocalAssetLibraryContentKind.Material => "Materials",
            _ => "Other"
        };
        return Path.Combine(GetDefaultLibraryRoot(), childFolder);
    }

    /// <summary>
    /// Synchronous import. Material files and supported model paths go through the async importer
    /// and block until it finishes. Every other file is copied with one File.Copy, with no
    /// progress, staging or brush companion bundling.
    /// </summary>
    public static bool TryImportIntoManagedLibrary(
        string sourcePath,
        out string destinationPath,
        out string error)
    {
        // Outputs start empty, so failure paths return blank values even when the exception comes
        // after partial setup.
        destinationPath = string.Empty;
        error = string.Empty;
        try
        {
            if (IsMaterialExtension(Path.GetExtension(sourcePath)) || Model3DPreviewService.IsSupportedPath(sourcePath))
            {
                // Blocks the calling thread until the async import completes; its failure result
                // is passed through rather than thrown.
                LocalAssetLibraryImportResult result = ImportIntoManagedLibraryAsync(sourcePath).GetAwaiter().GetResult();
                destinationPath = result.DestinationPath;
                error = result.Error;
                return result.Success;
            }
            ManagedImportPlan plan = PrepareManagedImport(sourcePath);
            destinationPath = plan.DestinationPath;
            // PrepareManagedImport found the file already in place, or identical content already
            // at the destination, so the existing path counts as success.
            if (!plan.CopyRequired) return true;
            // With overwrite false, a file that appears at the destination after planning makes
            // File.Copy throw IOException, which becomes a failure result below.
            File.Copy(plan.SourcePath, plan.DestinationPath, overwrite: false);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Clears any destination set before the failure, so callers never receive a path for a
            // failed copy.
            destinationPath = string.Empty;
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Validates and normalises the root on the calling thread, then runs the blocking scan on the
    /// thread pool; a blank root throws immediately rather than through the task.
    /// </summary>
    public Task<LocalAssetLibraryScanResult> ScanAsync(
        string rootPath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
            throw new ArgumentException("A local library folder is required.", nameof(rootPath));

        string normalizedRoot = Path.GetFullPath(rootPath);
        // The token also goes to Task.Run, so a token that is already cancelled gives a cancelled
        // task without starting the scan.
        return Task.Run(() => ScanCore(normalizedRoot, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Scans the brush library folder used by the image-brush tool. Only
    /// .inrefbrush files are read, and the built-in brushes are always included.
    /// </summary>
    public Task<LocalAssetLibraryScanResult> ScanBrushesAsync(
        string rootPath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
            throw new ArgumentException("A brush library folder is required.", nameof(rootPath));
        string normalizedRoot = Path.GetFullPath(rootPath);
        return Task.Run(() => ScanBrushesCore(normalizedRoot, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Lists the built-in brushes plus every .inrefbrush under rootPath, sorted by title; other
    /// file types in the folder are not enumerated.
    /// </summary>
    private LocalAssetLibraryScanResult ScanBrushesCore(
        string rootPath,
        CancellationToken cancellationToken)
    {
        // Built-ins come straight from BuildBuiltInBrushEntries, not from the cached
        // VirtualEntries, so packaged brush files are read again on every brush scan.
        List<LocalAssetLibraryEntry> entries = [.. BuildBuiltInBrushEntries()];
        if (!Directory.Exists(rootPath))
        {
            return new LocalAssetLibraryScanResult
            {
                Entries = [.. entries.OrderBy(entry => entry.Title, StringComparer.CurrentCultureIgnoreCase)],
                Message = "The managed brush folder does not exist yet. Built-in brushes remain available."
            };
        }

        int visited = 0;
        bool truncated = false;
        try
        {
            // Reparse points are skipped so linked folders are not followed, and inaccessible
            // directories are passed over instead of failing the walk.
            EnumerationOptions options = new()
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                ReturnSpecialDirectories = false,
                AttributesToSkip = FileAttributes.ReparsePoint,
                MatchCasing = MatchCasing.CaseInsensitive
            };
            foreach (string path in Directory.EnumerateFiles(rootPath, "*.inrefbrush", options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Because of the pre-increment, the file after the cap trips truncation: with a
                // cap of 100, the 101st file is not inspected.
                if (++visited > _maximumVisitedFiles)
                {
                    truncated = true;
                    break;
                }
                // InspectBrush returns an unreadable brush entry when the file cannot be parsed,
                // so bad files still appear in the list.
                entries.Add(InspectBrush(new FileInfo(path)));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller instead of becoming a partial result.
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // On an enumeration error, the brushes already collected are still returned;
            // WasTruncated is not set on this path.
            return new LocalAssetLibraryScanResult
            {
                Entries = [.. entries.OrderBy(entry => entry.Title, StringComparer.CurrentCultureIgnoreCase)],
                VisitedFileCount = visited,
                Message = "Built-in brushes are available, but the managed brush folder could not be fully read: " +
                          exception.Message
            };
        }

        // The count in the message includes the built-in brushes, not only files from the folder.
        return new LocalAssetLibraryScanResult
        {
            Entries = [.. entries.OrderBy(entry => entry.Title, StringComparer.CurrentCultureIgnoreCase)],
            VisitedFileCount = visited,
            WasTruncated = truncated,
            Message = truncated
                ? $"Stopped after {_maximumVisitedFiles:N0} brush files to keep the editor responsive."
                : $"Loaded {entries.Count:N0} brush presets."
        };
    }

    /// <summary>
    /// Full library scan: starts from the cached virtual entries, inspects every recognised file
    /// under rootPath, then removes material texture images and sorts by title.
    /// </summary>
    private LocalAssetLibraryScanResult ScanCore(
        string rootPath,
        CancellationToken cancellationToken)
    {
        // The spread builds a new list, so entries added here never change VirtualEntries for
        // later scans; the entry objects themselves are shared.
        List<LocalAssetLibraryEntry> entries = [.. VirtualEntries.Value];
        if (!Directory.Exists(rootPath))
        {
            // This early return keeps the cached order (brushes, then sorted fonts) rather than
            // the title sort used below.
            return new LocalAssetLibraryScanResult
            {
                Entries = entries,
                Message = "The selected folder does not exist. Installed fonts and built-in brushes remain available."
            };
        }

        int visited = 0;
        bool truncated = false;

        try
        {
            EnumerationOptions options = new()
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                ReturnSpecialDirectories = false,
                AttributesToSkip = FileAttributes.ReparsePoint,
                MatchCasing = MatchCasing.CaseInsensitive
            };

            // Every enumerated file counts towards the visit total and the cap, including files
            // with unrecognised extensions.
            foreach (string path in Directory.EnumerateFiles(rootPath, "*", options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                visited++;
                // Example: with the default cap of 5000, the 5001st file stops the walk and sets
                // truncated.
                if (visited > _maximumVisitedFiles)
                {
                    truncated = true;
                    break;
                }

                string extension = Path.GetExtension(path);
                // The extension test comes before any file is opened, so unsupported files cost
                // only the enumeration.
                if (!IsRecognizedExtension(extension)) continue;

                // Null means the file could not be classified; unreadable files come back as
                // entries, not as null.
                LocalAssetLibraryEntry? entry = TryInspectFile(path, extension, cancellationToken);
                if (entry is not null) entries.Add(entry);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Companion images are removed on the partial-scan path too, so a partial result is
            // filtered the same way as a full one.
            RemoveMaterialCompanionImages(entries);
            return new LocalAssetLibraryScanResult
            {
                Entries = entries.OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToArray(),
                VisitedFileCount = visited,
                WasTruncated = truncated,
                Message = "The folder was only partly scanned: " + exception.Message
            };
        }

        // Runs after the whole walk, because a material manifest may be enumerated after its own
        // texture files.
        RemoveMaterialCompanionImages(entries);

        string message = truncated
            ? $"Showing recognized items from the first {_maximumVisitedFiles:N0} files. Choose a smaller folder for a complete view."
            : $"Found {entries.Count:N0} assets across local and installed providers.";

        return new LocalAssetLibraryScanResult
        {
            Entries = entries.OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            VisitedFileCount = visited,
            WasTruncated = truncated,
            Message = message
        };
    }

    /// <summary>
    /// True when any inspector below would accept the extension. Model support is tested through a
    /// made-up file name, "asset" plus the extension, because that check takes a path.
    /// </summary>
    private static bool IsRecognizedExtension(string extension)
    {
        return IsAssetPackExtension(extension) ||
               IsMaterialExtension(extension) ||
               PackageExtensions.Contains(extension) ||
               ImageExtensions.Contains(extension) ||
               VideoExtensions.Contains(extension) ||
               AudioExtensions.Contains(extension) ||
               FontExtensions.Contains(extension) ||
               BrushExtensions.Contains(extension) ||
               Model3DPreviewService.IsSupportedPath("asset" + extension);
    }

    /// <summary>
    /// Sends one file to its inspector in a fixed order: material, asset pack, board package,
    /// brush, font, then loose media. I/O failures become unreadable entries with a best-guess
    /// kind, and cancellation is rethrown.
    /// </summary>
    private LocalAssetLibraryEntry? TryInspectFile(
        string path,
        string extension,
        CancellationToken cancellationToken)
    {
        try
        {
            // Checked again per file, so a cancel between enumeration and inspection stops before
            // any file is read.
            cancellationToken.ThrowIfCancellationRequested();
            FileInfo info = new(path);

            if (IsMaterialExtension(extension))
            {
                return InspectMaterial(info, cancellationToken);
            }

            if (IsAssetPackExtension(extension))
            {
                return InspectUnavailableAssetPack(info);
            }

            if (PackageExtensions.Contains(extension))
            {
                return InspectPackage(info, cancellationToken);
            }

            if (BrushExtensions.Contains(extension))
            {
                return InspectBrush(info);
            }

            if (FontExtensions.Contains(extension))
            {
                return InspectFont(info);
            }

            LocalAssetLibraryContentKind? kind = ResolveLooseFileKind(path, extension);
            if (kind is null) return null;

            // Images are first offered to TryInspectVaultImage; a non-null result replaces the
            // plain local image entry.
            if (kind == LocalAssetLibraryContentKind.Image && TryInspectVaultImage(info, cancellationToken) is { } vaultImage)
            {
                return vaultImage;
            }

            // The audio role comes only from the file name, see InferAudioRole; other kinds record
            // Unspecified.
            LocalAssetLibraryAudioRole audioRole = kind == LocalAssetLibraryContentKind.Audio
                ? InferAudioRole(info.FullName)
                : LocalAssetLibraryAudioRole.Unspecified;
            // IsManagedLibraryPath sets provider, display name and origin together, so files under
            // the default root show as library items whatever the scan root is. Tags use the
            // lowercase kind name plus "local", e.g. "video", "local", while audio gets
            // role-specific tags. A missing file reports size 0 and a default time.
            return new LocalAssetLibraryEntry
            {
                AssetId = CreatePathAssetId(info.FullName),
                ProviderId = IsManagedLibraryPath(info.FullName) ? "inref-managed" : "local-files",
                ProviderDisplayName = IsManagedLibraryPath(info.FullName) ? "InRef library" : "Local files",
                Origin = IsManagedLibraryPath(info.FullName)
                    ? LocalAssetLibraryOrigin.ManagedLibrary
                    : LocalAssetLibraryOrigin.LocalFile,
                Availability = LocalAssetLibraryAvailability.Installed,
                UseMode = LocalAssetLibraryUseMode.InsertOnBoard,
                Tags = kind == LocalAssetLibraryContentKind.Audio
                    ? audioRole == LocalAssetLibraryAudioRole.SoundEffect
                        ? ["audio", "sound", "sound-effect", "sfx", "local"]
                        : ["audio", "sound", "music", "local"]
                    : [kind.Value.ToString().ToLowerInvariant(), "local"],
                FilePath = info.FullName,
                Title = Path.GetFileNameWithoutExtension(info.Name),
                Kind = kind.Value,
                AudioRole = audioRole,
                FileSizeBytes = info.Exists ? info.Length : 0L,
                ModifiedUtc = info.Exists ? info.LastWriteTimeUtc : default,
                StateMessage = "Local file — no network or Vault service is involved."
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Asset packs keep their kind. Board packages get a null kind from
            // ResolveLooseFileKind, which CreateUnreadableEntry treats as a package.
            return CreateUnreadableEntry(path, exception.Message,
                nominalKind: IsAssetPackExtension(extension)
                    ? LocalAssetLibraryContentKind.AssetPack
                    : ResolveLooseFileKind(path, extension));
        }
    }

    private static bool IsAssetPackExtension(string extension)
    {
        return extension.Equals(AssetPackExtension, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Classifies by extension in a fixed order, then asks the model service about the full path.
    /// Returns null for board packages and asset packs, which callers handle before reaching here.
    /// </summary>
    private static LocalAssetLibraryContentKind? ResolveLooseFileKind(string path, string extension)
    {
        if (IsMaterialExtension(extension)) return LocalAssetLibraryContentKind.Material;
        if (ImageExtensions.Contains(extension)) return LocalAssetLibraryContentKind.Image;
        if (VideoExtensions.Contains(extension)) return LocalAssetLibraryContentKind.Video;
        if (AudioExtensions.Contains(extension)) return LocalAssetLibraryContentKind.Audio;
        if (FontExtensions.Contains(extension)) return LocalAssetLibraryContentKind.Font;
        if (BrushExtensions.Contains(extension)) return LocalAssetLibraryContentKind.Brush;
        if (Model3DPreviewService.IsSupportedPath(path)) return LocalAssetLibraryContentKind.Model;
        return null;
    }

    /// <summary>
    /// Guesses sound effect versus music from the file name: hyphens and underscores become spaces,
    /// the text is lowercased, and it is searched for effect terms as substrings. Example:
    /// "Door_Slam-01.wav" becomes "door slam 01", contains "door", and is a SoundEffect; a name
    /// with no term is Music.
    /// </summary>
    private static LocalAssetLibraryAudioRole InferAudioRole(string path)
    {
        string normalized = (Path.GetFileNameWithoutExtension(path) ?? string.Empty)
            .Replace('-', ' ').Replace('_', ' ').ToLowerInvariant();
        // "ui " keeps its trailing space, so it matches only "ui" followed by a separator, as in
        // "ui click".
        string[] effectTerms =
        {
            "sfx", "sound effect", "impact", "whoosh", "click", "notification", "alert", "beep",
            "chime", "hit", "slam", "door", "footstep", "explosion", "ui "
        };
        return effectTerms.Any(term => normalized.Contains(term, StringComparison.Ordinal))
            ? LocalAssetLibraryAudioRole.SoundEffect
            : LocalAssetLibraryAudioRole.Music;
    }

    /// <summary>
    /// The id depends on the normalised full path: separators are unified and letters lowercased
    /// before hashing. So "C:\A\x.png" and "c:/a/X.PNG" give the same id, while moving or renaming
    /// the file changes it.
    /// </summary>
    private static string CreatePathAssetId(string path)
    {
        return "local:" + CreateStableToken(Path.GetFullPath(path).Replace('\\', '/').ToLowerInvariant());
    }

    private static string CreateStableToken(string value)
    {
        // SHA-256 gives 32 bytes, or 64 hex characters; keeping the first 32 characters leaves a
        // 128-bit token.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant()[..32];
    }

    /// <summary>
    /// Prefix test against the default root with exactly one trailing separator, so a sibling
    /// folder such as "AssetLibrary2" does not count as inside "AssetLibrary". Any path error
    /// answers false.
    /// </summary>
    private static bool IsManagedLibraryPath(string path)
    {
        try
        {
            string root = Path.GetFullPath(GetDefaultLibraryRoot()).TrimEnd(Path.DirectorySeparatorChar) +
                          Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True for files under the system fonts folder or the per-user fonts folder beneath local
    /// application data, using the same separator-terminated prefix test. Blank folder paths are
    /// ignored, and errors give false.
    /// </summary>
    private static bool IsWindowsInstalledFontPath(string path)
    {
        try
        {
            string candidate = Path.GetFullPath(path);
            return new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Microsoft", "Windows", "Fonts")
                }
                .Where(root => !string.IsNullOrWhiteSpace(root))
                .Any(root => candidate.StartsWith(
                    Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Chooses a destination that never overwrites different content. The candidate is kept when it
    /// is the source itself, is free, or already holds identical bytes; otherwise stem-2 through
    /// stem-9999 are tried, then a GUID name. Example: importing photo.png when a different
    /// photo.png and an identical photo-2.png exist returns photo-2.png, which callers treat as
    /// already imported.
    /// </summary>
    private static string ResolveNonDestructiveDestination(string sourcePath, string candidate)
    {
        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(candidate), StringComparison.OrdinalIgnoreCase))
            return candidate;
        if (!File.Exists(candidate)) return candidate;
        if (FilesMatch(sourcePath, candidate)) return candidate;

        // Falls back to the default root only when the candidate has no directory part.
        string directory = Path.GetDirectoryName(candidate) ?? GetDefaultLibraryRoot();
        string stem = Path.GetFileNameWithoutExtension(candidate);
        string extension = Path.GetExtension(candidate);
        for (int suffix = 2; suffix < 10_000; suffix++)
        {
            string numbered = Path.Combine(directory, $"{stem}-{suffix}{extension}");
            if (!File.Exists(numbered) || FilesMatch(sourcePath, numbered)) return numbered;
        }
        return Path.Combine(directory, $"{stem}-{Guid.NewGuid():N}{extension}");
    }

    /// <summary>
    /// Compares two files by length, then by SHA-256 of their contents; a missing file never
    /// matches.
    /// </summary>
    private static bool FilesMatch(string leftPath, string rightPath)
    {
        FileInfo left = new(leftPath);
        FileInfo right = new(rightPath);
        // A length mismatch answers without reading either file.
        if (!left.Exists || !right.Exists || left.Length != right.Length) return false;

        using FileStream leftStream = new(leftPath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using FileStream rightStream = new(rightPath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using SHA256 sha = SHA256.Create();
        // Hashing reads each stream to its end; the share flags let other processes keep writing
        // to or deleting the files while this runs.
        byte[] leftHash = sha.ComputeHash(leftStream);
        byte[] rightHash = sha.ComputeHash(rightStream);
        return leftHash.AsSpan().SequenceEqual(rightHash);
    }

    /// <summary>
    /// Builds a font entry from the file itself. The title starts as the file stem and is replaced
    /// by the family name Windows reports. An unreadable file is still listed, marked Unavailable
    /// but keeping the ApplyFont use mode.
    /// </summary>
    private static LocalAssetLibraryEntry InspectFont(FileInfo info)
    {
        string familyName = Path.GetFileNameWithoutExtension(info.Name);
        string faceName = string.Empty;
        string availabilityMessage = "Managed font file. Embedding rights are checked when the board is saved.";
        bool isReadable = true;

        try
        {
            string directory = Path.GetDirectoryName(info.FullName) ?? string.Empty;
            // A directory URI needs a trailing separator; without it, relative resolution in
            // GetFontFamilies would drop the last folder segment and look in the parent folder.
            if (!directory.EndsWith(Path.DirectorySeparatorChar) &&
                !directory.EndsWith(Path.AltDirectorySeparatorChar))
            {
                directory += Path.DirectorySeparatorChar;
            }

            // Only the first family is used, so a collection holding several families is listed
            // under its first one.
            FontFamily? family = Fonts.GetFontFamilies(new Uri(directory, UriKind.Absolute), info.Name)
                .ToArray().FirstOrDefault();
            if (family is not null)
            {
                familyName = GetLocalizedFamilyName(family);
                // The face name is the first name of the first typeface; it stays empty when the
                // family has no typefaces.
                MediaTypeface? face = family.GetTypefaces().FirstOrDefault();
                if (face is not null) faceName = face.FaceNames.Values.FirstOrDefault() ?? string.Empty;
            }
            else
            {
                isReadable = false;
                availabilityMessage = "Windows could not read a font family from this file.";
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            isReadable = false;
            availabilityMessage = "The font file is visible, but Windows could not read all of its family metadata: " + exception.Message;
        }

        // Only readable files in the managed library get an embedding assessment, and its message
        // replaces the default state text.
        bool managed = IsManagedLibraryPath(info.FullName);
        if (managed && isReadable)
        {
            availabilityMessage = new InRefFontImportService()
                .AssessEmbedding(info.FullName, familyName).Message;
        }
        return new LocalAssetLibraryEntry
        {
            AssetId = CreatePathAssetId(info.FullName),
            ProviderId = managed ? "inref-managed" : "local-files",
            ProviderDisplayName = managed ? "InRef font library" : "Local files",
            Origin = managed ? LocalAssetLibraryOrigin.ManagedLibrary : LocalAssetLibraryOrigin.LocalFile,
            Availability = isReadable ? LocalAssetLibraryAvailability.Installed : LocalAssetLibraryAvailability.Unavailable,
            UseMode = LocalAssetLibraryUseMode.ApplyFont,
            Tags = ["font", "typography", managed ? "managed" : "local"],
            FilePath = info.FullName,
            Title = familyName,
            Description = "Use this family on the selected text item.",
            Kind = LocalAssetLibraryContentKind.Font,
            IsReadable = isReadable,
            FileSizeBytes = info.Exists ? info.Length : 0L,
            ModifiedUtc = info.Exists ? info.LastWriteTimeUtc : default,
            FontFamilyName = familyName,
            FontFaceName = faceName,
            FontSourcePath = info.FullName,
            StateMessage = availabilityMessage
        };
    }

    /// <summary>
    /// Parses a brush manifest; a parse failure becomes an unreadable Brush entry that carries the
    /// reader's error.
    /// </summary>
    private static LocalAssetLibraryEntry? InspectBrush(FileInfo info)
    {
        if (!LocalAssetBrushFile.TryRead(info.FullName, out LocalAssetBrushFileInfo? brush, out string error)
            || brush is null)
        {
            return CreateUnreadableEntry(info.FullName, error,
                nominalKind: LocalAssetLibraryContentKind.Brush);
        }

        bool managed = IsManagedLibraryPath(info.FullName);
        // The trimmed, lowercased preset id forms the asset id, so "Soft.Round " and "soft.round"
        // in two files share one id; a blank preset id falls back to the path hash. The state text
        // depends on whether a tip asset is present.
        return new LocalAssetLibraryEntry
        {
            AssetId = string.IsNullOrWhiteSpace(brush.Preset.PresetId)
                ? CreatePathAssetId(info.FullName)
                : "brush:" + brush.Preset.PresetId.Trim().ToLowerInvariant(),
            ProviderId = managed ? "inref-managed" : "local-files",
            ProviderDisplayName = managed ? "InRef brush library" : "Local files",
            Origin = managed ? LocalAssetLibraryOrigin.ManagedLibrary : LocalAssetLibraryOrigin.LocalFile,
            Availability = LocalAssetLibraryAvailability.Installed,
            UseMode = LocalAssetLibraryUseMode.ApplyBrush,
            Tags = [.. brush.Tags.Concat(["brush", managed ? "managed" : "local"])
                .Distinct(StringComparer.OrdinalIgnoreCase)],
            FilePath = info.FullName,
            PreviewFilePath = brush.Preset.ThumbnailSourcePath,
            Title = brush.Preset.Name,
            Description = brush.Preset.Description,
            Author = brush.Author,
            LicenceLabel = brush.LicenceLabel,
            Kind = LocalAssetLibraryContentKind.Brush,
            FileSizeBytes = info.Exists ? info.Length : 0L,
            ModifiedUtc = info.Exists ? info.LastWriteTimeUtc : default,
            BrushPreset = brush.Preset,
            StateMessage = brush.Preset.HasTipAsset
                ? "Versioned InRef brush asset with packaged tip and thumbnail."
                : "Versioned InRef brush preset."
        };
    }

    /// <summary>
    /// Lists a signed pack without reading it: the entry is always Unavailable and unreadable, with
    /// only name, size and time taken from the file system.
    /// </summary>
    private static LocalAssetLibraryEntry InspectUnavailableAssetPack(FileInfo info)
    {
        // Refresh makes Exists, Length and LastWriteTimeUtc reflect the disk now rather than an
        // earlier cached read.
        info.Refresh();
        bool managed = IsManagedLibraryPath(info.FullName);
        return new LocalAssetLibraryEntry
        {
            AssetId = CreatePathAssetId(info.FullName),
            ProviderId = managed ? "inref-managed" : "local-files",
            ProviderDisplayName = managed ? "InRef library" : "Local files",
            Origin = managed ? LocalAssetLibraryOrigin.ManagedLibrary : LocalAssetLibraryOrigin.LocalFile,
            Availability = LocalAssetLibraryAvailability.Unavailable,
            UseMode = LocalAssetLibraryUseMode.Unavailable,
            Tags = ["asset-pack", "signed-delivery", "resolver-unavailable"],
            FilePath = info.FullName,
            Title = Path.GetFileNameWithoutExtension(info.Name),
            Kind = LocalAssetLibraryContentKind.AssetPack,
            FileSizeBytes = info.Exists ? info.Length : 0L,
            ModifiedUtc = info.Exists ? info.LastWriteTimeUtc : default,
            IsReadable = false,
            StateMessage = "Signed .inrefpack delivery found. This build cannot verify its signature or resolve its manifest yet. Keep the file and use it after the verified assets.example provider is configured."
        };
    }

    /// <summary>
    /// Builds a board package entry in three stages: checkpoint preflight; for encrypted packages,
    /// an entry built without reading the document; otherwise a full document read whose item
    /// counts fill the entry.
    /// </summary>
    private static LocalAssetLibraryEntry InspectPackage(FileInfo info, CancellationToken cancellationToken)
    {
        if (!TryPreflightPackage(info, cancellationToken, out PackagePreflightResult? preflight, out string preflightError)
            || preflight is null)
        {
            return CreateUnreadableEntry(info.FullName, preflightError);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Version and save kind from the active checkpoint are kept, so later failures can still
        // report them.
        int packageVersion = preflight.Metadata.PackageVersion;
        string saveKind = preflight.Metadata.SaveKind.ToString();
        // Encrypted packages are listed from preflight data only; nothing beyond metadata is
        // decoded.
        if (preflight.IsEncrypted)
        {
            return new LocalAssetLibraryEntry
            {
                AssetId = CreatePathAssetId(info.FullName),
                ProviderId = "board-packages",
                ProviderDisplayName = "Board packages",
                Origin = LocalAssetLibraryOrigin.BoardPackage,
                Availability = LocalAssetLibraryAvailability.Installed,
                UseMode = LocalAssetLibraryUseMode.OpenPackage,
                Tags = ["package", "board"],
                FilePath = info.FullName,
                Title = Path.GetFileNameWithoutExtension(info.Name),
                Kind = LocalAssetLibraryContentKind.BoardPackage,
                FileSizeBytes = info.Length,
                ModifiedUtc = info.LastWriteTimeUtc,
                IsReadable = false,
                IsEncrypted = true,
                PackageVersion = packageVersion,
                PackageSaveKind = saveKind,
                StateMessage = "Encrypted package — catalog scanning never prompts for or caches a password."
            };
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Refreshes and compares with the preflight snapshot, so a file replaced or appended
            // to between the two reads is reported instead of being read in a mixed state.
            info.Refresh();
            if (!info.Exists || info.Length != preflight.FileLength || info.LastWriteTimeUtc != preflight.LastWriteTimeUtc)
            {
                return CreateUnreadableEntry(info.FullName,
                    "The package changed while its metadata was being inspected. Refresh the library and try again.",
                    packageVersion: packageVersion, packageSaveKind: saveKind);
            }

            // The full document is read through InRefPackageReader, not through the bounded
            // preflight reads.
            BoardDocument document = InRefPackageReader.ReadDocument(info.FullName);
            // Item kinds are compared as raw byte values; only these four are counted separately,
            // and every other kind goes into OtherItemCount.
            const byte imageKind = 1;
            const byte videoKind = 12;
            const byte modelKind = 13;
            const byte audioKind = 15;
            int imageCount = document.Items.Count(x => x.Kind == imageKind);
            int videoCount = document.Items.Count(x => x.Kind == videoKind);
            int modelCount = document.Items.Count(x => x.Kind == modelKind);
            int audioCount = document.Items.Count(x => x.Kind == audioKind);
            // OtherItemCount is floored at zero; packed-asset counts come from the document's own
            // PackedAssets list and its enum kinds.
            return new LocalAssetLibraryEntry
            {
                AssetId = CreatePathAssetId(info.FullName),
                ProviderId = "board-packages",
                ProviderDisplayName = "Board packages",
                Origin = LocalAssetLibraryOrigin.BoardPackage,
                Availability = LocalAssetLibraryAvailability.Installed,
                UseMode = LocalAssetLibraryUseMode.OpenPackage,
                Tags = ["package", "board"],
                FilePath = info.FullName,
                Title = string.IsNullOrWhiteSpace(document.Title) ? Path.GetFileNameWithoutExtension(info.Name) : document.Title.Trim(),
                Kind = LocalAssetLibraryContentKind.BoardPackage,
                FileSizeBytes = info.Length,
                ModifiedUtc = info.LastWriteTimeUtc,
                PackageVersion = packageVersion,
                BoardVersion = document.Version,
                PackageSaveKind = saveKind,
                ItemCount = document.Items.Count,
                ImageCount = imageCount,
                VideoCount = videoCount,
                ModelCount = modelCount,
                AudioCount = audioCount,
                OtherItemCount = Math.Max(0, document.Items.Count - imageCount - videoCount - modelCount - audioCount),
                PackedAssetCount = document.PackedAssets.Count,
                PackedImageCount = document.PackedAssets.Count(x => x.Kind == PackedAssetKind.Image),
                PackedVideoCount = document.PackedAssets.Count(x => x.Kind == PackedAssetKind.Video),
                PackedModelCount = document.PackedAssets.Count(x => x.Kind == PackedAssetKind.Model),
                PackedAudioCount = document.PackedAssets.Count(x => x.Kind == PackedAssetKind.Audio),
                StateMessage = "Read-only metadata inspected with the current package reader."
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // This catch takes every exception type, so any rejection by the reader becomes an
            // unreadable entry carrying the version and save kind found in preflight.
            return CreateUnreadableEntry(info.FullName,
                "The current package contracts rejected this file: " + exception.Message,
                packageVersion: packageVersion, packageSaveKind: saveKind);
        }
    }

    /// <summary>
    /// Result of a successful preflight; FileLength and LastWriteTimeUtc are the snapshot that
    /// InspectPackage compares before the full read.
    /// </summary>
    private sealed class PackagePreflightResult
    {
        public InRefPackageMetadata Metadata { get; init; } = new();
        public bool IsEncrypted { get; init; }
        public long FileLength { get; init; }
        public DateTime LastWriteTimeUtc { get; init; }
    }

    /// <summary>
    /// Fields in the order TryReadSafeCheckpointTrailer reads them after the magic bytes: ten
    /// little-endian 64-bit values.
    /// </summary>
    private struct LibraryCheckpointTrailer
    {
        /// <summary>
        /// Offset of the trailer before this one; zero or a negative value ends the chain.
        /// </summary>
        public long PreviousCheckpointTrailerOffset;
        public long MetadataOffset;
        public long MetadataLength;
        public long BoardOffset;
        public long BoardLength;
        public long CatalogOffset;
        public long CatalogLength;
        public long BlobOffset;
        public long BlobLength;
        /// <summary>
        /// Where this checkpoint's data begins; it must be at least 80 and no later than
        /// MetadataOffset.
        /// </summary>
        public long CheckpointStartOffset;
    }

    /// <summary>
    /// Validates a package without reading its board or catalog. It reads the trailer at the end of
    /// the file, checks its ranges and metadata, then follows PreviousCheckpointTrailerOffset back
    /// through older checkpoints, enforcing the chain-length, loop, per-section and total-metadata
    /// limits. Only the newest checkpoint's metadata is returned. Errors come back as text with
    /// false; only cancellation throws.
    /// </summary>
    private static bool TryPreflightPackage(
        FileInfo info,
        CancellationToken cancellationToken,
        out PackagePreflightResult? preflight,
        out string error)
    {
        // preflight is non-null even on failure, so callers must test the return value rather than
        // the out value.
        preflight = new PackagePreflightResult();
        error = string.Empty;
        try
        {
            info.Refresh();
            if (!info.Exists)
            {
                error = "The package no longer exists.";
                return false;
            }

            using FileStream stream = new(info.FullName, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // The header at the start of the stream must be recognised before any trailer offset
            // is trusted; its encryption flag is used at the end.
            if (!InRefPackageHeader.TryRead(stream, out InRefPackageHeader? header) || header is null)
            {
                error = "The current package header was not recognized.";
                return false;
            }

            // 168 is the 80-byte minimum accepted offset plus the 88 bytes kept for a trailer at
            // the end: the smallest file whose final trailer can pass
            // TryReadSafeCheckpointTrailer.
            if (stream.Length < 168L)
            {
                error = "The package is too short to contain a committed checkpoint.";
                return false;
            }

            // The newest trailer sits in the last 88 bytes. Example: a 10,000-byte file starts the
            // walk at offset 9,912.
            long currentTrailerOffset = stream.Length - 88L;
            // Offsets already visited; seeing one again means the chain loops.
            HashSet<long> visitedTrailers = [];
            long totalMetadataBytes = 0L;
            InRefPackageMetadata? activeMetadata = null;
            // Depth 0 is the active checkpoint, and each pass moves one checkpoint back.
            for (int depth = 0; ; depth++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Depth counts the trailers already processed, so trailers at depths 0 through 255
                // are examined before this limit fails the package.
                if (depth >= MaximumCheckpointChainLength)
                {
                    error = "The package checkpoint chain exceeds the local-library safety limit of " +
                            MaximumCheckpointChainLength +
                            ". Open or compact it explicitly instead.";
                    return false;
                }
                if (!visitedTrailers.Add(currentTrailerOffset))
                {
                    error = "The package checkpoint chain contains a loop.";
                    return false;
                }

                // A bad trailer on the newest checkpoint points the user to recovery; a bad
                // trailer further back is reported as a previous checkpoint.
                if (!TryReadSafeCheckpointTrailer(stream, currentTrailerOffset, out LibraryCheckpointTrailer trailer, out string trailerError))
                {
                    error = depth == 0
                        ? "The package does not end in a safely committed checkpoint. Use the package validation/recovery command before browsing it in the library. " + trailerError
                        : "A previous package checkpoint failed safe preflight. " + trailerError;
                    return false;
                }

                // Only the active checkpoint is held to the board and catalog size limits in
                // ValidateCheckpointRanges.
                bool active = depth == 0;
                if (!ValidateCheckpointRanges(stream.Length, currentTrailerOffset, trailer, active, out error))
                {
                    return false;
                }
                // TryReadSafeMetadata checks this bound too; this check produces the message with
                // the formatted limit.
                if (trailer.MetadataLength > MaximumMetadataSectionBytes)
                {
                    error = "Checkpoint metadata is larger than the local-library safety limit of " +
                            FormatLimit(MaximumMetadataSectionBytes) + ".";
                    return false;
                }
                // Written as a subtraction so the running sum cannot overflow. Example: with 60 MB
                // already counted, a 5 MB section exceeds the remaining 4 MB and fails.
                if (trailer.MetadataLength > MaximumCheckpointMetadataBudgetBytes - totalMetadataBytes)
                {
                    error = "The checkpoint metadata chain exceeds the local-library safety budget of " +
                            FormatLimit(MaximumCheckpointMetadataBudgetBytes) + ".";
                    return false;
                }
                totalMetadataBytes += trailer.MetadataLength;

                // Older checkpoints' metadata is parsed as well, so a corrupt earlier checkpoint
                // fails the whole package even though its values are discarded.
                if (!TryReadSafeMetadata(stream, trailer.MetadataOffset, trailer.MetadataLength,
                        out InRefPackageMetadata? metadata, out string metadataError))
                {
                    error = metadataError;
                    return false;
                }
                if (active)
                {
                    activeMetadata = metadata;
                }

                // A non-positive link marks the oldest checkpoint.
                if (trailer.PreviousCheckpointTrailerOffset <= 0L)
                {
                    break;
                }
                // Links must point strictly backwards; together with the visited set, this keeps
                // the walk finite.
                if (trailer.PreviousCheckpointTrailerOffset >= currentTrailerOffset)
                {
                    error = "The package checkpoint chain points forward instead of to an earlier checkpoint.";
                    return false;
                }
                currentTrailerOffset = trailer.PreviousCheckpointTrailerOffset;
            }

            if (activeMetadata is null)
            {
                error = "The active package metadata could not be inspected.";
                return false;
            }

            // The package counts as encrypted when either the active metadata or the header says
            // so.
            preflight = new PackagePreflightResult
            {
                Metadata = activeMetadata,
                IsEncrypted = activeMetadata.IsEncrypted || header.IsEncryptedPayloadPackage,
                FileLength = stream.Length,
                LastWriteTimeUtc = info.LastWriteTimeUtc
            };
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or OverflowException)
        {
            // I/O, invalid-data, JSON and overflow failures become an error message; other
            // exception types propagate.
            error = "Package preflight failed safely: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads one trailer: magic bytes in the current or legacy V5 form, then ten Int64 fields. Only
    /// the position and the magic are checked here; ValidateCheckpointRanges checks the ranges.
    /// </summary>
    private static bool TryReadSafeCheckpointTrailer(
        Stream stream,
        long trailerOffset,
        out LibraryCheckpointTrailer trailer,
        out string error)
    {
        trailer = default;
        error = string.Empty;
        // The offset must leave 88 bytes before the end of the file and must not be below the
        // 80-byte minimum.
        if (trailerOffset < 80L
            || trailerOffset > stream.Length - 88L)
        {
            error = "Checkpoint trailer position is outside the package.";
            return false;
        }

        // Moves the stream the caller shares. The reader below uses leaveOpen, so disposing it at
        // the end of the method leaves that stream open.
        stream.Position = trailerOffset;
        using BinaryReader reader = new(stream, Encoding.UTF8, leaveOpen: true);
        // ReadBytes returns fewer bytes at end of stream instead of throwing; MatchesMagic then
        // fails on the length test.
        byte[] magic = reader.ReadBytes(InRefPackageConstants.CheckpointTrailerMagic.Length);
        // The bytes read have the current magic's length, and the legacy V5 magic is compared
        // against those same bytes.
        if (!MatchesMagic(magic, InRefPackageConstants.CheckpointTrailerMagic) &&
            !MatchesMagic(magic, InRefPackageConstants.LegacyCheckpointTrailerMagicV5))
        {
            error = "Checkpoint trailer magic is missing or invalid.";
            return false;
        }
        // BinaryReader reads little-endian values on every platform.
        trailer = new LibraryCheckpointTrailer
        {
            PreviousCheckpointTrailerOffset = reader.ReadInt64(),
            MetadataOffset = reader.ReadInt64(),
            MetadataLength = reader.ReadInt64(),
            BoardOffset = reader.ReadInt64(),
            BoardLength = reader.ReadInt64(),
            CatalogOffset = reader.ReadInt64(),
            CatalogLength = reader.ReadInt64(),
            BlobOffset = reader.ReadInt64(),
            BlobLength = reader.ReadInt64(),
            CheckpointStartOffset = reader.ReadInt64()
        };
        return true;
    }

    /// <summary>
    /// Checks one trailer's numbers against each other. Every section must lie between offset 80
    /// and the trailer; metadata, board and catalog must be non-empty; and the sections must follow
    /// one of two non-overlapping orders.
    /// </summary>
    private static bool ValidateCheckpointRanges(
        long fileLength,
        long trailerOffset,
        LibraryCheckpointTrailer trailer,
        bool isActiveCheckpoint,
        out string error)
    {
        error = string.Empty;
        // Short-circuit evaluation stops at the first failing section, and that section's error
        // text is the one returned.
        if (!TryValidateSection("metadata", trailer.MetadataOffset, trailer.MetadataLength, trailerOffset,
                allowZero: false, out long metadataEnd, out error) ||
            !TryValidateSection("board", trailer.BoardOffset, trailer.BoardLength, trailerOffset,
                allowZero: false, out long boardEnd, out error) ||
            !TryValidateSection("catalog", trailer.CatalogOffset, trailer.CatalogLength, trailerOffset,
                allowZero: false, out long catalogEnd, out error) ||
            !TryValidateSection("blob", trailer.BlobOffset, trailer.BlobLength, trailerOffset,
                allowZero: true, out long blobEnd, out error))
        {
            return false;
        }

        // The checkpoint start must come no later than the metadata, which matters for the
        // metadata-first order.
        if (trailer.CheckpointStartOffset < 80L
            || trailer.CheckpointStartOffset > trailer.MetadataOffset
            || trailer.CheckpointStartOffset >= fileLength)
        {
            error = "Checkpoint start position is invalid.";
            return false;
        }

        // Metadata, board, catalog, blob in rising order, each starting at or after the previous
        // one's end. Example: start 100, metadata 100–200, board 200–500, catalog 500–600, and an
        // empty blob at 600.
        bool metadataFirstLayout = trailer.MetadataOffset >= trailer.CheckpointStartOffset &&
                                   trailer.BoardOffset >= metadataEnd &&
                                   trailer.CatalogOffset >= boardEnd &&
                                   trailer.BlobOffset >= catalogEnd;
        // The reverse order: blob, catalog, board, metadata. The start-offset test above already
        // places metadata after the start.
        bool blobFirstLayout = trailer.BlobOffset >= trailer.CheckpointStartOffset &&
                               trailer.CatalogOffset >= blobEnd &&
                               trailer.BoardOffset >= catalogEnd &&
                               trailer.MetadataOffset >= boardEnd;
        if (!metadataFirstLayout && !blobFirstLayout)
        {
            error = "Checkpoint sections overlap or use an unsupported layout.";
            return false;
        }

        // These size limits apply only to the active checkpoint.
        if (isActiveCheckpoint && trailer.BoardLength > MaximumBoardSectionBytes)
        {
            error = "The active board document is larger than the local-library safety limit of " +
                    FormatLimit(MaximumBoardSectionBytes) + ".";
            return false;
        }
        if (isActiveCheckpoint && trailer.CatalogLength > MaximumCatalogSectionBytes)
        {
            error = "The active asset catalog is larger than the local-library safety limit of " +
                    FormatLimit(MaximumCatalogSectionBytes) + ".";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks one section's offset and length against an upper bound, the trailer offset, and
    /// returns where the section ends.
    /// </summary>
    private static bool TryValidateSection(
        string name,
        long offset,
        long length,
        long upperBound,
        bool allowZero,
        out long end,
        out string error)
    {
        end = 0L;
        error = string.Empty;
        // Offsets below 80 come before any checkpoint data can start; a zero length is accepted
        // only when allowZero is set.
        if (offset < 80L || length < 0L || (!allowZero && length == 0L))
        {
            error = "Checkpoint " + name + " range is invalid.";
            return false;
        }
        // Written as a subtraction so offset + length cannot overflow. Example: offset 100, length
        // 50 and bound 140 fail because 50 > 40.
        if (offset > upperBound || length > upperBound - offset)
        {
            error = "Checkpoint " + name + " range extends beyond its trailer.";
            return false;
        }
        end = offset + length;
        return true;
    }

    /// <summary>
    /// Reads one metadata section fully into memory and deserialises it.
    /// </summary>
    private static bool TryReadSafeMetadata(
        Stream stream,
        long offset,
        long length,
        out InRefPackageMetadata? metadata,
        out string error)
    {
        metadata = null;
        error = string.Empty;
        // Besides the 8 MB cap, the int.MaxValue test keeps the cast to an array length valid.
        if (length <= 0L || length > MaximumMetadataSectionBytes || length > int.MaxValue)
        {
            error = "Checkpoint metadata length is outside the local-library safety bounds.";
            return false;
        }

        byte[] buffer = new byte[(int)length];
        stream.Position = offset;
        int totalRead = 0;
        // Stream.Read may return fewer bytes than requested, so reading loops until the buffer is
        // full or the stream ends.
        while (totalRead < buffer.Length)
        {
            int read = stream.Read(buffer, totalRead, buffer.Length - totalRead);
            if (read <= 0)
            {
                error = "Checkpoint metadata ended unexpectedly.";
                return false;
            }
            totalRead += read;
        }

        try
        {
            metadata = JsonSerializer.Deserialize<InRefPackageMetadata>(buffer, PackageMetadataJsonOptions);
            // A JSON literal null deserialises to null without an exception, so it is rejected
            // here.
            if (metadata is null)
            {
                error = "Checkpoint metadata is empty or invalid.";
                return false;
            }
            return true;
        }
        catch (JsonException exception)
        {
            error = "Checkpoint metadata JSON is invalid: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Byte-by-byte comparison; arrays of different lengths never match.
    /// </summary>
    private static bool MatchesMagic(byte[] value, byte[] expected)
    {
        if (value.Length != expected.Length) return false;
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] != expected[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// Converts bytes to whole megabytes for messages; 8 × 1024 × 1024 gives "8 MB", and fractions
    /// are rounded.
    /// </summary>
    private static string FormatLimit(long bytes)
    {
        double megabytes = bytes / 1024.0 / 1024.0;
        return $"{megabytes:0} MB";
    }

    /// <summary>
    /// Builds the entry shown for a file that could not be read. A null nominal kind means an
    /// unreadable board package. Other kinds keep their own use mode and tags, but the entry is
    /// always Unavailable and unreadable.
    /// </summary>
    private static LocalAssetLibraryEntry CreateUnreadableEntry(
        string path,
        string message,
        FileInfo? existingInfo = null,
        int? packageVersion = null,
        string packageSaveKind = "",
        LocalAssetLibraryContentKind? nominalKind = null)
    {
        // existingInfo reuses a FileInfo the caller already holds. Size and time are best effort
        // and stay 0 and default on any error.
        FileInfo info = existingInfo ?? new FileInfo(path);
        long size = 0L;
        DateTime modified = default;
        try
        {
            if (info.Exists)
            {
                size = info.Length;
                modified = info.LastWriteTimeUtc;
            }
        }
        catch
        {
        }

        // Packages are always listed under the board package provider; only other kinds are tested
        // against the managed root.
        bool isBoardPackage = nominalKind is null or
            LocalAssetLibraryContentKind.UnreadablePackage or
            LocalAssetLibraryContentKind.BoardPackage;
        bool isManagedDirectory = !isBoardPackage && IsManagedLibraryPath(path);
        // Tags are "unreadable" plus the lowercased kind name, e.g. "unreadable", "brush"; a null
        // kind gives "unreadablepackage".
        return new LocalAssetLibraryEntry
        {
            AssetId = CreatePathAssetId(path),
            ProviderId = isBoardPackage ? "board-packages" : isManagedDirectory ? "inref-managed" : "local-files",
            ProviderDisplayName = isBoardPackage ? "Board packages" : isManagedDirectory ? "InRef library" : "Local files",
            Origin = isBoardPackage
                ? LocalAssetLibraryOrigin.BoardPackage
                : (isManagedDirectory ? LocalAssetLibraryOrigin.ManagedLibrary
                                      : LocalAssetLibraryOrigin.LocalFile),
            Availability = LocalAssetLibraryAvailability.Unavailable,
            UseMode = (nominalKind ?? LocalAssetLibraryContentKind.UnreadablePackage) switch
            {
                LocalAssetLibraryContentKind.Image or LocalAssetLibraryContentKind.Video or LocalAssetLibraryContentKind.Model or LocalAssetLibraryContentKind.Audio => LocalAssetLibraryUseMode.InsertOnBoard,
                LocalAssetLibraryContentKind.Font => LocalAssetLibraryUseMode.ApplyFont,
                LocalAssetLibraryContentKind.Brush => LocalAssetLibraryUseMode.ApplyBrush,
                LocalAssetLibraryContentKind.AssetPack => LocalAssetLibraryUseMode.Unavailable,
                LocalAssetLibraryContentKind.Material => LocalAssetLibraryUseMode.Unavailable,
                _ => LocalAssetLibraryUseMode.OpenPackage
            },
            Tags = ["unreadable", (nominalKind ?? LocalAssetLibraryContentKind.UnreadablePackage).ToString().ToLowerInvariant()],
            FilePath = path,
            Title = Path.GetFileNameWithoutExtension(path),
            Kind = nominalKind ?? LocalAssetLibraryContentKind.UnreadablePackage,
            FileSizeBytes = size,
            ModifiedUtc = modified,
            IsReadable = false,
            PackageVersion = packageVersion,
            PackageSaveKind = packageSaveKind,
            StateMessage = message
        };
    }

    /// <summary>
    /// Copies a supported loose file into the addressable managed library. The
    /// source file is never moved or deleted, so external drag/drop and folder
    /// imports remain recoverable.
    /// </summary>
    public static async Task<LocalAssetLibraryImportResult> ImportIntoManagedLibraryAsync(
        string sourcePath,
        IProgress<LocalAssetLibraryImportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Set while a temporary file exists and cleared once it is committed, so the finally block
        // deletes only uncommitted data.
        string? temporaryPath = null;
        try
        {
            // Routing order: material bundle, portable OBJ bundle, brush bundle, then a
            // single-file copy. Each bundle path returns its own result; a null from the OBJ or
            // brush step falls through to the next.
            if (IsMaterialExtension(Path.GetExtension(sourcePath)))
            {
                return await ImportMaterialBundleAsync(sourcePath, progress, cancellationToken).ConfigureAwait(false);
            }

            // OBJ is a directory-sensitive model family: resolving or creating the
            // complete asset family must happen off the WPF thread before a
            // normal library copy. The importer copies the primary OBJ and every
            // referenced MTL/PNG into one bundle and commits it atomically.
            if (await TryImportPortableObjBundleAsync(sourcePath, progress, cancellationToken)
                .ConfigureAwait(false) is { } portableObjBundle)
            {
                return portableObjBundle;
            }

            // The brush plan reads the manifest on the thread pool; null means the file is not a
            // bundle and continues as a plain copy.
            BrushBundleImportPlan? brushBundle = await Task.Run(
                () => PrepareBrushBundleImport(sourcePath), cancellationToken).ConfigureAwait(false);
            if (brushBundle is not null)
            {
                return await ImportBrushBundleAsync(brushBundle, progress, cancellationToken).ConfigureAwait(false);
            }

            ManagedImportPlan plan = await Task.Run(
                () => PrepareManagedImport(sourcePath), cancellationToken).ConfigureAwait(false);
            // Checked after planning, so a cancel during the thread-pool step stops before any
            // copy.
            cancellationToken.ThrowIfCancellationRequested();
            // First progress report: 0 of the total when a copy follows, or complete at once when
            // nothing needs copying.
            progress?.Report(new LocalAssetLibraryImportProgress
            {
                SourcePath = plan.SourcePath,
                BytesCopied = plan.CopyRequired ? 0L : plan.TotalBytes,
                TotalBytes = plan.TotalBytes
            });
            if (!plan.CopyRequired)
            {
                return new LocalAssetLibraryImportResult
                {
                    Success = true,
                    DestinationPath = plan.DestinationPath
                };
            }

            string destinationDirectory = Path.GetDirectoryName(plan.DestinationPath)
                ?? throw new IOException("The managed asset folder could not be resolved.");
            // The temporary name begins with "." and ends in ".importing" inside the destination
            // folder, so a scan treats it as unrecognised and the final name appears only on
            // commit.
            temporaryPath = Path.Combine(
                destinationDirectory,
                "." + Path.GetFileName(plan.DestinationPath) + "." + Guid.NewGuid().ToString("N") + ".importing");

            // The source is opened with FileShare.Read, so opening fails while another process has
            // it open for writing. The destination uses CreateNew, so an existing file is never
            // overwritten.
            await using (FileStream source = new(plan.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            await using (FileStream destination = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                // One 1 MB buffer is reused for every chunk, and progress is reported after each
                // write.
                byte[] buffer = new byte[1024 * 1024];
                long copied = 0L;
                while (true)
                {
                    int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                        .ConfigureAwait(false);
                    if (read <= 0) break;
                    await destination.WriteAsync(
                        buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    copied += read;
                    progress?.Report(new LocalAssetLibraryImportProgress
                    {
                        SourcePath = plan.SourcePath,
                        BytesCopied = copied,
                        TotalBytes = plan.TotalBytes
                    });
                }
                // Flushed before the streams close, so every byte is written before the move.
                await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Local copy of the path for the lambda, because temporaryPath itself is cleared after
            // the commit.
            string temporaryPathToCommit = temporaryPath;
            string finalDestination = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The destination is resolved again at commit, because another import may have
                // created a file under the planned name during the copy.
                string candidate = ResolveNonDestructiveDestination(plan.SourcePath, plan.DestinationPath);
                // An existing candidate here holds identical content, so the copy is discarded and
                // that file is returned.
                if (File.Exists(candidate))
                {
                    File.Delete(temporaryPathToCommit);
                    return candidate;
                }
                // With overwrite false, a file created between the check and the move makes Move
                // throw, and the catch below turns that into a failure result.
                File.Move(temporaryPathToCommit, candidate, overwrite: false);
                return candidate;
            }, cancellationToken).ConfigureAwait(false);
            // Committed, so the finally block must not try to delete the old temporary path.
            temporaryPath = null;
            progress?.Report(new LocalAssetLibraryImportProgress
            {
                SourcePath = plan.SourcePath,
                BytesCopied = plan.TotalBytes,
                TotalBytes = plan.TotalBytes
            });
            return new LocalAssetLibraryImportResult { Success = true, DestinationPath = finalDestination };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or JsonException or ArgumentException or System.Security.SecurityException)
        {
            // The listed failure types become an unsuccessful result carrying the message;
            // anything else propagates.
            return new LocalAssetLibraryImportResult { Error = exception.Message };
        }
        finally
        {
            // Runs on success, failure and cancellation; deletion errors are ignored so they
            // cannot replace the original outcome.
            if (!string.IsNullOrWhiteSpace(temporaryPath))
            {
                try { File.Delete(temporaryPath); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Plans a single-file import without copying. It validates the source, picks the kind folder
    /// and a non-destructive destination name, and records whether a copy is needed.
    /// </summary>
    private static ManagedImportPlan PrepareManagedImport(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new IOException("The selected asset file no longer exists.");

        string extension = Path.GetExtension(sourcePath);
        // Packages, asset packs and materials are rejected here because this single-file path does
        // not handle them.
        if (!IsRecognizedExtension(extension) || PackageExtensions.Contains(extension) || IsAssetPackExtension(extension) || IsMaterialExtension(extension))
            throw new NotSupportedException("Choose an image, video, audio, supported 3D model, font, .inrefbrush, or .inrefmaterial file.");

        LocalAssetLibraryContentKind? kind = ResolveLooseFileKind(sourcePath, extension);
        if (kind is null)
            throw new NotSupportedException("The selected asset type is not supported.");

        string sourceFullPath = Path.GetFullPath(sourcePath);
        // System and per-user installed fonts are refused and stay family references.
        if (kind == LocalAssetLibraryContentKind.Font && IsWindowsInstalledFontPath(sourceFullPath))
        {
            throw new NotSupportedException("Installed Windows fonts stay as family references and are never copied into the managed library.");
        }

        string managedRoot = GetManagedImportRoot(kind.Value);
        // The kind folder is created during planning, before any copy starts.
        Directory.CreateDirectory(managedRoot);
        string destinationPath = Path.Combine(managedRoot, Path.GetFileName(sourceFullPath));
        string safeDestinationPath = ResolveNonDestructiveDestination(sourceFullPath, destinationPath);
        // No copy is needed when the source is already the destination or identical bytes already
        // sit there. Example: importing a.png when an identical a.png is already in Images returns
        // that path with CopyRequired false.
        bool copyRequired = !string.Equals(sourceFullPath, safeDestinationPath, StringComparison.OrdinalIgnoreCase) &&
                            !File.Exists(safeDestinationPath);
        // TotalBytes is the source length at planning time and is used for progress reports.
        return new ManagedImportPlan(sourceFullPath, safeDestinationPath, new FileInfo(sourceFullPath).Length, copyRequired);
    }

    private sealed record ManagedImportPlan(
        string SourcePath,
        string DestinationPath,
        long TotalBytes,
        bool CopyRequired);

    /// <summary>
    /// Plan for copying a brush manifest and its tip and thumbnail files as one folder.
    /// </summary>
    private sealed record BrushBundleImportPlan(
        string SourceManifestPath,
        string DestinationRoot,
        long TotalBytes,
        IReadOnlyList<string> CompanionPaths);

    /// <summary>
    /// Returns a plan only for brush manifests with schema 2 or later and a tip asset; anything
    /// else returns null and is imported as a single file.
    /// </summary>
    private static BrushBundleImportPlan? PrepareBrushBundleImport(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) ||
            !string.Equals(Path.GetExtension(sourcePath), ".inrefbrush", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(sourcePath)) return null;
        string sourceFullPath = Path.GetFullPath(sourcePath);
        if (!LocalAssetBrushFile.TryRead(sourceFullPath, out LocalAssetBrushFileInfo? brush, out _) ||
            brush is null || brush.Preset.SchemaVersion < 2 || !brush.Preset.HasTipAsset) return null;

        // Tip and thumbnail paths come from the preset; blanks are dropped, and a path used for
        // both is copied once.
        string[] companions = new[] { brush.Preset.TipSourcePath, brush.Preset.ThumbnailSourcePath }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Manifest size plus companion sizes, used for progress; a missing companion makes
        // FileInfo.Length throw FileNotFoundException, which the caller reports as an IOException
        // failure.
        long totalBytes = new FileInfo(sourceFullPath).Length + companions.Sum(path => new FileInfo(path).Length);
        return new BrushBundleImportPlan(
            sourceFullPath,
            GetManagedImportRoot(LocalAssetLibraryContentKind.Brush),
            totalBytes,
            companions);
    }

    /// <summary>
    /// Copies a brush bundle into its own folder under the brush root, through a staging folder
    /// committed by one move.
    /// </summary>
    private static async Task<LocalAssetLibraryImportResult> ImportBrushBundleAsync(
        BrushBundleImportPlan plan,
        IProgress<LocalAssetLibraryImportProgress>? progress,
        CancellationToken cancellationToken)
    {
        // A manifest already inside the managed library is returned as-is, with no copy.
        if (IsManagedLibraryPath(plan.SourceManifestPath))
        {
            return new LocalAssetLibraryImportResult { Success = true, DestinationPath = plan.SourceManifestPath };
        }

        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(plan.DestinationRoot);
            string baseName = Path.GetFileNameWithoutExtension(plan.SourceManifestPath);
            string destination = Path.Combine(plan.DestinationRoot, baseName);
            // First free folder name: the stem, then stem-2, stem-3, skipping any name taken by a
            // file or folder.
            for (int suffix = 2; Directory.Exists(destination) || File.Exists(destination); suffix++)
            {
                destination = Path.Combine(plan.DestinationRoot, $"{baseName}-{suffix}");
            }
            // The staging folder is hidden by its leading dot and made unique by its GUID.
            string temporary = Path.Combine(plan.DestinationRoot, $".{baseName}.{Guid.NewGuid():N}.importing");
            Directory.CreateDirectory(temporary);
            try
            {
                string sourceFolder = Path.GetDirectoryName(plan.SourceManifestPath)
                    ?? throw new IOException("The brush source folder could not be resolved.");
                string manifestName = Path.GetFileName(plan.SourceManifestPath);
                File.Copy(plan.SourceManifestPath, Path.Combine(temporary, manifestName), overwrite: false);
                // The manifest's bytes count towards progress, but the first report is sent only
                // after the first companion is copied.
                long copied = new FileInfo(plan.SourceManifestPath).Length;
                foreach (string companion in plan.CompanionPaths)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Companions keep their position relative to the manifest folder inside the
                    // bundle.
                    string relative = Path.GetRelativePath(sourceFolder, companion);
                    string destinationFile = Path.GetFullPath(Path.Combine(temporary, relative));
                    // A companion outside the manifest folder, such as "..\shared\tip.png",
                    // resolves outside the staging folder and aborts the import.
                    if (!destinationFile.StartsWith(Path.GetFullPath(temporary) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("A brush companion asset escaped its bundle folder.");
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)
                        ?? throw new IOException("A brush companion destination could not be resolved."));
                    File.Copy(companion, destinationFile, overwrite: false);
                    copied += new FileInfo(companion).Length;
                    progress?.Report(new LocalAssetLibraryImportProgress
                    {
                        SourcePath = plan.SourceManifestPath,
                        BytesCopied = copied,
                        TotalBytes = plan.TotalBytes
                    });
                }
                cancellationToken.ThrowIfCancellationRequested();
                // One Directory.Move makes the whole bundle appear at once; if another import took
                // the name in the meantime, the move throws and the staging folder is removed.
                Directory.Move(temporary, destination);
                return new LocalAssetLibraryImportResult
                {
                    Success = true,
                    DestinationPath = Path.Combine(destination, manifestName)
                };
            }
            catch
            {
                // Cleanup failures are ignored so that the original exception is the one rethrown.
                try { Directory.Delete(temporary, recursive: true); } catch { }
                throw;
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Imports an .obj through Model3DIngressPolicy as a self-contained bundle. Returns null when
    /// the file is not .obj or the payload is not portable, so the caller can fall back;
    /// destinationRootOverride redirects both the bundle folder and the staging folder.
    /// </summary>
    internal static async Task<LocalAssetLibraryImportResult?> TryImportPortableObjBundleAsync(
        string sourcePath,
        IProgress<LocalAssetLibraryImportProgress>? progress,
        CancellationToken cancellationToken,
        string? destinationRootOverride = null)
    {
        if (!string.Equals(Path.GetExtension(sourcePath), ".obj", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new IOException("The selected asset file no longer exists.");

        string sourceFullPath = Path.GetFullPath(sourcePath);
        // Preserve the original normal-library behaviour when a managed public
        // asset is simply verified: no copy, temporary directory or rewrite.
        if (destinationRootOverride is null && IsManagedLibraryPath(sourceFullPath))
        {
            return new LocalAssetLibraryImportResult
            {
                Success = true,
                DestinationPath = sourceFullPath
            };
        }

        // The first progress report uses the source file length; later reports use the payload
        // length, so the total can change during the import.
        long sourceBytes = new FileInfo(sourceFullPath).Length;
        progress?.Report(new LocalAssetLibraryImportProgress
        {
            SourcePath = sourceFullPath,
            BytesCopied = 0L,
            TotalBytes = sourceBytes
        });
        // The payload, built on the thread pool, is the source the staged bundle files are written
        // from.
        byte[] payload = await Task.Run(
            () => Model3DIngressPolicy.CreatePortableModelPayload(sourceFullPath, cancellationToken),
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // A non-portable payload returns null, so the caller goes on to its plain single-file
        // copy.
        if (!Model3DIngressPolicy.IsPortableModelPayload(payload))
        {
            return null;
        }

        // Normalised so later relative-path and containment checks compare full paths.
        string destinationRoot = Path.GetFullPath(
            destinationRootOverride ?? GetManagedImportRoot(LocalAssetLibraryContentKind.Model));
        // Stage every asset-family file privately first. A crash or cancellation
        // can leave only an ignored .importing directory, never a partial
        // addressable .obj/.mtl/texture triplet. Overridden roots use a
        // deterministic sibling staging folder next to that root.
        string stagingParent = destinationRootOverride is null
            ? Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(GetDefaultLibraryRoot()))
                    ?? throw new IOException("The managed asset library parent folder could not be resolved."),
                "AssetLibraryImportStaging", "Models")
            : Path.Combine(
                Path.GetDirectoryName(destinationRoot)
                    ?? throw new IOException("The managed model test root parent folder could not be resolved."),
                "." + Path.GetFileName(destinationRoot) + ".import-staging");
        // Each import gets its own GUID-named staging folder ending in ".importing", the pattern
        // TryDeleteManagedModelStagingDirectory requires before it deletes anything.
        string stagingRoot = Path.Combine(stagingParent, Guid.NewGuid().ToString("N") + ".importing");
        try
        {
            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Both folders are checked for reparse points before anything is written.
                Model3DIngressPolicy.EnsureManagedModelImportDirectory(
                    destinationRoot, "The managed model folder cannot cross a reparse point.");
                Model3DIngressPolicy.EnsureManagedModelImportDirectory(
                    stagingParent, "The managed model staging folder cannot cross a reparse point.");
                string stagedPrimary = Model3DIngressPolicy.MaterializePortableModelForManagedImport(
                    payload,
                    stagingRoot,
                    (copied, total) => progress?.Report(new LocalAssetLibraryImportProgress
                    {
                        SourcePath = sourceFullPath,
                        BytesCopied = copied,
                        TotalBytes = total
                    }),
                    cancellationToken);
                // The bundle root inside staging. The primary file's path relative to it is kept
                // so the file can be found again after the move.
                string bundleRoot = Path.GetFullPath(Path.Combine(stagingRoot, "payload.model"));
                string primaryRelative = Path.GetRelativePath(bundleRoot, stagedPrimary);
                cancellationToken.ThrowIfCancellationRequested();
                // Moves the whole staged bundle to a free name derived from the source file stem.
                string destinationBundle = CommitManagedModelBundle(
                    bundleRoot, destinationRoot, Path.GetFileNameWithoutExtension(sourceFullPath));
                string finalPrimary = Path.GetFullPath(
                    Path.Combine(destinationBundle, primaryRelative));
                // Final check that the moved bundle really holds a supported primary model;
                // otherwise the import fails with InvalidDataException.
                if (!File.Exists(finalPrimary) || !Model3DPreviewService.IsSupportedPath(finalPrimary))
                {
                    throw new InvalidDataException(
                        "The managed model bundle did not produce a supported primary model file.");
                }
                progress?.Report(new LocalAssetLibraryImportProgress
                {
                    SourcePath = sourceFullPath,
                    BytesCopied = payload.Length,
                    TotalBytes = payload.Length
                });
                return new LocalAssetLibraryImportResult
                {
                    Success = true,
                    DestinationPath = finalPrimary
                };
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Staging cleanup runs whether the import succeeded, failed or was cancelled; after a
            // successful commit the bundle has already been moved out of it.
            TryDeleteManagedModelStagingDirectory(stagingRoot, stagingParent);
        }
    }

    /// <summary>
    /// Moves a staged bundle folder to the first free name under destinationRoot.
    /// </summary>
    private static string CommitManagedModelBundle(
        string stagedBundle,
        string destinationRoot,
        string sourceStem)
    {
        string safeStem = string.IsNullOrWhiteSpace(sourceStem) ? "model" : sourceStem;
        // A normal user import keeps the established '-2', '-3' suffix style.
        // Highly improbable noisy races still converge through a GUID bundle so
        // another model's folder is never overwritten or merged.
        for (int suffix = 1; suffix < 10_000; suffix++)
        {
            // Suffix 1 maps to the bare stem, so names run stem, stem-2, stem-3.
            string candidateName = suffix == 1 ? safeStem : safeStem + "-" + suffix;
            string candidatePath = Path.Combine(destinationRoot, candidateName);
            if (Directory.Exists(candidatePath) || File.Exists(candidatePath)) continue;
            // The try covers a name taken between the existence test and the move; other
            // IOExceptions propagate.
            try
            {
                Directory.Move(stagedBundle, candidatePath);
                return candidatePath;
            }
            catch (IOException) when (Directory.Exists(candidatePath) || File.Exists(candidatePath))
            {
                // Another import won this exact name; choose the next free name.
                continue;
            }
        }
        // After 9,999 taken names, a GUID suffix is used.
        string uniquePath = Path.Combine(destinationRoot, safeStem + "-" + Guid.NewGuid().ToString("N"));
        Directory.Move(stagedBundle, uniquePath);
        return uniquePath;
    }

    /// <summary>
    /// Deletes a staging folder only when it has the expected shape: a direct child of
    /// stagingParent, named 32 hex digits plus ".importing", with neither the folder nor anything
    /// inside it a reparse point. Otherwise, and on I/O or access errors, the folder stays.
    /// </summary>
    private static void TryDeleteManagedModelStagingDirectory(string stagingRoot, string stagingParent)
    {
        try
        {
            if (!Directory.Exists(stagingRoot)) return;
            string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stagingRoot));
            string fullParent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stagingParent));
            string? actualParent = Path.GetDirectoryName(fullRoot);
            string name = Path.GetFileName(fullRoot);
            // Example: "0123456789abcdef0123456789abcdef.importing" is accepted, while
            // "model.importing" is kept.
            if (!string.Equals(actualParent, fullParent, StringComparison.OrdinalIgnoreCase) ||
                !name.EndsWith(".importing", StringComparison.OrdinalIgnoreCase) ||
                !Guid.TryParseExact(name[..^".importing".Length], "N", out _) ||
                (File.GetAttributes(fullRoot) & FileAttributes.ReparsePoint) != 0 ||
                HasReparseDescendant(fullRoot))
            {
                return;
            }
            Directory.Delete(fullRoot, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Depth-first walk with an explicit stack that reports whether any entry below root is a
    /// reparse point; it never descends into one, because it returns on the first it finds.
    /// </summary>
    private static bool HasReparseDescendant(string root)
    {
        Stack<string> pending = new();
        pending.Push(root);
        while (pending.Count > 0)
        {
            foreach (string child in Directory.EnumerateFileSystemEntries(pending.Pop()))
            {
                FileAttributes attributes = File.GetAttributes(child);
                if ((attributes & FileAttributes.ReparsePoint) != 0) return true;
                if ((attributes & FileAttributes.Directory) != 0) pending.Push(child);
            }
        }
        return false;
    }

    private static bool IsMaterialExtension(string extension) =>
        string.Equals(extension, ".inrefmaterial", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Loads a material manifest through LocalAssetMaterialFile and builds an ApplyMaterial entry;
    /// load failures become unreadable Material entries.
    /// </summary>
    private static LocalAssetLibraryEntry InspectMaterial(FileInfo info, CancellationToken cancellationToken)
    {
        try
        {
            LocalAssetMaterial material = LocalAssetMaterialFile.Load(info.FullName, cancellationToken);
            bool managed = IsManagedLibraryPath(info.FullName);
            // The channel list mentions metallic only when the material has a metallic map path.
            string channels = string.IsNullOrWhiteSpace(material.Settings.MetallicPath)
                ? "Colour, roughness, ambient occlusion, normal and height maps"
                : "Colour, roughness, ambient occlusion, normal, height and metallic maps";
            // Search tags drop blanks, so a material that is not upscaled gets no "upscaled" tag;
            // width and height both take the single resolution value.
            return new LocalAssetLibraryEntry
            {
                AssetId = CreatePathAssetId(info.FullName),
                ProviderId = managed ? "inref-managed" : "local-files",
                ProviderDisplayName = managed ? "InRef material library" : "Local files",
                Origin = managed ? LocalAssetLibraryOrigin.ManagedLibrary : LocalAssetLibraryOrigin.LocalFile,
                Availability = LocalAssetLibraryAvailability.Installed,
                UseMode = LocalAssetLibraryUseMode.ApplyMaterial,
                Kind = LocalAssetLibraryContentKind.Material,
                Tags = ["material", "pbr", "pom", managed ? "managed" : "local", material.Status],
                SearchTags = new[]
                {
                    material.PackName,
                    material.MapFormat,
                    material.IsUpscaled ? "upscaled" : string.Empty,
                    $"{material.Resolution} px"
                }.Where(tag => !string.IsNullOrWhiteSpace(tag)).ToArray(),
                FilePath = info.FullName,
                // Row and inspector thumbnails use the base colour map.
                PreviewFilePath = material.Settings.BaseColorPath,
                ImagePixelWidth = material.Resolution,
                ImagePixelHeight = material.Resolution,
                Title = material.Title,
                Description = (string.IsNullOrWhiteSpace(material.PackName) ? string.Empty : material.PackName + ". ") +
                    channels + " in " + material.MapFormat + " format. " +
                    (material.IsUpscaled ? $"Upscaled from {material.SourceResolution} × {material.SourceResolution} source artwork. " : string.Empty) +
                    "Apply to the selected 3D model.",
                FileSizeBytes = material.TotalSizeBytes,
                ModifiedUtc = info.LastWriteTimeUtc,
                Material = material,
                StateMessage = material.IsSeamless
                    ? $"{material.Resolution} × {material.Resolution} · seamless declared by publisher · {material.Status}"
                    : $"{material.Resolution} × {material.Resolution} · {material.Status} · seamless tiling is not verified"
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or JsonException or ArgumentException or System.Security.SecurityException)
        {
            return CreateUnreadableEntry(info.FullName, exception.Message, info,
                nominalKind: LocalAssetLibraryContentKind.Material);
        }
    }

    /// <summary>
    /// Removes image entries whose paths are listed as companions of any material in the list, so
    /// texture maps do not appear twice. Matching is on exact path text, ignoring case.
    /// </summary>
    private static void RemoveMaterialCompanionImages(List<LocalAssetLibraryEntry> entries)
    {
        HashSet<string> companions = entries.Where(entry => entry.Material is not null)
            .SelectMany(entry => entry.Material!.CompanionPaths)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Without materials there is nothing to match, so the list is left untouched.
        if (companions.Count == 0) return;

        entries.RemoveAll(entry =>
            entry.Kind == LocalAssetLibraryContentKind.Image &&
            companions.Contains(entry.FilePath));
    }

    /// <summary>
    /// Copies a material manifest and its companions into one folder under the material root,
    /// staging in a hidden folder and committing with one move. destinationRoot overrides the
    /// target root.
    /// </summary>
    internal static async Task<LocalAssetLibraryImportResult> ImportMaterialBundleAsync(
        string sourcePath,
        IProgress<LocalAssetLibraryImportProgress>? progress,
        CancellationToken cancellationToken,
        string? destinationRoot = null)
    {
        // Task.Run with an async lambda returns the inner task's result, so this awaits the whole
        // copy.
        return await Task.Run(async () =>
        {
            LocalAssetMaterial material = LocalAssetMaterialFile.Load(sourcePath, cancellationToken);
            string root = Path.GetFullPath(destinationRoot ?? GetManagedImportRoot(LocalAssetLibraryContentKind.Material));
            // A manifest already under the root is returned without copying.
            if (material.SourceManifestPath.StartsWith(
                    root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                return new LocalAssetLibraryImportResult
                {
                    Success = true,
                    DestinationPath = material.SourceManifestPath
                };
            }

            Directory.CreateDirectory(root);
            // The root is checked for reparse points before any staging folder is created inside
            // it.
            LocalAssetMaterialFile.EnsureNoReparsePoints(root);
            string name = Path.GetFileNameWithoutExtension(material.SourceManifestPath);
            // The staging name is contained in the root and hidden by its leading dot.
            string temporary = GetContainedMaterialPath(root, "." + name + "." + Guid.NewGuid().ToString("N") + ".importing");
            Directory.CreateDirectory(temporary);
            try
            {
                string sourceRoot = Path.GetDirectoryName(material.SourceManifestPath)
                    ?? throw new IOException("The material source folder could not be resolved.");
                long copied = 0L;
                progress?.Report(new LocalAssetLibraryImportProgress
                {
                    SourcePath = material.SourceManifestPath,
                    TotalBytes = material.TotalSizeBytes
                });
                // The manifest is copied first, then the companions, each placed at its path
                // relative to the manifest folder.
                foreach (string file in new[] { material.SourceManifestPath }.Concat(material.CompanionPaths))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    LocalAssetMaterialFile.EnsureNoReparsePoints(file);
                    string relative = Path.GetRelativePath(sourceRoot, file);
                    // GetContainedMaterialPath rejects a file whose relative path climbs out of
                    // the staging folder.
                    string destinationFile = GetContainedMaterialPath(temporary, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
                    LocalAssetMaterialFile.EnsureNoReparsePoints(Path.GetDirectoryName(destinationFile));
                    await using FileStream input = new(file, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    // Manifest files may be at most 256 KB; any other file at most 256 MB, reusing
                    // the board section constant.
                    long limit = IsMaterialExtension(Path.GetExtension(file)) ? 256L * 1024L : MaximumBoardSectionBytes;
                    // Checked before copying against the reported length, and again while reading
                    // in case the file grows.
                    if (input.Length > limit) throw new InvalidDataException("A material source file exceeds its import size limit.");
                    // CreateNew refuses to overwrite a file already placed in staging.
                    await using FileStream output = new(destinationFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    byte[] buffer = new byte[131072];
                    long fileCopied = 0L;
                    int read;
                    while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        fileCopied += read;
                        copied += read;
                        // The bundle as a whole is capped at 768 MB, manifest included. Example: a
                        // manifest plus three 256 MB textures passes the cap and fails.
                        if (fileCopied > limit || copied > 768L * 1024L * 1024L)
                            throw new InvalidDataException("The material bundle grew beyond the import size limit.");
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        progress?.Report(new LocalAssetLibraryImportProgress
                        {
                            SourcePath = material.SourceManifestPath,
                            BytesCopied = copied,
                            TotalBytes = material.TotalSizeBytes
                        });
                    }
                    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                }

                string manifestName = Path.GetFileName(material.SourceManifestPath);
                // Reloads the staged manifest, so a copy that no longer parses fails before it is
                // committed.
                LocalAssetMaterialFile.Load(Path.Combine(temporary, manifestName), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                string destination = GetContainedMaterialPath(root, name);
                // Tries the stem, then stem-2, stem-3, until neither a file nor a folder has the
                // name.
                for (int suffix = 2; Directory.Exists(destination) || File.Exists(destination); suffix++)
                    destination = GetContainedMaterialPath(root, name + "-" + suffix);
                // Source paths were resolved before file contents were copied.
                // Resolve both selected directories again immediately before the
                // final directory commit so a symlinked destination cannot
                // redirect or merge material files.
                GetContainedMaterialPath(root, Path.GetRelativePath(root, temporary));
                // Containment of both the staging folder and the destination is checked again
                // immediately before the move.
                GetContainedMaterialPath(root, Path.GetRelativePath(root, destination));
                LocalAssetMaterialFile.EnsureNoReparsePoints(temporary);
                // One move makes the bundle visible under its final name.
                Directory.Move(temporary, destination);
                return new LocalAssetLibraryImportResult
                {
                    Success = true,
                    DestinationPath = Path.Combine(destination, manifestName)
                };
            }
            finally
            {
                // Reached on every exit. After a successful move the staging folder is gone, so
                // only failed or cancelled imports delete it, after containment and reparse points
                // are checked again; cleanup errors are ignored.
                if (Directory.Exists(temporary))
                {
                    try
                    {
                        GetContainedMaterialPath(root, Path.GetRelativePath(root, temporary));
                        LocalAssetMaterialFile.EnsureNoReparsePoints(temporary);
                        Directory.Delete(temporary, recursive: true);
                    }
                    catch (IOException) { }
                    catch (InvalidDataException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Joins root and relative, normalises the result, and requires it to stay under root plus a
    /// separator. Example: "..\other\x.png" leaves the root and throws IOException; a rooted
    /// relative path replaces root in Path.Combine and is rejected unless it lies inside the root.
    /// </summary>
    private static string GetContainedMaterialPath(string root, string relative)
    {
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string destination = Path.GetFullPath(Path.Combine(fullRoot, relative));
        if (!destination.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new IOException("A material import target escaped its managed folder.");
        return destination;
    }


    /// <summary>
    /// Reads a string property from a JSON object. Returns false with empty text when the element
    /// is not an object, the property is missing or not a string, or the value is blank or longer
    /// than maximumLength.
    /// </summary>
    private static bool TryReceiptString(JsonElement value, string property, int maximumLength, out string text)
    {
        text = string.Empty;
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty(property, out JsonElement item) ||
            item.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        string? parsed = item.GetString();
        if (string.IsNullOrWhiteSpace(parsed) || parsed.Length > maximumLength)
            return false;

        text = parsed;
        return true;
    }
}
