/*
 * Backs an asset browser that merges a locally scanned folder with an optional store provider's
 * catalogue. `_allEntries` and `_allTiles` hold the full merged catalogue. `ApplyFilter` narrows
 * it by source scope, kind filter and search text into `VisibleTiles`, `VisibleEntries` and the
 * mosaic `TileRows`. Selecting a tile drives a cancellable detail-preview load and the many
 * derived labels. Long-running actions (scan, import, insertion or acquisition, linked-folder
 * work, remote paging) each own a `CancellationTokenSource`: a new action of the same kind swaps
 * it in with `Interlocked.Exchange` and cancels the old one, and a finishing action touches the UI
 * only while its source is still current. Remote paging also checks a generation counter and a
 * one-slot gate so that stale pages are dropped.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;

using InRef.Controls;
using InRef.Foundation;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;
using InRef.ViewModels;

using SkiaSharp;

namespace InRef.ViewModels.AssetLibrary;

/// <summary>
/// `Dispose` cancels every pending operation, disposes all tiles and also disposes the store
/// provider passed to the constructor, so the view model owns that provider from construction on.
/// </summary>
public sealed class LocalAssetLibraryViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Assigned once by `InitializeProductCart` during construction; the cart methods dereference
    /// it with `!` on that basis.
    /// </summary>
    private LocalAssetCartStore? _productCart;
    /// <summary>
    /// True only while `ExecuteProductActionAsync` is writing to the cart store on a background
    /// thread; it disables every cart action and the product action meanwhile.
    /// </summary>
    private bool _isUpdatingCart;
    /// <summary>
    /// Rows of tiles whose previews are started eagerly after each filter pass; with the default 4
    /// columns that is 16 tiles.
    /// </summary>
    private const int FirstPaintPreviewRowCount = 4;
    /// <summary>
    /// Size of `_tilePreviewGate`, so at most this many tile previews decode at once, while the
    /// rest wait in `LoadTilePreviewAsync`.
    /// </summary>
    private const int MaximumConcurrentTilePreviewLoads = 4;
    private readonly LocalAssetLibraryScanner _scanner;
    private readonly LocalAssetLibraryPreviewService _previewService;
    private readonly ILocalAssetLibraryBoardBridge? _boardBridge;
    private readonly ILinkedFolderBoardBridge? _linkedFolderBridge;
    private readonly IAssetLibraryStoreProvider? _assetStoreProvider;
    private readonly string _assetStoreStartupError;
    private readonly string? _initialFilterId;
    /// <summary>
    /// Each of these sources belongs to one kind of operation; starting that operation again
    /// cancels and disposes the previous source, and completion code compares references to tell
    /// whether it was superseded.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    private CancellationTokenSource? _importCancellation;
    private CancellationTokenSource? _detailPreviewCancellation;
    private CancellationTokenSource? _insertCancellation;
    private CancellationTokenSource? _linkedFolderCancellation;
    /// <summary>
    /// Set by `Dispose`; public entry points check it through `ThrowIfDisposed`, and
    /// `ResolveCartItem` and `QueueRemoteQueryRefresh` quietly stop when it is set.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Lets the kind passed to the constructor win only on the first `RebuildFilters`; later
    /// rebuilds restore whatever filter the user had selected.
    /// </summary>
    private bool _hasAppliedInitialFilter;
    /// <summary>
    /// Non-zero while `Filters` or `SourceFilters` is being cleared and refilled; the two selection
    /// setters ignore writes during that window, such as a bound selector pushing null when its
    /// items vanish.
    /// </summary>
    private int _filterOptionRebuildDepth;
    private string _rootPath;
    private LocalAssetLibraryFilterOption? _selectedFilter;
    private LocalAssetLibraryTileViewModel? _selectedTile;
    private LocalAssetLibraryEntry? _selectedEntry;
    private ImageSource? _selectedPreview;
    /// <summary>
    /// Chooses between the service's detail loader and the fixed 720-pixel preview for the selected
    /// entry; toggled through `SetHighDetailPreviewEnabled`.
    /// </summary>
    private bool _preferHighDetailPreview;
    private bool _isBusy;
    private bool _isImporting;
    private bool _isInserting;
    private double _importProgressPercent;
    /// <summary>
    /// Page size sent as `Limit` in every remote catalogue query.
    /// </summary>
    private const int RemotePageSize = 40;
    private CancellationTokenSource? _remotePagingCancellation;
    /// <summary>
    /// Incremented by `BeginRemoteRefresh`, `QueueRemoteQueryRefresh` and `Dispose`. Async remote
    /// work captures the value it started with and discards its result when the counter has moved
    /// on.
    /// </summary>
    private long _remoteQueryGeneration;
    /// <summary>
    /// Remote total as reported by the provider; `EnsureRemotePageForTileAsync` only ever raises
    /// it.
    /// </summary>
    private int _remoteTotal;
    /// <summary>
    /// Count of non-pack remote entries fetched so far for the current query, shown in
    /// `ResultSummary`.
    /// </summary>
    private int _remoteLoadedAssets;
    /// <summary>
    /// Doubles as the id of the "All" kind filter and as the kind part of a remote query key when
    /// no single kind is selected.
    /// </summary>
    private const string AllSourceFilterId = "all";
    private const string LocalSourceFilterId = "local";
    private const string VaultSourceFilterId = "vault";
    private LocalAssetLibrarySourceFilterOption? _selectedSourceFilter;
    private readonly ObservableCollection<LocalAssetCartItem> _cartItems = new();
    /// <summary>
    /// Keeps cart-relevant entries keyed by (provider id, asset id) so cart items can still be
    /// resolved after a rescan or a remote page replacement drops them from `_allEntries`.
    /// </summary>
    private readonly Dictionary<(string, string), LocalAssetLibraryEntry> _cartEntryCache = new();
    private string _cartError = string.Empty;
    /// <summary>
    /// `_allEntries` and `_allTiles` are rebuilt together with one tile per entry; old tiles are
    /// disposed before both lists are cleared.
    /// </summary>
    private readonly List<LocalAssetLibraryEntry> _allEntries = new();
    private readonly List<LocalAssetLibraryTileViewModel> _allTiles = new();
    private readonly SemaphoreSlim _tilePreviewGate = new(MaximumConcurrentTilePreviewLoads);
    /// <summary>
    /// Clamped to 1..10 by `SetTileColumnCount`; it sizes the first-paint warmup, the mosaic rows
    /// and the remote preload threshold.
    /// </summary>
    private int _tileColumnCount = 4;
    private string _searchText = string.Empty;
    /// <summary>
    /// Source path of the preview currently shown for the selected entry; `CreateInsertRequest`
    /// prefers it, and `BeginDetailPreviewLoad` blanks it so a path from a previous selection is
    /// never reused.
    /// </summary>
    private string _selectedPreviewSourcePath = string.Empty;
    private string _previewStatus = "Select an asset to inspect it.";
    private string _statusText = "Vault has not been scanned yet.";
    private string _resultSummary = "0 assets";
    /// <summary>
    /// Serialises remote page requests, so a debounced query reload and a scroll-triggered next
    /// page never fetch at the same time.
    /// </summary>
    private readonly SemaphoreSlim _remotePageGate = new(1, 1);
    /// <summary>
    /// Cursor for the next remote page; empty means there is nothing more to load for the current
    /// query.
    /// </summary>
    private string _remoteNextCursor = string.Empty;
    /// <summary>
    /// Key of the query whose results are loaded; a next page is fetched only while the current
    /// filter and search still produce the same key.
    /// </summary>
    private string _remoteQueryKey = string.Empty;
    /// <summary>
    /// Delay after a search or filter change before the remote query is sent, so a burst of
    /// keystrokes results in one request.
    /// </summary>
    private static readonly TimeSpan RemoteSearchDebounce = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Read-only view over `_cartItems`, created in `InitializeProductCart` before the cart is
    /// loaded so it exists even when loading fails.
    /// </summary>
    public ReadOnlyObservableCollection<LocalAssetCartItem> CartItems { get; private set; }
    public int CartCount => _cartItems.Count;
    public bool HasCartItems => CartCount > 0;
    public string CartButtonLabel => $"Cart ({CartCount})";
    public string CartSummaryLabel => CartCount == 1 ? "1 item" : $"{CartCount:N0} items";
    public string CartError => _cartError;
    public bool HasCartError => !string.IsNullOrWhiteSpace(_cartError);
    /// <summary>
    /// Cart edits are blocked while an add is being written or while any insertion-type action
    /// (including linked-folder work) holds `IsInserting`.
    /// </summary>
    public bool CanModifyCart => !_isUpdatingCart && !IsInserting;
    public bool CanResetCartStorage => HasCartError && CanModifyCart;
    /// <summary>
    /// Matches the selection against cart items by provider and asset id rather than by reference,
    /// so an entry rebuilt by a rescan still reads as in the cart.
    /// </summary>
    public bool IsSelectedInCart => SelectedEntry is { } entry
        && _cartItems.Any(item => LocalAssetCartStore.Matches(item, entry.ProviderId, entry.AssetId));
    /// <summary>
    /// Cart candidates get a cart label and everything else uses `PrimaryActionLabel`. For example,
    /// a store entry with a token offer priced 1200 that is not yet in the cart reads "Add · 1,200
    /// tokens" in an en-US culture.
    /// </summary>
    public string ProductPrimaryActionLabel =>
        IsCartCandidate(SelectedEntry)
            ? IsSelectedInCart
                ? "Added to Cart"
                : SelectedEntry?.HasTokenOffer == true
                    ? $"Add · {SelectedEntry.TokenPrice:N0} tokens"
                    : "Add to Cart"
            : PrimaryActionLabel;
    public bool HasProductPrimaryAction => IsCartCandidate(SelectedEntry) || HasPrimaryAction;
    /// <summary>
    /// Cart candidates are always actionable when idle, because adding to the cart needs no board;
    /// other entries depend on `CanInsert`, which checks the host or provider.
    /// </summary>
    public bool CanExecuteProductAction =>
        !_isUpdatingCart
        && !IsBusy
        && !IsImporting
        && !IsInserting
        && (IsCartCandidate(SelectedEntry) || CanInsert);
    /// <summary>
    /// A non-empty cart error replaces the normal help text, so the last cart failure stays visible
    /// next to the action until a later cart operation succeeds.
    /// </summary>
    public string ProductActionHelp => string.IsNullOrEmpty(CartError)
        ? IsCartCandidate(SelectedEntry)
            ? SelectedEntry?.HasTokenOffer == true
                ? $"Add this account-backed offer to the cart. Balance: {SelectedEntry.AccountTokenBalance:N0} tokens; no purchase happens yet."
                : "Add this asset to your cart. No purchase or board insertion happens yet."
            : IntegrationHint
        : CartError;

    /// <summary>
    /// An entry goes to the cart only if it comes from the store, lacks developer access, has a
    /// non-blank asset id, and is not already owned, available or updatable. An
    /// owned-but-not-installed store item therefore skips the cart and uses the download action.
    /// </summary>
    private static bool IsCartCandidate(LocalAssetLibraryEntry? entry) =>
        entry is { Origin: LocalAssetLibraryOrigin.Store, IsDeveloperAccessible: false } and not { Availability:
            LocalAssetLibraryAvailability.OwnedNotInstalled or
            LocalAssetLibraryAvailability.Available or
            LocalAssetLibraryAvailability.UpdateAvailable }
        && !string.IsNullOrWhiteSpace(entry.AssetId);

    /// <summary>
    /// Load failures of the four listed kinds leave the cart empty and are recorded in
    /// `_cartError`, where `ClearCart` can reset the storage; any other exception escapes the
    /// constructor.
    /// </summary>
    private void InitializeProductCart(string? storagePath)
    {
        _productCart = new LocalAssetCartStore(storagePath ?? LocalAssetCartStore.GetDefaultStoragePath());
        CartItems = new ReadOnlyObservableCollection<LocalAssetCartItem>(_cartItems);
        try
        {
            ReplaceCartItems(_productCart.Load());
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _cartError = "The cart could not be loaded: " + exception.Message;
        }
    }

    /// <summary>
    /// Entries that are not cart candidates are routed to board insertion or acquisition;
    /// candidates are appended to the persisted cart.
    /// </summary>
    public async Task ExecuteProductActionAsync()
    {
        ThrowIfDisposed();
        if (!CanExecuteProductAction) return;

        if (!IsCartCandidate(SelectedEntry))
        {
            await RequestSelectedInsertionAsync(); return;
        }

        // The selection is captured before the first await so a selection change during the
        // background write cannot change which entry is cached or named in the status.
        LocalAssetLibraryEntry entry = SelectedEntry!;
        // The flag is raised and announced before the store write starts, so bound buttons disable
        // while the file work runs on the thread pool.
        _isUpdatingCart = true; RaiseProductActionProperties();
        try
        {
            // The store write runs on the thread pool; the await resumes on the captured context,
            // so the observable collection is refilled on the calling thread, and the entry is
            // cached so the cart can resolve it later.
            IReadOnlyList<LocalAssetCartItem> items = await Task.Run(() => _productCart!.Add(entry)); CacheCartEntry(entry); ReplaceCartItems(items);
            _cartError = string.Empty; StatusText = entry.Title + " added to cart.";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _cartError = "The item could not be added to cart: " + exception.Message; StatusText = _cartError;
        }
        finally { _isUpdatingCart = false; RaiseProductActionProperties(); }
    }

    /// <summary>
    /// Runs synchronously on the caller's thread; on success the cached entry for that item is
    /// dropped along with the item.
    /// </summary>
    public void RemoveCartItem(LocalAssetCartItem item)
    {
        ThrowIfDisposed(); if (!CanModifyCart) return;
        try { ReplaceCartItems(_productCart!.Remove(item)); _cartEntryCache.Remove((item.ProviderId, item.AssetId)); _cartError = string.Empty; }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        { _cartError = "The item could not be removed: " + exception.Message; }
        RaiseProductActionProperties();
    }

    /// <summary>
    /// Also acts as storage reset: it proceeds with an empty cart when a cart error exists, and
    /// returns immediately when there is neither an item nor an error.
    /// </summary>
    public void ClearCart()
    {
        ThrowIfDisposed(); if (!CanModifyCart || (!HasCartItems && !HasCartError)) return;
        // Captured before the attempt because a successful clear blanks `_cartError`, and the
        // status must still say whether this was a reset.
        bool resetStorage = HasCartError;
        try
        {
            ReplaceCartItems(_productCart!.Clear()); _cartEntryCache.Clear(); _cartError = string.Empty;
            StatusText = resetStorage ? "Cart storage reset." : "Cart cleared.";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        { _cartError = "The cart could not be cleared: " + exception.Message; StatusText = _cartError; }
        RaiseProductActionProperties();
    }

    /// <summary>
    /// Resolves in three tiers: the loaded catalogue, then the entry cache, then the provider's
    /// resolver interface when it has one. A resolver result counts only if both provider and asset
    /// id match the item, and listed I/O, format or disposal errors yield null.
    /// </summary>
    private LocalAssetLibraryEntry? ResolveCartItem(LocalAssetCartItem item)
    {
        LocalAssetLibraryEntry? entry = _allEntries.FirstOrDefault(entry => LocalAssetCartStore.Matches(item, entry.ProviderId, entry.AssetId));
        if (entry is not null) { CacheCartEntry(entry); return entry; }
        if (_cartEntryCache.TryGetValue((item.ProviderId, item.AssetId), out LocalAssetLibraryEntry? cached)) return cached;
        if (_disposed || _assetStoreProvider is not IAssetLibraryStoreEntryResolver resolver) return null;
        try
        {
            LocalAssetLibraryEntry? resolved = resolver.ResolveLibraryEntry(item.AssetId);
            if (resolved is null || !LocalAssetCartStore.Matches(item, resolved.ProviderId, resolved.AssetId)) return null;
            CacheCartEntry(resolved); return resolved;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ObjectDisposedException or System.Text.Json.JsonException) { return null; }
    }
    /// <summary>
    /// Entries with a blank provider or asset id are not cached, because they could not be matched
    /// to a cart item anyway.
    /// </summary>
    private void CacheCartEntry(LocalAssetLibraryEntry entry) { if (!string.IsNullOrWhiteSpace(entry.ProviderId) && !string.IsNullOrWhiteSpace(entry.AssetId)) _cartEntryCache[(entry.ProviderId, entry.AssetId)] = entry; }

    /// <summary>
    /// Checkout is offered only for items that resolve to an Acquire-mode entry the provider
    /// reports it can acquire; this may call the provider's resolver synchronously each time it is
    /// evaluated.
    /// </summary>
    public bool CanCheckoutCartItem(LocalAssetCartItem item)
    {
        if (!CanModifyCart || IsBusy) return false;
        LocalAssetLibraryEntry? entry = ResolveCartItem(item);
        return entry?.UseMode == LocalAssetLibraryUseMode.Acquire && (_assetStoreProvider?.CanAcquire(entry.AssetId) ?? false);
    }

    /// <summary>
    /// Selects the resolved entry, runs the normal insertion flow, then resolves again and removes
    /// the item only if it now reports OwnedNotInstalled or Available; a failed or cancelled
    /// purchase leaves the item in the cart.
    /// </summary>
    public async Task CheckoutCartItemAsync(LocalAssetCartItem item)
    {
        ThrowIfDisposed(); if (!CanCheckoutCartItem(item)) return;
        // Assigning `SelectedEntry` also selects the matching tile and starts its preview, and
        // `RequestSelectedInsertionAsync` acts on that selection.
        SelectedEntry = ResolveCartItem(item);
        await RequestSelectedInsertionAsync();
        if (!_disposed && ResolveCartItem(item)?.Availability is
            LocalAssetLibraryAvailability.OwnedNotInstalled
            or LocalAssetLibraryAvailability.Available)
        {
            RemoveCartItem(item);
        }
    }

    /// <summary>
    /// Replaces the cart contents wholesale with the store's returned list, then announces every
    /// count-based property and the product-action state.
    /// </summary>
    private void ReplaceCartItems(IReadOnlyList<LocalAssetCartItem> items)
    {
        _cartItems.Clear();
        foreach (LocalAssetCartItem item in items) _cartItems.Add(item);
        Raise(nameof(CartCount));
        Raise(nameof(HasCartItems));
        Raise(nameof(CartButtonLabel));
        Raise(nameof(CartSummaryLabel));
        RaiseProductActionProperties();
    }

    /// <summary>
    /// Central notifier for properties computed from cart contents, cart errors, busy flags and
    /// selection; callers raise it after any of these change.
    /// </summary>
    private void RaiseProductActionProperties()
    {
        Raise(nameof(CanInsert));
        Raise(nameof(IsSelectedInCart));
        Raise(nameof(ProductPrimaryActionLabel));
        Raise(nameof(HasProductPrimaryAction));
        Raise(nameof(CanExecuteProductAction));
        Raise(nameof(ProductActionHelp));
        Raise(nameof(CartError));
        Raise(nameof(HasCartError));
        Raise(nameof(CanModifyCart));
        Raise(nameof(CanResetCartStorage));
    }

    /// <summary>
    /// Acquires through the provider, points the view at the provider's managed root, rescans, then
    /// finds the installed file by path. The insert request is null when the acquisition fails or
    /// the new file cannot be found after the rescan.
    /// </summary>
    private async Task<VaultAssetPreparation> PrepareAcquisitionAsync(
        LocalAssetLibraryEntry entry,
        bool allowPurchase,
        CancellationToken cancellationToken)
    {
        NetworkTestAssetAcquireResult acquisition = await _assetStoreProvider!
            .AcquireAsync(entry.AssetId, allowPurchase, cancellationToken)
            .ConfigureAwait(true);

        if (!acquisition.Success)
        {
            return new VaultAssetPreparation(null, acquisition.Message);
        }

        // The managed root must be the active root so that the rescan includes the newly installed
        // file.
        RootPath = _assetStoreProvider.ManagedLibraryRoot;
        await RefreshAsync().ConfigureAwait(true);
        // `RefreshAsync` uses its own cancellation source and handles its own cancellations, so
        // this token is checked again after the rescan.
        cancellationToken.ThrowIfCancellationRequested();

        // Matches by full path, case-insensitively, between the scanned entry and the provider's
        // reported destination.
        LocalAssetLibraryEntry? library = _allEntries.FirstOrDefault(candidate =>
            PathsEqual(candidate.FilePath, acquisition.DestinationPath));

        return new VaultAssetPreparation(
            library is null ? null : CreateInsertRequest(library),
            library is null
                ? acquisition.Message +
                  " It is installed, but Vault could not resolve it for board insertion."
                : acquisition.Message);
    }

    /// <summary>
    /// Prepares a store asset for a drag onto the board without ever allowing a purchase. It shares
    /// `_insertCancellation` with `RequestSelectedInsertionAsync`, so a drag and an insertion
    /// cancel each other, and it returns the preparation for the caller to finish the drop.
    /// </summary>
    internal async Task<VaultAssetPreparation> PrepareBoardDragAsync(
        LocalAssetLibraryEntry entry)
    {
        ThrowIfDisposed();
        if (!VaultAssetPreparation.CanAcquireForBoardDrag(entry)
            || _assetStoreProvider?.CanAcquire(entry.AssetId) != true
            || IsBusy || IsInserting)
        {
            return new VaultAssetPreparation(
                null,
                "Refresh Vault before dragging this asset again.");
        }

        // Swapping in the new source cancels and disposes any insertion or drag still running.
        CancellationTokenSource cancellation = new();
        CancellationTokenSource? previous = Interlocked.Exchange(
            ref _insertCancellation,
            cancellation);
        previous?.Cancel();
        previous?.Dispose();
        IsInserting = true;
        StatusText = "Installing " + entry.Title + "...";

        try
        {
            VaultAssetPreparation result = await PrepareAcquisitionAsync(
                    entry,
                    allowPurchase: false,
                    cancellation.Token)
                .ConfigureAwait(true);

            // A superseded drag returns its result but leaves the status alone, because the newer
            // operation owns it.
            if (ReferenceEquals(_insertCancellation, cancellation))
            {
                StatusText = result.Message;
            }

            return result;
        }
        finally
        {
            // Only the current owner clears `IsInserting`; a newer drag or insertion keeps the
            // flag set until it finishes.
            if (ReferenceEquals(_insertCancellation, cancellation))
            {
                IsInserting = false;
            }
        }
    }

    /// <summary>
    /// Kept in the same order as `VisibleTiles` and rebuilt alongside it by `ApplyFilter`.
    /// </summary>
    public ObservableCollection<LocalAssetLibraryEntry> VisibleEntries { get; } = new();
    public ObservableCollection<LocalAssetLibraryTileViewModel> VisibleTiles { get; } = new();
    /// <summary>
    /// Mosaic rows computed from `VisibleTiles` by `RebuildTileRows` whenever the visible set or
    /// the column count changes.
    /// </summary>
    public ObservableCollection<AssetLibraryMosaicBand> TileRows { get; } = new();
    public ObservableCollection<LocalAssetLibraryFilterOption> Filters { get; } = new();
    /// <summary>
    /// Replaced as a whole array by `RebuildSelectedFeatureBadges` rather than mutated, so change
    /// is signalled through property notifications.
    /// </summary>
    public IReadOnlyList<LocalAssetFeatureBadge> SelectedFeatureBadges { get; private set; } = Array.Empty<LocalAssetFeatureBadge>();
    public IReadOnlyList<LocalAssetFeatureBadge> SelectedProductTags { get; private set; } = Array.Empty<LocalAssetFeatureBadge>();
    public string SelectedImageSize { get; private set; } = string.Empty;
    public string SelectedImageResolution { get; private set; } = string.Empty;
    public string SelectedPackContents { get; private set; } = string.Empty;
    public string SelectedPackSize { get; private set; } = string.Empty;
    public string SelectedPackResolution { get; private set; } = string.Empty;
    public string SelectedPackFormats { get; private set; } = string.Empty;
    public ObservableCollection<LocalAssetLibrarySourceFilterOption> SourceFilters { get; } = new();

    /// <summary>
    /// Builds defaults for any omitted service, loads the cart and creates the filter options, but
    /// does not scan; callers populate the catalogue with `RefreshAsync`. A blank root falls back
    /// to the scanner's default library root, and otherwise the root is made absolute.
    /// </summary>
    public LocalAssetLibraryViewModel(
        string rootPath,
        ILocalAssetLibraryBoardBridge? boardBridge = null,
        LocalAssetLibraryScanner? scanner = null,
        LocalAssetLibraryPreviewService? previewService = null,
        LocalAssetLibraryContentKind? initialKind = null,
        IAssetLibraryStoreProvider? assetStoreProvider = null,
        string? assetStoreStartupError = null,
        string? cartStoragePath = null)
    {
        _rootPath = string.IsNullOrWhiteSpace(rootPath)
            ? LocalAssetLibraryScanner.GetDefaultLibraryRoot()
            : Path.GetFullPath(rootPath);
        _boardBridge = boardBridge;
        // Linked-folder commands are available only when the board bridge also implements the
        // linked-folder interface; otherwise this stays null.
        _linkedFolderBridge = boardBridge as ILinkedFolderBoardBridge;
        _scanner = scanner ?? new LocalAssetLibraryScanner(5000);
        _previewService = previewService ?? new LocalAssetLibraryPreviewService();
        _assetStoreProvider = assetStoreProvider;
        // With no provider, this trimmed text becomes the remote status shown after each scan.
        _assetStoreStartupError = assetStoreStartupError?.Trim() ?? string.Empty;
        // With no kind given, the browser opens on the Images filter.
        _initialFilterId = MapInitialFilter(initialKind ?? LocalAssetLibraryContentKind.Image);
        InitializeProductCart(cartStoragePath);
        RebuildSourceFilters();
        RebuildFilters();
    }

    /// <summary>
    /// Only internal flows change the root: construction, `SetRootAndRefreshAsync`, imports and
    /// acquisitions; each change also announces `RootFolderName`.
    /// </summary>
    public string RootPath
    {
        get => _rootPath;
        private set
        {
            if (SetField(ref _rootPath, value, nameof(RootPath))) Raise(nameof(RootFolderName));
        }
    }

    /// <summary>
    /// Uses the last path segment, for example "C:\Art\Refs" becomes "Refs".
    /// </summary>
    public string RootFolderName => string.IsNullOrWhiteSpace(RootPath) ? "Vault" : new DirectoryInfo(RootPath).Name;

    /// <summary>
    /// A null assignment is stored as empty text; the local filter is applied at once, while the
    /// remote query waits for the debounce.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetField(ref _searchText, value ?? string.Empty, nameof(SearchText))) return;
            ApplyFilter();
            QueueRemoteQueryRefresh();
        }
    }

    /// <summary>
    /// Ignored during a filter rebuild; otherwise a real change re-filters locally and queues a
    /// debounced remote query.
    /// </summary>
    public LocalAssetLibraryFilterOption? SelectedFilter
    {
        get => _selectedFilter;
        set
        {
            if (_filterOptionRebuildDepth > 0) return;
            if (!SetField(ref _selectedFilter, value, nameof(SelectedFilter))) return;
            ApplyFilter();
            QueueRemoteQueryRefresh();
        }
    }

    /// <summary>
    /// Returns false when no filter option maps to the kind. Clearing the search and then setting
    /// the filter each queue a remote query, and the second cancels the first.
    /// </summary>
    public bool SelectKind(LocalAssetLibraryContentKind kind)
    {
        ThrowIfDisposed();
        string? filterId = MapInitialFilter(kind);
        LocalAssetLibraryFilterOption? filter = Filters.FirstOrDefault(
            option => string.Equals(option.FilterId, filterId, StringComparison.Ordinal));
        if (filter is null) return false;
        SearchText = string.Empty;
        SelectedFilter = filter;
        return true;
    }

    /// <summary>
    /// Moves the `IsSelected` flag from the old tile to the new one, then routes the tile's entry
    /// through `SetSelectedEntryCore`; setting null clears the entry as well.
    /// </summary>
    public LocalAssetLibraryTileViewModel? SelectedTile
    {
        get => _selectedTile;
        set
        {
            if (ReferenceEquals(_selectedTile, value)) return;
            if (_selectedTile is not null) _selectedTile.IsSelected = false;
            _selectedTile = value;
            Raise(nameof(SelectedTile));
            if (_selectedTile is not null) _selectedTile.IsSelected = true;
            SetSelectedEntryCore(_selectedTile?.Entry);
        }
    }

    /// <summary>
    /// Finds the tile by provider and asset id rather than by reference, so an entry from the cart
    /// cache or resolver still highlights its equivalent tile. With no tile, the tile selection is
    /// cleared and the entry is stored directly.
    /// </summary>
    public LocalAssetLibraryEntry? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            if (ReferenceEquals(_selectedEntry, value)) return;
            LocalAssetLibraryTileViewModel? tile = value is null
                ? null
                : _allTiles.FirstOrDefault(candidate =>
                    string.Equals(candidate.Entry.ProviderId, value.ProviderId, StringComparison.Ordinal)
                    && string.Equals(candidate.Entry.AssetId, value.AssetId, StringComparison.Ordinal));
            SelectedTile = tile;
            // When no tile matches, the `SelectedTile` assignment above has already set the entry
            // to null, so the requested entry is applied here as a second step.
            if (tile is null) SetSelectedEntryCore(value);
        }
    }

    public ImageSource? SelectedPreview
    {
        get => _selectedPreview;
        private set => SetField(ref _selectedPreview, value, nameof(SelectedPreview));
    }

    public string PreviewStatus
    {
        get => _previewStatus;
        private set => SetField(ref _previewStatus, value, nameof(PreviewStatus));
    }

    /// <summary>
    /// Each change re-evaluates `HasStatusError`, which is derived from the text.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (SetField(ref _statusText, value, nameof(StatusText))) Raise(nameof(HasStatusError));
        }
    }

    /// <summary>
    /// Derived from keywords in the text: "Vault assets are unavailable: …" counts as an error,
    /// while "Asset scan cancelled." does not.
    /// </summary>
    public bool HasStatusError =>
        StatusText.Contains("unavailable", StringComparison.OrdinalIgnoreCase)
        || StatusText.Contains("could not", StringComparison.OrdinalIgnoreCase)
        || StatusText.Contains("failed", StringComparison.OrdinalIgnoreCase)
        || StatusText.Contains("invalid", StringComparison.OrdinalIgnoreCase);

    public string ResultSummary
    {
        get => _resultSummary;
        private set => SetField(ref _resultSummary, value, nameof(ResultSummary));
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetField(ref _isBusy, value, nameof(IsBusy))) return;
            Raise(nameof(CanImport));
            Raise(nameof(CanRefresh));
            RaiseProductActionProperties();
            RaiseLinkedFolderProperties();
        }
    }

    public bool IsInserting
    {
        get => _isInserting;
        private set
        {
            if (!SetField(ref _isInserting, value, nameof(IsInserting))) return;
            Raise(nameof(CanImport));
            RaiseProductActionProperties();
            RaiseLinkedFolderProperties();
        }
    }

    public bool IsImporting
    {
        get => _isImporting;
        private set
        {
            if (!SetField(ref _isImporting, value, nameof(IsImporting))) return;
            Raise(nameof(CanImport));
            Raise(nameof(CanRefresh));
            RaiseProductActionProperties();
            Raise(nameof(ImportButtonLabel));
            RaiseLinkedFolderProperties();
        }
    }

    /// <summary>
    /// Out-of-range reports are clamped, so 120 is stored as 100 and -5 as 0.
    /// </summary>
    public double ImportProgressPercent
    {
        get => _importProgressPercent;
        private set => SetField(ref _importProgressPercent, Math.Clamp(value, 0d, 100d), nameof(ImportProgressPercent));
    }

    /// <summary>
    /// Stays true during an import because the same button then reads "Cancel" and calls
    /// `CancelImport`.
    /// </summary>
    public bool CanImport => !IsBusy && !IsInserting;
    public bool CanRefresh => !IsBusy && !IsImporting;
    /// <summary>
    /// Evaluating this may build an insert request and ask the board bridge each time, through
    /// `HostCanHandleSelected`.
    /// </summary>
    public bool CanInsert => !IsBusy && !IsImporting && !IsInserting && HostCanHandleSelected();
    public bool HasNoVisibleEntries => VisibleEntries.Count == 0;
    /// <summary>
    /// Requires both permission to request insertion and a concrete operation; an entry with
    /// operation None shows no primary action.
    /// </summary>
    public bool HasPrimaryAction => SelectedEntry?.CanRequestInsertion == true
        && SelectedEntry.SuggestedInsertOperation != LocalAssetLibraryInsertOperation.None;
    public bool CanLinkFolders => !IsBusy && !IsImporting && !IsInserting && (_linkedFolderBridge?.CanLinkFolders ?? false);
    public bool HasLinkedFolders => _linkedFolderBridge?.HasLinkedFolders ?? false;
    public bool CanRefreshLinkedFolders => !IsBusy && !IsImporting && !IsInserting && HasLinkedFolders;
    public bool CanPackLinkedFolders => !IsBusy && !IsImporting && !IsInserting && HasLinkedFolders;
    public string ImportButtonLabel => IsImporting ? "Cancel" : "Import";
    public string SelectedTitle => SelectedEntry?.Title ?? "Select an asset";
    public string SelectedKindLabel => SelectedEntry?.KindLabel ?? "VAULT";
    public string SelectedPath => SelectedEntry?.DisplaySource ?? RootPath;
    public string SelectedMetadata => SelectedEntry?.CompactMetadata ?? "Search or choose a tile to inspect it.";
    public string SelectedInventory => SelectedEntry?.InventoryLabel
        ?? "Images, audio, brushes, models, fonts, video, and packs share this catalog.";
    public string SelectedPackedInventory => SelectedEntry?.PackedInventoryLabel ?? string.Empty;
    public string SelectedPackageVersion => SelectedEntry?.PackageVersionLabel ?? "Provider-neutral asset metadata";
    public string SelectedState => SelectedEntry?.StateMessage ?? "Local and installed providers work offline.";
    public string SelectedPreviewPlaceholder => SelectedEntry?.PreviewPlaceholder ?? "ASSET";

    /// <summary>
    /// Acquire entries choose among developer, download, token and purchase wording; other unlisted
    /// operations fall to the default, which says "preview" for store entries.
    /// </summary>
    public string PrimaryActionLabel => SelectedEntry?.SuggestedInsertOperation switch
    {
        LocalAssetLibraryInsertOperation.ApplyFont => "Apply font to selection",
        LocalAssetLibraryInsertOperation.ApplyBrush => "Use brush",
        LocalAssetLibraryInsertOperation.ApplyMaterial => "Apply material to selection",
        LocalAssetLibraryInsertOperation.AppendBoardPackage => "Append board",
        LocalAssetLibraryInsertOperation.Acquire => SelectedEntry!.IsDeveloperAccessible
            ? "Add to current board"
            : SelectedEntry.Availability == LocalAssetLibraryAvailability.OwnedNotInstalled
                ? "Download to current board"
                : SelectedEntry.HasTokenOffer
                    ? $"Use {SelectedEntry.TokenPrice:N0} tokens and add"
                    : "Buy and add to board",
        LocalAssetLibraryInsertOperation.None => string.Empty,
        _ => SelectedEntry?.Origin == LocalAssetLibraryOrigin.Store
            ? "Add preview to current board"
            : "Add to current board"
    };

    /// <summary>
    /// The checks run in order and the first match wins, so developer access and acquirable store
    /// items are described before the board bridge is considered at all.
    /// </summary>
    public string IntegrationHint
    {
        get
        {
            LocalAssetLibraryEntry? entry = SelectedEntry;
            if (entry is { IsDeveloperAccessible: true, Kind: LocalAssetLibraryContentKind.AssetPack })
                return "Open an included asset to add it to the board with Dev access.";
            if (entry is { IsDeveloperAccessible: true, UseMode: LocalAssetLibraryUseMode.Acquire }
                && _assetStoreProvider?.CanAcquire(entry.AssetId) == true)
                return "Your Dev account can add this asset without a purchase or tokens. Account access is checked before download.";
            if (entry?.UseMode == LocalAssetLibraryUseMode.Acquire && _assetStoreProvider?.CanAcquire(entry.AssetId) == true)
            {
                if (entry.Availability == LocalAssetLibraryAvailability.OwnedNotInstalled)
                {
                    return entry.CanRequestOriginalDownload
                        ? "Original-image access is available. The account server rechecks it before verified delivery."
                        : "Ready for verified delivery; the account server makes the final authorization decision.";
                }
                return entry.HasTokenOffer
                    ? $"The account server will atomically charge {entry.TokenPrice:N0} tokens and record ownership before delivery."
                    : "Secure checkout opens in your browser; the NorveDor account server confirms ownership before delivery.";
            }
            if (entry is { Origin: LocalAssetLibraryOrigin.Store, UseMode: LocalAssetLibraryUseMode.InsertOnBoard })
            {
                return entry.IsDeveloperAccessible
                    ? "Adds the catalogue preview to your board with Dev access."
                    : "Adds the catalogue preview now. Purchased originals still use secure verified delivery when Vault is available.";
            }
            if (_boardBridge is null) return "Open this library from an editor board to use an asset.";
            if (HostCanHandleSelected()) return "Ready for the selected board and tool.";
            if (entry is { Kind: LocalAssetLibraryContentKind.AssetPack, IsReadable: false })
                return "Configure the verified NorveDor.example provider before adding this signed pack.";
            if (entry?.Kind == LocalAssetLibraryContentKind.Font)
                return "Select an unlocked text, shape, or table before applying a font.";
            if (entry?.Kind == LocalAssetLibraryContentKind.Material)
                return "Import a local .inrefmaterial bundle and select an unlocked 3D model to apply it.";
            return "This asset is not available to the current board selection.";
        }
    }

    /// <summary>
    /// Switching the mode immediately restarts the detail preview of the current selection with the
    /// other loader.
    /// </summary>
    internal void SetHighDetailPreviewEnabled(bool enabled)
    {
        if (_preferHighDetailPreview == enabled) return;
        _preferHighDetailPreview = enabled;
        BeginDetailPreviewLoad(SelectedEntry);
    }

    /// <summary>
    /// For example, 0 becomes 1 and 12 becomes 10; only the mosaic rows are rebuilt, not the
    /// filter.
    /// </summary>
    public void SetTileColumnCount(int columnCount)
    {
        int clamped = Math.Clamp(columnCount, 1, 10);
        if (_tileColumnCount == clamped) return;
        _tileColumnCount = clamped;
        RebuildTileRows();
    }

    /// <summary>
    /// Loads the tile's own preview and, in parallel, possibly the next remote page when the tile
    /// is near the end of the visible list.
    /// </summary>
    public async Task EnsureTilePreviewAsync(LocalAssetLibraryTileViewModel tile)
    {
        ThrowIfDisposed();
        if (tile is null) return;
        await Task.WhenAll(
            tile.EnsurePreviewAsync(LoadTilePreviewAsync),
            EnsureRemotePageForTileAsync(tile)).ConfigureAwait(true);
    }

    /// <summary>
    /// A blank path is ignored; otherwise the root becomes absolute and a full rescan of local and
    /// remote sources follows.
    /// </summary>
    public async Task SetRootAndRefreshAsync(string rootPath)
    {
        ThrowIfDisposed();
        if (string.IsNullOrWhiteSpace(rootPath)) return;
        RootPath = Path.GetFullPath(rootPath);
        await RefreshAsync().ConfigureAwait(true);
    }

    /// <summary>Imports files into the managed library, then rescans it.</summary>
    public async Task ImportFilesAsync(IEnumerable<string> sourcePaths)
    {
        ThrowIfDisposed();
        // Blank paths are dropped and exact duplicates removed with ordinal comparison, so paths
        // differing only in case are both imported.
        string[] paths = sourcePaths?.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct().ToArray()
            ?? [];
        if (paths.Length == 0) return;

        // Starting an import cancels any import still running; `CanImport` does not block this
        // while one is in progress.
        CancellationTokenSource cancellation = new();
        CancellationTokenSource? previous = Interlocked.Exchange(ref _importCancellation, cancellation);
        previous?.Cancel();
        previous?.Dispose();
        IsImporting = true;
        ImportProgressPercent = 0;
        int successfulCount = 0;
        List<string> failures = [];

        try
        {
            for (int index = 0; index < paths.Length; index++)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                string sourcePath = paths[index];
                int fileNumber = index + 1;
                StatusText = $"Importing {fileNumber:N0} of {paths.Length:N0}: {Path.GetFileName(sourcePath)}...";
                // `Progress<T>` created here posts reports to the calling context; reports from a
                // superseded or cancelled import are ignored so they cannot overwrite newer
                // status.
                IProgress<LocalAssetLibraryImportProgress> fileProgress = new Progress<LocalAssetLibraryImportProgress>(copyProgress =>
                {
                    if (!ReferenceEquals(_importCancellation, cancellation) || cancellation.IsCancellationRequested) return;
                    ImportProgressPercent = copyProgress.Percentage;
                    StatusText = $"Importing {fileNumber:N0} of {paths.Length:N0}: {Path.GetFileName(copyProgress.SourcePath)} - {copyProgress.Percentage:N0}%";
                });
                LocalAssetLibraryImportResult result = await LocalAssetLibraryScanner
                    .ImportIntoManagedLibraryAsync(sourcePath, fileProgress, cancellation.Token)
                    .ConfigureAwait(true);
                // A failed file is recorded and the loop continues with the next one; only
                // cancellation stops the batch.
                if (result.Success) successfulCount++; else failures.Add(Path.GetFileName(sourcePath) + ": " + result.Error);
            }
            // A newer import now owns the UI, so this one skips the rescan and final status.
            if (!ReferenceEquals(_importCancellation, cancellation)) return;
            // Only once every file is processed does the progress read 100, just before the
            // managed library is rescanned.
            ImportProgressPercent = 100;
            // Import always targets the managed NorveDor-owned library.
            RootPath = LocalAssetLibraryScanner.EnsureDefaultLibraryRoot();
            await RefreshAsync().ConfigureAwait(true);
            if (!ReferenceEquals(_importCancellation, cancellation)) return;
            // For example, three successes and one failure read "Imported 3; 1 could not be
            // imported." followed by the first failure; at most two failure details are listed.
            StatusText = failures.Count == 0
                ? $"Imported {successfulCount:N0} asset{(successfulCount == 1 ? string.Empty : "s")} into the managed NorveDor library."
                : $"Imported {successfulCount:N0}; {failures.Count:N0} could not be imported. {string.Join(" ", failures.Take(2))}";
        }
        catch (OperationCanceledException)
        {
            // Cancellation can land mid-file or during the rescan; the count reports files that
            // had completed before it.
            if (ReferenceEquals(_importCancellation, cancellation))
            {
                StatusText = $"Asset import cancelled after {successfulCount:N0} completed file{(successfulCount == 1 ? string.Empty : "s")}.";
            }
        }
        finally
        {
            // Only the current owner clears the field and disposes its source; a superseded source
            // was already disposed by the import that replaced it.
            if (ReferenceEquals(_importCancellation, cancellation))
            {
                _importCancellation = null;
                cancellation.Dispose();
                IsImporting = false;
            }
        }
    }

    /// <summary>Cancels a bounded background file import without changing the current board.</summary>
    public void CancelImport()
    {
        ThrowIfDisposed();
        // Does nothing when no import is running or it is already cancelling; the running import's
        // catch writes the final status.
        if (_importCancellation is null || _importCancellation.IsCancellationRequested) return;
        StatusText = "Cancelling asset import...";
        _importCancellation.Cancel();
    }

    /// <summary>Scans the active local folder without mutating the library or the current board.</summary>
    public async Task RefreshAsync()
    {
        ThrowIfDisposed();
        // A new scan cancels and disposes the previous scan's source, so only the latest refresh
        // applies its results.
        CancellationTokenSource cancellation = new();
        CancellationTokenSource? previous = Interlocked.Exchange(ref _scanCancellation, cancellation);
        previous?.Cancel();
        previous?.Dispose();

        // Resets paging state and bumps the generation first, so debounced queries and page loads
        // started before this scan discard their results.
        BeginRemoteRefresh();
        IsBusy = true;
        StatusText = "Scanning Vault providers...";
        try
        {
            // Local and remote scans run concurrently; `BrowseRemoteEntriesAsync` turns remote
            // failures into status text, so only cancellation or a local failure reaches the catch
            // blocks.
            Task<LocalAssetLibraryScanResult> localScanTask =
                _scanner.ScanAsync(RootPath, cancellation.Token);
            Task<RemoteBrowseResult> remoteScanTask = BrowseRemoteEntriesAsync(cancellation.Token);
            await Task.WhenAll(localScanTask, remoteScanTask).ConfigureAwait(true);
            // Both tasks are complete here; a scan cancelled or superseded meanwhile leaves the
            // catalogue untouched.
            if (cancellation.IsCancellationRequested || !ReferenceEquals(_scanCancellation, cancellation)) return;
            LocalAssetLibraryScanResult result = await localScanTask.ConfigureAwait(true);
            RemoteBrowseResult remote = await remoteScanTask.ConfigureAwait(true);
            ApplyRemoteBrowseState(remote);

            // The selection is remembered by asset id because the entry objects are about to be
            // replaced; `ApplyFilter` uses it to reselect the equivalent entry.
            string? selectedAssetId = SelectedEntry?.AssetId;
            // Old tiles are disposed before the lists are cleared, and one new tile is made per
            // merged entry.
            foreach (LocalAssetLibraryTileViewModel tile in _allTiles) tile.Dispose();
            _allTiles.Clear(); _allEntries.Clear();
            _allEntries.AddRange(LocalAssetLibraryCatalogMerger.Merge(result.Entries, remote.Entries));
            _allTiles.AddRange(_allEntries.Select(entry => new LocalAssetLibraryTileViewModel(entry)));
            // Source filters are rebuilt before kind filters because kind counts are computed
            // within the selected source, and both before the visible list is rebuilt.
            Raise(nameof(DetailEntries));
            RebuildSourceFilters();
            RebuildFilters();
            ApplyFilter(selectedAssetId);
            // The remote status, when present, is appended to the local scan message, for example
            // a provider error after the local count.
            StatusText = string.IsNullOrWhiteSpace(remote.Status)
                ? result.Message
                : result.Message + " " + remote.Status;
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_scanCancellation, cancellation)) StatusText = "Asset scan cancelled.";
        }
        catch (Exception exception)
        {
            if (ReferenceEquals(_scanCancellation, cancellation)) StatusText = "Vault providers could not be scanned: " + exception.Message;
        }
        finally
        {
            // Only the newest scan clears the busy flag; a superseded scan leaves it to its
            // successor.
            if (ReferenceEquals(_scanCancellation, cancellation)) IsBusy = false;
        }
    }

    /// <summary>Ask the current editor board to insert or apply the selected entry.</summary>
    public async Task RequestSelectedInsertionAsync()
    {
        ThrowIfDisposed();
        LocalAssetLibraryEntry? entry = SelectedEntry;
        // Acquirable store items go through the provider and need no board bridge; every other
        // entry requires one.
        bool acquiresVaultAsset = entry?.SuggestedInsertOperation == LocalAssetLibraryInsertOperation.Acquire
            && _assetStoreProvider?.CanAcquire(entry.AssetId) == true;
        // Returns silently when there is nothing to insert or another scan or insertion is
        // running.
        if (entry is not { CanRequestInsertion: true } || IsBusy || IsInserting || (!acquiresVaultAsset && _boardBridge is null)) return;

        CancellationTokenSource cancellation = new();
        // Shares this source with `PrepareBoardDragAsync`, so starting either cancels the other.
        CancellationTokenSource? previous = Interlocked.Exchange(ref _insertCancellation, cancellation);
        previous?.Cancel();
        previous?.Dispose();
        IsInserting = true;
        StatusText = acquiresVaultAsset
            ? "Installing " + entry.Title + "..."
            : "Applying " + entry.Title + "...";

        try
        {
            string confirmationMessage;
            if (acquiresVaultAsset)
            {
                // Developer-accessible entries are acquired without allowing a purchase; all
                // others may purchase.
                VaultAssetPreparation preparation = await PrepareAcquisitionAsync(
                        entry,
                        allowPurchase: !entry.IsDeveloperAccessible,
                        cancellation.Token)
                    .ConfigureAwait(true);
                confirmationMessage = preparation.Message;

                // Without a board bridge or a resolved request, the asset ends up installed only,
                // and the message from the preparation step explains why.
                if (preparation.Request is { } assetRequest && _boardBridge is not null)
                {
                    if (_boardBridge.CanHandle(assetRequest))
                    {
                        LocalAssetLibraryInsertResult insert = await _boardBridge
                            .InsertAsync(assetRequest, cancellation.Token)
                            .ConfigureAwait(true);
                        // The install message is kept in front of the board result, so the user
                        // sees both the install and the insertion outcome.
                        confirmationMessage = insert.Success
                            ? confirmationMessage + " " + insert.Message
                            : confirmationMessage +
                              " It was installed, but not added to the board: " +
                              insert.Message;
                    }
                    else
                    {
                        confirmationMessage += " It is installed, but the current board or tool cannot use it yet.";
                    }
                }

                // The acquisition path ends here; the plain insertion below is only for entries
                // that are not acquired.
                if (ReferenceEquals(_insertCancellation, cancellation)) StatusText = confirmationMessage;
                return;
            }

            // The guard above ensures a board bridge exists whenever acquisition is not used,
            // which the `!` relies on.
            LocalAssetLibraryInsertRequest request = CreateInsertRequest(entry);
            LocalAssetLibraryInsertResult result = await _boardBridge!.InsertAsync(request, cancellation.Token).ConfigureAwait(true);
            if (ReferenceEquals(_insertCancellation, cancellation))
            {
                // A blank bridge message becomes a generic success or failure line.
                StatusText = string.IsNullOrWhiteSpace(result.Message)
                    ? result.Success ? "Asset applied." : "Asset was not applied."
                    : result.Message;
            }
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_insertCancellation, cancellation)) StatusText = "Asset action cancelled.";
        }
        catch (Exception exception)
        {
            if (ReferenceEquals(_insertCancellation, cancellation))
                StatusText = "The asset could not be applied: " + exception.Message;
        }
        finally
        {
            // Only the current owner clears `IsInserting`, so a newer insertion keeps the busy
            // state.
            if (ReferenceEquals(_insertCancellation, cancellation)) IsInserting = false;
        }
    }

    /// <summary>
    /// Links source folders to the current board.
    /// </summary>
    public Task LinkFoldersAsync(IEnumerable<string> folderPaths)
    {
        // Unlike import paths, folder paths are deduplicated case-insensitively; the request
        // always includes subdirectories.
        string[] paths = folderPaths?.Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray() ?? [];
        if (paths.Length == 0) return Task.CompletedTask;
        return RunLinkedFolderActionAsync(
            paths.Length == 1 ? "Linking folder to the current board..." : "Linking folders to the current board...",
            (bridge, cancellationToken) => bridge.LinkFoldersAsync(new LinkedFolderRequest
            {
                FolderPaths = paths,
                IncludeSubdirectories = true
            }, cancellationToken));
    }

    public Task RefreshLinkedFoldersAsync() => RunLinkedFolderActionAsync(
        "Refreshing linked folders...",
        (bridge, cancellationToken) => bridge.RefreshLinkedFoldersAsync(cancellationToken));

    public Task PackLinkedFoldersAsync() => RunLinkedFolderActionAsync(
        "Preparing linked folders for portable packing...",
        (bridge, cancellationToken) => bridge.PackLinkedFoldersAsync(cancellationToken));

    /// <summary>
    /// Shared runner for the linked-folder commands. It reuses `IsInserting` as its busy flag, so
    /// linking blocks insertion, import and scans, but keeps its own cancellation source apart from
    /// insertion's.
    /// </summary>
    private async Task RunLinkedFolderActionAsync(
        string progressMessage,
        Func<ILinkedFolderBoardBridge, CancellationToken, Task<LinkedFolderOperationResult>> action)
    {
        ThrowIfDisposed();
        // Returns without action when there is no linked-folder bridge or anything else is busy.
        if (_linkedFolderBridge is null || IsBusy || IsImporting || IsInserting) return;
        CancellationTokenSource cancellation = new();
        CancellationTokenSource? previous = Interlocked.Exchange(ref _linkedFolderCancellation, cancellation);
        previous?.Cancel(); previous?.Dispose(); IsInserting = true; StatusText = progressMessage;
        try
        {
            LinkedFolderOperationResult result = await action(_linkedFolderBridge, cancellation.Token).ConfigureAwait(true);
            if (ReferenceEquals(_linkedFolderCancellation, cancellation)) StatusText = result.Message;
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_linkedFolderCancellation, cancellation)) StatusText = "Linked-folder action cancelled.";
        }
        catch (Exception exception)
        {
            if (ReferenceEquals(_linkedFolderCancellation, cancellation)) StatusText = "The linked-folder action failed: " + exception.Message;
        }
        finally
        {
            if (ReferenceEquals(_linkedFolderCancellation, cancellation))
            {
                // Linked-folder availability is re-announced because the action may have added or
                // removed links.
                _linkedFolderCancellation = null; cancellation.Dispose(); IsInserting = false; RaiseLinkedFolderProperties();
            }
        }
    }

    private void RaiseLinkedFolderProperties()
    {
        Raise(nameof(CanLinkFolders));
        Raise(nameof(HasLinkedFolders));
        Raise(nameof(CanRefreshLinkedFolders));
        Raise(nameof(CanPackLinkedFolders));
    }

    /// <summary>
    /// Recreates all ten kind filters with counts for the current source. The previous selection is
    /// restored by id, except on the first rebuild, where the constructor's kind wins, and the
    /// first option is the fallback.
    /// </summary>
    private void RebuildFilters()
    {
        string? selectedId = SelectedFilter?.FilterId;
        // Raising the depth makes the `SelectedFilter` setter ignore writes that bindings make
        // while the list is cleared and refilled.
        _filterOptionRebuildDepth++;
        try
        {
            Filters.Clear();
            Filters.Add(CreateFilter("images", "Images", [LocalAssetLibraryContentKind.Image]));
            Filters.Add(CreateFilter("models", "Models", [LocalAssetLibraryContentKind.Model]));
            Filters.Add(CreateFilter("materials", "Materials", [LocalAssetLibraryContentKind.Material]));
            Filters.Add(CreateFilter("videos", "Video", [LocalAssetLibraryContentKind.Video]));
            Filters.Add(CreateFilter("audio", "Audio", [LocalAssetLibraryContentKind.Audio]));
            Filters.Add(CreateFilter("brushes", "Brushes", [LocalAssetLibraryContentKind.Brush]));
            Filters.Add(CreateFilter("fonts", "Fonts", [LocalAssetLibraryContentKind.Font]));
            Filters.Add(CreateFilter("packs", "Packs",
            [
                LocalAssetLibraryContentKind.BoardPackage,
                LocalAssetLibraryContentKind.AssetPack
            ]));
            // The "All" option has no kinds, so its count covers every displayed entry in the
            // current source.
            Filters.Add(CreateFilter(AllSourceFilterId, "All", []));
            Filters.Add(CreateFilter("attention", "Needs attention", [LocalAssetLibraryContentKind.UnreadablePackage]));
            string? desiredId = !_hasAppliedInitialFilter && !string.IsNullOrWhiteSpace(_initialFilterId)
                ? _initialFilterId : selectedId;
            _hasAppliedInitialFilter = true;
            // Written to the field directly, skipping the setter's filtering and remote query;
            // callers run `ApplyFilter` themselves afterwards.
            _selectedFilter = Filters.FirstOrDefault(filter => filter.FilterId == desiredId) ?? Filters[0];
        }
        finally
        {
            _filterOptionRebuildDepth--;
        }
        Raise(nameof(SelectedFilter));
    }

    /// <summary>
    /// Counts are taken over the display form of entries that match the current source. The
    /// attention option counts unreadable entries, an empty kind list counts everything, and any
    /// other option counts entries whose kind is in its list.
    /// </summary>
    private LocalAssetLibraryFilterOption CreateFilter(string id, string name,
        IReadOnlyList<LocalAssetLibraryContentKind> kinds)
    {
        IReadOnlyList<LocalAssetLibraryEntry> displayEntries = LocalAssetLibraryCatalogMerger.ForDisplay(
            _allEntries.Where(SourceMatches));
        return new LocalAssetLibraryFilterOption
        {
            FilterId = id,
            Name = name,
            Kinds = kinds,
            Count = id == "attention"
                ? displayEntries.Count(entry => !entry.IsReadable)
                : kinds.Count == 0
                    ? displayEntries.Count
                    : displayEntries.Count(entry => kinds.Contains(entry.Kind))
        };
    }

    /// <summary>
    /// Keeps tiles whose entries are in the displayed set for the current source, then applies the
    /// kind filter and a case-insensitive search-index match, and sorts by title and then provider
    /// name. `preferredAssetId` lets a rebuilt catalogue reselect an asset by id.
    /// </summary>
    private void ApplyFilter(string? preferredAssetId = null)
    {
        string query = SearchText.Trim();
        LocalAssetLibraryFilterOption? filter = SelectedFilter;
        LocalAssetLibraryEntry? selectedEntry = SelectedEntry;
        // A set makes the membership test per tile cheap while deciding which tiles survive the
        // merge's display rules.
        HashSet<LocalAssetLibraryEntry> displayEntries = LocalAssetLibraryCatalogMerger.ForDisplay(
            _allEntries.Where(SourceMatches)).ToHashSet();
        List<LocalAssetLibraryTileViewModel> filtered = _allTiles.Where(tile => displayEntries.Contains(tile.Entry))
            .Where(tile => FilterMatches(filter, tile.Entry))
            .Where(tile => string.IsNullOrWhiteSpace(query)
                || tile.Entry.SearchIndex.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(tile => tile.Entry.Title, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(tile => tile.Entry.ProviderDisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Only rebuild visible collections when the actual membership or order changes.
        if (VisibleTiles.Count != filtered.Count || !VisibleTiles.SequenceEqual(filtered))
        {
            // `VisibleEntries` is refilled in step with `VisibleTiles` so both lists stay in the
            // same order.
            VisibleEntries.Clear();
            VisibleTiles.Clear();
            foreach (LocalAssetLibraryTileViewModel tile in filtered)
            {
                VisibleTiles.Add(tile);
                VisibleEntries.Add(tile.Entry);
            }
            RebuildTileRows();
        }

        Raise(nameof(HasNoVisibleEntries));
        // Resolves which filtered entry should stay selected; if none qualifies, the first visible
        // tile is chosen, and an empty result clears the selection.
        LocalAssetLibraryEntry? selectedDisplayEntry = LocalAssetLibraryCatalogMerger.ResolveSelection(
            filtered.Select(tile => tile.Entry).ToArray(), selectedEntry, preferredAssetId);
        SelectedTile = filtered.FirstOrDefault(tile => ReferenceEquals(tile.Entry, selectedDisplayEntry));
        SelectedTile ??= filtered.FirstOrDefault();
        // Remote progress is shown only for a paged provider that reported a total, for example
        // "Showing 12 of 52 loaded assets · Vault 40 of 130 loaded".
        string remoteStatus = _assetStoreProvider is IPagedAssetLibraryStoreProvider && _remoteTotal > 0
            ? $" · Vault {_remoteLoadedAssets:N0} of {_remoteTotal:N0} loaded"
            : string.Empty;
        ResultSummary = $"Showing {filtered.Count:N0} of {LocalAssetLibraryCatalogMerger.ForDisplay(_allEntries).Count:N0} loaded assets{remoteStatus}";
        BeginFirstPaintPreviewWarmup();
    }

    private void BeginFirstPaintPreviewWarmup()
    {
        // For example, 6 columns and 100 visible tiles warm the first 24; an empty list warms
        // none.
        int firstPaintCount = Math.Min(VisibleTiles.Count, Math.Max(1, _tileColumnCount) * FirstPaintPreviewRowCount);
        foreach (LocalAssetLibraryTileViewModel tile in VisibleTiles.Take(firstPaintCount))
        {
            // Started without awaiting; each tile decides whether it still needs a preview, and
            // the shared gate limits concurrency.
            _ = tile.EnsurePreviewAsync(LoadTilePreviewAsync);
        }
    }

    private async Task<LocalAssetLibraryPreviewResult> LoadTilePreviewAsync(
        LocalAssetLibraryEntry entry, int longestAxis, CancellationToken cancellationToken)
    {
        // The wait is cancellable, so a tile whose load is cancelled while queued never takes a
        // slot.
        await _tilePreviewGate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            return await LoadEntryPreviewAsync(entry, longestAxis, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            _tilePreviewGate.Release();
        }
    }

    /// <summary>
    /// A null or "All" filter matches everything; "attention" matches unreadable entries regardless
    /// of kind, and other options use their own kind matching.
    /// </summary>
    private static bool FilterMatches(LocalAssetLibraryFilterOption? filter, LocalAssetLibraryEntry entry)
    {
        if (filter is null || filter.FilterId == AllSourceFilterId) return true;
        return filter.FilterId == "attention" ? !entry.IsReadable : filter.Matches(entry);
    }

    private void RebuildTileRows()
    {
        TileRows.Clear();
        // The planner is told whether a search is active, since the last argument is true only for
        // empty search text.
        foreach (AssetLibraryMosaicBand band in AssetLibraryMosaicLayoutPlanner.Build(VisibleTiles, _tileColumnCount, string.IsNullOrWhiteSpace(SearchText)))
        {
            TileRows.Add(band);
        }
    }

    private void SetSelectedEntryCore(LocalAssetLibraryEntry? entry)
    {
        // Reassigning the same entry does nothing, so the preview is not restarted.
        if (!SetField(ref _selectedEntry, entry, nameof(SelectedEntry))) return;
        RaiseSelectionProperties();
        BeginDetailPreviewLoad(entry);
    }

    /// <summary>
    /// Cancels the previous detail load, then clears the image and its source path at once so
    /// neither a stale image nor its path is used while the new one loads. Badges are built without
    /// preview data first and again once the preview arrives.
    /// </summary>
    private void BeginDetailPreviewLoad(LocalAssetLibraryEntry? entry)
    {
        CancellationTokenSource cancellation = new();
        CancellationTokenSource? previous = Interlocked.Exchange(ref _detailPreviewCancellation, cancellation);
        previous?.Cancel(); previous?.Dispose();
        SelectedPreview = null;
        _selectedPreviewSourcePath = string.Empty;
        RebuildSelectedFeatureBadges(entry);
        PreviewStatus = entry is null ? "Select an asset to inspect it." : "Preparing static preview...";
        // Started without awaiting; the load checks on its own whether it is still current when it
        // finishes.
        if (entry is not null)
            _ = LoadDetailPreviewAsync(entry, cancellation);
    }

    private async Task LoadDetailPreviewAsync(LocalAssetLibraryEntry entry, CancellationTokenSource cancellation)
    {
        try
        {
            LocalAssetLibraryPreviewResult result = await LoadSelectedProductPreviewAsync(entry, cancellation.Token).ConfigureAwait(true);
            // The result is dropped if cancelled, superseded by a newer load, or if the selection
            // changed to another entry.
            if (cancellation.IsCancellationRequested || !ReferenceEquals(_detailPreviewCancellation, cancellation) || !ReferenceEquals(SelectedEntry, entry)) return;
            SelectedPreview = result.Image;
            _selectedPreviewSourcePath = result.SourcePath;
            PreviewStatus = result.Message;
            // Badges are rebuilt now that the preview can supply details, such as the original
            // image dimensions.
            RebuildSelectedFeatureBadges(entry, result);
            RaiseSelectionProperties();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (ReferenceEquals(_detailPreviewCancellation, cancellation)) { PreviewStatus = "Preview unavailable: " + exception.Message; }
    }

    /// <summary>
    /// The preview path comes from the loaded detail preview for the selected entry, or from the
    /// tile's loaded preview, and otherwise from the entry's own preview file. The source path is
    /// the entry's file, or for store images without a file the preview path, so such an image is
    /// inserted from its preview.
    /// </summary>
    private LocalAssetLibraryInsertRequest CreateInsertRequest(LocalAssetLibraryEntry entry)
    {
        string sourceBoardPreviewPath = ReferenceEquals(entry, SelectedEntry)
            ? _selectedPreviewSourcePath
            : _allTiles.FirstOrDefault(tile => ReferenceEquals(tile.Entry, entry))?.PreviewSourcePath ?? string.Empty;
        string previewPath = !string.IsNullOrWhiteSpace(sourceBoardPreviewPath)
            ? sourceBoardPreviewPath
            : entry.PreviewFilePath;
        string sourcePath = !string.IsNullOrWhiteSpace(entry.FilePath)
            ? entry.FilePath
            : entry.Origin == LocalAssetLibraryOrigin.Store && entry.Kind == LocalAssetLibraryContentKind.Image
                ? previewPath
                : string.Empty;
        return new LocalAssetLibraryInsertRequest
        {
            Operation = entry.SuggestedInsertOperation,
            ContentKind = entry.Kind,
            AssetId = entry.AssetId,
            AssetRevision = entry.AssetRevision,
            ProviderId = entry.ProviderId,
            SourcePath = sourcePath,
            PreviewPath = previewPath,
            DisplayName = entry.Title,
            FontFamilyName = entry.FontFamilyName,
            FontSourcePath = entry.FontSourcePath,
            BrushPreset = entry.BrushPreset,
            Material = entry.Material,
            AudioRole = entry.AudioRole
        };
    }

    /// <summary>
    /// Blank paths never match, and paths that cannot be made absolute compare as different instead
    /// of throwing; the comparison ignores case.
    /// </summary>
    private static bool PathsEqual(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        try
        {
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Acquire-mode entries depend only on the provider accepting the asset id; all others need a
    /// board bridge and permission to request insertion. Any exception from building the request or
    /// from the bridge counts as unable.
    /// </summary>
    private bool HostCanHandleSelected()
    {
        if (SelectedEntry?.UseMode == LocalAssetLibraryUseMode.Acquire)
        {
            return _assetStoreProvider?.CanAcquire(SelectedEntry.AssetId) == true;
        }

        if (_boardBridge is null || SelectedEntry?.CanRequestInsertion != true) return false;
        try { return _boardBridge.CanHandle(CreateInsertRequest(SelectedEntry)); }
        catch { return false; }
    }

    /// <summary>
    /// Both pack kinds map to one "packs" filter. Unmapped kinds give null, which makes
    /// `SelectKind` return false and lets the first rebuild fall back to the first option.
    /// </summary>
    private static string? MapInitialFilter(LocalAssetLibraryContentKind? kind) => kind switch
    {
        LocalAssetLibraryContentKind.Image => "images",
        LocalAssetLibraryContentKind.Brush => "brushes",
        LocalAssetLibraryContentKind.Model => "models",
        LocalAssetLibraryContentKind.Material => "materials",
        LocalAssetLibraryContentKind.Font => "fonts",
        LocalAssetLibraryContentKind.Video => "videos",
        LocalAssetLibraryContentKind.Audio => "audio",
        LocalAssetLibraryContentKind.BoardPackage or LocalAssetLibraryContentKind.AssetPack => "packs",
        LocalAssetLibraryContentKind.UnreadablePackage => "attention",
        _ => null
    };

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(LocalAssetLibraryViewModel));
    }

    /// <summary>
    /// Repeated calls do nothing. The generation bump makes in-flight remote work discard its
    /// results, and all sources are cancelled before tiles and the provider are disposed and before
    /// the sources themselves are disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Interlocked.Increment(ref _remoteQueryGeneration);
        _scanCancellation?.Cancel(); _importCancellation?.Cancel(); _detailPreviewCancellation?.Cancel(); _insertCancellation?.Cancel(); _linkedFolderCancellation?.Cancel(); _remotePagingCancellation?.Cancel();
        foreach (LocalAssetLibraryTileViewModel tile in _allTiles) tile.Dispose();
        _assetStoreProvider?.Dispose();
        _scanCancellation?.Dispose(); _importCancellation?.Dispose(); _detailPreviewCancellation?.Dispose(); _insertCancellation?.Dispose(); _linkedFolderCancellation?.Dispose(); _remotePagingCancellation?.Dispose();
    }
    public bool HasSelectedFeatureBadges => SelectedFeatureBadges.Count > 0;

    public bool HasSelectedProductTags => SelectedProductTags.Count > 0;
    /// <summary>
    /// Blank author or licence text shows "Not published".
    /// </summary>
    public string SelectedPackCreator =>
        string.IsNullOrWhiteSpace(SelectedEntry?.Author) ? "Not published" : SelectedEntry.Author;
    public string SelectedPackLicence =>
        string.IsNullOrWhiteSpace(SelectedEntry?.LicenceLabel) ? "Not published" : SelectedEntry.LicenceLabel;

    /// <summary>
    /// Builds badges, tags, image size and pack fields for an entry, optionally enriched by its
    /// loaded preview. Tags are trimmed, deduplicated case-insensitively and capped at ten, so ["
    /// Sky", "sky", ""] yields one "Sky" tag.
    /// </summary>
    private void RebuildSelectedFeatureBadges(LocalAssetLibraryEntry? entry,
        LocalAssetLibraryPreviewResult? preview = null)
    {
        SelectedFeatureBadges = LocalAssetFeatureBadgeBuilder.Build(entry, preview, _allEntries);
        SelectedProductTags = (entry?.Tags ?? Array.Empty<string>())
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Select(tag => tag.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .Select(tag => new LocalAssetFeatureBadge(tag, $"Asset tag: {tag}."))
            .ToArray();
        // Image fields are cleared first so a non-image selection shows none of the previous
        // image's values.
        SelectedImageSize = string.Empty; SelectedImageResolution = string.Empty;
        if (entry?.Kind == LocalAssetLibraryContentKind.Image)
        {
            SelectedImageSize = string.IsNullOrEmpty(entry.OriginalSizeLabel)
                ? "Original size unavailable" : entry.OriginalSizeLabel;
            (int imageWidth, int imageHeight, _, _) =
                LocalAssetFeatureBadgeBuilder.ResolveOriginalImage(entry, preview);
            // For example, 4000 by 3000 reads "4000 × 3000 px"; a zero in either dimension reads
            // as unavailable.
            SelectedImageResolution = imageWidth > 0 && imageHeight > 0
                ? $"{imageWidth} × {imageHeight} px" : "Original resolution unavailable";
        }
        LocalAssetFeatureBadgeBuilder.PackMetadata packMetadata =
            LocalAssetFeatureBadgeBuilder.DescribePack(entry, _allEntries);
        // Pack fields follow `IsSelectedPack`, which reads the current selection rather than the
        // entry parameter.
        SelectedPackContents = IsSelectedPack ? packMetadata.Contents : string.Empty;
        SelectedPackSize = IsSelectedPack ? packMetadata.Size : string.Empty;
        SelectedPackResolution = IsSelectedPack ? packMetadata.Resolution : string.Empty;
        SelectedPackFormats = IsSelectedPack ? packMetadata.Formats : string.Empty;
        Raise(nameof(SelectedFeatureBadges)); Raise(nameof(HasSelectedFeatureBadges));
        Raise(nameof(SelectedProductTags)); Raise(nameof(HasSelectedProductTags));
        Raise(nameof(SelectedImageSize));
        Raise(nameof(SelectedImageResolution));
        Raise(nameof(SelectedPackContents)); Raise(nameof(SelectedPackSize));
        Raise(nameof(SelectedPackResolution)); Raise(nameof(SelectedPackFormats));
        Raise(nameof(SelectedPackCreator)); Raise(nameof(SelectedPackLicence));
    }

    /// <summary>
    /// Carries a remote browse outcome together with its paging state; `LoadedAssetCount` excludes
    /// pack entries and `QueryKey` identifies the query that produced the page.
    /// </summary>
    private sealed record RemoteBrowseResult(
        IReadOnlyList<LocalAssetLibraryEntry> Entries,
        string Status,
        string NextCursor,
        int Total,
        int LoadedAssetCount,
        string QueryKey,
        bool IsPaged)
    {
        /// <summary>
        /// No entries, cursor, totals or key; the status may be empty, for example when there is no
        /// provider and no startup error.
        /// </summary>
        public static RemoteBrowseResult Empty(string status)
        {
            return new RemoteBrowseResult(
                Array.Empty<LocalAssetLibraryEntry>(), status, string.Empty, 0, 0, string.Empty, false);
        }
    }

    /// <summary>
    /// Recomputed on every read from the current source filter, so it is announced after each
    /// catalogue or source change.
    /// </summary>
    public IReadOnlyList<LocalAssetLibraryEntry> DetailEntries =>
        LocalAssetLibraryCatalogMerger.ForDisplay(_allEntries.Where(SourceMatches));

    /// <summary>
    /// Exposes the ungated loader, so these loads do not wait on the tile preview semaphore.
    /// </summary>
    public Func<LocalAssetLibraryEntry, int, CancellationToken, Task<LocalAssetLibraryPreviewResult>>
        DetailPreviewLoader => LoadEntryPreviewAsync;

    public bool IsSelectedImage => SelectedEntry?.Kind == LocalAssetLibraryContentKind.Image;
    public bool IsSelectedPack => SelectedEntry?.Kind == LocalAssetLibraryContentKind.AssetPack;
    public bool IsSelectedMaterial => SelectedEntry?.Kind == LocalAssetLibraryContentKind.Material;
    /// <summary>
    /// Announces every property derived from `SelectedEntry`, including the cart and product-action
    /// state.
    /// </summary>
    private void RaiseSelectionProperties()
    {
        Raise(nameof(SelectedTitle)); Raise(nameof(SelectedPurchaseHeading)); Raise(nameof(IsSelectedImage));
        Raise(nameof(IsSelectedPack));
        Raise(nameof(IsSelectedMaterial));
        Raise(nameof(SelectedPreviewHelpText));
        Raise(nameof(SelectedKindLabel)); Raise(nameof(SelectedPath));
        Raise(nameof(SelectedMetadata)); Raise(nameof(SelectedInventory));
        Raise(nameof(SelectedPackedInventory));
        Raise(nameof(SelectedPackageVersion)); Raise(nameof(SelectedState));
        Raise(nameof(SelectedPreviewPlaceholder)); Raise(nameof(PrimaryActionLabel)); Raise(nameof(HasPrimaryAction));
        RaiseProductActionProperties(); Raise(nameof(IntegrationHint));
    }

    public string SelectedPreviewHelpText => IsSelectedImage
        ? "Click to zoom into the image. While zoomed, drag to pan and use the wheel to zoom. Click again or press Escape to fit. Ctrl+wheel also zooms from fit; dragging an available image at fit adds it to the board."
        : SelectedEntry?.Kind == LocalAssetLibraryContentKind.Model
        ? "Mesh preview. Drag an available mesh onto the board to add it with its authored materials."
        : IsSelectedMaterial
        ? "Material showcase. Drag the material tile onto empty board space to add a material ball, or onto a 3D model to apply it. Drag this live preview to orbit."
        : IsSelectedPack
        ? "Pack cover artwork. Pack details and included assets appear below."
        : "Asset preview.";

    /// <summary>
    /// Checks run in order: developer access first, then token offers, cart candidates,
    /// acquisition, store previews and plain use. For example, a developer-accessible pack reads
    /// "Explore &lt;title&gt; with Dev access".
    /// </summary>
    public string SelectedPurchaseHeading => SelectedEntry is { } entry
        ? entry.IsDeveloperAccessible
            ? entry.Kind == LocalAssetLibraryContentKind.AssetPack
                ? "Explore " + entry.Title + " with Dev access"
                : "Use " + entry.Title + " with Dev access"
            : entry.HasTokenOffer
                ? $"Unlock {entry.Title} for {entry.TokenPrice:N0} tokens"
                : IsCartCandidate(entry)
                    ? "Buy " + entry.Title
                    : entry.SuggestedInsertOperation == LocalAssetLibraryInsertOperation.Acquire
                        ? entry.Availability == LocalAssetLibraryAvailability.OwnedNotInstalled
                            ? "Download " + entry.Title
                            : "Buy " + entry.Title
                        : entry.Origin == LocalAssetLibraryOrigin.Store
                            && entry.UseMode == LocalAssetLibraryUseMode.InsertOnBoard
                            ? "Preview " + entry.Title
                            : entry.CanRequestInsertion
                                ? "Use " + entry.Title
                                : entry.Title
        : string.Empty;

    /// <summary>
    /// The entry's own preview is tried first, using the detail loader or 720 pixels as the mode
    /// dictates. For a pack without a usable image, up to 64 members with the same provider and
    /// pack id (the asset id when the pack id is blank) are tried one after another; if all fail,
    /// the pack's own result is returned.
    /// </summary>
    private async Task<LocalAssetLibraryPreviewResult> LoadSelectedProductPreviewAsync( // Product details prefer the first successfully loaded image that belongs to the same pack or bundle.
        LocalAssetLibraryEntry entry, CancellationToken cancellationToken)
    {
        LocalAssetLibraryPreviewResult preview = await (_preferHighDetailPreview
            ? LoadEntryDetailPreviewAsync(entry, cancellationToken)
            : LoadEntryPreviewAsync(entry, 720, cancellationToken)).ConfigureAwait(true);
        // A result counts as usable only with both an image and a non-blank source path; any entry
        // that is not a pack returns its own result immediately.
        if (entry.Kind != LocalAssetLibraryContentKind.AssetPack || preview.Image is not null && !string.IsNullOrWhiteSpace(preview.SourcePath)) return preview;
        string packId = string.IsNullOrWhiteSpace(entry.PackId) ? entry.AssetId : entry.PackId;
        LocalAssetLibraryEntry[] mediaCandidates = _allEntries.Where(member =>
            member.Kind != LocalAssetLibraryContentKind.AssetPack &&
            string.Equals(member.ProviderId, entry.ProviderId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(member.PackId, packId, StringComparison.OrdinalIgnoreCase) &&
            (File.Exists(member.PreviewFilePath) ||
                (member.Kind == LocalAssetLibraryContentKind.Image && File.Exists(member.FilePath)) ||
                !string.IsNullOrWhiteSpace(member.RemotePreviewUrl))).DistinctBy(member => member.AssetId, StringComparer.OrdinalIgnoreCase).Take(64).ToArray(); // Bound fallback work while content is being scanned or opened from very large packages.
        foreach (LocalAssetLibraryEntry candidate in mediaCandidates)
        {
            // Members are loaded one by one, so cancellation is checked between attempts.
            cancellationToken.ThrowIfCancellationRequested();
            LocalAssetLibraryPreviewResult candidatePreview = await (_preferHighDetailPreview
                ? LoadEntryDetailPreviewAsync(candidate, cancellationToken)
                : LoadEntryPreviewAsync(candidate, 720, cancellationToken)).ConfigureAwait(true);
            if (candidatePreview.Image is not null && !string.IsNullOrWhiteSpace(candidatePreview.SourcePath)) return candidatePreview;
        }
        return preview;
    }
    /// <summary>
    /// Resolves the remote preview file first (empty when there is none), then lets the preview
    /// service produce the image at the requested size.
    /// </summary>
    private async Task<LocalAssetLibraryPreviewResult> LoadEntryPreviewAsync(LocalAssetLibraryEntry entry, int longestAxis, CancellationToken cancellationToken)
    {
        string remotePath = await ResolveRemotePreviewPathAsync(entry, cancellationToken).ConfigureAwait(true);
        return await _previewService.LoadAsync(entry, longestAxis, remotePath, cancellationToken).ConfigureAwait(true);
    }

    private async Task<LocalAssetLibraryPreviewResult> LoadEntryDetailPreviewAsync(LocalAssetLibraryEntry entry, CancellationToken cancellationToken)
    {
        string remotePath = await ResolveRemotePreviewPathAsync(entry, cancellationToken).ConfigureAwait(true);
        return await _previewService.LoadDetailAsync(entry, remotePath, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Asks the provider only when the entry has a remote preview URL and the provider implements
    /// the remote-preview interface; the lookup passes the asset id rather than the URL.
    /// </summary>
    private async Task<string> ResolveRemotePreviewPathAsync(LocalAssetLibraryEntry entry, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(entry.RemotePreviewUrl)
            || _assetStoreProvider is not IAssetLibraryRemotePreviewProvider remote)
        {
            return string.Empty;
        }

        return await remote.ResolvePreviewFilePathAsync(
            entry.AssetId,
            cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Without a provider the result is empty and carries the startup error as its status. A paged
    /// provider is queried for the first page only when the view wants remote content; otherwise
    /// the full unpaged browse is used, and its total equals the assets it returned.
    /// </summary>
    private async Task<RemoteBrowseResult> BrowseRemoteEntriesAsync(CancellationToken cancellationToken)
    {
        if (_assetStoreProvider is null) return RemoteBrowseResult.Empty(_assetStoreStartupError);
        try
        {
            if (_assetStoreProvider is IPagedAssetLibraryStoreProvider pagedProvider
                && ShouldRequestRemoteForCurrentView())
            {
                // An empty cursor requests the first page for the current kind and search.
                AssetStoreCatalogQuery query = CreateRemoteQuery(string.Empty);
                AssetLibraryStoreBrowsePage page = await pagedProvider
                    .BrowseLibraryEntriesPageAsync(query, cancellationToken)
                    .ConfigureAwait(false);
                return new RemoteBrowseResult(
                    page.Entries, page.Message, page.NextCursor, page.Total,
                    CountAssets(page.Entries), GetRemoteQueryKey(query), IsPaged: true);
            }

            NetworkTestAssetBrowseResult browse = await _assetStoreProvider
                .BrowseLibraryEntriesAsync(cancellationToken).ConfigureAwait(false);
            return new RemoteBrowseResult(
                browse.Entries, browse.Message, string.Empty, CountAssets(browse.Entries),
                CountAssets(browse.Entries), string.Empty, IsPaged: false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so `RefreshAsync` reports it as a cancelled scan; any other
            // error becomes an empty result with a status message.
            throw;
        }
        catch (Exception exception)
        {
            return RemoteBrowseResult.Empty("Vault assets are unavailable: " + exception.Message);
        }
    }

    /// <summary>
    /// Cancels any debounced query or page load, clears the cursor, key and counts, and bumps the
    /// generation so results from before the refresh are discarded.
    /// </summary>
    private void BeginRemoteRefresh()
    {
        CancellationTokenSource cancellation = new();
        CancellationTokenSource? previous = Interlocked.Exchange(ref _remotePagingCancellation, cancellation);
        previous?.Cancel();
        previous?.Dispose();
        _remoteNextCursor = string.Empty;
        _remoteQueryKey = string.Empty;
        _remoteTotal = 0;
        _remoteLoadedAssets = 0;
        Interlocked.Increment(ref _remoteQueryGeneration);
    }

    private void ApplyRemoteBrowseState(RemoteBrowseResult remote)
    {
        _remoteNextCursor = remote.NextCursor;
        // Negative totals from the provider are stored as zero.
        _remoteTotal = Math.Max(0, remote.Total);
        _remoteLoadedAssets = Math.Max(0, remote.LoadedAssetCount);
        _remoteQueryKey = remote.QueryKey;
    }

    private void QueueRemoteQueryRefresh()
    {
        // Only paged providers support per-query reloads, and nothing is queued after disposal.
        if (_disposed || _assetStoreProvider is not IPagedAssetLibraryStoreProvider) return;

        CancellationTokenSource cancellation = new();
        CancellationTokenSource? previous = Interlocked.Exchange(
            ref _remotePagingCancellation,
            cancellation);
        previous?.Cancel();
        previous?.Dispose();
        // Each call cancels the previous pending reload and claims a new generation, so only the
        // latest filter or search change is applied.
        long generation = Interlocked.Increment(ref _remoteQueryGeneration);
        _ = ReloadRemoteQueryAfterDelayAsync(generation, cancellation);
    }

    private async Task ReloadRemoteQueryAfterDelayAsync(
        long generation,
        CancellationTokenSource cancellation)
    {
        try
        {
            // Let rapid keystrokes collapse to one network request, then wait for any
            // refresh that was already in flight before replacing its result set.
            await Task.Delay(RemoteSearchDebounce, cancellation.Token).ConfigureAwait(true);
            while (IsBusy) await Task.Delay(50, cancellation.Token).ConfigureAwait(true);
            // The reload is skipped if a newer change or refresh has happened, or if the view is
            // on local content or the attention filter.
            if (generation != Volatile.Read(ref _remoteQueryGeneration)
                || !ShouldRequestRemoteForCurrentView()
                || _assetStoreProvider is not IPagedAssetLibraryStoreProvider pagedProvider)
            {
                return;
            }

            await _remotePageGate.WaitAsync(cancellation.Token).ConfigureAwait(true);
            try
            {
                // Checked again after the gate wait, because a newer change may have arrived while
                // another page request held it.
                if (generation != Volatile.Read(ref _remoteQueryGeneration)) return;
                AssetStoreCatalogQuery query = CreateRemoteQuery(string.Empty);
                StatusText = string.IsNullOrWhiteSpace(query.SearchText)
                    ? "Loading this Vault category..."
                    : "Searching the Vault catalogue...";
                AssetLibraryStoreBrowsePage page = await pagedProvider
                    .BrowseLibraryEntriesPageAsync(query, cancellation.Token).ConfigureAwait(true);
                // A change made during the request makes this page stale, so it is dropped without
                // touching the catalogue.
                if (generation != Volatile.Read(ref _remoteQueryGeneration)) return;
                ApplyRemoteBrowseState(new RemoteBrowseResult(
                    page.Entries, page.Message, page.NextCursor, page.Total,
                    CountAssets(page.Entries), GetRemoteQueryKey(query), IsPaged: true));
                // Swaps in the new remote results while the scanned local entries stay.
                ReplaceRemoteEntries(page.Entries);
                StatusText = page.Message;
            }
            finally { _remotePageGate.Release(); }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            if (generation == Volatile.Read(ref _remoteQueryGeneration))
            {
                StatusText = "Vault assets are unavailable: " + exception.Message;
            }
        }
    }

    /// <summary>
    /// Fetches the next remote page when a tile near the end of the visible list asks for its
    /// preview. It captures cursor, query key, generation and source before waiting for the gate
    /// and checks them again afterwards, so when several tiles trigger at once only the first
    /// fetches and the rest see the advanced cursor.
    /// </summary>
    private async Task EnsureRemotePageForTileAsync(LocalAssetLibraryTileViewModel tile)
    {
        if (_assetStoreProvider is not IPagedAssetLibraryStoreProvider pagedProvider
            || string.IsNullOrWhiteSpace(_remoteNextCursor)
            || !ShouldRequestRemoteForCurrentView()) return;
        int tileIndex = VisibleTiles.IndexOf(tile);
        // For example, 40 visible tiles and 4 columns give a threshold of 8, so tiles at index 32
        // through 39 trigger a fetch; with 6 columns the threshold is 12.
        int preloadThreshold = Math.Max(8, _tileColumnCount * 2);
        if (tileIndex < 0 || tileIndex < VisibleTiles.Count - preloadThreshold) return;
        string expectedCursor = _remoteNextCursor;
        string expectedQueryKey = _remoteQueryKey;
        long generation = Volatile.Read(ref _remoteQueryGeneration);
        CancellationTokenSource? cancellation = _remotePagingCancellation;
        if (cancellation is null || cancellation.IsCancellationRequested) return;

        try
        {
            await _remotePageGate.WaitAsync(cancellation.Token).ConfigureAwait(true);
            try
            {
                if (generation != Volatile.Read(ref _remoteQueryGeneration)
                    || !string.Equals(
                        expectedCursor, _remoteNextCursor, StringComparison.Ordinal)
                    || !string.Equals(
                        expectedQueryKey, _remoteQueryKey, StringComparison.Ordinal)) return;

                AssetStoreCatalogQuery query = CreateRemoteQuery(expectedCursor);
                // The page is skipped if the current filter or search would now produce a
                // different query key than the loaded results.
                if (!string.Equals(GetRemoteQueryKey(query), expectedQueryKey, StringComparison.Ordinal))
                {
                    return;
                }
                AssetLibraryStoreBrowsePage page = await pagedProvider
                    .BrowseLibraryEntriesPageAsync(query, cancellation.Token).ConfigureAwait(true);
                if (generation != Volatile.Read(ref _remoteQueryGeneration)) return;

                // Stop paging when the provider returns the same cursor again.
                _remoteNextCursor = string.Equals(
                    page.NextCursor, expectedCursor, StringComparison.Ordinal)
                    ? string.Empty : page.NextCursor;
                // The total never decreases, while the loaded count adds only the non-pack entries
                // of each page.
                _remoteTotal = Math.Max(_remoteTotal, page.Total);
                _remoteLoadedAssets += CountAssets(page.Entries);
                AppendRemoteEntries(page.Entries);
                StatusText = page.Message;
            }
            finally { _remotePageGate.Release(); }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            if (generation == Volatile.Read(ref _remoteQueryGeneration))
                StatusText = "The next Vault page could not be loaded: " + exception.Message;
        }
    }

    private void ReplaceRemoteEntries(IReadOnlyList<LocalAssetLibraryEntry> remoteEntries)
    {
        // Keep scanned local content and replace only the currently loaded remote portion.
        LocalAssetLibraryEntry[] localEntries = _allEntries
            .Where(entry => entry.Origin != LocalAssetLibraryOrigin.Store).ToArray();
        // The selection is kept by asset id because every entry and tile object is recreated
        // below.
        string? selectedAssetId = SelectedEntry?.AssetId;
        foreach (LocalAssetLibraryTileViewModel tile in _allTiles) tile.Dispose();
        _allTiles.Clear();
        _allEntries.Clear();
        _allEntries.AddRange(LocalAssetLibraryCatalogMerger.Merge(localEntries, remoteEntries));
        _allTiles.AddRange(_allEntries.Select(entry => new LocalAssetLibraryTileViewModel(entry)));
        Raise(nameof(DetailEntries));
        RebuildSourceFilters();
        RebuildFilters();
        ApplyFilter(selectedAssetId);
    }

    /// <summary>
    /// Adds each page entry whose asset id, compared case-insensitively, is not already present in
    /// any origin, with one new tile each, and then runs the full filter rebuild.
    /// </summary>
    private void AppendRemoteEntries(IReadOnlyList<LocalAssetLibraryEntry> remoteEntries)
    {
        string? selectedAssetId = SelectedEntry?.AssetId;
        foreach (LocalAssetLibraryEntry entry in remoteEntries)
        {
            if (_allEntries.Any(existing => string.Equals(
                existing.AssetId, entry.AssetId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            _allEntries.Add(entry);
            _allTiles.Add(new LocalAssetLibraryTileViewModel(entry));
        }
        Raise(nameof(DetailEntries));
        RebuildSourceFilters();
        RebuildFilters();
        ApplyFilter(selectedAssetId);
    }

    /// <summary>
    /// A kind is sent only when the selected filter has exactly one kind; "Packs" (two kinds) and
    /// "All" (none) query every kind. `Limit` is always the page size.
    /// </summary>
    private AssetStoreCatalogQuery CreateRemoteQuery(string cursor)
    {
        LocalAssetLibraryContentKind? kind = SelectedFilter?.Kinds.Count == 1
            ? SelectedFilter.Kinds[0]
            : null;
        return new AssetStoreCatalogQuery
        {
            Kind = kind,
            SearchText = SearchText.Trim(),
            Cursor = cursor,
            Limit = RemotePageSize
        };
    }

    /// <summary>
    /// A null source filter counts as not local; the attention filter never asks the remote
    /// catalogue.
    /// </summary>
    private bool ShouldRequestRemoteForCurrentView()
    {
        return SelectedSourceFilter?.Scope != LocalAssetLibrarySourceScope.Local
            && !string.Equals(
                SelectedFilter?.FilterId, "attention", StringComparison.Ordinal);
    }

    /// <summary>
    /// Combines kind and upper-cased trimmed search, for example Image with " sky " gives
    /// "Image|SKY" and no kind gives "all|SKY", so a change of case alone does not change the key.
    /// </summary>
    private static string GetRemoteQueryKey(AssetStoreCatalogQuery query)
    {
        return $"{query.Kind?.ToString() ?? AllSourceFilterId}|" +
               query.SearchText.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Pack entries are excluded, so a page of three images and one pack counts 3.
    /// </summary>
    private static int CountAssets(IEnumerable<LocalAssetLibraryEntry> entries)
    {
        return entries.Count(entry => entry.Kind != LocalAssetLibraryContentKind.AssetPack);
    }

    /// <summary>
    /// Ignored during a source rebuild, and a null assignment picks the "All" scope option. A real
    /// change rebuilds kind counts for the new scope, re-filters and queues a remote query.
    /// </summary>
    public LocalAssetLibrarySourceFilterOption? SelectedSourceFilter
    {
        get => _selectedSourceFilter;
        set
        {
            if (_filterOptionRebuildDepth > 0)
            {
                return;
            }
            if (value is null)
            {
                value = SourceFilters.FirstOrDefault(option => option.Scope == LocalAssetLibrarySourceScope.All);
            }
            if (!SetField(ref _selectedSourceFilter, value, nameof(SelectedSourceFilter))) return;
            RebuildFilters();
            ApplyFilter();
            Raise(nameof(SelectedSourceName));
            Raise(nameof(HasActiveSourceFilter));
            Raise(nameof(DetailEntries));
            QueueRemoteQueryRefresh();
        }
    }

    public string SelectedSourceName => SelectedSourceFilter?.Name ?? "All";

    /// <summary>
    /// The "All" scope counts as no active filter.
    /// </summary>
    public bool HasActiveSourceFilter => SelectedSourceFilter?.Scope is
        LocalAssetLibrarySourceScope.Local or LocalAssetLibrarySourceScope.Vault;

    /// <summary>Switches the editable asset browser to the local source tab.</summary>
    public bool SelectLocalSource()
    {
        ThrowIfDisposed();
        LocalAssetLibrarySourceFilterOption? localSource = SourceFilters.FirstOrDefault(
            option => option.FilterId == LocalSourceFilterId);
        if (localSource is null) return false;
        SelectedSourceFilter = localSource;
        return true;
    }

    /// <summary>
    /// Recreates the three fixed source options with counts and restores the selection by id,
    /// falling back to "All sources". The field is written directly so the setter's re-filtering
    /// and remote query do not run.
    /// </summary>
    private void RebuildSourceFilters()
    {
        string selectedId = SelectedSourceFilter?.FilterId ?? AllSourceFilterId;
        _filterOptionRebuildDepth++;
        try
        {
            SourceFilters.Clear();
            SourceFilters.Add(CreateSourceFilter(
                AllSourceFilterId, "All sources", "Local and Vault content",
                LocalAssetLibrarySourceScope.All));
            SourceFilters.Add(CreateSourceFilter(
                LocalSourceFilterId, "Local content", "Folders, installed files, and built-ins",
                LocalAssetLibrarySourceScope.Local));
            SourceFilters.Add(CreateSourceFilter(
                VaultSourceFilterId, "Vault content", "Vault catalogue",
                LocalAssetLibrarySourceScope.Vault));
            _selectedSourceFilter = SourceFilters.FirstOrDefault(
                option => string.Equals(option.FilterId, selectedId, StringComparison.Ordinal))
                ?? SourceFilters[0];
        }
        finally { _filterOptionRebuildDepth--; }
        Raise(nameof(SelectedSourceFilter));
        Raise(nameof(SelectedSourceName));
        Raise(nameof(HasActiveSourceFilter));
    }

    /// <summary>
    /// The first instance exists only to supply `Matches` for counting entries in this scope; the
    /// returned instance copies its fields and adds the count of displayed matching entries.
    /// </summary>
    private LocalAssetLibrarySourceFilterOption CreateSourceFilter(
        string id,
        string name,
        string description,
        LocalAssetLibrarySourceScope scope)
    {
        LocalAssetLibrarySourceFilterOption option = new()
        {
            FilterId = id,
            Name = name,
            Description = description,
            Scope = scope
        };
        return new LocalAssetLibrarySourceFilterOption
        {
            FilterId = option.FilterId,
            Name = option.Name,
            Description = option.Description,
            Scope = option.Scope,
            Count = LocalAssetLibraryCatalogMerger.ForDisplay(
                _allEntries.Where(option.Matches)).Count
        };
    }

    /// <summary>
    /// With no source selected, every entry matches.
    /// </summary>
    private bool SourceMatches(LocalAssetLibraryEntry entry) => SelectedSourceFilter?.Matches(entry) ?? true;
    
}
