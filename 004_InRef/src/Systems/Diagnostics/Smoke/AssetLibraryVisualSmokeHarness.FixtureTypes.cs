/*
 * Supplies fixtures for the asset library smoke harness: in-memory store providers that hand back
 * fixed results, an HTTP handler that answers every request with 503, records for captured frames
 * and pixel comparisons, and a fake audio backend. Most provider members return already-completed
 * tasks. Two exceptions are the deferred checkout provider, whose acquisition waits on a
 * completion source the harness controls, and the preview provider, which really awaits. Public
 * flags and counters (Started, ResolveCount, PageRequestCount, Requested, Pending, Cancelled, the
 * audio call counts) let the harness check how the library drove each fixture. The store
 * providers' Dispose methods do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Interop;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class AssetLibraryVisualSmokeHarness
{
    private sealed partial record VisualCapture(
        string Path,
        int Width,
        int Height,
        int ByteLength,
        string Sha256,
        int NonTransparentPixelCount,
        int DistinctSampledColorCount);

    /// <summary>
    /// Accepts a single asset id, matched ordinally and case-sensitively. Browsing lists no
    /// entries, so the asset is reachable only through acquisition.
    /// </summary>
    private sealed class PurchasableSmokeStoreProvider : IAssetLibraryStoreProvider
    {
        private readonly string _assetId;

        public PurchasableSmokeStoreProvider(string assetId, string managedLibraryRoot)
        {
            _assetId = assetId;
            ManagedLibraryRoot = managedLibraryRoot;
        }

        public string ManagedLibraryRoot { get; }

        public bool CanAcquire(string assetId)
        {
            return string.Equals(assetId, _assetId, StringComparison.Ordinal);
        }

        public Task<NetworkTestAssetBrowseResult> BrowseLibraryEntriesAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(new NetworkTestAssetBrowseResult(
                Array.Empty<LocalAssetLibraryEntry>(),
                "Smoke store ready."));
        }

        /// <summary>
        /// Reports success for whatever id it is given, without consulting CanAcquire. The id is
        /// echoed back in the result.
        /// </summary>
        public Task<NetworkTestAssetAcquireResult> AcquireAsync(
            string assetId,
            CancellationToken cancellationToken = default)
        {
            return Task.FromResult(new NetworkTestAssetAcquireResult(
                true,
                assetId,
                string.Empty,
                "Smoke acquisition complete."));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Holds acquisition open until the harness finishes Completion. This lets a checkout be
    /// observed mid-flight, for example while the library is being disposed.
    /// </summary>
    private sealed class DeferredCartCheckoutProvider : IAssetLibraryStoreProvider
    {
        private LocalAssetLibraryEntry _entry;
        private string _rootPath;

        public DeferredCartCheckoutProvider(
            LocalAssetLibraryEntry entry,
            string rootPath)
        {
            _entry = entry;
            _rootPath = rootPath;
            // With RunContinuationsAsynchronously, code awaiting the acquisition does not run
            // inline inside the harness's SetResult or SetCanceled call. The harness thread
            // therefore returns before the library's continuation executes.
            Completion = new TaskCompletionSource<NetworkTestAssetAcquireResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public string ManagedLibraryRoot => _rootPath;

        public bool Started { get; private set; }

        public TaskCompletionSource<NetworkTestAssetAcquireResult> Completion { get; }

        /// <summary>
        /// String == compares ordinally, matching the explicit ordinal checks in the other
        /// fixtures.
        /// </summary>
        public bool CanAcquire(string assetId) => assetId == _entry.AssetId;

        public Task<NetworkTestAssetBrowseResult> BrowseLibraryEntriesAsync(
            CancellationToken cancellationToken = default) =>
            Task.FromResult(new NetworkTestAssetBrowseResult(
                new[] { _entry },
                "Disposal fixture ready."));

        /// <summary>
        /// Started becomes true on the first call and is never reset. The returned task ignores
        /// cancellationToken and settles only when Completion is completed.
        /// </summary>
        public Task<NetworkTestAssetAcquireResult> AcquireAsync(
            string assetId,
            CancellationToken cancellationToken = default)
        {
            Started = true;
            return Completion.Task;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Browsing exposes only _visible, while _target can be found only through ResolveLibraryEntry.
    /// This shows whether a restored cart item is recovered by resolving its id rather than from
    /// the browse list.
    /// </summary>
    private sealed class RestoredCartResolverProvider :
        IAssetLibraryStoreProvider,
        IAssetLibraryStoreEntryResolver
    {
        private LocalAssetLibraryEntry _target;
        private LocalAssetLibraryEntry _visible;
        private string _rootPath;

        public RestoredCartResolverProvider(
            LocalAssetLibraryEntry target,
            LocalAssetLibraryEntry visible,
            string rootPath)
        {
            _target = target;
            _visible = visible;
            _rootPath = rootPath;
            ResolverEnabled = true;
        }

        public string ManagedLibraryRoot => _rootPath;

        public bool ResolverEnabled { get; set; }

        public int ResolveCount { get; private set; }

        public bool CanAcquire(string assetId) =>
            string.Equals(assetId, _target.AssetId, StringComparison.Ordinal);

        public Task<NetworkTestAssetBrowseResult> BrowseLibraryEntriesAsync(
            CancellationToken cancellationToken = default) =>
            Task.FromResult(new NetworkTestAssetBrowseResult(
                new[] { _visible },
                "Resolver fixture ready."));

        /// <summary>
        /// ResolveCount increases on every call, including calls that return null because the
        /// resolver is disabled or the id does not match. The harness can therefore count lookups
        /// independently of their outcome.
        /// </summary>
        public LocalAssetLibraryEntry ResolveLibraryEntry(string assetId)
        {
            ResolveCount++;
            return ResolverEnabled &&
                string.Equals(assetId, _target.AssetId, StringComparison.Ordinal)
                    ? _target
                    : null;
        }

        /// <summary>
        /// Always fails, because this fixture exercises only lookup.
        /// </summary>
        public Task<NetworkTestAssetAcquireResult> AcquireAsync(
            string assetId,
            CancellationToken cancellationToken = default) =>
            Task.FromResult(new NetworkTestAssetAcquireResult(
                false,
                assetId,
                string.Empty,
                "Not used by this fixture."));

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Every request completes with 503 Service Unavailable and nothing goes over the network. It
    /// suits code paths that must cope with an offline store.
    /// </summary>
    private sealed class ProductFixtureOfflineHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            return Task.FromResult(
                new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        }
    }

    private sealed class ProductPresentationStoreProvider :
        IAssetLibraryStoreProvider
    {
        private IReadOnlyList<LocalAssetLibraryEntry> _entries;
        private string _rootPath;

        public ProductPresentationStoreProvider(
            IReadOnlyList<LocalAssetLibraryEntry> entries,
            string rootPath)
        {
            _entries = entries;
            _rootPath = rootPath;
        }

        /// <summary>
        /// The new instance wraps the same entries list reference, so both providers browse
        /// identical data.
        /// </summary>
        public ProductPresentationStoreProvider Copy() =>
            new ProductPresentationStoreProvider(_entries, _rootPath);

        public string ManagedLibraryRoot => _rootPath;

        public Task<NetworkTestAssetBrowseResult> BrowseLibraryEntriesAsync(
            CancellationToken cancellationToken = default) =>
            Task.FromResult(new NetworkTestAssetBrowseResult(
                _entries,
                "Bundled metadata with isolated deterministic preview artwork."));

        /// <summary>
        /// Returns true for any listed id even though AcquireAsync always reports failure.
        /// </summary>
        public bool CanAcquire(string assetId) =>
            _entries.Any(entry => entry.AssetId == assetId);

        public Task<NetworkTestAssetAcquireResult> AcquireAsync(
            string assetId,
            CancellationToken cancellationToken = default) =>
            Task.FromResult(new NetworkTestAssetAcquireResult(
                false,
                assetId,
                string.Empty,
                "Product fixture does not acquire assets."));

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Pairs a capture's metadata with its raw pixel buffer and dimensions so that two frames can
    /// be compared pixel by pixel.
    /// </summary>
    private sealed record ProductViewportFrame(
        VisualCapture Capture,
        int Width,
        int Height,
        byte[] Pixels);

    private sealed record ProductViewportPixelDifference(
        double InsideChangedFraction,
        double OutsideChangedFraction);

    /// <summary>
    /// Serves one fixed page of 24 store entries and counts only the paged browse calls. The
    /// harness can use the count to check that a filter rebuild issues no new page requests.
    /// </summary>
    private sealed class CountingPagedStoreProvider :
        IAssetLibraryStoreProvider,
        IPagedAssetLibraryStoreProvider
    {
        private readonly LocalAssetLibraryEntry[] _entries;
        private int _pageRequestCount;

        internal CountingPagedStoreProvider(string managedLibraryRoot)
        {
            ManagedLibraryRoot = managedLibraryRoot;
            // Ids and titles are zero-padded to two digits: index 7 yields
            // "refresh-stability-asset-07" and "Stable remote asset 07".
            _entries = Enumerable.Range(1, 24)
                .Select(index => new LocalAssetLibraryEntry
                {
                    AssetId = $"refresh-stability-asset-{index:D2}",
                    ProviderId = "refresh-stability-store",
                    ProviderDisplayName = "Refresh stability store",
                    Origin = LocalAssetLibraryOrigin.Store,
                    Availability = LocalAssetLibraryAvailability.Available,
                    UseMode = LocalAssetLibraryUseMode.InsertOnBoard,
                    Kind = LocalAssetLibraryContentKind.Image,
                    Title = $"Stable remote asset {index:D2}",
                    Description = "A deterministic page used to prove filter rebuilds stay idle."
                })
                .ToArray();
        }

        public string ManagedLibraryRoot { get; }

        /// <summary>
        /// Volatile.Read pairs with the Interlocked.Increment in the paged browse, so a reader on
        /// another thread sees the latest count.
        /// </summary>
        public int PageRequestCount =>
            Volatile.Read(ref _pageRequestCount);

        public bool CanAcquire(string assetId) => false;

        public Task<NetworkTestAssetBrowseResult>
            BrowseLibraryEntriesAsync(
                CancellationToken cancellationToken = default)
        {
            return Task.FromResult(new NetworkTestAssetBrowseResult(
                _entries,
                "Refresh stability page ready."));
        }

        /// <summary>
        /// The query is ignored; every call returns all 24 entries and a total of _entries.Length,
        /// which is 24.
        /// </summary>
        public Task<AssetLibraryStoreBrowsePage>
            BrowseLibraryEntriesPageAsync(
                AssetStoreCatalogQuery query,
                CancellationToken cancellationToken = default)
        {
            // The increment happens before returning, so the call is counted even if the caller
            // discards the page.
            Interlocked.Increment(ref _pageRequestCount);

            return Task.FromResult(new AssetLibraryStoreBrowsePage(
                _entries,
                string.Empty,
                _entries.Length,
                "Refresh stability page ready."));
        }

        public Task<NetworkTestAssetAcquireResult>
            AcquireAsync(
                string assetId,
                CancellationToken cancellationToken = default)
        {
            return Task.FromResult(new NetworkTestAssetAcquireResult(
                false,
                assetId,
                string.Empty,
                "Acquisition is disabled in this fixture."));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Resolves previews to one file path and records each requested id. ManagedLibraryRoot is that
    /// file's directory.
    /// </summary>
    private sealed class RelatedPreviewProvider : IAssetLibraryStoreProvider, IAssetLibraryRemotePreviewProvider
    {
        private readonly string _previewPath;
        public List<string> Requested { get; } = new();

        public RelatedPreviewProvider(string previewPath)
        {
            _previewPath = previewPath;
        }

        public bool Block { get; set; }
        public bool Pending { get; private set; }
        public bool Cancelled { get; private set; }
        public string ManagedLibraryRoot => Path.GetDirectoryName(_previewPath);

        public async Task<string> ResolvePreviewFilePathAsync(
            string assetId, CancellationToken cancellationToken = default)
        {
            // The id is recorded before any waiting, so requests that are later cancelled or fail
            // still appear in Requested.
            Requested.Add(assetId);

            try
            {
                // When Block is set, Pending becomes true and the request waits until its token is
                // cancelled. Pending is never cleared afterwards.
                if (Block)
                {
                    Pending = true;
                    await Task.Delay(Timeout.Infinite, cancellationToken);
                }

                // This one-millisecond delay makes even unblocked requests complete
                // asynchronously. A token that is already cancelled also throws here, which sets
                // Cancelled.
                await Task.Delay(1, cancellationToken);
                // The "failed" id throws HttpRequestException. The catch below does not handle it,
                // so Cancelled stays false for that failure.
                if (assetId == "failed")
                    throw new HttpRequestException("Fixture preview unavailable.");
                return _previewPath;
            }
            catch (OperationCanceledException)
            {
                // Cancelled records the cancellation and the rethrow keeps the caller's task in
                // the canceled state.
                Cancelled = true;
                throw;
            }
        }

        public Task<NetworkTestAssetBrowseResult> BrowseLibraryEntriesAsync(
            CancellationToken cancellationToken = default) =>
            Task.FromResult(new NetworkTestAssetBrowseResult(
                Array.Empty<LocalAssetLibraryEntry>(), "Preview fixture"));

        public bool CanAcquire(string assetId) => false;

        public Task<NetworkTestAssetAcquireResult> AcquireAsync(
            string assetId, CancellationToken cancellationToken = default) =>
            Task.FromResult(new NetworkTestAssetAcquireResult(
                false, assetId, string.Empty, "Preview fixture"));

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Records how many times each playback call is made instead of producing sound.
    /// </summary>
    private sealed class DetailAudioBackend : IAudioPlaybackBackend
    {
        public event EventHandler<AudioBackendOpenedEventArgs>? Opened;
        /// <summary>
        /// The add and remove accessors are empty, so subscriptions are dropped and Ended and
        /// Failed never fire.
        /// </summary>
        public event EventHandler? Ended { add { } remove { } }
        public event EventHandler<AudioBackendFailedEventArgs>? Failed { add { } remove { } }

        public double PositionSeconds { get; set; }
        public double Volume { get; set; }
        public int OpenCount { get; private set; }
        public int PlayCount { get; private set; }
        public int PauseCount { get; private set; }
        public int StopCount { get; private set; }
        public int CloseCount { get; private set; }
        public int DisposeCount { get; private set; }

        /// <summary>
        /// Raises Opened synchronously inside Open, so subscribers run before Open returns.
        /// </summary>
        public void Open(string path)
        {
            OpenCount++;
            Opened?.Invoke(this, new AudioBackendOpenedEventArgs(30, true));
        }

        public void Play() => PlayCount++;
        public void Pause() => PauseCount++;
        /// <summary>
        /// Stop resets PositionSeconds to zero, whereas Pause leaves the position unchanged.
        /// </summary>
        public void Stop()
        {
            StopCount++;
            PositionSeconds = 0;
        }

        public void Close() => CloseCount++;
        /// <summary>
        /// Dispose only counts calls and changes no other state.
        /// </summary>
        public void Dispose() => DisposeCount++;
    }
}
