/*
 * Wraps one asset library entry as a bindable tile that passes through its labels and loads a
 * preview image lazily, at most once. EnsurePreviewAsync starts LoadPreviewAsync under a lock and
 * gives every caller the same task. The load asks a supplied loader for a 720 or 360 pixel image,
 * then publishes the image, source path and status through change-notifying properties. Dispose
 * cancels a pending load, which then publishes nothing.
 */
using InRef.Controls;
using InRef.Foundation;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;
using System.Windows.Media;

namespace InRef.ViewModels.AssetLibrary;

public sealed class LocalAssetLibraryTileViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Makes the check-and-start in EnsurePreviewAsync atomic, so concurrent callers cannot start
    /// two loads.
    /// </summary>
    private readonly object _loadLock = new();
    private CancellationTokenSource? _previewCancellation;
    /// <summary>
    /// Once set it is never cleared, so a tile loads at most once, even after a failure or
    /// cancellation.
    /// </summary>
    private Task? _previewTask;
    private ImageSource? _preview;
    private string _previewStatus = "Preview loads when this tile becomes visible.";
    private string _previewSourcePath = string.Empty;
    private bool _isPreviewLoading;
    private bool _isPreviewLoaded;
    private bool _isSelected;

    public LocalAssetLibraryTileViewModel(LocalAssetLibraryEntry entry)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
    }

    public LocalAssetLibraryEntry Entry { get; }

    public string Title => Entry.Title;

    public string KindLabel => Entry.KindLabel;

    public string OriginLabel => Entry.OriginLabel;

    public string AvailabilityLabel => Entry.AvailabilityLabel;

    public string Placeholder => Entry.PreviewPlaceholder;

    public string AutomationId => "AssetLibrary.Tile." + Entry.AssetId;

    public bool IsPromotionCandidate =>
        AssetLibraryMosaicLayoutPlanner.IsPromotionCandidate(Entry);

    public ImageSource? Preview
    {
        get => _preview;
        private set => SetField(ref _preview, value);
    }

    public string PreviewStatus
    {
        get => _previewStatus;
        private set => SetField(ref _previewStatus, value);
    }

    public string PreviewSourcePath
    {
        get => _previewSourcePath;
        private set => SetField(ref _previewSourcePath, value);
    }

    public bool IsPreviewLoading
    {
        get => _isPreviewLoading;
        private set => SetField(ref _isPreviewLoading, value);
    }

    public bool IsPreviewLoaded
    {
        get => _isPreviewLoaded;
        private set => SetField(ref _isPreviewLoaded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        internal set => SetField(ref _isSelected, value);
    }

    /// <summary>
    /// The loader receives the entry, the requested pixel size and a cancellation token.
    /// </summary>
    internal Task EnsurePreviewAsync(
        Func<LocalAssetLibraryEntry, int, CancellationToken, Task<LocalAssetLibraryPreviewResult>> previewLoader)
    {
        lock (_loadLock)
        {
            if (_previewTask is not null)
            {
                return _previewTask;
            }

            // The source is created before the task so Dispose can reach it. LoadPreviewAsync runs
            // synchronously up to its first await, so the loading flag and status are set before
            // this returns.
            _previewCancellation = new CancellationTokenSource();
            _previewTask = LoadPreviewAsync(previewLoader, _previewCancellation);
            return _previewTask;
        }
    }

    private async Task LoadPreviewAsync(
        Func<LocalAssetLibraryEntry, int, CancellationToken, Task<LocalAssetLibraryPreviewResult>> previewLoader,
        CancellationTokenSource cancellation)
    {
        IsPreviewLoading = true;
        PreviewStatus = "Preparing static tile...";

        try
        {
            // Promotion candidates request 720 pixels, all other tiles 360.
            var requestedSize = IsPromotionCandidate ? 720 : 360;
            // ConfigureAwait(true) resumes on the captured context, so the property changes below
            // are raised there.
            var result = await previewLoader(Entry, requestedSize, cancellation.Token).ConfigureAwait(true);
            // The loader may complete without observing the token, so the result of a cancelled
            // load is dropped here.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            Preview = result.Image;
            PreviewSourcePath = result.SourcePath;
            PreviewStatus = result.Message;
            IsPreviewLoaded = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failed load still counts as loaded, with the exception message as its status.
            PreviewStatus = "Preview unavailable: " + ex.Message;
            IsPreviewLoaded = true;
        }
        finally
        {
            // After cancellation the loading flag stays true, so a disposed tile raises no further
            // change.
            if (!cancellation.IsCancellationRequested)
            {
                IsPreviewLoading = false;
            }
        }
    }

    public void Dispose()
    {
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
    }
}
