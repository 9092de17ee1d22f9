/*
 * Exchanges selected board images with a Blender add-on through files kept under a per-user local
 * application data folder. Enabling or reinstalling is serialized by a one-slot semaphore: it
 * locates Blender, installs the bundled add-on, saves preferences, and starts a timer that
 * rewrites a per-session heartbeat JSON file every two seconds. Before a send, the add-on receipt
 * must be current, and if Blender has written a state file within the last eight seconds, its
 * version, manifest and fingerprint must match. Each selected image then becomes encoded bytes
 * plus world placement and goes to the queue writer. A shared status string, when non-empty,
 * overrides the derived status text, and listeners learn of changes through StateChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using InRef.Models.Assets;
using InRef.Services.Package;
using InRef.ViewModels;

namespace InRef.Services.Bridges;

/// <summary>
/// Feature: Blender add-on-only image exchange.
/// </summary>
internal static class BlenderBridgeService
{
    /// <summary>
    /// One permit, one maximum: ConfigureAsync, ReinstallAsync and the automatic install path each
    /// hold it, so only one install sequence runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim ConfigurationGate = new(1, 1);
    /// <summary>
    /// Keeps a heartbeat file write and that file's deletion from overlapping.
    /// </summary>
    private static readonly object HeartbeatGate = new();
    /// <summary>
    /// Process id plus a GUID in "N" format (32 hex digits, no hyphens), so each run gets its own
    /// heartbeat file name even if a process id is reused.
    /// </summary>
    private static readonly string SessionId = $"{Environment.ProcessId}-{Guid.NewGuid():N}";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Formats that are sent as their original bytes when the item is not cropped. Any other
    /// extension is decoded and re-encoded as PNG in BuildPayloadAsync. Matching ignores case, so
    /// ".PNG" counts.
    /// </summary>
    private static readonly HashSet<string> BlenderNativeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".bmp", ".cin", ".dpx", ".exr", ".hdr", ".jpeg", ".jpg", ".png", ".tga", ".tif", ".tiff", ".webp"
    };
    /// <summary>
    /// Holds the queue folder, the active heartbeat folder and blender-state.json, and is passed to
    /// BlenderAddonInstaller for install and receipt checks.
    /// </summary>
    private static readonly string BridgeRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InRef", "BlenderBridge");
    private static readonly BlenderBridgeQueueWriter QueueWriter = new(BridgeRoot);
    private static Timer? _sessionHeartbeat;
    /// <summary>
    /// Time of the last successful install in this process. The default value means none yet, and
    /// BuildStatus uses it to decide whether to ask for a restart.
    /// </summary>
    private static DateTime _lastInstallUtc;
    /// <summary>
    /// Whether a blender process existed just before the latest install attempt.
    /// </summary>
    private static bool _installedWhileBlenderWasOpen;
    /// <summary>
    /// When non-empty, BuildStatus returns this text verbatim. It is set to empty after a
    /// successful install so the derived status shows instead.
    /// </summary>
    private static string _operationStatus = "Disabled";
    /// <summary>
    /// A 0/1 flag swapped atomically, so Initialize runs its body once until Shutdown resets it.
    /// </summary>
    private static int _initialized;

    /// <summary>
    /// Shape of blender-state.json, read case-insensitively. Missing fields keep empty strings or
    /// zero, which fail IsRuntimeCompatible.
    /// </summary>
    private sealed class BlenderBridgeRuntimeState
    {
        public string BlenderVersion { get; set; } = string.Empty;
        public string AddonVersion { get; set; } = string.Empty;
        public int ManifestVersion { get; set; }
        public string AddonFingerprint { get; set; } = string.Empty;
        public DateTime LastSeenUtc { get; set; }
        public string Status { get; set; } = string.Empty;
    }

    internal static event EventHandler? StateChanged;
    internal static bool IsEnabled => UserPreferencesService.Current.BlenderBridgeEnabled;
    /// <summary>
    /// Checks only the preference and the install receipt for the configured path, not whether
    /// Blender is running.
    /// </summary>
    internal static bool IsReady => IsEnabled && BlenderAddonInstaller.IsCurrentReceipt(BridgeRoot, ConfiguredExecutablePath, out _);
    internal static string ConfiguredExecutablePath => UserPreferencesService.Current.BlenderExecutablePath ?? string.Empty;
    internal static string AddonVersion => "1.1.0";
    internal static int ManifestVersion => BlenderAddonInstaller.ManifestVersion;
    internal static string AddonFingerprint => BlenderAddonInstaller.BundledAddonFingerprint;
    internal static string QueuePath => Path.Combine(BridgeRoot, "queue");
    internal static string Status => BuildStatus();

    internal static void Initialize()
    {
        // Exchange returns the previous value, so every call after the first returns here until
        // Shutdown.
        if (Interlocked.Exchange(ref _initialized, 1) != 0) return;
        if (!IsEnabled) { _operationStatus = "Disabled"; return; }
        StartSessionHeartbeat();
        // With a current receipt, the status is cleared so BuildStatus derives it. Otherwise a
        // background install starts.
        if (BlenderAddonInstaller.IsCurrentReceipt(BridgeRoot, ConfiguredExecutablePath, out _))
        { _operationStatus = string.Empty; return; }
        _operationStatus = "Updating the bundled Blender add-on…";
        // Fire-and-forget. disableOnFailure false keeps the user's enabled choice if the install
        // fails, and errors inside the install are logged by EnsureInstalledAsync.
        _ = EnsureInstalledAsync(disableOnFailure: false, CancellationToken.None);
    }

    internal static async Task ConfigureAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        await ConfigurationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Disabling does not uninstall anything. It saves the preference, deletes this
            // session's heartbeat file and sets a status message.
            if (!enabled)
            {
                UserPreferencesService.Current.BlenderBridgeEnabled = false;
                UserPreferencesService.Save();
                StopSessionHeartbeat();
                _operationStatus = "Disabled. The add-on remains installed but will not receive jobs.";
                NotifyStateChanged();
                return;
            }
            // With disableOnFailure true, a missing Blender or a failed install turns the saved
            // preference back off. On success, EnsureInstalledCoreAsync is what sets it to true.
            // Exceptions reach the caller after the gate is released.
            await EnsureInstalledCoreAsync(disableOnFailure: true, cancellationToken).ConfigureAwait(false);
        }
        finally { ConfigurationGate.Release(); }
    }

    /// <summary>
    /// Unlike the automatic path, exceptions propagate to the caller, and a failure leaves the
    /// enabled preference unchanged.
    /// </summary>
    internal static async Task ReinstallAsync(CancellationToken cancellationToken = default)
    {
        await ConfigurationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await EnsureInstalledCoreAsync(disableOnFailure: false, cancellationToken).ConfigureAwait(false); }
        finally { ConfigurationGate.Release(); }
    }

    internal static bool SetExecutablePath(string path, out string error)
    {
        error = string.Empty;
        // The path is rejected before anything is saved. Only accepted paths are stored, in
        // full-path form.
        if (!BlenderAddonInstaller.IsBlenderExecutable(path)) { error = "Choose Blender's blender.exe file."; return false; }
        string normalized = Path.GetFullPath(path);
        UserPreferencesService.Current.BlenderExecutablePath = normalized;
        UserPreferencesService.Save();
        // Only records the path. No install happens here, and the message tells the user what to
        // do next.
        _operationStatus = IsEnabled ? "Blender changed. Reinstall the add-on for this version." : "Blender selected. Turn on the bridge to install the add-on.";
        NotifyStateChanged();
        return true;
    }

    /// <summary>
    /// A cheap check for enabling a send command. Unlike SendSelectedImagesAsync, it does not check
    /// the receipt or the running receiver.
    /// </summary>
    internal static bool CanSendSelectedImages(BoardViewModel? board)
        => IsEnabled && board is not null && board.Items.Any(item => item.IsSelected && item.Kind == ImageItemViewModel.BoardObjectKind.Image);

    internal static async Task<BlenderBridgeSendResult> SendSelectedImagesAsync(
        BoardViewModel board, string boardName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(board);
        if (!IsEnabled) return new(false, 0, "Turn on the Blender bridge in Preferences first.", "");
        // Not ready: one install attempt runs inline, waiting on the configuration gate. If the
        // bridge is still not ready afterwards, the send fails without queuing.
        if (!IsReady)
        {
            await EnsureInstalledAsync(disableOnFailure: false, cancellationToken).ConfigureAwait(false);
            if (!IsReady) return new(false, 0, "InRef could not update the Blender add-on to the required version. Open Preferences > Bridges to repair it.", "");
        }
        // A state file last seen eight or more seconds ago reads as null, meaning no live
        // receiver.
        var state = ReadFreshRuntimeState();
        if (state is not null && !IsRuntimeCompatible(state))
            return new(false, 0, "InRef updated the Blender add-on, but the open Blender session is still running a different receiver. Restart Blender once, then send again.", "");
        // No fresh state while a blender process exists means the open session is not reporting,
        // so the send is refused rather than queued.
        if (state is null && IsInteractiveBlenderRunning())
            return new(false, 0, "Blender is open but the expected InRef receiver is not connected. Restart Blender once, then send again.", "");
        // Ordered by stacking (Z, lowest first), with Id breaking ties, so payload order is stable
        // between sends.
        ImageItemViewModel[] selectedImages = board.Items
            .Where(item => item.IsSelected && item.Kind == ImageItemViewModel.BoardObjectKind.Image)
            .OrderBy(item => item.Z).ThenBy(item => item.Id).ToArray();
        if (selectedImages.Length == 0) return new(false, 0, "Select one or more images first.", "");
        List<BlenderBridgeImagePayload> payloads = new(selectedImages.Length);
        foreach (ImageItemViewModel item in selectedImages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // One image that cannot be prepared ends the whole send, and nothing is queued.
            // Cancellation propagates as an exception instead of becoming a result.
            try { payloads.Add(await BuildPayloadAsync(item, cancellationToken).ConfigureAwait(false)); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                AppLog.Warn("BlenderBridge", $"Could not prepare '{item.DisplayName}' for Blender.", exception);
                return new(false, 0, $"Could not send {item.DisplayName}: {exception.Message}", "");
            }
        }
        BlenderBridgeSendResult result = await QueueWriter.EnqueueAsync(boardName, payloads, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded) AppLog.Warn("BlenderBridge", result.Message, null);
        return result;
    }

    /// <summary>
    /// Resetting the flag lets a later Initialize call run again.
    /// </summary>
    internal static void Shutdown()
    {
        StopSessionHeartbeat();
        Interlocked.Exchange(ref _initialized, 0);
    }

    /// <summary>
    /// Exceptions raised inside the install are logged and swallowed, so the discarded task from
    /// Initialize does not fault. Cancellation while waiting for the gate still throws.
    /// </summary>
    private static async Task EnsureInstalledAsync(bool disableOnFailure, CancellationToken cancellationToken)
    {
        await ConfigurationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await EnsureInstalledCoreAsync(disableOnFailure, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) { AppLog.Error("BlenderBridge", "Automatic add-on installation failed.", exception); }
        finally { ConfigurationGate.Release(); }
    }

    /// <summary>
    /// The caller must hold ConfigurationGate. Steps: locate Blender, install, save preferences,
    /// start the heartbeat. Each step updates the status and notifies listeners first.
    /// </summary>
    private static async Task EnsureInstalledCoreAsync(bool disableOnFailure, CancellationToken cancellationToken)
    {
        _operationStatus = "Locating Blender…";
        NotifyStateChanged();
        string configuredExecutable = ConfiguredExecutablePath;
        // The configured path is captured before the search moves to the thread pool. The token
        // only prevents the search from starting.
        string? executable = await Task.Run(() => BlenderAddonInstaller.FindBlenderExecutable(configuredExecutable), cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(executable))
        {
            if (disableOnFailure)
            {
                UserPreferencesService.Current.BlenderBridgeEnabled = false;
                UserPreferencesService.Save();
                StopSessionHeartbeat();
            }
            _operationStatus = "Blender was not found. Choose blender.exe, then turn the bridge on.";
            NotifyStateChanged();
            return;
        }
        _operationStatus = $"Installing InRef Bridge {AddonVersion} in Blender…";
        NotifyStateChanged();
        // Recorded before installing so BuildStatus can tell the user that an already-open Blender
        // needs one restart.
        bool wasInteractiveBeforeInstall = IsInteractiveBlenderRunning();
        _installedWhileBlenderWasOpen = wasInteractiveBeforeInstall;
        BlenderAddonInstallResult result = await BlenderAddonInstaller.InstallAsync(BridgeRoot, executable, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            if (disableOnFailure)
            {
                UserPreferencesService.Current.BlenderBridgeEnabled = false;
                UserPreferencesService.Save();
                StopSessionHeartbeat();
            }
            _operationStatus = result.Message;
            NotifyStateChanged();
            return;
        }
        // Stores the executable path the installer reports, which then becomes
        // ConfiguredExecutablePath for receipt checks.
        UserPreferencesService.Current.BlenderExecutablePath = result.ExecutablePath;
        UserPreferencesService.Current.BlenderBridgeEnabled = true;
        UserPreferencesService.Save();
        _lastInstallUtc = DateTime.UtcNow;
        _operationStatus = string.Empty;
        StartSessionHeartbeat();
        NotifyStateChanged();
    }

    /// <summary>
    /// Builds bytes, extension, name and placement for one item. An edited raster is always encoded
    /// as PNG. A file or packaged source keeps its bytes only when it is uncropped and in a native
    /// format.
    /// </summary>
    private static async Task<BlenderBridgeImagePayload> BuildPayloadAsync(ImageItemViewModel item, CancellationToken cancellationToken)
    {
        string source = item.GetPreferredImageSource();
        byte[] bytes;
        string extension;
        if (item.RasterDocument is not null)
        {
            // Quality argument 0 matches the uncropped composite encode. A cropped raster goes
            // through EncodeCropPng instead.
            bytes = item.HasCrop
                ? EncodeCropPng(item.RasterDocument.CompositeBitmap, item)
                : item.RasterDocument.EncodeCompositePng(0);
            extension = ".png";
        }
        else
        {
            extension = InRefPackageMediaSource.GetLogicalExtension(source);
            // A plain file on disk is read directly. Otherwise the package store is tried. If
            // neither has it, the FileNotFoundException surfaces in SendSelectedImagesAsync as a
            // failed send.
            if (File.Exists(source)) bytes = await File.ReadAllBytesAsync(source, cancellationToken).ConfigureAwait(false);
            else if (!InRefPackageMediaSource.TryReadBytes(source, out bytes!, out PackedAssetRecord? _))
                throw new FileNotFoundException("The image source is unavailable.", source);
            // The bytes read above are replaced here by a full decode of the source, re-encoded as
            // PNG and cropped if needed.
            if (item.HasCrop || !BlenderNativeExtensions.Contains(extension))
            {
                var decoded = await WicDecode.DecodeFullAsync(source, cancellationToken).ConfigureAwait(false);
                if (WicDecode.IsFailurePlaceholder(decoded)) throw new InvalidDataException("The image format could not be decoded for Blender.");
                bytes = item.HasCrop ? EncodeCropPng(decoded, item) : WicDecode.EncodePng(decoded);
                extension = ".png";
            }
        }
        var bounds = item.WorldBounds;
        // Name falls back from the item name to the packed original name to the source's file
        // name. Placement uses the centre of the world bounds: X 100 with width 40 gives CenterX
        // 120. Rotation goes from degrees to radians: 90 gives about 1.5708.
        return new BlenderBridgeImagePayload(
            Name: !string.IsNullOrWhiteSpace(item.Name) ? item.Name : !string.IsNullOrWhiteSpace(item.PackedOriginalName) ? item.PackedOriginalName : Path.GetFileName(source),
            Extension: extension, ImageBytes: bytes, CenterX: bounds.X + bounds.Width * 0.5,
            CenterY: bounds.Y + bounds.Height * 0.5, Width: bounds.Width, Height: bounds.Height,
            RotationRadians: item.Rotation * Math.PI / 180.0, Opacity: item.Opacity, Order: item.Z);
    }

    /// <summary>
    /// Turns fractional crop edges into pixels. Left and top are floored and right and bottom are
    /// ceiled, so partly covered pixels are kept, and the clamps guarantee at least one pixel. For
    /// width 200, U0 0.25 and U1 0.501 give left 50 and right 101, a width of 51.
    /// </summary>
    private static byte[] EncodeCropPng(System.Windows.Media.Imaging.BitmapSource bitmap, ImageItemViewModel item)
    {
        int left = Math.Clamp((int)Math.Floor(item.CropU0 * bitmap.PixelWidth), 0, Math.Max(0, bitmap.PixelWidth - 1));
        int top = Math.Clamp((int)Math.Floor(item.CropV0 * bitmap.PixelHeight), 0, Math.Max(0, bitmap.PixelHeight - 1));
        int right = Math.Clamp((int)Math.Ceiling(item.CropU1 * bitmap.PixelWidth), left + 1, bitmap.PixelWidth);
        int bottom = Math.Clamp((int)Math.Ceiling(item.CropV1 * bitmap.PixelHeight), top + 1, bitmap.PixelHeight);
        var cropped = new System.Windows.Media.Imaging.CroppedBitmap(bitmap,
            new System.Windows.Int32Rect(left, top, right - left, bottom - top));
        // Freezing makes the cropped bitmap immutable, so WPF lets it be read from a thread other
        // than the one that created it.
        cropped.Freeze();
        return WicDecode.EncodePng(cropped);
    }

    /// <summary>
    /// Precedence: explicit operation status, then disabled, then missing receipt, then live
    /// receiver, then an open Blender that is not reporting, then installed-but-idle messages.
    /// </summary>
    private static string BuildStatus()
    {
        if (!string.IsNullOrWhiteSpace(_operationStatus)) return _operationStatus;
        if (!IsEnabled) return "Disabled";
        // A missing receipt object is treated the same as a stale receipt.
        if (!BlenderAddonInstaller.IsCurrentReceipt(BridgeRoot, ConfiguredExecutablePath, out BlenderAddonInstallReceipt? receipt) || receipt is null)
            return "The bundled add-on needs to be installed again.";
        var runtimeState = ReadFreshRuntimeState();
        if (runtimeState is not null)
            return IsRuntimeCompatible(runtimeState)
                ? $"Connected to Blender {runtimeState.BlenderVersion} with verified InRef Bridge {runtimeState.AddonVersion}."
                : $"Blender is running InRef Bridge {DisplayVersion(runtimeState.AddonVersion)} but this build requires {AddonVersion}. Restart Blender once.";
        if (IsInteractiveBlenderRunning())
            return "Blender is open without the expected InRef receiver. Restart Blender once to load the verified add-on.";
        // Asks for a restart only if an install in this process ran while a blender process
        // existed.
        if (_installedWhileBlenderWasOpen && _lastInstallUtc != default) return $"Add-on installed for Blender {receipt.BlenderVersion}. Restart the open Blender session once to activate it.";
        return $"Add-on installed for Blender {receipt.BlenderVersion}. Open Blender to connect.";
    }

    private static BlenderBridgeRuntimeState? ReadBlenderState()
    {
        try
        {
            string path = Path.Combine(BridgeRoot, "blender-state.json");
            // Any I/O or JSON error gives null, the same result as an absent file.
            return File.Exists(path) ? JsonSerializer.Deserialize<BlenderBridgeRuntimeState>(File.ReadAllText(path), JsonOptions) : null;
        }
        catch { return null; }
    }

    private static BlenderBridgeRuntimeState? ReadFreshRuntimeState()
    {
        BlenderBridgeRuntimeState? state = ReadBlenderState();
        // For example, LastSeenUtc five seconds ago is kept, and nine seconds ago is dropped.
        return state is not null && DateTime.UtcNow - state.LastSeenUtc < TimeSpan.FromSeconds(8) ? state : null;
    }

    /// <summary>
    /// Version must match exactly, and the fingerprint matches ignoring case. Empty fields from a
    /// partial file never match.
    /// </summary>
    private static bool IsRuntimeCompatible(BlenderBridgeRuntimeState state)
        => string.Equals(state.AddonVersion, AddonVersion, StringComparison.Ordinal)
            && state.ManifestVersion == ManifestVersion
            && string.Equals(state.AddonFingerprint, AddonFingerprint, StringComparison.OrdinalIgnoreCase);

    private static string DisplayVersion(string value) => string.IsNullOrWhiteSpace(value) ? "an unknown version" : value;

    private static bool IsInteractiveBlenderRunning()
    {
        // Matches processes by the name "blender". Any exception from enumerating processes or
        // reading HasExited counts as not running.
        try { return Process.GetProcessesByName("blender").Any(process => !process.HasExited); }
        catch { return false; }
    }

    private static void StartSessionHeartbeat()
    {
        // The folder is created and one heartbeat is written immediately. Timer ticks then follow
        // every two seconds, and ??= keeps repeated starts from adding a second timer.
        Directory.CreateDirectory(Path.Combine(BridgeRoot, "active"));
        WriteSessionHeartbeat();
        _sessionHeartbeat ??= new Timer(_ => WriteSessionHeartbeat(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    private static void StopSessionHeartbeat()
    {
        // The timer is disposed before the file is deleted under the gate.
        _sessionHeartbeat?.Dispose();
        _sessionHeartbeat = null;
        lock (HeartbeatGate)
        {
            try
            {
                string path = SessionHeartbeatPath();
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // Best-effort cleanup only.
            }
        }
    }

    private static void WriteSessionHeartbeat()
    {
        // Returns early after the bridge is disabled, so later ticks write nothing.
        if (!IsEnabled) return;
        lock (HeartbeatGate)
        {
            try
            {
                string path = SessionHeartbeatPath();
                string temp = path + ".tmp";
                string payload = JsonSerializer.Serialize(new
                {
                    inRefProcessId = Environment.ProcessId,
                    inRefSessionId = SessionId,
                    inRefHeartbeatUtc = DateTime.UtcNow,
                    addonVersion = AddonVersion,
                    manifestVersion = ManifestVersion,
                    addonFingerprint = AddonFingerprint
                });
                // Writes a temp file and then moves it over the target, so the named file is
                // replaced in one step rather than rewritten in place.
                File.WriteAllText(temp, payload);
                File.Move(temp, path, overwrite: true);
            }
            catch
            {
                // InRef does not consider Blender closed merely because the
                // filesystem heartbeat could not be refreshed for one interval.
            }
        }
    }

    /// <summary>
    /// One file per session under the active folder, named by SessionId.
    /// </summary>
    private static string SessionHeartbeatPath()
        => Path.Combine(BridgeRoot, "active", $"{SessionId}.json");

    private static void NotifyStateChanged() => StateChanged?.Invoke(null, EventArgs.Empty);
}
