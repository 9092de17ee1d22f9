/*
 * Maintains the catalogue of usable raster brushes and the brush that is currently active. A
 * refresh scans the managed brush folder, keeps usable brush entries and re-selects the one whose
 * selection key matches a queued preset, the active key or the current selection. Overlapping
 * refreshes are ordered by an incremented counter and a swapped cancellation source, so only the
 * newest one publishes entries, status and the loading flag. Applying a preset either queues it
 * while a stroke is in progress or sets the identity key, restores per-key settings and writes the
 * brush properties under a guard flag. That flag stops those writes from being treated as personal
 * edits. Brush preferences are read once, lazily, and written back when a selection is persisted
 * and at disposal.
 */
using System.Security.Cryptography;
using System.Text;
using InRef.Services.AssetLibrary;
using InRef.Models;
using InRef.Foundation;
using System;
using InRef.Models.AssetLibrary;
using InRef.Services;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace InRef.ViewModels
{
    public sealed partial class MainViewModel
    {
        public ObservableCollection<LocalAssetLibraryEntry> RasterBrushLibraryEntries => _rasterBrushLibraryEntries;

        public LocalAssetLibraryEntry? SelectedRasterBrushLibraryEntry
        {
            get => _selectedRasterBrushLibraryEntry;
            // Selections made through this binding take the full path, applying and persisting the
            // preset; selections made by refresh or initialization pass false for one or both
            // flags.
            set => SelectRasterBrushLibraryEntry(value, applyPreset: true, persistSelection: true);
        }

        public string ActiveRasterBrushSelectionKey => _activeRasterBrushSelectionKey;
        /// <summary>
        /// An empty or whitespace name, as after the identity is cleared, shows the generic label
        /// instead.
        /// </summary>
        public string ActiveRasterBrushName => string.IsNullOrWhiteSpace(_activeRasterBrushName) ? "Custom brush" : _activeRasterBrushName;
        public string RasterBrushLibraryStatus => _rasterBrushLibraryStatus;
        public bool IsRasterBrushLibraryLoading => _isRasterBrushLibraryLoading;

        /// <summary>
        /// Created on first access; it cannot execute while a refresh is loading, and
        /// SetRasterBrushLibraryLoading raises CanExecuteChanged when that flag flips.
        /// </summary>
        public RelayCommand RefreshRasterBrushLibraryCommand
            => _refreshRasterBrushLibraryCommand ??= new RelayCommand(
                () => _ = RefreshRasterBrushLibraryAsync(),
                () => !IsRasterBrushLibraryLoading);

        public Task RefreshRasterBrushLibraryAsync()
            => RefreshRasterBrushLibraryAsync(LocalAssetLibraryScanner.GetManagedImportRoot(
                LocalAssetLibraryContentKind.Brush));

        internal async Task RefreshRasterBrushLibraryAsync(string rootPath)
        {
            // Each refresh takes the next counter value; after the scan it compares this value
            // with the field to tell whether a newer refresh or disposal has started since.
            int ticket = Interlocked.Increment(ref _rasterBrushLibraryTicket);
            var cancellation = new CancellationTokenSource();
            // Installs this refresh's cancellation source and cancels the one it replaces, so an
            // older scan still running is asked to stop.
            Interlocked.Exchange(ref _rasterBrushLibraryCancellation, cancellation)?.Cancel();
            SetRasterBrushLibraryLoading(true);
            SetRasterBrushLibraryStatus("Refreshing installed brushes...");
            try
            {
                var scanner = new LocalAssetLibraryScanner(MaximumLinkedFolderImages);
                LocalAssetLibraryScanResult result = await scanner.ScanBrushesAsync(rootPath, cancellation.Token)
                    .ConfigureAwait(true);
                // Discard this result if another refresh started or this one was cancelled while
                // the scan was awaited; that later call owns the collection and status.
                if (ticket != _rasterBrushLibraryTicket || cancellation.IsCancellationRequested) return;

                // Keeps only readable brush entries with a preset in one of three availability
                // states, then orders non-built-in entries first (sort key 0 before 1) and sorts
                // by title within each group, ignoring case.
                LocalAssetLibraryEntry[] validBrushes = result.Entries
                    .Where(entry => entry.Kind == LocalAssetLibraryContentKind.Brush
                        && entry.IsReadable
                        && entry.BrushPreset is not null
                        && entry.Availability is LocalAssetLibraryAvailability.Available
                            or LocalAssetLibraryAvailability.Installed
                            or LocalAssetLibraryAvailability.UpdateAvailable)
                    .OrderBy(entry => entry.Origin == LocalAssetLibraryOrigin.BuiltIn ? 1 : 0)
                    .ThenBy(entry => entry.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
                // Loads saved preferences first if needed, so the active key read below holds the
                // stored selection on the first refresh.
                InitializeRasterBrushSettingsForEdit();
                string pendingKey = _pendingRasterBrushPreset is null
                    ? string.Empty
                    : CreateRasterBrushSelectionKey(
                        _pendingRasterBrushProviderId,
                        _pendingRasterBrushAssetId,
                        _pendingRasterBrushPreset.PresetId,
                        _pendingRasterBrushSourcePath);
                // Key priority: a preset queued during a stroke, then the active key, then the key
                // of whatever entry is currently selected.
                string desiredKey = !string.IsNullOrWhiteSpace(pendingKey)
                    ? pendingKey
                    : (!string.IsNullOrWhiteSpace(_activeRasterBrushSelectionKey)
                        ? _activeRasterBrushSelectionKey
                        : CreateRasterBrushSelectionKey(_selectedRasterBrushLibraryEntry));

                // The collection is cleared and refilled in place, so bindings keep observing the
                // same instance.
                _rasterBrushLibraryEntries.Clear();
                foreach (LocalAssetLibraryEntry entry in validBrushes)
                    _rasterBrushLibraryEntries.Add(entry);

                LocalAssetLibraryEntry? selected = validBrushes.FirstOrDefault(entry =>
                    string.Equals(CreateRasterBrushSelectionKey(entry), desiredKey, StringComparison.Ordinal));

                // Compatibility fallback for settings persisted before source
                // identity was added to the selection key. A single provider
                // result is unique enough to migrate silently.
                if (selected is null && !string.IsNullOrWhiteSpace(desiredKey))
                {
                    // Legacy keys omit the file hash. Take(2) is enough to tell one match from
                    // several, and an ambiguous match leaves nothing selected.
                    LocalAssetLibraryEntry[] legacyMatches = validBrushes
                        .Where(entry => string.Equals(
                            CreateLegacyRasterBrushSelectionKey(entry),
                            desiredKey,
                            StringComparison.Ordinal))
                        .Take(2)
                        .ToArray();
                    if (legacyMatches.Length == 1)
                        selected = legacyMatches[0];
                }

                if (selected is null)
                {
                    // No entry matches, so the selection is cleared without applying or persisting
                    // anything.
                    SelectRasterBrushLibraryEntry(null, applyPreset: false, persistSelection: false);
                    // A key was wanted but is no longer in the catalogue, so the queued preset and
                    // the active identity are dropped; the selection is already null, hence
                    // clearSelection false.
                    if (!string.IsNullOrWhiteSpace(desiredKey))
                    {
                        ClearPendingRasterBrushPreset();
                        ClearRasterBrushPresetIdentity(clearSelection: false);
                    }
                }
                else
                {
                    // The matched preset is applied only while a raster image is being edited or
                    // the board brush tool is on, and never persisted, since the selection came
                    // from stored state.
                    SelectRasterBrushLibraryEntry(selected,
                        applyPreset: IsRasterImageEditMode || BoardBrushToolEnabled,
                        persistSelection: false);
                }

                int imported = validBrushes.Count(entry => entry.Origin != LocalAssetLibraryOrigin.BuiltIn);
                int builtIn = validBrushes.Length - imported;
                // Counted over every scanned entry, including those filtered out above: brushes
                // that are unreadable or have no preset.
                int attention = result.Entries.Count(entry =>
                    entry.Kind == LocalAssetLibraryContentKind.Brush
                    && (!entry.IsReadable || entry.BrushPreset is null));

                // For example, 3 imported, 5 built in, 1 needing attention and a truncated scan
                // give "3 installed | 5 built in | 1 needs attention | scan limited".
                string status = imported > 0
                    ? $"{imported:N0} installed | {builtIn:N0} built in"
                    : $"{builtIn:N0} built in | no installed brushes";
                if (attention > 0) status += $" | {attention:N0} needs attention";
                if (result.WasTruncated) status += " | scan limited";
                if (_pendingRasterBrushPreset is not null)
                    status += $" | {_pendingRasterBrushPreset.Name} activates after this stroke";
                SetRasterBrushLibraryStatus(status);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // A newer refresh owns the result set.
            }
            catch (Exception exception)
            {
                AppLog.Warn("RasterBrushLibrary", "Could not refresh the installed brush catalogue.", exception);
                // The failure is logged for any refresh, but only the newest one reports it in the
                // status.
                if (ticket == _rasterBrushLibraryTicket)
                    SetRasterBrushLibraryStatus("Brush library unavailable: " + exception.Message);
            }
            finally
            {
                // Clears the shared field only if it still holds this refresh's source; a newer
                // refresh's source stays in place.
                Interlocked.CompareExchange(ref _rasterBrushLibraryCancellation, null, cancellation);
                cancellation.Dispose();
                // Only the newest refresh turns loading off, so an older one finishing late cannot
                // hide the indicator while a newer scan runs.
                if (ticket == _rasterBrushLibraryTicket)
                    SetRasterBrushLibraryLoading(false);
            }
        }

        /// <summary>
        /// Called by raster/board tool switches so the catalogue becomes
        /// meaningful the first time a user enters brush mode.
        /// </summary>
        internal void InitializeRasterBrushLibraryForEdit()
        {
            // Reads preferences once, restoring the saved selection key and numeric brush values.
            InitializeRasterBrushSettingsForEdit();

            LocalAssetLibraryEntry? selected = _selectedRasterBrushLibraryEntry;
            // With nothing selected, looks up the entry whose key matches the restored key; no
            // match leaves the selection null.
            if (selected is null && _rasterBrushLibraryEntries.Count > 0)
            {
                selected = _rasterBrushLibraryEntries.FirstOrDefault(entry =>
                    string.Equals(
                        CreateRasterBrushSelectionKey(entry),
                        _activeRasterBrushSelectionKey,
                        StringComparison.Ordinal));
                SelectRasterBrushLibraryEntry(selected, applyPreset: false, persistSelection: false);
            }

            // This replaces any stale numeric controls loaded from older
            // preferences before the first paint event observes the panel.
            if (selected?.BrushPreset is not null)
                ApplyRasterBrushPreset(selected.BrushPreset,
                    selected.ProviderId,
                    selected.AssetId,
                    selected.FilePath,
                    persistSelection: false);

            // An empty catalogue starts a fire-and-forget refresh unless one is already loading.
            if (_rasterBrushLibraryEntries.Count == 0 && !IsRasterBrushLibraryLoading)
                _ = RefreshRasterBrushLibraryAsync();
        }

        /// <summary>
        /// Returns true when the preset was applied now and false when it was queued behind an
        /// in-progress stroke.
        /// </summary>
        internal bool ApplyRasterBrushPreset(
            LocalAssetBrushPreset preset,
            string providerId,
            string assetId,
            string sourcePath,
            bool persistSelection)
        {
            if (preset is null) throw new ArgumentNullException(nameof(preset));

            // A preset can arrive while a stroke is active, including from a
            // quick slot scheduled before the stroke began. Never mutate the
            // settings that the active stroke samples; snapshot them at
            // FinishRasterStroke instead.
            if (IsRasterStrokeInProgress)
            {
                // Only one preset is queued; a later call during the same stroke replaces the
                // earlier one, including its persist flag.
                _pendingRasterBrushPreset = preset;
                _pendingRasterBrushProviderId = providerId;
                _pendingRasterBrushAssetId = assetId;
                _pendingRasterBrushSourcePath = sourcePath ?? string.Empty;
                _pendingRasterBrushPersistSelection = persistSelection;
                string pendingName = string.IsNullOrWhiteSpace(preset.Name) ? "Selected brush" : preset.Name.Trim();
                SetRasterBrushLibraryStatus($"{pendingName} will activate after the current stroke.");
                return false;
            }

            // Applying now supersedes anything queued, so a stale queued preset cannot override
            // this one after the stroke.
            ClearPendingRasterBrushPreset();

            _activeRasterBrushSelectionKey = CreateRasterBrushSelectionKey(
                providerId,
                assetId,
                preset.PresetId,
                sourcePath);
            _authoredRasterBrushPreset = preset;
            // The settings key combines the preset with the selection key, so the same preset
            // loaded from two files keeps separate personal values.
            _rasterBrushSettingsKey = LocalAssetBrushSettings.Key(preset, _activeRasterBrushSelectionKey);
            // Shipped presets always begin from their authored values. A
            // custom brush file saved by this installation may recall only
            // its last values; adapter restore keeps that distinction.
            preset = LocalAssetBrushSettings.Restore(preset, _rasterBrushSettingsKey);
            _activeRasterBrushName = string.IsNullOrWhiteSpace(preset.Name) ? "Asset brush" : preset.Name.Trim();
            RasterBrushTipRuntimeState.For(this).Apply(preset);
            // Re-syncs the list selection with the new key; a preset whose key is not in the
            // catalogue leaves the selection null.
            LocalAssetLibraryEntry? selected = _rasterBrushLibraryEntries.FirstOrDefault(entry =>
                string.Equals(
                    CreateRasterBrushSelectionKey(entry),
                    _activeRasterBrushSelectionKey,
                    StringComparison.Ordinal));
            if (!ReferenceEquals(_selectedRasterBrushLibraryEntry, selected))
            {
                _selectedRasterBrushLibraryEntry = selected;
                Raise(nameof(SelectedRasterBrushLibraryEntry));
            }

            // OnRasterBrushSettingChanged returns immediately while this flag is set, so the
            // writes below are not recorded as personal edits; finally resets it even if a setter
            // throws.
            _isApplyingRasterBrushPreset = true;
            try
            {
                // Keeps the preset's RGB and forces full alpha, since opacity is applied
                // separately: 0x80336699 becomes 0xFF336699.
                RasterBrushColorArgb = (preset.ColorArgb & 0x00FFFFFFu) | 0xFF000000u;
                RasterBrushOpacity = preset.Opacity;
                RasterBrushSizePx = preset.WidthPx;
                RasterBrushHardness = preset.Hardness;
                RasterBrushFlow = preset.Flow;
                RasterBrushSmoothing = preset.Smoothing;
                BrushDynamicsChanged();
            }
            finally { _isApplyingRasterBrushPreset = false; }

            // Selecting a richer asset immediately moves the toolbar/start
            // surface onto the permanent raster paint controls.
            RasterPaintSubTool = RasterPaintSubToolKind.Brush;
            // Persisting is left to the caller so refresh and initialization paths do not rewrite
            // preferences.
            if (persistSelection) PersistRasterBrushPreferences();
            Raise(nameof(ActiveRasterBrushSelectionKey));
            Raise(nameof(ActiveRasterBrushName));
            return true;
        }

        private void SelectRasterBrushLibraryEntry(
            LocalAssetLibraryEntry? entry,
            bool applyPreset,
            bool persistSelection)
        {
            // Assigns the entry and raises the change only when the reference differs; a null
            // entry just clears the selection.
            if (!ReferenceEquals(_selectedRasterBrushLibraryEntry, entry))
            {
                _selectedRasterBrushLibraryEntry = entry;
                Raise(nameof(SelectedRasterBrushLibraryEntry));
            }

            // Nothing is applied when asked not to or when the entry carries no preset.
            if (applyPreset && entry?.BrushPreset is not null)
            {
                ApplyRasterBrushPreset(entry.BrushPreset,
                    entry.ProviderId,
                    entry.AssetId,
                    entry.FilePath,
                    persistSelection);
            }
        }

        internal void InitializeRasterBrushSettingsForEdit()
        {
            // One-shot: the flag is set before reading, so a failed read is not retried and the
            // catch leaves defaults in place.
            if (_rasterBrushSettingsLoaded) return;
            _rasterBrushSettingsLoaded = true;
            try
            {
                UserPreferences preferences = UserPreferencesService.Current;
                _activeRasterBrushSelectionKey = preferences.RasterBrushSelectionKey ?? string.Empty;
                _activeRasterBrushName = string.Empty;
                // Guarded so restoring saved values does not count as a user edit.
                _isApplyingRasterBrushPreset = true;
                try
                {
                    RasterBrushColorArgb = preferences.RasterBrushColorArgb;
                    SetRasterBrushGradient(preferences.RasterBrushGradientArgb);
                    RasterBrushSizePx = preferences.RasterBrushSizePx;
                    RasterBrushOpacity = preferences.RasterBrushOpacity;
                    RasterBrushHardness = preferences.RasterBrushHardness;
                    RasterBrushFlow = preferences.RasterBrushFlow;
                    RasterBrushSmoothing = preferences.RasterBrushSmoothing;
                }
                finally { _isApplyingRasterBrushPreset = false; }
            }
            catch (Exception exception)
            {
                // On failure the identity is emptied and the guard reset, since the inner finally
                // may not have run if the exception came before the inner try.
                _activeRasterBrushSelectionKey = string.Empty;
                _activeRasterBrushName = string.Empty;
                _isApplyingRasterBrushPreset = false;
                AppLog.Warn("RasterBrushLibrary", "Could not restore raster brush preferences.", exception);
            }
            // Raised on success and failure alike, so bindings always reflect the key and name
            // after loading.
            Raise(nameof(ActiveRasterBrushSelectionKey));
            Raise(nameof(ActiveRasterBrushName));
        }

        /// <summary>
        /// Copies the active key and current brush values into the shared preferences and saves
        /// them; failures are logged and never thrown to the caller.
        /// </summary>
        internal void PersistRasterBrushPreferences()
        {
            try
            {
                UserPreferences preferences = UserPreferencesService.Current;
                preferences.RasterBrushSelectionKey = _activeRasterBrushSelectionKey;
                preferences.RasterBrushColorArgb = RasterBrushColorArgb;
                // ToList stores a separate list rather than the live gradient collection; a null
                // gradient stays null.
                preferences.RasterBrushGradientArgb = RasterBrushGradientArgb?.ToList();
                preferences.RasterBrushSizePx = RasterBrushSizePx;
                preferences.RasterBrushOpacity = RasterBrushOpacity;
                preferences.RasterBrushHardness = RasterBrushHardness;
                preferences.RasterBrushFlow = RasterBrushFlow;
                preferences.RasterBrushSmoothing = RasterBrushSmoothing;
                UserPreferencesService.Save();
            }
            catch (Exception exception)
            {
                AppLog.Warn("RasterBrushLibrary", "Could not remember the active raster brush.", exception);
            }
        }

        /// <summary>
        /// Any subsequent advanced-panel change makes the active tip a
        /// personalized variant of its source asset rather than strict source
        /// content. The asset identity remains selected so the user can return
        /// to the shipped/imported definition without reinstalling content.
        /// </summary>
        internal void OnRasterBrushSettingChanged()
        {
            // Ignores the writes made while a preset or saved preferences are being applied.
            if (_isApplyingRasterBrushPreset) return;
            // A manual edit cancels any preset queued behind the current stroke.
            ClearPendingRasterBrushPreset();
            RememberRasterBrushSettings();
            // The asset identity is kept, so the list selection is re-matched to the active key
            // rather than cleared.
            LocalAssetLibraryEntry? selected = _rasterBrushLibraryEntries.FirstOrDefault(entry =>
                string.Equals(
                    CreateRasterBrushSelectionKey(entry),
                    _activeRasterBrushSelectionKey,
                    StringComparison.Ordinal));
            if (!ReferenceEquals(_selectedRasterBrushLibraryEntry, selected))
            {
                _selectedRasterBrushLibraryEntry = selected;
                Raise(nameof(SelectedRasterBrushLibraryEntry));
            }
            // An empty settings key means no asset identity is active, so the brush is reported as
            // custom.
            SetRasterBrushLibraryStatus(string.IsNullOrEmpty(_rasterBrushSettingsKey)
                ? "Custom brush active."
                : ActiveRasterBrushName + " · personal settings");
        }

        internal void ApplyPendingRasterBrushPresetIfAny()
        {
            // No-op during a stroke or when nothing is queued, so it can be called freely after
            // any stroke ends.
            if (IsRasterStrokeInProgress || _pendingRasterBrushPreset is null) return;
            // The queued values are copied before clearing, because clearing empties the fields
            // these arguments come from; with no stroke in progress, the apply call will not queue
            // again.
            LocalAssetBrushPreset preset = _pendingRasterBrushPreset;
            string providerId = _pendingRasterBrushProviderId;
            string assetId = _pendingRasterBrushAssetId;
            string sourcePath = _pendingRasterBrushSourcePath;
            bool persist = _pendingRasterBrushPersistSelection;
            ClearPendingRasterBrushPreset();
            ApplyRasterBrushPreset(preset, providerId, assetId, sourcePath, persist);
            SetRasterBrushLibraryStatus(ActiveRasterBrushName + " active.");
        }

        private void ClearRasterBrushPresetIdentity(bool clearSelection)
        {
            // Records which values actually change before clearing them, so only those
            // property-change notifications are raised.
            bool clearedSelection = clearSelection && _selectedRasterBrushLibraryEntry is not null;
            bool clearedKey = !string.IsNullOrEmpty(_activeRasterBrushSelectionKey);
            bool clearedName = !string.IsNullOrEmpty(_activeRasterBrushName);
            // The list selection is cleared only when the caller asks; the key, name, authored
            // preset and settings key are always emptied.
            if (clearedSelection) _selectedRasterBrushLibraryEntry = null;
            _activeRasterBrushSelectionKey = string.Empty;
            _activeRasterBrushName = string.Empty;
            _authoredRasterBrushPreset = null;
            _rasterBrushSettingsKey = string.Empty;
            if (clearedSelection) Raise(nameof(SelectedRasterBrushLibraryEntry));
            if (clearedKey) Raise(nameof(ActiveRasterBrushSelectionKey));
            if (clearedName || clearedSelection) Raise(nameof(ActiveRasterBrushName));
        }

        private void ClearPendingRasterBrushPreset()
        {
            _pendingRasterBrushPreset = null;
            _pendingRasterBrushProviderId = string.Empty;
            _pendingRasterBrushAssetId = string.Empty;
            _pendingRasterBrushSourcePath = string.Empty;
            _pendingRasterBrushPersistSelection = false;
        }

        /// <summary>
        /// A null entry yields an empty key; a missing preset contributes a null preset id.
        /// </summary>
        private static string CreateRasterBrushSelectionKey(LocalAssetLibraryEntry? entry)
            => entry is null
                ? string.Empty
                : CreateRasterBrushSelectionKey(entry.ProviderId, entry.AssetId, entry.BrushPreset?.PresetId, entry.FilePath);

        /// <summary>
        /// Example: provider " Core ", asset "Ink" and path C:\Brushes\ink.abr give
        /// "core|Ink|file:" plus the first 24 hex characters of the SHA-256 of
        /// "c:/brushes/ink.abr".
        /// </summary>
        private static string CreateRasterBrushSelectionKey(
            string providerId,
            string assetId,
            string? presetId,
            string sourcePath)
        {
            string baseKey = CreateLegacyRasterBrushSelectionKey(providerId, assetId, presetId);
            // Without a path the key equals the legacy form, so path-less entries match both
            // lookups.
            if (string.IsNullOrWhiteSpace(sourcePath)) return baseKey;

            string normalizedPath;
            try
            {
                // Normalizes to a full, forward-slash, lower-case path so differently written
                // paths to the same file hash alike; GetFullPath throws on malformed input, hence
                // the trimmed fallback.
                normalizedPath = Path.GetFullPath(sourcePath).Replace('\\', '/').ToLowerInvariant();
            }
            catch
            {
                normalizedPath = sourcePath.Trim().Replace('\\', '/').ToLowerInvariant();
            }
            // Hash the path so the preference does not persist the user's
            // absolute drive/folder layout in a separate form.
            byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalizedPath));
            // 24 hex characters keep 12 of the 32 hash bytes.
            string source = Convert.ToHexString(bytes).ToLowerInvariant()[..24];
            return baseKey + "|file:" + source;
        }

        private static string CreateLegacyRasterBrushSelectionKey(LocalAssetLibraryEntry entry)
            => CreateLegacyRasterBrushSelectionKey(entry.ProviderId, entry.AssetId, entry.BrushPreset?.PresetId);

        private static string CreateLegacyRasterBrushSelectionKey(
            string providerId,
            string assetId,
            string? presetId)
        {
            // The provider is trimmed and lower-cased, but the asset id keeps its case. Example:
            // empty provider and asset with preset "soft" give "unknown|preset:soft".
            string provider = string.IsNullOrWhiteSpace(providerId)
                ? "unknown"
                : providerId.Trim().ToLowerInvariant();
            string asset = !string.IsNullOrWhiteSpace(assetId)
                ? assetId.Trim()
                : (!string.IsNullOrWhiteSpace(presetId) ? "preset:" + presetId.Trim() : "unidentified");
            return provider + "|" + asset;
        }

        private void SetRasterBrushLibraryLoading(bool value)
        {
            // SetField returns false when the value is unchanged, so the command is only
            // re-queried on a real change.
            if (!SetField(ref _isRasterBrushLibraryLoading, value, nameof(IsRasterBrushLibraryLoading))) return;
            _refreshRasterBrushLibraryCommand?.RaiseCanExecuteChanged();
        }

        private void SetRasterBrushLibraryStatus(string value)
        {
            // Ordinal comparison skips the notification when the text is identical.
            if (string.Equals(_rasterBrushLibraryStatus, value, StringComparison.Ordinal)) return;
            _rasterBrushLibraryStatus = value;
            Raise(nameof(RasterBrushLibraryStatus));
        }

        private void DisposeRasterBrushLibrary()
        {
            _brushSettingsSaveTimer?.Stop();
            // Bumping the counter and cancelling makes any in-flight refresh discard its result
            // instead of touching the collection during shutdown.
            Interlocked.Increment(ref _rasterBrushLibraryTicket);
            Interlocked.Exchange(ref _rasterBrushLibraryCancellation, null)?.Cancel();
            // If preferences were never read, nothing is written, so stored values are not
            // overwritten with unloaded defaults.
            if (!_rasterBrushSettingsLoaded) return;

            // During shutdown there is no future pointer-up event, and the
            // scene controller may already have disposed. Close the runtime
            // lifecycle, activate any asset selected during the stroke, and
            // persist exactly one final settings record on the path out.
            SetRasterStrokeInProgress(false);
            // Runs after the stroke flag is cleared, because the pending apply returns early while
            // a stroke is marked in progress.
            ApplyPendingRasterBrushPresetIfAny();
            PersistRasterBrushPreferences();
        }
    }
}
