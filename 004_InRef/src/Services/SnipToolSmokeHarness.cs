/*
 * Runs an end-to-end check of the Snip tool when the process gets the --snip-smoke argument. It
 * renders a board in an off-screen window, drives rendering by pumping the dispatcher, and cuts a
 * Snip from two screen points. It then saves the board as a package, reloads it, and reloads a
 * moved copy. TryRunFromArgs parses the options and writes the JSON report. Run performs the steps
 * in a fixed order and records failed checks as messages through Check, so one failure does not
 * stop the later checks. The remaining helpers build, compare and wait for bitmaps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using InRef.Controls;
using InRef.Models;
using InRef.Services.Package;
using InRef.ViewModels;

namespace InRef.Services;

public static class SnipToolSmokeHarness
{
/// <summary>
/// Result serialized to the JSON report; each pass flag and measurement is copied from a local in
/// Run, and Passed is true only when Failures is empty.
/// </summary>
public sealed class SnipSmokeReport
{
public DateTime CreatedUtc { get; set; }
public bool Passed { get; set; }
public double CaptureMilliseconds { get; set; }
public int CapturedPixelWidth { get; set; }
public int CapturedPixelHeight { get; set; }
public int ItemCountAfterCapture { get; set; }
public bool PrimarySelectionPassed { get; set; }
public bool MutualExclusionPassed { get; set; }
public bool TinySelectionPassed { get; set; }
public bool WarmImageRenderedWithoutViewportChange { get; set; }
public bool CopiedFileRenderedWithoutViewportChange { get; set; }
public bool SnipRenderedWithoutViewportChange { get; set; }
public bool FixedCameraPreserved { get; set; }
public double CopiedFileRenderMilliseconds { get; set; }
public double SnipRenderMilliseconds { get; set; }
public double PlacementMaximumErrorWorld { get; set; }
public int EmbeddedAssetCount { get; set; }
public long EmbeddedAssetBytes { get; set; }
public string ReportPath { get; set; } = string.Empty;
public List<string> Failures { get; set; } = [];
public string RunDirectory { get; set; } = string.Empty;
public string PreviewPath { get; set; } = string.Empty;
public string SavedBoardPath { get; set; } = string.Empty;
public string MovedBoardPath { get; set; } = string.Empty;
public string SourceSha256 { get; set; } = string.Empty;
public string PackedSha256 { get; set; } = string.Empty;
}

/// <summary>
/// Returns false without touching anything when --snip-smoke is absent, so normal startup
/// continues; otherwise it always returns true, with exitCode 0 on pass, 2 when any check failed,
/// and 1 when Run threw.
/// </summary>
public static bool TryRunFromArgs(string[] args, out int exitCode)
{
exitCode = 0;
var cut = Array.FindIndex(args, arg => string.Equals(arg, "--snip-smoke", StringComparison.OrdinalIgnoreCase));
if (cut < 0) return false;

var outputRoot = GeneratedArtifactPaths.Diagnostics("SnipSmoke");
string? reportPath = null;
// Only arguments after the --snip-smoke flag are scanned, and unknown ones are ignored.
for (var index = cut + 1; index < args.Length; index++)
{
// The ++index consumes the option's value; a trailing --out or --report with no value is skipped,
// and the default stays.
if (string.Equals(args[index], "--out", StringComparison.OrdinalIgnoreCase) &&
++index < args.Length) outputRoot = Path.GetFullPath(args[index]);
else if (string.Equals(args[index], "--report", StringComparison.OrdinalIgnoreCase) &&
++index < args.Length) reportPath = Path.GetFullPath(args[index]);
}

outputRoot = Path.GetFullPath(outputRoot);
reportPath ??= Path.Combine(outputRoot, "report.json");
try
{
var report = Run(outputRoot, reportPath);
WriteReport(report);
Console.WriteLine($"Snip smoke report: {report.ReportPath}");
Console.WriteLine(report.Passed
? $"PASS | {report.CapturedPixelWidth} x {report.CapturedPixelHeight} px | {report.EmbeddedAssetCount} packed assets"
: "FAIL | " + string.Join(" | ", report.Failures));
exitCode = report.Passed ? 0 : 2;
}
catch (Exception ex)
{
// Run may throw before any directory exists, so the report folder is created here before the
// failure report is written.
Directory.CreateDirectory(Path.GetDirectoryName(reportPath) ?? outputRoot);
WriteReport(new SnipSmokeReport
{
ReportPath = reportPath,
CreatedUtc = DateTime.UtcNow,
Passed = false,
Failures = [ex.ToString()]
});
Console.Error.WriteLine(ex);
exitCode = 1;
}
return true;
}

private static SnipSmokeReport Run(string outputRoot, string reportPath)
{
var failures = new List<string>();
// The timestamp plus dash takes 16 characters and the dashless GUID takes 32, so cutting to 24
// keeps the timestamp and the first 8 GUID hex digits.
var runTag = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..24];
var runDir = Path.Combine(outputRoot, runTag);
var packageDir = Path.Combine(runDir, "package");
var movedDir = Path.Combine(runDir, "moved");
Directory.CreateDirectory(packageDir);
Directory.CreateDirectory(movedDir);
var boardPath = Path.Combine(packageDir, "snip-board.inref");
var movedBoardPath = Path.Combine(movedDir, "snip-board-moved.inref");
var previewPath = Path.Combine(runDir, "snip-capture.png");

// Started before any setup, so CaptureMilliseconds covers the fixture, renders and image waits as
// well as the Snip itself.
var captureTimer = System.Diagnostics.Stopwatch.StartNew();
int capturedWidth = 0, capturedHeight = 0;
string sourcePath = string.Empty, sourceHash = string.Empty, packedHash = string.Empty;
int embeddedAssetCount = 0;
long embeddedAssetBytes = 0;
double placementError = double.PositiveInfinity;
int itemCountAfterCapture = 0;
bool primarySelectionPassed = false, mutualExclusionPassed = false, tinySelectionPassed = false;
bool warmImagePassed = false, copiedFilePassed = false, snipPassed = false, fixedCameraPassed = false;
double copiedRenderMs = 0, snipRenderMs = 0;
// Disposed in the outer finally, after the window has been closed by the inner finally.
var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
try
{
var canvas = new BoardCanvas { ViewModel = vm, Width = 720, Height = 520 };
// Placed at -32000 with no activation or taskbar entry, so the canvas is laid out and rendered for
// real while staying out of view.
var window = new Window
{
Width = 720,
Height = 520,
Content = canvas,
ShowActivated = false,
ShowInTaskbar = false,
WindowStyle = WindowStyle.None,
ResizeMode = ResizeMode.NoResize,
Left = -32000,
Top = -32000,
Title = "InRef Snip Smoke Harness"
};
try
{
var dimensionCenter = new Point(25, -15);
var dimension = vm.AddShapeAtWorld(dimensionCenter, ImageItemViewModel.ShapePresetKind.Rectangle);
dimension.Name = "Snip smoke fixture";
dimension.ShapeFillArgb = 0xFF2F7DE1;
dimension.ShapeBorderArgb = 0xFFFFD166;
dimension.ShapeBorderWidthPx = 5;
vm.ShowGrid = true;
vm.GridStep = 32;
window.Show();
canvas.SetPerformanceTestViewport(1.35, dimensionCenter, new Size(720, 520), navigationActive: false);
// Each render wait records the current Sequence and then pumps until it grows, which proves that a
// new render happened after the state change.
Check(PumpUntil(() => canvas.LastRenderPerformance.Sequence > 0, 5000), "Initial board render timed out.", failures);

// The two captures bracket a selection clear and a forced re-render, so any pixel difference could
// only come from selection drawing.
var unselectedBefore = canvas.CaptureSnipBoardSurfaceForDiagnostics();
vm.Board.ClearSelection();
var unselectedSequenceBefore = canvas.LastRenderPerformance.Sequence;
canvas.InvalidateVisual();
Check(PumpUntil(() => canvas.LastRenderPerformance.Sequence > unselectedSequenceBefore, 5000),
"Unselected board render timed out.", failures);
var unselectedAfter = canvas.CaptureSnipBoardSurfaceForDiagnostics();
Check(BitmapPixelsEqual(unselectedBefore, unselectedAfter), "Snip capture included selection chrome.", failures);
vm.Board.SetPrimarySelection(dimension);
var selectedSequenceBefore = canvas.LastRenderPerformance.Sequence;
canvas.InvalidateVisual();
Check(PumpUntil(() => canvas.LastRenderPerformance.Sequence > selectedSequenceBefore, 5000),
"Selected board render timed out.", failures);
// The camera generation and visible world rect are captured before any image is added; they are
// compared after the Snip renders to show that no viewport change was needed.
var communicationSnapshot = canvas.LastRenderPerformance;
var cameraGeneration = communicationSnapshot.ViewportGeneration;
var visibleWorldBefore = canvas.GetVisibleWorldRect();

var ready = Path.Combine(runDir, "fixed-camera-warm-image.png");
SaveBitmap(CreateStreamingFixtureBitmap(48, 36, 0xFF2F7DE1, 0xFFFFD166), ready);
var warmImage = vm.AddImage(ready, canvas.ScreenToWorld(new Point(80, 80)));
warmImagePassed = WaitForAutomaticImageRender(
vm,
canvas,
warmImage,
5000,
out _);
Check(warmImagePassed, "The fixed-camera warm image did not render automatically.", failures);

var copiedSource = Path.Combine(runDir, "fixed-camera-copied-file.png");
SaveBitmap(CreateStreamingFixtureBitmap(52, 40, 0xFFE05A47, 0xFF78D6C6), copiedSource);
var copiedImage = vm.AddImage(
copiedSource,
canvas.ScreenToWorld(new Point(640, 80)));
copiedFilePassed = WaitForAutomaticImageRender(
vm,
canvas,
copiedImage,
5000,
out copiedRenderMs);
Check(copiedFilePassed, "A newly copied file did not render until the viewport changed.", failures);

// Pen is armed first so that arming Snip has something to disarm; Snip is then turned off so that
// the diagnostic calls below run with no tool active.
vm.PenToolEnabled = true;
vm.SnipToolEnabled = true;
mutualExclusionPassed = vm.SnipToolEnabled && !vm.PenToolEnabled && !vm.EraserToolEnabled && !vm.ArrowToolEnabled;
Check(mutualExclusionPassed, "Snip did not disarm the other board tools.", failures);
vm.SnipToolEnabled = false;

var itemCountBefore = vm.Board.Items.Count;
// A 1×1 screen-pixel drag must return null and leave the item count unchanged.
var tiny = canvas.CreateSnipFromScreenPointsForDiagnostics(new Point(20, 20), new Point(21, 21));
tinySelectionPassed = tiny == null && vm.Board.Items.Count == itemCountBefore;
Check(tinySelectionPassed, "A click-sized Snip unexpectedly created an image.", failures);

// The drag runs from bottom-right to top-left, so the expected world bounds start at the end
// point; this checks that the rectangle is normalized.
var startScreen = new Point(510, 380);
var endScreen = new Point(210, 140);
var expectedStart = canvas.ScreenToWorld(endScreen);
var expectedEnd = canvas.ScreenToWorld(startScreen);
var image = canvas.CreateSnipFromScreenPointsForDiagnostics(startScreen, endScreen);
captureTimer.Stop();
Check(image != null, "The board region did not produce a Snip image.", failures);
if (image is not null)
{
itemCountAfterCapture = vm.Board.Items.Count;
primarySelectionPassed = ReferenceEquals(vm.Board.SelectedItem, image) &&
image.IsSelected && vm.Board.SelectionCount == 1;
Check(itemCountAfterCapture == itemCountBefore + 1, "Snip did not add exactly one board item.", failures);
Check(primarySelectionPassed, "The new Snip image was not the sole primary selection.", failures);
Check(vm.Board.IsDirty, "Snip insertion did not mark the board dirty.", failures);
Check(image.Kind == ImageItemViewModel.BoardObjectKind.Image, "Snip created a non-image board item.", failures);
Check(image.Z > dimension.Z, "Snip was not placed above the captured source content.", failures);

// The error is the largest of the four edge differences between the Snip's world bounds and the
// world-space drag corners.
placementError = new[]
{
Math.Abs(image.WorldBounds.Left - expectedStart.X),
Math.Abs(image.WorldBounds.Top - expectedStart.Y),
Math.Abs(image.WorldBounds.Right - expectedEnd.X),
Math.Abs(image.WorldBounds.Bottom - expectedEnd.Y)
}.Max();
// The tolerance is 1/0.9, about 1.111 world units.
Check(placementError <= 1.0 / 0.9,
$"Snip world placement drifted by {placementError:0.###} units.", failures);

sourcePath = image.Path;
Check(File.Exists(sourcePath), "The staged Snip PNG does not exist.", failures);
if (File.Exists(sourcePath))
{
var sourceBytes = File.ReadAllBytes(sourcePath);
// This hash of the staged PNG is compared later with the file that stays after save and with the
// packed blob.
sourceHash = Convert.ToHexString(SHA256.HashData(sourceBytes));
File.Copy(sourcePath, previewPath, overwrite: true);
var bitmap = LoadBitmap(sourcePath);
capturedWidth = bitmap.PixelWidth;
capturedHeight = bitmap.PixelHeight;
Check(capturedWidth > 0 && capturedHeight > 0, "The staged Snip PNG has invalid dimensions.", failures);
Check(BitmapHasVisibleVariation(bitmap),
"The captured Snip is visually uniform; fixture content was not captured.", failures);
}

snipPassed = WaitForAutomaticImageRender(
vm,
canvas,
image,
5000,
out snipRenderMs);
Check(snipPassed, "A newly created Snip did not render until the viewport changed.", failures);
communicationSnapshot = canvas.LastRenderPerformance;
// Both the viewport generation and the visible rect (within 0.001) must be unchanged since the
// snapshot taken before the images were added.
fixedCameraPassed = communicationSnapshot.ViewportGeneration == cameraGeneration &&
RectNearlyEquals(canvas.GetVisibleWorldRect(), visibleWorldBefore);
Check(fixedCameraPassed, "The immediate-image regression changed the camera while waiting for media.", failures);

vm.Board.FilePath = boardPath;
vm.SaveBoard();

var watcherDebounce = System.Diagnostics.Stopwatch.StartNew();
// The predicate turns true at 700 ms, under the 1000 ms timeout, so this simply pumps the
// dispatcher for about 700 ms after the save; the result is ignored.
PumpUntil(() => watcherDebounce.ElapsedMilliseconds >= 700, timeoutMs: 1000);
Check(File.Exists(boardPath), "Portable board was not saved: " + vm.StatusText, failures);
Check(!vm.Board.IsDirty, "Board remained dirty after the Snip package save.", failures);
// After the save, both the preferred image source and Path must point into the package instead of
// the staged file.
Check(InRefPackageMediaSource.IsPackageMediaSource(
image.GetPreferredImageSource()),
"Live Snip item was not rebound to packaged media.", failures);
Check(InRefPackageMediaSource.IsPackageMediaSource(image.Path),
"Live Snip item retained its staged source path after package save.", failures);
Check(!image.IsMissing, "Live Snip item was marked missing after its staged source was packaged.", failures);

// The staged PNG may remain on disk after packaging; if it does, its bytes must still match the
// captured hash.
if (!string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath))
{
var retainedHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sourcePath)));
Check(retainedHash == sourceHash,
"The session image retained for Undo/Redo no longer matches the captured PNG.", failures);
}

if (File.Exists(boardPath))
{
var loaded = InRefProjectFormat.Load(boardPath);
var entry = loaded.Items.SingleOrDefault(item => item.Id == image.Id);
Check(entry != null, "Saved package is missing the Snip item.", failures);
Check(entry?.PackedMedia != null && string.IsNullOrWhiteSpace(entry.Path),
"Saved Snip retained an external file reference.", failures);
embeddedAssetCount = loaded.PackedAssets.Count;
embeddedAssetBytes = loaded.PackedAssets.Sum(asset => asset.BlobLength);
// At least two packed assets are required, per the message an original and a preview.
Check(embeddedAssetCount >= 2,
"Saved Snip package is missing its original or preview asset.", failures);

// The item's packed asset is looked up by PackedAssetId, and its blob is read back from the
// package file and hashed.
var packedAsset = entry?.PackedMedia == null
? null
: loaded.PackedAssets.SingleOrDefault(asset => asset.PackedAssetId == entry.PackedMedia.PackedAssetId);
Check(packedAsset != null && packedAsset.BlobLength > 0,
"Saved Snip original blob is empty or missing.", failures);
if (packedAsset != null)
{
packedHash = Convert.ToHexString(SHA256.HashData(InRefBlobStore.ReadBlob(boardPath, packedAsset)));
Check(string.Equals(sourceHash, packedHash, StringComparison.OrdinalIgnoreCase),
"Packed Snip bytes differ from the captured PNG.", failures);
}

// Loading a copy from a separate empty directory must find the Snip's packed media and must leave
// no other file beside the copy.
File.Copy(boardPath, movedBoardPath, overwrite: true);
var movedLoaded = InRefProjectFormat.Load(movedBoardPath);
Check(movedLoaded.Items.Any(item => item.Id == image.Id && item.PackedMedia != null),
"Moved package could not restore the Snip media reference.", failures);
var adjacentArtifacts = Directory.GetFiles(movedDir)
.Where(path => !string.Equals(path, movedBoardPath, StringComparison.OrdinalIgnoreCase))
.ToList();
Check(adjacentArtifacts.Count == 0,
"Moved package created adjacent artifacts: " + string.Join(", ",
adjacentArtifacts.Select(Path.GetFileName)), failures);
}
}
}
finally { window.Close(); }
return new SnipSmokeReport
{
ReportPath = Path.GetFullPath(reportPath),
CreatedUtc = DateTime.UtcNow,
Passed = failures.Count == 0,
Failures = failures,
RunDirectory = runDir,
PreviewPath = previewPath,
SavedBoardPath = boardPath,
MovedBoardPath = movedBoardPath,
CaptureMilliseconds = captureTimer.Elapsed.TotalMilliseconds,
CapturedPixelWidth = capturedWidth,
CapturedPixelHeight = capturedHeight,
ItemCountAfterCapture = itemCountAfterCapture,
PrimarySelectionPassed = primarySelectionPassed,
MutualExclusionPassed = mutualExclusionPassed,
TinySelectionPassed = tinySelectionPassed,
WarmImageRenderedWithoutViewportChange = warmImagePassed,
CopiedFileRenderedWithoutViewportChange = copiedFilePassed,
SnipRenderedWithoutViewportChange = snipPassed,
FixedCameraPreserved = fixedCameraPassed,
CopiedFileRenderMilliseconds = copiedRenderMs,
SnipRenderMilliseconds = snipRenderMs,
PlacementMaximumErrorWorld = placementError,
EmbeddedAssetCount = embeddedAssetCount,
EmbeddedAssetBytes = embeddedAssetBytes,
SourceSha256 = sourceHash,
PackedSha256 = packedHash
};
}
finally
{
vm.Dispose();
}
}

private static BitmapSource LoadBitmap(string path)
{
// OnLoad decodes the whole file during EndInit, and Freeze makes the bitmap read-only and usable
// from any thread.
var frame = new BitmapImage();
frame.BeginInit();
frame.CacheOption = BitmapCacheOption.OnLoad;
frame.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
frame.EndInit();
frame.Freeze();
return frame;
}

/// <summary>
/// Draws a two-colour checkerboard of 6×6-pixel cells; for example, pixel (7,2) gives cell sum 1+0,
/// which is odd, so it takes secondArgb.
/// </summary>
private static BitmapSource CreateStreamingFixtureBitmap(
int width,
int height,
uint firstArgb,
uint secondArgb)
{
// Bgra32 uses 4 bytes per pixel; checked arithmetic throws instead of wrapping for very large
// sizes.
var stride = checked(width * 4);
var pixels = new byte[checked(stride * height)];
for (var y = 0; y < height; y++)
for (var x = 0; x < width; x++)
{
var color = (((x / 6) + (y / 6)) % 2 == 0) ? firstArgb : secondArgb;
var offset = y * stride + x * 4;
// The ARGB value is written low byte first, so 0xFF2F7DE1 becomes bytes E1,7D,2F,FF, which is the
// B,G,R,A order Bgra32 expects.
pixels[offset] = (byte)color;
pixels[offset + 1] = (byte)(color >> 8);
pixels[offset + 2] = (byte)(color >> 16);
pixels[offset + 3] = (byte)(color >> 24);
}

var wb = BitmapSource.Create(
width,
height,
96,
96,
System.Windows.Media.PixelFormats.Bgra32,
null,
pixels,
stride);
wb.Freeze();
return wb;
}

private static void SaveBitmap(BitmapSource bitmap, string path)
{
Directory.CreateDirectory(Path.GetDirectoryName(path) ?? Environment.CurrentDirectory);
var encoder = new PngBitmapEncoder();
encoder.Frames.Add(BitmapFrame.Create(bitmap));
// FileMode.Create overwrites an existing file at the path.
using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
encoder.Save(stream);
}

/// <summary>
/// Succeeds only when the streamer has published the item's preview, the preview is in the cache,
/// and a render newer than the publication has finished without error, all while the harness leaves
/// the camera alone.
/// </summary>
private static bool WaitForAutomaticImageRender(
MainViewModel vm,
BoardCanvas canvas,
ImageItemViewModel item,
int timeoutMs,
out double elapsedMilliseconds)
{
var bitmapPublished = 0;
var sequenceObservedAfterPublication = -1L;
void OnBitmapAvailable(string source)
{
// Events for other sources are ignored; the match is case-insensitive on the item's preferred
// preview source.
if (!string.Equals(source, item.GetPreferredPreviewSource(), StringComparison.OrdinalIgnoreCase))
return;
// Only the first matching event records the render sequence, because CompareExchange writes only
// while the value is still -1.
Interlocked.CompareExchange(ref sequenceObservedAfterPublication,
canvas.LastRenderPerformance.Sequence, -1);
Interlocked.Exchange(ref bitmapPublished, 1);
}
// Interlocked and Volatile keep the handler's writes visible to the pumping loop if the event is
// raised on another thread; the handler is always removed in the finally block.
vm.Streamer.BitmapAvailable += OnBitmapAvailable;
var timer = System.Diagnostics.Stopwatch.StartNew();
try
{
var completed = PumpUntil(() =>
{
if (Volatile.Read(ref bitmapPublished) == 0)
return false;
if (!IsImagePreviewReady(vm, item))
return false;
return canvas.LastRenderPerformance.Sequence >
Interlocked.Read(ref sequenceObservedAfterPublication) &&
string.IsNullOrWhiteSpace(canvas.LastRenderPerformance.RenderError);
}, timeoutMs);
// On timeout this still holds the full elapsed time and the method returns false.
elapsedMilliseconds = timer.Elapsed.TotalMilliseconds;
return completed;
}
finally
{
timer.Stop();
vm.Streamer.BitmapAvailable -= OnBitmapAvailable;
}
}

private static bool IsImagePreviewReady(MainViewModel vm, ImageItemViewModel item)
{
var path = item.GetPreferredPreviewSource();
if (string.IsNullOrWhiteSpace(path)) return false;

// The decode width is the smaller of the board's PreviewDecodeWidth and the item's pixel width,
// and at least 1; with 512 and a 48 px item it is 48, and the minimum asked for is min(64, 48) =
// 48.
var maxWidth = Math.Max(1, Math.Min(vm.Board.Settings.PreviewDecodeWidth,
Math.Max(1, item.PixelWidth)));
return vm.Streamer.Cache.TryGetBestPreview(
path,
Math.Min(64, maxWidth),
maxWidth,
out _);
}

private static bool RectNearlyEquals(Rect left, Rect right) =>
Math.Abs(left.X - right.X) <= 0.001 &&
Math.Abs(left.Y - right.Y) <= 0.001 &&
Math.Abs(left.Width - right.Width) <= 0.001 &&
Math.Abs(left.Height - right.Height) <= 0.001;

/// <summary>
/// Compares the centre pixel with points inset 4 px from the top-left, top-right and bottom-left
/// corners; for a 300×240 image these are (150,120), (4,4), (295,4) and (4,235). Any difference
/// counts as content.
/// </summary>
private static bool BitmapHasVisibleVariation(BitmapSource bitmap)
{
BitmapSource source = bitmap;
if (source.Format != System.Windows.Media.PixelFormats.Bgra32)
{
source = new System.Windows.Media.Imaging.FormatConvertedBitmap(
source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
source.Freeze();
}

var stride = source.PixelWidth * 4;
var pixels = new byte[stride * source.PixelHeight];
source.CopyPixels(pixels, stride, 0);

uint ReadPixel(int x, int y)
{
// Clamping keeps reads inside bitmaps smaller than the 4 px inset.
var offset = Math.Clamp(y, 0, source.PixelHeight - 1) * stride + Math.Clamp(x, 0, source.PixelWidth - 1) * 4;
return (uint)(pixels[offset] | (pixels[offset + 1] << 8) |
(pixels[offset + 2] << 16) | (pixels[offset + 3] << 24));
}

var center = ReadPixel(source.PixelWidth / 2, source.PixelHeight / 2);
return center != ReadPixel(4, 4) ||
center != ReadPixel(Math.Max(0, source.PixelWidth - 5), 4) ||
center != ReadPixel(4, Math.Max(0, source.PixelHeight - 5));
}

private static bool BitmapPixelsEqual(BitmapSource? left, BitmapSource? right)
{
// Null inputs or different sizes count as not equal; otherwise both images are converted to Bgra32
// and compared byte by byte.
if (left == null || right == null ||
left.PixelWidth != right.PixelWidth || left.PixelHeight != right.PixelHeight)
return false;

var leftFrame = ConvertToBgra32(left);
var rightFrame = ConvertToBgra32(right);
var stride = checked(leftFrame.PixelWidth * 4);
var length = checked(stride * leftFrame.PixelHeight);
var leftPixels = new byte[length];
var rightPixels = new byte[length];
leftFrame.CopyPixels(leftPixels, stride, 0);
rightFrame.CopyPixels(rightPixels, stride, 0);
return leftPixels.AsSpan().SequenceEqual(rightPixels);
}

private static BitmapSource ConvertToBgra32(BitmapSource source)
{
if (source.Format == System.Windows.Media.PixelFormats.Bgra32)
return source;
var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
converted.Freeze();
return converted;
}

/// <summary>
/// Each pass pushes a nested dispatcher frame that ends when a Background-priority callback runs,
/// so higher-priority work such as rendering gets to run first. The predicate is checked once more
/// after the loop, so even with a zero timeout the current state is returned. It must be called on
/// the dispatcher thread.
/// </summary>
private static bool PumpUntil(Func<bool> predicate, int timeoutMs)
{
var timer = System.Diagnostics.Stopwatch.StartNew();
while (!predicate() && timer.ElapsedMilliseconds < timeoutMs)
{
var frame = new System.Windows.Threading.DispatcherFrame();
System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
System.Windows.Threading.DispatcherPriority.Background,
() => frame.Continue = false);
System.Windows.Threading.Dispatcher.PushFrame(frame);
}
return predicate();
}

private static void Check(bool condition, string failure, ICollection<string> failures)
{
if (!condition) failures.Add(failure);
}

private static void WriteReport(SnipSmokeReport report)
{
Directory.CreateDirectory(Path.GetDirectoryName(report.ReportPath) ?? Environment.CurrentDirectory);
var options = new JsonSerializerOptions { WriteIndented = true };
// Indented JSON overwrites any existing report at ReportPath.
File.WriteAllText(report.ReportPath, JsonSerializer.Serialize(report, options));
}
}
