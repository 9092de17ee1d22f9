/*
 * Runs an end-to-end check of the asset library window against a fixture folder and writes JSON
 * reports and PNG captures to the output directory. It first probes preview decoding and filter
 * feedback, then writes three fixture files with a shared unique suffix into the scanned folder.
 * Next it builds the real window and view model and moves the window's content into an off-screen
 * borderless host window. It then drives scanning, filters, search, keyboard activation, previews,
 * renders and dropdown menus, checking each state with Require. The finally block restores the
 * application's shutdown mode, disposes the view model and deletes the fixtures, even when a check
 * throws or a cart-only run returns early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;
using InRef.ViewModels.AssetLibrary;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

// Deterministic UI verification for the production window.
public static partial class AssetLibraryVisualSmokeHarness{
/// <summary>
/// rootPath is the folder the providers scan and the place where the fixtures are written. When
/// cartOnly is true, the run stops right after the first-open and cart reports.
/// </summary>
private static void Run(string rootPath, string outputDirectory, bool cartOnly = false){
// Every fixture path below is built inside rootPath, so a missing folder would make the first file
// write fail; checking here fails fast with a clearer message.
Require(Directory.Exists(rootPath), "Asset fixture folder does not exist: " + rootPath);
// Decode behaviour is exercised before the fixtures are materialized.
RunPreviewDecoding(outputDirectory);
// The filter-feedback probe runs before the UI fixtures are generated.
WriteJson(
Path.Combine(outputDirectory,"asset-library-refresh-stability-report.json"),
AssertFilterFeedbackStaysIdle(outputDirectory));
// The "N" format gives 32 hex digits with no hyphens. Each run therefore gets fixture names that
// cannot clash with files left behind by earlier runs, and the exact-path lookups later match only
// this run's files.
var fixtureSuffix=Guid.NewGuid().ToString("N");
// All three fixtures live inside rootPath so that the provider scan catalogues them. They differ
// only in extension and prefix, so each one exercises a different classification: asset pack,
// board package and image.
var unresolvedAssetPackPath=Path.Combine(rootPath,"asset-pack-unresolved-"+fixtureSuffix+".inrefpack");
var boardPackagePath=Path.Combine(rootPath,"asset-library-board-"+fixtureSuffix+".norvedor");
var productImagePath=Path.Combine(rootPath,"000-vault-detail-"+fixtureSuffix+".png");
// These locals are declared outside the try so that the finally block can undo whatever was
// created before a failure; null means that step was never reached.
LocalAssetLibraryViewModel? viewModel=null;
Window? hostWindow=null;
Application? app=null;
var originalShutdownMode=default(ShutdownMode?);
try{
// This image is looked up later by its exact path in the default Images view and again in the All
// view.
WriteVaultDetailFixture(productImagePath);

// The content is plain text rather than a real pack, so the pack resolver cannot verify it; the
// entry must then stay catalogued but unavailable. UTF8Encoding(false) writes the text with no
// byte-order mark.
File.WriteAllText(
unresolvedAssetPackPath,
"Opaque signed-delivery fixture. The resolver is intentionally unavailable.",
new System.Text.UTF8Encoding(false));

// Saving a real board document lets the scan classify this file as a readable board package with
// an append route, in contrast to the opaque pack above.
InRef.Services.InRefProjectFormat.Save(
boardPackagePath,
new InRef.Models.BoardDocument{Title="Asset Library board package fixture"});

// The recording bridge counts insert, link, refresh and pack calls. Routing is proven by comparing
// these counts before and after each action.
var boardBridge=new RecordingBoardBridge();
var cartReportPath=Path.Combine(outputDirectory,"window-cart-"+fixtureSuffix+".json");
// This window is not shown here; its DataContext and Content are taken out and handed to
// CreateRenderHost.
var window=new LocalAssetLibraryWindow(rootPath,boardBridge,null,cartReportPath)
{
ShowActivated=false,
ShowInTaskbar=false
};
// The as-cast followed by ?? throw turns a missing or differently typed DataContext into an
// immediate failure instead of a null reference later.
viewModel=window.DataContext as LocalAssetLibraryViewModel??
throw new InvalidOperationException("The Asset Library window did not expose its real view model.");
var content=window.Content as FrameworkElement??
throw new InvalidOperationException("The Asset Library window did not expose renderable content.");
var host=CreateRenderHost(window,content,viewModel);

// Hosting and rendering need the running WPF Application; without one the run stops here before
// any window is shown.
app=Application.Current??throw new InvalidOperationException(
"The Asset Library visual smoke requires the running WPF application.");
// The original mode is saved so that finally can restore it. Explicit shutdown keeps the
// application alive when the temporary host window closes.
originalShutdownMode=app.ShutdownMode;
app.ShutdownMode=ShutdownMode.OnExplicitShutdown;
// Placing the window at -20000 on both axes keeps it off every screen while it still lays out and
// renders at 1220 by 780. No chrome, no resizing, no activation and no taskbar entry keep it out
// of the user's way.
hostWindow=new Window
{
Content=host,
Width=1220,
Height=780,
Left=-20000,
Top=-20000,
WindowStyle=WindowStyle.None,
ResizeMode=ResizeMode.NoResize,
ShowActivated=false,
ShowInTaskbar=false
};
// Showing the host puts the content into a live visual tree, which the rendering, layout and
// dispatcher waits below depend on.
hostWindow.Show();

// The initial provider scan may take up to 30 seconds. After it completes, IsBusy must be false
// before any view state is trusted.
WaitForTask(viewModel.RefreshAsync(),TimeSpan.FromSeconds(30),"asset provider scan");
Require(!viewModel.IsBusy,"The Asset Library remained busy after its provider scan.");
// This is captured before anything changes the filter, so it records the category the library
// opens on.
var openFilterId=viewModel.SelectedFilter?.FilterId;
Require(
string.Equals(openFilterId,"images",StringComparison.Ordinal),
"The Asset Library did not open on Images (selected '"+(openFilterId??"<none>")+"').");
Require(viewModel.VisibleTiles.Count>0,
"The default Images view did not expose a tile from the local fixture.");
Require(viewModel.VisibleTiles.All(tile=>
tile.Entry.Kind==LocalAssetLibraryContentKind.Image),
"The default Images view included another asset kind.");
// A promotion placement spanning 2 columns by 2 rows covers 2 × 2 = 4 grid cells, the four-cell
// card the message refers to.
Require(viewModel.TileRows.SelectMany(band=>band.Placements).Any(placement=>
placement.IsPromotion && placement.ColumnSpan==2 && placement.RowSpan==2),
"The live Images view did not expose a four-cell promotional card.");

// SingleOrDefault throws if two tiles share the path, and ?? throw fails if none does. The path
// comparison ignores case.
var firstOpenImageTile=viewModel.VisibleTiles.SingleOrDefault(tile=>
string.Equals(tile.Entry.FilePath,productImagePath,StringComparison.OrdinalIgnoreCase))??
throw new InvalidOperationException("The first-open image fixture was absent from Images.");
// The preview must arrive without any category switch. The check that follows confirms that
// preparing it did not change the selected filter either.
WaitForCondition(
()=>firstOpenImageTile.Preview is System.Windows.Media.Imaging.BitmapSource,
TimeSpan.FromSeconds(10),
"first-open Images preview without a category cycle");
Require(
string.Equals(viewModel.SelectedFilter?.FilterId,"images",StringComparison.Ordinal),
"Preparing the first-open image preview changed the selected category.");
// The cast cannot fail here because the wait above succeeded only once Preview was a BitmapSource.
var previewPixels=(System.Windows.Media.Imaging.BitmapSource)firstOpenImageTile.Preview!;
WriteJson(Path.Combine(outputDirectory,"asset-library-first-open-report.json"),new
{
passed=true,
selectedCategory=viewModel.SelectedFilter?.FilterId,
firstOpenAssetId=firstOpenImageTile.Entry.AssetId,
firstOpenPixelWidth=previewPixels.PixelWidth,
firstOpenPixelHeight=previewPixels.PixelHeight,
categoryCycled=false
});
// The cart report is written before the cartOnly exit, so cart-only runs still produce it.
WriteJson(
Path.Combine(outputDirectory,"asset-library-cart-ui-report.json"),
AssertCartPanel(window,host,viewModel,productImagePath,outputDirectory,boardBridge,cartReportPath));
// Returning here still runs the finally block, so cart-only runs clean up the same way as full
// runs.
if(cartOnly){ return; }

// Chrome and background-refresh navigation are checked only on full runs, using the tile that was
// verified on first open.
AssertWindowChrome(window,host);
WriteJson(
Path.Combine(outputDirectory,"asset-library-product-navigation-report.json"),
AssertBackgroundFilterRefreshPreservesProductPage(window,host,viewModel,firstOpenImageTile));
var promotionLayout=AssertPromotionMosaicLayout();
var sourceFilter=AssertSourceFiltering(viewModel);

// Switching to "all" makes VisibleEntries span every kind so that the per-kind counts below are
// meaningful.
SelectFilter(viewModel,"all");
// Every enum value gets a key, including kinds with zero entries, so the name lookups below never
// throw for a defined kind. For example, one music file and one sound-effect file give
// kinds["Audio"] == 2, which meets the >= 2 rule.
var kinds=Enum.GetValues<LocalAssetLibraryContentKind>().ToDictionary(
kind=>kind.ToString(),
kind=>viewModel.VisibleEntries.Count(entry=>entry.Kind==kind));
Require(kinds["Image"]>0,"The local fixture did not contribute an image asset.");
Require(kinds["Audio"]>=2,"The local fixture did not contribute both audio-role assets.");
Require(kinds["Font"]>0,"The Windows-installed font provider returned no assets.");
Require(kinds["Brush"]>0,"The built-in brush provider returned no assets.");
Require(kinds["BoardPackage"]>0,"The generated .norvedor board package was not catalogued as a board package.");
Require(kinds["AssetPack"]>0,"The unresolved .inrefpack delivery was not retained in the Packs catalog.");
// The pack is found by its exact path rather than by kind, so other packs in the folder cannot
// satisfy the checks that follow.
var assetPackEntry=viewModel.VisibleEntries.SingleOrDefault(entry=>
string.Equals(entry.FilePath,unresolvedAssetPackPath,StringComparison.OrdinalIgnoreCase))??
throw new InvalidOperationException("The unresolved .inrefpack fixture was absent after scanning.");
// The following checks together require the pack to be inert: it must not be available, readable,
// usable or routed to insertion, and its message must give both the signature and provider
// reasons.
Require(assetPackEntry.Kind==LocalAssetLibraryContentKind.AssetPack,
"The .inrefpack fixture was conflated with a board or unreadable board package.");
Require(assetPackEntry.Availability==LocalAssetLibraryAvailability.Unavailable,
"The unresolved .inrefpack fixture was advertised as available.");
Require(!assetPackEntry.IsReadable,"The unresolved .inrefpack fixture was advertised as verified/readable.");
Require(assetPackEntry.UseMode==LocalAssetLibraryUseMode.Unavailable,
"The unresolved .inrefpack fixture retained an actionable use mode.");
Require(assetPackEntry.SuggestedInsertOperation==LocalAssetLibraryInsertOperation.None,
"The unresolved .inrefpack fixture was routed to a board insertion operation.");
Require(!assetPackEntry.CanRequestInsertion,
"The unresolved .inrefpack fixture allowed an insertion request.");
Require(
assetPackEntry.StateMessage.Contains(
"cannot verify its signature",StringComparison.OrdinalIgnoreCase) &&
assetPackEntry.StateMessage.Contains("verified NorveDor.com provider",StringComparison.OrdinalIgnoreCase),
"The unresolved .inrefpack fixture did not expose the actionable verification/provider reason.");
// Selecting the pack and then laying out again makes the bound primary-action state and button
// visibility reflect this entry before they are read.
viewModel.SelectedEntry=assetPackEntry;
Layout(host,NormalWidth,NormalHeight);
Require(
!viewModel.HasPrimaryAction && !viewModel.CanInsert,
"The unresolved .inrefpack fixture exposed an enabled or visible primary action contract.");
// The button is found by its automation id in the rendered tree. Both a missing button and a
// duplicate id fail here.
var primaryAction=Descendants(host).OfType<System.Windows.Controls.Button>().SingleOrDefault(button=>
string.Equals(System.Windows.Automation.AutomationProperties.GetAutomationId(button),
"AssetLibrary.PrimaryAction",StringComparison.Ordinal))??
throw new InvalidOperationException("The Asset Library primary action button was missing.");
var primaryActionHidden=primaryAction.Visibility==Visibility.Collapsed;
Require(primaryActionHidden,
"The unresolved .inrefpack fixture left a dead primary action visible.");
// The insert count is snapshotted before the request. An unchanged count afterwards proves that
// the request never reached the bridge.
var insertCountBeforeAssetPackRequest=boardBridge.InsertCount;
WaitForTask(viewModel.RequestSelectedInsertionAsync(),TimeSpan.FromSeconds(5),"unavailable asset-pack insertion suppression");
var assetPackInsertionSuppressed=boardBridge.InsertCount==insertCountBeforeAssetPackRequest;
Require(assetPackInsertionSuppressed,
"The unresolved .inrefpack fixture reached the local board insertion bridge.");

// The board package is checked as the positive counterpart: same scan, but a requestable append
// route and a visible, enabled primary action.
var boardPackageEntry=viewModel.VisibleEntries.SingleOrDefault(entry=>
string.Equals(entry.FilePath,boardPackagePath,StringComparison.OrdinalIgnoreCase))??
throw new InvalidOperationException("The generated .norvedor board package fixture was absent after scanning.");
Require(boardPackageEntry.Kind==LocalAssetLibraryContentKind.BoardPackage,
"The generated .norvedor fixture did not remain a board package.");
Require(
boardPackageEntry.UseMode==LocalAssetLibraryUseMode.OpenPackage &&
boardPackageEntry.SuggestedInsertOperation==LocalAssetLibraryInsertOperation.AppendBoardPackage,
"The generated .norvedor fixture lost its board-package append route.");
Require(boardPackageEntry.CanRequestInsertion,
"The generated .norvedor board package was not requestable.");
viewModel.SelectedEntry=boardPackageEntry;
Layout(host,NormalWidth,NormalHeight);
// All three parts must hold: the view-model flags and the rendered button visibility.
var boardPackagePrimaryActionVisible=
viewModel.HasPrimaryAction && viewModel.CanInsert && primaryAction.Visibility==Visibility.Visible;
Require(boardPackagePrimaryActionVisible,
"The .norvedor board package primary append action was hidden or disabled.");

string[] expectedFilters=["all","images","audio","brushes","fonts"];
foreach(var filterId in expectedFilters){
Require(viewModel.Filters.Any(filter=>filter.FilterId==filterId),
"The '"+filterId+"' Asset Library filter was missing.");
}
// This dictionary is passed to each AssertKindFilter call and then included in the final report.
var filterCounts=new Dictionary<string,int>(StringComparer.Ordinal);
AssertKindFilter(viewModel,"images",LocalAssetLibraryContentKind.Image,filterCounts);
AssertKindFilter(viewModel,"audio",LocalAssetLibraryContentKind.Audio,filterCounts);
AssertKindFilter(viewModel,"brushes",LocalAssetLibraryContentKind.Brush,filterCounts);
AssertKindFilter(viewModel,"fonts",LocalAssetLibraryContentKind.Font,filterCounts);
SelectFilter(viewModel,"all");
// The whitespace guard comes first because Path.GetFullPath throws on empty or whitespace input.
// GetFullPath normalizes the catalogued path before it is compared with the fixture path.
var imageTile=viewModel.VisibleTiles.SingleOrDefault(tile=>
!string.IsNullOrWhiteSpace(tile.Entry.FilePath) &&
string.Equals(Path.GetFullPath(tile.Entry.FilePath),productImagePath,StringComparison.OrdinalIgnoreCase))??
throw new InvalidOperationException("The deterministic Vault detail image was not catalogued.");
var audioTile=RequireTile(viewModel,LocalAssetLibraryContentKind.Audio);
var brushTile=RequireTile(viewModel,LocalAssetLibraryContentKind.Brush);
var fontTile=RequireTile(viewModel,LocalAssetLibraryContentKind.Font);
// This tile must come from the scanned provider under a fixed asset id and the Material kind; no
// fixture created in this run supplies it.
var materialTile=viewModel.VisibleTiles.SingleOrDefault(tile=>
string.Equals(tile.Entry.AssetId,"asset-fantasy-oak-planks",StringComparison.Ordinal) &&
tile.Entry.Kind==LocalAssetLibraryContentKind.Material)??
throw new InvalidOperationException("The published oak material asset was absent from the real Vault provider.");
// Revision 4, the provider id, the apply-material mode, a non-null material bundle and an existing
// preview file must all hold at once.
Require(
materialTile.Entry.AssetRevision==4 &&
string.Equals(materialTile.Entry.ProviderId,"norvedor-web-store",StringComparison.Ordinal) &&
materialTile.Entry.UseMode==LocalAssetLibraryUseMode.ApplyMaterial &&
materialTile.Entry.Material is not null &&
File.Exists(materialTile.Entry.PreviewFilePath),
"The published oak material tile lost its revision, provider, bundle, or polished thumbnail.");
// ToArray evaluates the filter once so that both Any scans read the same snapshot.
var audioEntries=viewModel.VisibleEntries.Where(entry=>
entry.Kind==LocalAssetLibraryContentKind.Audio).ToArray();
Require(audioEntries.Any(entry=>entry.AudioRole==LocalAssetLibraryAudioRole.Music &&
entry.Tags.Contains("music",StringComparer.OrdinalIgnoreCase)) &&
audioEntries.Any(entry=>entry.AudioRole==LocalAssetLibraryAudioRole.SoundEffect &&
entry.Tags.Contains("sfx",StringComparer.OrdinalIgnoreCase)),
"Audio Asset Library entries did not preserve distinct Music and SFX intent.");

// The title is uppercased with the current culture. Matching tiles must therefore be found by a
// case-insensitive search, and every result's search index must contain the query under
// CurrentCultureIgnoreCase.
var searchQuery=imageTile.Entry.Title.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
viewModel.SearchText=searchQuery;
Require(viewModel.VisibleTiles.Any(tile=>string.Equals(tile.Entry.AssetId,
imageTile.Entry.AssetId,StringComparison.Ordinal)),
"Searching for an image title did not retain the matching image tile.");
Require(viewModel.VisibleTiles.All(tile=>
tile.Entry.SearchIndex.Contains(searchQuery,StringComparison.CurrentCultureIgnoreCase)),
"Search returned a tile whose provider-neutral search index did not match the query.");
// While a query is active, the layout must contain no promotion placements at all.
Require(!viewModel.TileRows.SelectMany(band=>band.Placements).Any(placement=>placement.IsPromotion),
"Search results retained editorial promotion sizing instead of a uniform result grid.");
// The count is recorded before clearing so that the report shows how many results the query
// returned.
var resultCountBeforeClear=viewModel.VisibleTiles.Count;
Require(resultCountBeforeClear>0,"Asset Library search unexpectedly returned no results.");
// Layout runs before the lookup so that the clear button exists and its visibility reflects the
// non-empty query.
Layout(host,NormalWidth,NormalHeight);
var clearSearch=Descendants(host).OfType<System.Windows.Controls.Button>().SingleOrDefault(button=>
string.Equals(System.Windows.Automation.AutomationProperties.GetAutomationId(button),
"AssetLibrary.ClearSearch",StringComparison.Ordinal))??
throw new InvalidOperationException("The compact Asset Library search did not expose its clear action.");
Require(clearSearch.Visibility==Visibility.Visible,
"The Asset Library clear-search action was not visible for a non-empty query.");
// Raising ClickEvent directly runs the button's routed click handling without any real input
// device.
clearSearch.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent,clearSearch));
var searchClearedByAction=string.IsNullOrEmpty(viewModel.SearchText);
Require(searchClearedByAction,"The Asset Library clear-search action did not clear the active query.");
Require(viewModel.TileRows.SelectMany(band=>band.Placements).Any(placement=>placement.IsPromotion),
"Clearing search did not restore the live promotional layout.");

// A TextBox whose DataContext is the view model is passed as the focused element; Enter on it must
// be ignored and must leave the brush tile selected. GetAwaiter().GetResult() blocks until
// activation finishes.
viewModel.SelectedTile=brushTile;
var keyboardSelection=viewModel.SelectedTile;
var editorKeyHandled=ActivateFromFocus(window,
new System.Windows.Controls.TextBox{DataContext=viewModel}).GetAwaiter().GetResult();
Require(!editorKeyHandled,"Enter on an unrelated control was treated as tile activation.");
Require(ReferenceEquals(viewModel.SelectedTile,keyboardSelection),
"Enter on an unrelated control changed the selected asset.");
// A Button carrying the image tile as its DataContext is passed as the focused element; activation
// must accept it and select that tile.
var focusedTileProbe=new System.Windows.Controls.Button{DataContext=imageTile};
var tileKeyHandled=ActivateFromFocus(window, focusedTileProbe).GetAwaiter().GetResult();
Require(tileKeyHandled,"Enter activation did not recognize the currently focused visible tile.");
Require(ReferenceEquals(viewModel.SelectedTile,imageTile),
"Focused-tile activation did not update selection.");

// Under the Images filter the brush tile is no longer visible, so activating a button bound to it
// must be rejected.
SelectFilter(viewModel,"images");
var staleKeyboardProbe=new System.Windows.Controls.Button{DataContext=brushTile};
var staleKeyHandled=ActivateFromFocus(window, staleKeyboardProbe).GetAwaiter().GetResult();
Require(!staleKeyHandled,
"Keyboard activation accepted a stale tile that was no longer visible after filtering.");
// None of the three activations above may have requested insertion; InsertCount has stayed at zero
// since the window was built.
Require(boardBridge.InsertCount==0,
"Selecting a tile from the keyboard unexpectedly requested board insertion.");
// The view returns to "all" so that every representative tile is visible again for preview
// loading.
SelectFilter(viewModel,"all");

// All five previews load concurrently under one 30-second limit, then each is checked against its
// kind.
WaitForTask(Task.WhenAll(
viewModel.EnsureTilePreviewAsync(imageTile),
viewModel.EnsureTilePreviewAsync(audioTile),
viewModel.EnsureTilePreviewAsync(brushTile),
viewModel.EnsureTilePreviewAsync(fontTile),
viewModel.EnsureTilePreviewAsync(materialTile)),TimeSpan.FromSeconds(30),"representative static previews");
AssertStaticPreview(imageTile,LocalAssetLibraryContentKind.Image);
AssertStaticPreview(audioTile,LocalAssetLibraryContentKind.Audio);
AssertStaticPreview(brushTile,LocalAssetLibraryContentKind.Brush);
AssertStaticPreview(fontTile,LocalAssetLibraryContentKind.Font);
AssertStaticPreview(materialTile,LocalAssetLibraryContentKind.Material);
var materialPreview=materialTile.Preview;
// The && chain reads the file size only after the preview is known to exist and be frozen. The
// file's decoded size must be exactly 1024 by 1024 pixels.
Require(
materialPreview is not null && materialPreview.IsFrozen &&
Services.WicDecode.TryReadPixelSize(materialTile.Entry.PreviewFilePath,out var materialWidth,out var materialHeight,out _) &&
materialWidth==1024 && materialHeight==1024,
"The real Vault material tile did not expose a frozen preview of its authored 1024 square polished ball.");

SelectFilter(viewModel,"images");
// This takes the first 16 tiles plus every promotion candidate. Distinct requests a tile that is
// in both sets only once; for example, a candidate at position 3 is loaded a single time.
WaitForTask(Task.WhenAll(viewModel.VisibleTiles.Take(16).Concat(
viewModel.VisibleTiles.Where(tile=>tile.IsPromotionCandidate)).Distinct().ToArray()
.Select(viewModel.EnsureTilePreviewAsync)),TimeSpan.FromSeconds(30),"normal gallery previews");
// The selected tile's detail preview must exist before the capture, or the rendered detail panel
// would be empty.
viewModel.SelectedTile=imageTile;
WaitForCondition(()=>viewModel.SelectedPreview is not null,
TimeSpan.FromSeconds(15),"selected image detail preview");
var normalPath=Path.Combine(outputDirectory,"asset-library-normal.png");
var normal=Render(host,normalPath,NormalWidth,NormalHeight,12000);
// Column counts from the normal and narrow captures are compared after all three renders.
var normalColumns=CurrentColumnCount(viewModel);
var labeledCategories=AssertLabeledCategoryAffordances(host,viewModel.Filters,viewModel.SelectedFilter);
var topComposition=AssertTopBarComposition(host);
var squareTiles=AssertSquareTiles(host);
var chrome=AssertRenderedChrome(host);
var productPage=AssertProductPage(window,host,imageTile,outputDirectory);

// The audio capture uses the normal width and height; only the font capture below uses the narrow
// size.
SelectFilter(viewModel,"audio");
WaitForTask(Task.WhenAll(viewModel.VisibleTiles.Take(12)
.Select(viewModel.EnsureTilePreviewAsync)),TimeSpan.FromSeconds(30),"audio gallery previews");
viewModel.SelectedTile=viewModel.VisibleTiles.First();
WaitForCondition(()=>viewModel.SelectedPreview is not null,
TimeSpan.FromSeconds(15),"selected audio detail preview");
var narrowPath=Path.Combine(outputDirectory,"asset-library-audio.png");
var narrow=Render(host,narrowPath,NormalWidth,NormalHeight,12000);
var narrowColumns=CurrentColumnCount(viewModel);

SelectFilter(viewModel,"fonts");
WaitForTask(Task.WhenAll(viewModel.VisibleTiles.Take(12)
.Select(viewModel.EnsureTilePreviewAsync)),TimeSpan.FromSeconds(30),"narrow font gallery previews");
var narrowTile=viewModel.VisibleTiles.First();
viewModel.SelectedTile=narrowTile;
WaitForCondition(()=>viewModel.SelectedPreview is not null,
TimeSpan.FromSeconds(15),"selected font detail preview");
var narrowNarrowPath=Path.Combine(outputDirectory,"asset-library-fonts-narrow.png");
// The font gallery is rendered at NarrowWidth by NarrowHeight, so the column count and layout
// checks that follow apply to the narrow layout.
var narrowNarrow=Render(host,narrowNarrowPath,NarrowWidth,NarrowHeight,12000);
var narrowNarrowColumns=CurrentColumnCount(viewModel);
var narrowCategories=AssertCategoriesFitViewport(host);
var narrowTopComposition=AssertTopBarComposition(host);

// Normal needs at least 2 columns and narrow at least 1, and narrow must have strictly fewer. For
// example, 5 and 2 pass, but 2 and 2 fail.
Require(normalColumns>=2,$"The normal gallery produced only {normalColumns} tile column(s).");
Require(narrowNarrowColumns>=1,"The narrow gallery produced no tile columns.");
Require(narrowNarrowColumns<normalColumns,
$"The gallery did not responsively reduce columns ({normalColumns} normal, {narrowNarrowColumns} narrow).");

// Layout returns to normal size so that the dropdown buttons are found and captured in the normal
// layout.
Layout(host,NormalWidth,NormalHeight);
var sourceFilterCombo=Descendants(host).OfType<InRef.Controls.EditorDropDownButton>()
.SingleOrDefault(button=>string.Equals(
System.Windows.Automation.AutomationProperties.GetAutomationId(button),
"AssetLibrary.SourceFilter",StringComparison.Ordinal))??
throw new InvalidOperationException("The rendered Vault source filter was missing.");
// The dropdown content must be a FrameworkElement. It is given the view model as its binding
// source before it is laid out and checked.
var sourceFilterMenuContent=sourceFilterCombo.DropDownContent as FrameworkElement??
throw new InvalidOperationException("The Vault source filter had no renderable dropdown content.");
sourceFilterMenuContent.DataContext=viewModel;
LayoutMenu(sourceFilterMenuContent,NormalHeight);
var sourceFilterMenu=AssertSourceFilterMenu(sourceFilterMenuContent,viewModel.SelectedSourceFilter);
// After the dropdown is opened, the dispatcher is pumped for 50 ms so that the open state settles.
// The dropdown must still be open before the capture is taken.
sourceFilterCombo.IsDropDownOpen=true;
PumpDispatcher(TimeSpan.FromMilliseconds(50));
Require(sourceFilterCombo.IsDropDownOpen,
"The Vault source dropdown did not remain open for its capture.");
var sourceFilterMenuPath=Path.Combine(outputDirectory,"asset-library-source-filter-menu.png");
var sourceFilterMenuCapture=RenderOpenDropDown(host,sourceFilterCombo,sourceFilterMenuContent,
sourceFilterMenuPath,NormalWidth,NormalHeight);
// The source dropdown is closed before the Local menu is opened.
sourceFilterCombo.IsDropDownOpen=false;

var linkedFolderMenuButton=Descendants(host).OfType<InRef.Controls.EditorDropDownButton>()
.SingleOrDefault(button=>string.Equals(
System.Windows.Automation.AutomationProperties.GetAutomationId(button),
"AssetLibrary.LocalMenu",StringComparison.Ordinal))??
throw new InvalidOperationException("The rendered Asset Library Local menu was missing.");
var linkedFolderMenuContent=linkedFolderMenuButton.DropDownContent as FrameworkElement??
throw new InvalidOperationException("The Asset Library Local menu had no renderable dropdown content.");
linkedFolderMenuContent.DataContext=viewModel;
LayoutMenu(linkedFolderMenuContent,NormalHeight);
// Before any folder is linked, only the link action is expected; refresh and pack are not.
var emptyLinkedFolderMenu=AssertLinkedFolderMenuState(
linkedFolderMenuContent,
expectedLinkFolders:true,
expectedRefreshLinkedFolders:false,
expectedPackLinkedFolders:false,
"before a folder is linked");

// The fixture root itself is linked, so the bridge should record exactly that one path.
WaitForTask(viewModel.LinkFoldersAsync([rootPath]),TimeSpan.FromSeconds(15),
"linked-folder bridge link action");
LayoutMenu(linkedFolderMenuContent,NormalHeight);
// Once a folder is linked, refresh and pack join link in the expected menu state.
var linkedLinkedFolderMenu=AssertLinkedFolderMenuState(
linkedFolderMenuContent,
expectedLinkFolders:true,
expectedRefreshLinkedFolders:true,
expectedPackLinkedFolders:true,
"after a folder is linked");

linkedFolderMenuButton.IsDropDownOpen=true;
PumpDispatcher(TimeSpan.FromMilliseconds(50));
Require(linkedFolderMenuButton.IsDropDownOpen,
"The Asset Library Local dropdown did not remain open for its linked-folder capture.");
var linkedFolderMenuPath=Path.Combine(outputDirectory,"asset-library-linked-folder-menu.png");
var linkedFolderMenuCapture=RenderOpenDropDown(host,linkedFolderMenuButton,linkedFolderMenuContent,
linkedFolderMenuPath,NormalWidth,NormalHeight);

// Refresh runs and then pack. After packing, the menu is expected to return to the link-only
// state.
WaitForTask(viewModel.RefreshLinkedFoldersAsync(),TimeSpan.FromSeconds(15),
"linked-folder bridge refresh action");
WaitForTask(viewModel.PackLinkedFoldersAsync(),TimeSpan.FromSeconds(15),
"linked-folder bridge pack action");
LayoutMenu(linkedFolderMenuContent,NormalHeight);
var packedLinkedFolderMenu=AssertLinkedFolderMenuState(
linkedFolderMenuContent,
expectedLinkFolders:true,
expectedRefreshLinkedFolders:false,
expectedPackLinkedFolders:false,
"after linked folders are packed");
linkedFolderMenuButton.IsDropDownOpen=false;
// Each bridge action must have been recorded exactly once; a duplicate or missing call fails.
Require(boardBridge.LinkFolderCount==1,
$"The linked-folder bridge recorded {boardBridge.LinkFolderCount} link calls instead of one.");
Require(boardBridge.RefreshLinkedFolderCount==1,
$"The linked-folder bridge recorded {boardBridge.RefreshLinkedFolderCount} refresh calls instead of one.");
Require(boardBridge.PackLinkedFolderCount==1,
$"The linked-folder bridge recorded {boardBridge.PackLinkedFolderCount} pack calls instead of one.");
// The recorded paths must be a one-element sequence equal to rootPath, compared without regard to
// case.
Require(boardBridge.LastLinkedFolderPaths.SequenceEqual([rootPath],StringComparer.OrdinalIgnoreCase),
"The linked-folder bridge did not receive the fixture folder selected by the smoke.");
// The summary report is written only after every check above has passed, so its presence means a
// full run succeeded.
WriteJson(Path.Combine(outputDirectory,"asset-library-visual-smoke-report.json"),new
{
passed=true,
fixtureFolder=rootPath,
firstOpenFilter=openFilterId,
firstOpenPreviewAvailable=firstOpenImageTile.Preview is System.Windows.Media.Imaging.BitmapSource,
resultSummary=viewModel.ResultSummary,
typeCounts=kinds,
filterCounts,
categoryAffordance=labeledCategories,
promotionLayout,
sourceFilter,
sourceFilterMenu=new{menu=sourceFilterMenu,capture=sourceFilterMenuCapture},
productPage,
search=new{query=searchQuery,visibleTiles=resultCountBeforeClear,revealedAssetId=imageTile.Entry.AssetId,clearedByAction=searchClearedByAction},
keyboardActivation=new{ignoredUnrelatedFocus=!editorKeyHandled,activatedFocusedTile=tileKeyHandled,
rejectedStaleFilteredTile=!staleKeyHandled,insertionSuppressed=boardBridge.InsertCount==0},
packageRouting=new
{
unavailableAssetPack=new
{
kind=assetPackEntry.Kind,
availability=assetPackEntry.Availability,
isReadable=assetPackEntry.IsReadable,
useMode=assetPackEntry.UseMode,
insertOperation=assetPackEntry.SuggestedInsertOperation,
primaryActionHidden,
insertionSuppressed=assetPackInsertionSuppressed,
stateMessage=assetPackEntry.StateMessage
},
boardPackage=new
{
kind=boardPackageEntry.Kind,
isReadable=boardPackageEntry.IsReadable,
useMode=boardPackageEntry.UseMode,
insertOperation=boardPackageEntry.SuggestedInsertOperation,
primaryActionVisible=boardPackagePrimaryActionVisible
}
},
previewDecode=new object[]
{
PreviewReport(imageTile),
PreviewReport(audioTile),
PreviewReport(brushTile),
PreviewReport(fontTile),
PreviewReport(materialTile)
},
normalGallery=new{columns=normalColumns,filter="images",squareTiles,chrome,topBarComposition=topComposition,capture=normal},
audioGallery=new{columns=narrowColumns,filter="audio",capture=narrow},
narrowFontGallery=new{columns=narrowNarrowColumns,filter="fonts",categoriesFitViewport=narrowCategories,
topBarComposition=narrowTopComposition,capture=narrowNarrow},
linkedFolderMenu=new
{
actions=new[]{"AssetLibrary.LinkFolder","AssetLibrary.RefreshLinkedFolders","AssetLibrary.PackLinkedFolders"},
empty=emptyLinkedFolderMenu,
linkedBeforePack=linkedLinkedFolderMenu,
packed=packedLinkedFolderMenu,
bridgeCalls=new{linkFolderCount=boardBridge.LinkFolderCount,
refreshLinkedFolderCount=boardBridge.RefreshLinkedFolderCount,
packLinkedFolderCount=boardBridge.PackLinkedFolderCount,
linkedPaths=boardBridge.LastLinkedFolderPaths},
capture=linkedFolderMenuCapture
}
});
}
finally{
// Content is cleared first, and the host is closed only if it is still visible, so cleanup also
// works when a failure happened before Show or after the window had closed.
if(hostWindow is not null){
hostWindow.Content=null;
if(hostWindow.IsVisible){
hostWindow.Close();
}
}
// HasValue is false when the run failed before the original mode was read; in that case nothing is
// restored.
if(app is not null && originalShutdownMode.HasValue){
app.ShutdownMode=originalShutdownMode.Value;
}
// The view model is null when the run failed before it was obtained, so the null-conditional call
// skips disposal then.
viewModel?.Dispose();
// Each fixture is deleted even if it was never written, because a failure may occur before any
// write; this cleanup is attempted for all three paths.
TryDeleteFixture(unresolvedAssetPackPath);
TryDeleteFixture(boardPackagePath);
TryDeleteFixture(productImagePath);
}
}
}
