/*
 * Runs an end-to-end check of text-object fonts when the program is started with a command-line
 * switch, then writes a JSON report and a PNG specimen into an output directory. TryRunFromArgs
 * looks for the switch and hands off to Run. Run goes through a fixed sequence: it checks the
 * installed-font catalog and name normalization, checks how the text view model resolves fonts,
 * round-trips a BoardDocument through JSON, renders the specimen and runs the packaged-font
 * recovery probe. Each step checks its results with Require, which throws. The first failure ends
 * the run, and TryRunFromArgs turns it into a failure report and exit code 1.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Headless WPF proof for full Windows-family language inside text objects.
/// Nothing in this harness creates placeholder text or special case text handling.
/// </summary>
public static class TextFontSmokeHarness
{
	/// <summary>
	/// The switch is matched case-insensitively at any position in the argument list, so it need
	/// not be the first argument.
	/// </summary>
	public const string CommandLineSwitch = "--text-font-smoke";

	/// <summary>
	/// The rendered PNG has these pixel dimensions, and the report records them.
	/// </summary>
	private const int SpecimenWidth = 960;
	private const int SpecimenHeight = 360;
	/// <summary>
	/// This name must not match any installed family, because Run relies on it to exercise the
	/// fallback to the default family.
	/// </summary>
	private const string MissingFamilyName =
		"InRef Deliberately Missing Smoke Font";

	/// <summary>
	/// Returns false, with exitCode 0, when the switch is absent so the caller can continue normal
	/// startup. Returns true whenever the harness ran, with exitCode 0 on success and 1 on any
	/// exception. A null args array is treated as empty.
	/// </summary>
	public static bool TryRunFromArgs(string[] args, out int exitCode)
	{
		exitCode = 0;

		var switchIndex = Array.FindIndex(
			args ?? Array.Empty<string>(),
			arg => string.Equals(
				arg,
				CommandLineSwitch,
				StringComparison.OrdinalIgnoreCase));

		if (switchIndex < 0)
			return false;

		// The null-forgiving operator holds here: a non-negative index can only come from a
		// non-null args array.
		var outputDirectory = ResolveOutputDirectory(args!, switchIndex);
		try
		{
			// Directory creation is inside the try so that a directory that cannot be created is
			// also reported as a failure.
			Directory.CreateDirectory(outputDirectory);
			Run(outputDirectory);
			Console.WriteLine($"TEXT FONT SMOKE PASSED: {outputDirectory}");
		}
		catch (Exception exception)
		{
			// The report is written before the stderr line, and TryWriteFailureReport swallows its
			// own errors, so the stderr line and exit code are always produced.
			TryWriteFailureReport(outputDirectory, exception);
			Console.Error.WriteLine($"TEXT FONT SMOKE FAILED: {exception}");
			exitCode = 1;
		}

		return true;
	}

	/// <summary>
	/// Every check throws InvalidOperationException on failure, so reaching the final WriteJson
	/// means every earlier step passed. The report's literal true flags rely on that.
	/// </summary>
	private static void Run(string outputDirectory)
	{
		var names = FontFamilyCatalog.InstalledFamilyNames.ToArray();
		Require(
			names.Length > 0,
			"The installed Windows font catalog was empty.");
		Require(
			names.All(name => !string.IsNullOrWhiteSpace(name)),
			"The installed Windows font catalog contained a blank family name.");
		// Uniqueness is checked with ordinal ignore-case, so names differing only in letter case
		// count as duplicates.
		Require(
			names.Distinct(StringComparer.OrdinalIgnoreCase).Count() == names.Length,
			"The installed Windows font catalog contained duplicate family names.");

		// The sort order is checked with the current culture, ignoring case, comparing each
		// adjacent pair. For example, "Arial" before "Consolas" compares negative and passes, and
		// equal neighbours compare as zero and also pass.
		var comparer = StringComparer.CurrentCultureIgnoreCase;
		for (var index = 1; index < names.Length; index++)
			Require(
				comparer.Compare(names[index - 1], names[index]) <= 0,
				$"The installed Windows font catalog was not sorted at '{names[index - 1]}' / '{names[index]}'.");

		// Normalization must trim surrounding spaces and must map null to "Segoe UI", the family
		// the rest of this harness treats as the default.
		Require(
			string.Equals(
				FontFamilyCatalog.NormalizeFamilyName("  Segoe UI  "),
				"Segoe UI",
				StringComparison.Ordinal),
			"Font-family normalization did not trim the requested family.");
		Require(
			string.Equals(
				FontFamilyCatalog.NormalizeFamilyName(null),
				"Segoe UI",
				StringComparison.Ordinal),
			"A blank font-family request did not normalize to the default family.");

		// The chosen name is the catalog's own spelling, so the ordinal comparisons against
		// requestedFamily further down are exact.
		var requestedFamily = PickSpecimenFamily(names);
		Require(
			FontFamilyCatalog.IsInstalled(requestedFamily),
			$"The selected specimen family '{requestedFamily}' was not reported as installed.");
		Require(
			!FontFamilyCatalog.IsInstalled(MissingFamilyName),
			"The deliberately missing font family unexpectedly resolved as installed.");

		var requestedFont = FontFamilyCatalog.Resolve(
			requestedFamily,
			sourcePath: null,
			assetId: null);
		var defaultFont = FontFamilyCatalog.Resolve("Segoe UI", null, null);
		// A missing family has to resolve to the same family as an explicit "Segoe UI" request.
		// SameFamily compares the Source strings ignoring case.
		var missingFallbackFont = FontFamilyCatalog.Resolve(
			MissingFamilyName,
			null,
			null);
		Require(
			SameFamily(defaultFont, missingFallbackFont),
			"A missing font family did not resolve to the catalog default.");

		var requestedTypeface = FontFamilyCatalog.ResolveTypeface(
			requestedFamily,
			sourcePath: null,
			assetId: null);
		Require(
			SameFamily(requestedFont, requestedTypeface.FontFamily),
			"ResolveTypeface did not retain the catalog-resolved family.");

		// The sample mixes a newline, digits and an em dash, so the rendered text has two lines
		// and at least one character outside ASCII.
		const string sampleText =
			"Sphinx of black quartz, judge my vow.\n" +
			"0123456789 — inline board text";
		// An empty path and a zero FileStamp give a text object with no backing image file. Its
		// 220-pixel height is separate from the specimen's 360-pixel canvas.
		var item = new ImageItemViewModel(
			path: string.Empty,
			stamp: new FileStamp(0L, 0L),
			pixelW: SpecimenWidth,
			pixelH: 220,
			useTiles: false,
			isMissing: false,
			isUnsupported: false,
			unsupportedReason: null)
		{
			Kind = ImageItemViewModel.BoardObjectKind.Text,
			Name = "Font smoke specimen",
			TextContent = sampleText,
			TextSize = 36,
			TextAlignment = TextAlignment.Left,
			TextColorArgb = 0xFFF2F4F8u,
			TextBoxEnabled = true,
			TextBoxFillArgb = 0xFF20242Cu,
			TextBoxBorderArgb = 0xFF4B5568u,
			TextBoxThicknessPx = 1,
			TextBoxCornerRadiusPx = 8,
			TextBoxPaddingPx = 18
		};
		// Padded values are assigned on purpose; the next two checks require the setters to have
		// trimmed them.
		item.TextFontFamilyName = $"  {requestedFamily}  ";
		item.TextFontSourcePath = null;
		item.TextFontAssetId = "  smoke-installed-font  ";
		Require(
			string.Equals(
				item.TextFontFamilyName,
				requestedFamily,
				StringComparison.Ordinal),
			"The text item did not normalize its font-family name.");
		Require(
			string.Equals(
				item.TextFontAssetId,
				"smoke-installed-font",
				StringComparison.Ordinal),
			"The text item did not normalize its font asset id.");
		Require(
			SameFamily(item.TextFontFamily, requestedFont),
			"The text item's computed FontFamily did not use FontFamilyCatalog.");

		var documentPath = Path.Combine(
			outputDirectory,
			"font-board-document.json");
		var document = BuildDocument(item);
		// The document is written as indented UTF-8 without a byte-order mark. Deserialization
		// reads from the same json string, not from the file.
		var serializerOptions = new JsonSerializerOptions { WriteIndented = true };
		var json = JsonSerializer.Serialize(
			document,
			serializerOptions);
		File.WriteAllText(documentPath, json, new UTF8Encoding(false));

		var deserialized = JsonSerializer.Deserialize<BoardDocument>(
			json) ?? throw new InvalidDataException(
				"BoardDocument JSON deserialized to null.");
		// SingleOrDefault gives null for an empty item list, which is turned into
		// InvalidDataException; more than one item makes it throw instead.
		var dto = deserialized.Items.SingleOrDefault() ??
			throw new InvalidDataException(
				"BoardDocument JSON did not retain exactly one text item.");
		Require(
			string.Equals(
				dto.TextFontFamilyName,
				requestedFamily,
				StringComparison.Ordinal),
			"BoardDocument JSON lost the text font-family name.");
		// A null source path must stay null through JSON rather than becoming an empty string.
		Require(
			dto.TextFontSourcePath == null,
			"BoardDocument JSON changed the null font source path.");
		Require(
			string.Equals(
				dto.TextFontAssetId,
				"smoke-installed-font",
				StringComparison.Ordinal),
			"BoardDocument JSON lost the text font asset id.");
		Require(
			string.Equals(
				dto.Text,
				item.TextContent,
				StringComparison.Ordinal),
			"BoardDocument JSON lost the text content.");

		// The item is rebuilt only from the DTO, so resolving the family here shows that the
		// serialized fields alone are enough to get the font back.
		var rehydrated = RehydrateTextItem(dto);
		Require(
			SameFamily(rehydrated.TextFontFamily, requestedFont),
			"The JSON-round-tripped text item did not resolve the requested family.");

		var specimenPng = Path.Combine(
			outputDirectory,
			"text-font-specimen.png");
		// The fallback typeface is resolved from the missing family name, so the last specimen
		// line is drawn in whatever that fallback resolves to.
		var foregroundPixels = RenderSpecimen(
			specimenPng,
			requestedFamily,
			requestedTypeface,
			FontFamilyCatalog.ResolveTypeface(MissingFamilyName, null, null),
			rehydrated.TextContent);
		// At least 5,000 of the 345,600 canvas pixels (960 × 360) must differ from the background
		// colour.
		Require(
			foregroundPixels >= 5_000,
			$"The rendered text specimen contained too few foreground pixels ({foregroundPixels:N0}).");

		var pngBytes = File.ReadAllBytes(specimenPng);
		Require(
			pngBytes.Length >= 4_096,
			$"The rendered text specimen was unexpectedly small ({pngBytes.Length:N0} bytes).");
		// The hash is lowercase hex of SHA-256 over the PNG bytes as written to disk.
		var pngSha256 = Convert.ToHexString(SHA256.HashData(pngBytes))
			.ToLowerInvariant();
		var recoveryProbe = VerifyUntitledRecoveryFontRetention(outputDirectory);

		var report = new
		{
			Success = true,
			InstalledFontFamilyCount = names.Length,
			CatalogSortedAndUnique = true,
			MissingFamilyFallbackVerified = true,
			DefaultFamily = "Segoe UI",
			RequestedFamily = requestedFamily,
			RequestedResolvedSource = requestedFont.Source,
			MissingFamily = MissingFamilyName,
			MissingFamilyResolvedSource = missingFallbackFont.Source,
			JsonProbe = new
			{
				DocumentVersion = deserialized.Version,
				dto.TextFontFamilyName,
				dto.TextFontSourcePath,
				dto.TextFontAssetId
			},
			RecoveryCustomFontProbe = recoveryProbe,
			Specimen = new
			{
				Width = SpecimenWidth,
				Height = SpecimenHeight,
				ForegroundPixelCount = foregroundPixels,
				PngBytes = pngBytes.Length,
				PngSha256 = pngSha256,
				Png = specimenPng
			},
			DocumentJson = documentPath
		};
		WriteJson(
			Path.Combine(outputDirectory, "text-font-smoke-report.json"),
			report);
	}

	/// <summary>
	/// The fixed Guid keeps the item Id the same on every run. Kind and TextAlignment are stored as
	/// their byte values.
	/// </summary>
	private static BoardDocument BuildDocument(ImageItemViewModel item)
	{
		return new BoardDocument
		{
			Title = "Text font smoke",
			Items =
			{
				new BoardDocument.BoardItemDto
				{
					Id = Guid.Parse("7fdf96c8-6bd5-43df-a23e-afcbd9ec1201"),
					Name = item.Name,
					Kind = (byte)item.Kind,
					W = item.PixelWidth,
					H = item.PixelHeight,
					Text = item.TextContent,
					TextSize = item.TextSize,
					TextAlign = (byte)item.TextAlignment,
					TextFontFamilyName = item.TextFontFamilyName,
					TextFontSourcePath = item.TextFontSourcePath,
					TextFontAssetId = item.TextFontAssetId,
					TextColorArgb = item.TextColorArgb,
					TextBoxEnabled = item.TextBoxEnabled,
					TextBoxFillArgb = item.TextBoxFillArgb,
					TextBoxBorderArgb = item.TextBoxBorderArgb,
					TextBoxThicknessPx = item.TextBoxThicknessPx,
					TextBoxCornerRadiusPx = item.TextBoxCornerRadiusPx,
					TextBoxPaddingPx = item.TextBoxPaddingPx
				}
			}
		};
	}

	/// <summary>
	/// Width and height are raised to at least 24 and 20; for example, a DTO width of 10 becomes
	/// 24. Each optional style field that is null in the DTO gets a fixed default, and a null
	/// family name becomes "Segoe UI".
	/// </summary>
	private static ImageItemViewModel RehydrateTextItem(
		BoardDocument.BoardItemDto dto)
	{
		return new ImageItemViewModel(
			path: string.Empty,
			stamp: new FileStamp(0L, 0L),
			pixelW: Math.Max(24, dto.W),
			pixelH: Math.Max(20, dto.H),
			useTiles: false,
			isMissing: false,
			isUnsupported: false,
			unsupportedReason: null)
		{
			Kind = ImageItemViewModel.BoardObjectKind.Text,
			Name = dto.Name ?? string.Empty,
			TextContent = dto.Text ?? string.Empty,
			TextSize = dto.TextSize,
			TextAlignment = (TextAlignment)dto.TextAlign,
			TextColorArgb = dto.TextColorArgb ?? 0xFFF2F2F2u,
			TextBoxEnabled = dto.TextBoxEnabled ?? false,
			TextBoxFillArgb = dto.TextBoxFillArgb ?? 0x26000000u,
			TextBoxBorderArgb = dto.TextBoxBorderArgb ?? 0x55000000u,
			TextBoxThicknessPx = dto.TextBoxThicknessPx ?? 1,
			TextBoxCornerRadiusPx = dto.TextBoxCornerRadiusPx ?? 6,
			TextBoxPaddingPx = dto.TextBoxPaddingPx ?? 12,
			TextFontFamilyName = dto.TextFontFamilyName ?? "Segoe UI",
			TextFontSourcePath = dto.TextFontSourcePath,
			TextFontAssetId = dto.TextFontAssetId
		};
	}

	/// <summary>
	/// Saves an autosave checkpoint whose text item refers to a packed font blob and loads it into
	/// a MainViewModel. It then checks that the blob was written out to a local file, redirects
	/// that item to a missing file, adds an item whose font file is not a font, and saves to a new
	/// package. Finally it checks that the saved package keeps the original blob, serializes no
	/// local paths, and reports a fallback in the status text.
	/// </summary>
	private static RecoveryFontProbe VerifyUntitledRecoveryFontRetention(
		string outputDirectory)
	{
		// These bytes are plain text, not a real font. The asset id is "font-" followed by the 64
		// lowercase hex characters of their SHA-256 hash.
		var packedFontBytes = Encoding.UTF8.GetBytes(
			"InRef deterministic packed-font recovery probe v1");
		var packedHash = Convert.ToHexString(
			SHA256.HashData(packedFontBytes)).ToLowerInvariant();
		var packedAssetId = $"font-{packedHash}";
		var textItemId = Guid.Parse(
			"3c16c7ff-a16f-46c7-9bb7-fd3ca58ee3c1");
		var fallbackItemId = Guid.Parse(
			"5b45011d-a9ce-4899-b04d-115e4cf3dde1");
		var recoveryPackagePath = Path.Combine(
			outputDirectory,
			"untitled-font-recovery.inref.autosave");
		var saveAsPackagePath = Path.Combine(
			outputDirectory,
			"untitled-font-recovery-save-as.inref");
		var missingCachePath = Path.Combine(
			outputDirectory,
			"removed-font-cache.ttf");
		var nonEmbeddablePath = Path.Combine(
			outputDirectory,
			"non-embeddable-font.ttf");
		// This file has a .ttf name but text content, for the second item's font source path.
		File.WriteAllBytes(
			nonEmbeddablePath,
			Encoding.UTF8.GetBytes("not an OpenType font"));

		// This is a path under LocalApplicationData derived from the blob hash. The finally block
		// removes a file there only if none existed before the probe, so an existing user file is
		// left in place.
		var cachedFontPath = Path.Combine(
			Environment.GetFolderPath(
				Environment.SpecialFolder.LocalApplicationData),
			"InRef",
			"FontCache",
			$"{packedHash}.ttf");
		var restorePreexistingCache = File.Exists(cachedFontPath);
		try
		{
			var checkpoint = new BoardDocument
			{
				Title = "Untitled custom-font recovery smoke",
				Items =
				{
					new BoardDocument.BoardItemDto
					{
						Id = textItemId,
						Name = "Recovered custom text",
						Kind = (byte)ImageItemViewModel.BoardObjectKind.Text,
						W = 520,
						H = 120,
						Text = "Recovered custom font",
						TextSize = 32,
						TextFontFamilyName = "InRef Recovery Smoke Family",
						TextFontAssetId = packedAssetId
					}
				},
				PackedAssets =
				{
					new PackedAssetRecord
					{
						PackedAssetId = packedAssetId,
						ContentHash = packedHash,
						Kind = PackedAssetKind.Font,
						OriginalName = "recovery-smoke.ttf",
						MimeType = "font/ttf",
						Extension = ".ttf",
						TransientEncodedBytes = packedFontBytes
					}
				}
			};
			// The package is written with the autosave-checkpoint save kind and the blob carried
			// in TransientEncodedBytes.
			InRefProjectFormat.Save(
				recoveryPackagePath,
				checkpoint,
				new InRefPackageWriteOptions
				{
					SaveKind = InRefPackageSaveKind.AutosaveCheckpoint
				});

			var recoveryDocument = InRefProjectFormat.Load(recoveryPackagePath);
			// The loaded document must have no FilePath; the message names the path gap this probe
			// exercises.
			Require(
				recoveryDocument.FilePath == null,
				"The recovery probe no longer exercises the serialized-document path gap.");

			// Startup recovery is suppressed so that the only document applied is the one loaded
			// here. The view model is disposed when the method exits.
			using var recovered = new MainViewModel(
				suppressStartupRecovery: true,
				createInitialBoard: true);
			// Passing the recovery package as sourcePackagePath gives the view model the package
			// the packed font came from, while preserveFilePath stays null.
			recovered.ApplyHistoryDocument(
				recoveryDocument,
				preserveFilePath: null,
				sourcePackagePath: recoveryPackagePath,
				preserveActiveSecurityBoundary: false,
				rollbackDocument: null);
			var recoveredText = recovered.Board.Items
				.SingleOrDefault(item => item.Id == textItemId) ??
				throw new InvalidDataException(
					"ApplyHistoryDocument did not restore the custom-font text item.");
			Require(
				string.Equals(
					recoveredText.TextFontAssetId,
					packedAssetId,
					StringComparison.Ordinal),
				"Untitled recovery lost the packed custom-font asset id.");
			// The source path must be set, must exist, and must hold exactly the packed bytes. The
			// third check uses the null-forgiving operator because the second check has already
			// ensured the path is non-null.
			Require(
				!string.IsNullOrWhiteSpace(recoveredText.TextFontSourcePath) &&
					File.Exists(recoveredText.TextFontSourcePath),
				"Untitled recovery did not materialize the packed custom font.");
			Require(
				File.ReadAllBytes(recoveredText.TextFontSourcePath!)
					.SequenceEqual(packedFontBytes),
				"The materialized recovery font did not match the package blob.");

			// Simulate the exactly plausible "cache disappeared, then the
			// recovered project is saved to a new path" sequence. The missing
			// external path must not displace the package's retained blob.
			recoveredText.TextFontSourcePath = missingCachePath;
			// The second text item names a font file that is not an OpenType font, together with a
			// library-style asset id. The checks after the save require both values to be dropped
			// from the package.
			recovered.Board.Items.Add(new ImageItemViewModel(
				path: string.Empty,
				stamp: new FileStamp(0L, 0L),
				pixelW: 420,
				pixelH: 100,
				useTiles: false,
				isMissing: false,
				isUnsupported: false,
				unsupportedReason: null)
			{
				Id = fallbackItemId,
				Kind = ImageItemViewModel.BoardObjectKind.Text,
				Name = "Restricted fallback text",
				TextContent = "Family-only portable fallback",
				TextSize = 28,
				TextFontFamilyName = "InRef Restricted Smoke Family",
				TextFontSourcePath = nonEmbeddablePath,
				TextFontAssetId = "library-restricted-font"
			});
			// The check that follows expects SaveBoard to write the package at this new path.
			recovered.Board.FilePath = saveAsPackagePath;
			recovered.Board.IsDirty = true;
			recovered.SaveBoard();
			Require(
				File.Exists(saveAsPackagePath),
				"Recovered custom-font Save As did not create a package.");

			var savedDocument = InRefProjectFormat.Load(saveAsPackagePath);
			var savedText = savedDocument.Items.Single(item =>
				item.Id == textItemId);
			// Even though its source path now points at a missing file, the recovered item must
			// keep its packed asset id and must not serialize any local path.
			Require(
				savedText.TextFontSourcePath == null,
				"Save As serialized a local path for the recovered packed font.");
			Require(
				string.Equals(
					savedText.TextFontAssetId,
					packedAssetId,
					StringComparison.Ordinal),
				"Save As did not retain the recovered packed font asset id.");
			var savedFallback = savedDocument.Items.Single(item =>
				item.Id == fallbackItemId);
			Require(
				savedFallback.TextFontSourcePath == null,
				"A non-embeddable custom font leaked its external path into the package document.");
			Require(
				savedFallback.TextFontAssetId == null,
				"A non-embeddable library id was serialized as if it were a package blob id.");
			// Both phrases must appear in the status text, compared ignoring case.
			Require(
				recovered.StatusText.Contains(
					"Font fallback",
					StringComparison.OrdinalIgnoreCase) &&
					recovered.StatusText.Contains(
						"no external font path",
						StringComparison.OrdinalIgnoreCase),
				"The successful save did not surface its custom-font portability fallback.");

			// The blob is looked up in the saved package's own catalog, with the asset id compared
			// ignoring case. Its bytes must then equal the original probe bytes.
			var savedCatalog = InRefPackageReader.ReadCatalog(saveAsPackagePath);
			var retainedFont = savedCatalog.Assets.SingleOrDefault(asset =>
				asset.Kind == PackedAssetKind.Font &&
				string.Equals(
					asset.PackedAssetId,
					packedAssetId,
					StringComparison.OrdinalIgnoreCase)) ??
				throw new InvalidDataException(
					"The Save As package catalog lost the recovered font blob.");
			Require(
				InRefBlobStore.ReadBlob(saveAsPackagePath, retainedFont)
					.SequenceEqual(packedFontBytes),
				"The Save As package did not retain the recovery package's font bytes.");

			return new RecoveryFontProbe(
				RecoveryPackagePath: recoveryPackagePath,
				SaveAsPackagePath: saveAsPackagePath,
				PackedAssetId: packedAssetId,
				MaterializedFromRecoveryPackage: true,
				RetainedAfterMissingCacheSaveAs: true,
				ExternalFallbackPathSerialized: false,
				SaveWarningSurfaced: true);
		}
		finally
		{
			// Cleanup errors are swallowed so that they cannot hide the probe's result or
			// exception.
			if (!restorePreexistingCache)
				try { if (File.Exists(cachedFontPath)) File.Delete(cachedFontPath); }
				catch { }
		}
	}

	/// <summary>
	/// Draws the background, a rounded panel and four text lines into a DrawingVisual and renders
	/// them at 96 DPI in Pbgra32. It counts pixels that differ from the background, writes the PNG
	/// to outputPath and returns the count.
	/// </summary>
	private static int RenderSpecimen(
		string outputPath,
		string specimenFamilyName,
		Typeface requestedTypeface,
		Typeface fallbackTypeface,
		string sampleText)
	{
		var background = Color.FromRgb(22, 25, 32);
		var drawing = new DrawingVisual();
		// The drawing context has to be closed by this using block before the visual is rendered,
		// or the drawn content is not yet committed.
		using (var context = drawing.RenderOpen())
		{
			var backgroundBrush = FrozenBrush(background);
			var panelBrush = FrozenBrush(Color.FromRgb(32, 36, 44));
			var borderBrush = FrozenBrush(Color.FromRgb(75, 85, 104));
			var headerBrush = FrozenBrush(Color.FromRgb(242, 244, 248));
			var mutedBrush = FrozenBrush(Color.FromRgb(159, 171, 190));
			var accentBrush = FrozenBrush(Color.FromRgb(101, 181, 255));

			context.DrawRectangle(
				backgroundBrush,
				pen: null,
				new Rect(0, 0, SpecimenWidth, SpecimenHeight));
			// The 0.5 offsets place the 1-pixel pen on pixel centres. The rectangle runs from 24.5
			// to 935.5 horizontally, so the inset is 24.5 on both sides.
			context.DrawRoundedRectangle(
				panelBrush,
				new Pen(borderBrush, 1),
				new Rect(24.5, 24.5, SpecimenWidth - 49, SpecimenHeight - 49),
				radiusX: 12,
				radiusY: 12);
			DrawText(
				context,
				"INREF TEXT FONT VERIFICATION",
				FontFamilyCatalog.ResolveTypeface("Segoe UI", null, null),
				15,
				accentBrush,
				new Point(52, 48),
				maxWidth: SpecimenWidth - 104);
			DrawText(
				context,
				"Installed family: " + specimenFamilyName,
				requestedTypeface,
				21,
				headerBrush,
				new Point(52, 82),
				maxWidth: SpecimenWidth - 104);
			// Only the sample text is limited in height, to 118; text beyond that is trimmed with
			// an ellipsis.
			DrawText(
				context,
				sampleText,
				requestedTypeface,
				36,
				headerBrush,
				new Point(52, 126),
				maxWidth: SpecimenWidth - 104,
				maxHeight: 118);
			DrawText(
				context,
				"Missing-family fallback → Segoe UI",
				fallbackTypeface,
				18,
				mutedBrush,
				new Point(52, 286),
				maxWidth: SpecimenWidth - 104);
		}

		var bitmap = new RenderTargetBitmap(
			SpecimenWidth,
			SpecimenHeight,
			96,
			96,
			PixelFormats.Pbgra32);
		bitmap.Render(drawing);
		bitmap.Freeze();

		// Pbgra32 uses 4 bytes per pixel, so each row is 3,840 bytes and the buffer is 1,382,400
		// bytes.
		var stride = SpecimenWidth * 4;
		var pixels = new byte[stride * SpecimenHeight];
		bitmap.CopyPixels(pixels, stride, 0);
		var foregroundPixels = 0;
		for (var offset = 0; offset < pixels.Length; offset += 4)
		{
			// Bytes are stored in B, G, R, A order. A pixel counts when any of the four differs
			// from the opaque background, so anti-aliased edge pixels count too.
			if (pixels[offset] != background.B ||
				pixels[offset + 1] != background.G ||
				pixels[offset + 2] != background.R ||
				pixels[offset + 3] != background.A)
			{
				foregroundPixels++;
			}
		}

		var encoder = new PngBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(bitmap));
		using var output = File.Create(outputPath);
		encoder.Save(output);
		return foregroundPixels;
	}

	/// <summary>
	/// MaxTextWidth is clamped to at least 1. MaxTextHeight is set only for a finite maxHeight, so
	/// the default of infinity leaves the height unlimited.
	/// </summary>
	private static void DrawText(
		DrawingContext drawing,
		string text,
		Typeface typeface,
		double size,
		Brush brush,
		Point origin,
		double maxWidth,
		double maxHeight = double.PositiveInfinity)
	{
		var formatted = new FormattedText(
			text,
			CultureInfo.InvariantCulture,
			FlowDirection.LeftToRight,
			typeface,
			size,
			brush,
			1.0)
		{
			MaxTextWidth = Math.Max(1, maxWidth),
			TextAlignment = TextAlignment.Left,
			Trimming = TextTrimming.CharacterEllipsis
		};
		if (!double.IsPositiveInfinity(maxHeight))
			formatted.MaxTextHeight = Math.Max(1, maxHeight);
		drawing.DrawText(formatted, origin);
	}

	/// <summary>
	/// A frozen brush cannot be modified after this point.
	/// </summary>
	private static SolidColorBrush FrozenBrush(Color color)
	{
		var brush = new SolidColorBrush(color);
		brush.Freeze();
		return brush;
	}

	/// <summary>
	/// Tries Consolas, then Arial, then Segoe UI, matching ignoring case and returning the
	/// catalog's spelling. If none is installed it takes the first name in the sorted catalog,
	/// which Run has already checked is non-empty.
	/// </summary>
	private static string PickSpecimenFamily(string[] installedNames)
	{
		string[] preferred = ["Consolas", "Arial", "Segoe UI"];
		foreach (var candidate in preferred)
		{
			var match = installedNames.FirstOrDefault(name =>
				string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase));
			if (!string.IsNullOrWhiteSpace(match))
				return match;
		}

		return installedNames[0];
	}

	/// <summary>
	/// Two families match if they are the same instance or if their Source strings are equal
	/// ignoring case.
	/// </summary>
	private static bool SameFamily(FontFamily left, FontFamily right)
	{
		return ReferenceEquals(left, right) ||
			string.Equals(
				left.Source,
				right.Source,
				StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// The argument after the switch is taken as the output directory unless it starts with "--".
	/// For example, "--text-font-smoke out" gives the full path of "out", while "--text-font-smoke
	/// --x" or a trailing switch uses the default diagnostics location.
	/// </summary>
	private static string ResolveOutputDirectory(
		string[] args,
		int switchIndex)
	{
		if (switchIndex + 1 < args.Length &&
			!args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal))
		{
			return Path.GetFullPath(args[switchIndex + 1]);
		}

		return GeneratedArtifactPaths.Diagnostics("text-font-smoke");
	}

	/// <summary>
	/// The failure report has the same file name as the success report, so it replaces any earlier
	/// report in that directory.
	/// </summary>
	private static void TryWriteFailureReport(
		string outputDirectory,
		Exception exception)
	{
		try
		{
			Directory.CreateDirectory(outputDirectory);
			WriteJson(
				Path.Combine(
					outputDirectory,
					"text-font-smoke-report.json"),
				new
				{
					Success = false,
					Error = exception.ToString()
				});
		}
		catch
		{
			// The stderr failure remains the process result.
		}
	}

	/// <summary>
	/// Writes indented JSON as UTF-8 without a byte-order mark, in the same way as the board
	/// document.
	/// </summary>
	private static void WriteJson(string path, object value)
	{
		File.WriteAllText(
			path,
			JsonSerializer.Serialize(
				value,
				new JsonSerializerOptions { WriteIndented = true }),
			new UTF8Encoding(false));
	}

	private static void Require(bool condition, string message)
	{
		if (!condition)
			throw new InvalidOperationException(message);
	}

	/// <summary>
	/// The probe's results, included in the success report; its flags are literals that hold only
	/// because every check before the return passed.
	/// </summary>
	private sealed record RecoveryFontProbe(
		string RecoveryPackagePath,
		string SaveAsPackagePath,
		string PackedAssetId,
		bool MaterializedFromRecoveryPackage,
		bool RetainedAfterMissingCacheSaveAs,
		bool ExternalFallbackPathSerialized,
		bool SaveWarningSurfaced);
}
