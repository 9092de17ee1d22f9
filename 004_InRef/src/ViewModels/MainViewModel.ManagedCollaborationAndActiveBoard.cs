/*
 * Hosts and joins boards on the InRef managed collaboration service, exposes the active board tab,
 * and holds small helpers for collaboration settings, JSON, hashes and file paths. Hosting
 * registers the board, creates an editor invite, activates a session and then starts it. Joining
 * first tries to activate; if access is denied it redeems the invite and activates again. Both
 * paths pass the same callback, which activates again whenever credentials must be renewed. Share
 * invitations are kept per tab in _collaborationShareInvitations and are dropped after a failure
 * only when the tab has no session.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using InRef.Collaboration.Infrastructure;
using System.Windows.Controls;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using InRef.Collaboration.Protocol;
using InRef.Foundation;
using InRef.Services;
using InRef.Services.Auth;
using InRef.Services.Licensing;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The command is created on first use. The returned task is discarded, so the hosting method
    /// handles its own errors. Whether the command can run follows CanHostManagedCollaboration.
    /// </summary>
    public RelayCommand HostManagedCollaborationCommand => _hostManagedCollaborationCommand ??= new RelayCommand(() => _ = HostManagedActiveBoardCollaborationAsync(), () => CanHostManagedCollaboration);

    /// <summary>
    /// This is evaluated on every read. A control client is built from the environment just to
    /// prove it can be created, then disposed through DisposeAndReturnTrue.
    /// </summary>
    public bool IsManagedCollaborationConfigured =>
        AuthServiceRegistry.UsesExternalIdentity &&
        ManagedCollaborationControlClient.TryCreateFromEnvironment(out var control) &&
        ManagedCollaborationIdentityBinding.DisposeAndReturnTrue(control);

    public bool CanHostManagedCollaboration => CanStartCollaboration && IsManagedCollaborationConfigured;

    /// <summary>
    /// The checks run in order: external sign-in is required first, then an environment
    /// configuration, and only then does the binding describe the service.
    /// </summary>
    public string ManagedCollaborationAvailabilityText =>
        AuthServiceRegistry.UsesExternalIdentity
            ? ManagedCollaborationControlClient.TryCreateFromEnvironment(out var control)
                ? ManagedCollaborationIdentityBinding.DisposeAndDescribe(control)
                : "InRef managed hosting is not configured in this build."
            : "Sign in with Google or Microsoft to use InRef hosting.";

    private async Task HostManagedActiveBoardCollaborationAsync()
    {
        // The tab is captured once so that every later await works on the same tab, even if the
        // user switches tabs meanwhile.
        var tab = ActiveBoardTab;
        // When the start is refused, the method returns before the try block, so the finally below
        // does not clear _collaborationBusy.
        if (!TryBeginCollaborationStart(tab))
            return;

        try
        {
            using (var control = ManagedCollaborationIdentityBinding.CreateControlClient())
            {
                var accessContext = ManagedCollaborationIdentityBinding.RequireAccessContext(control.Origin);
                var token = accessContext.AccessToken;
                // The "N" format gives 32 hex digits with no hyphens, so one local document always
                // maps to the same board id. This is why registration can find a board that
                // already exists.
                var boardId = $"board_{tab.Board.LocalDocumentId:N}";
                tab.Collaboration.ConnectionStatusText = "Registering managed board...";
                // Bindings are refreshed so the status text appears before the network awaits.
                RefreshCollaborationBindings();
                // ConfigureAwait(true) resumes on the captured context, so view-model properties
                // can be set after each await.
                var registration = await control.RegisterBoardAsync(token, boardId, tab.Title).ConfigureAwait(true);
                var editorGrant = await control.CreateInviteAsync(token, boardId, "editor", 25, 604800).ConfigureAwait(true);
                // The share invitation carries the editor grant token for other collaborators. It
                // differs from the runtime invitation built from the activation.
                var shareInvitation = control.CreateShareInvitation(boardId, editorGrant.Token);
                var activation = await control.ActivateSessionAsync(token, boardId, _collaborationClientInstanceId).ConfigureAwait(true);
                var invitation = ManagedCollaborationControlClient.CreateRuntimeInvitation(activation);
                // The invitation is stored before the session starts. The catch removes it only if
                // no session was recorded for the tab.
                _collaborationShareInvitations[tab] = shareInvitation;
                // The identity is checked after all the awaits, just before the session starts.
                // Any exception here reaches the catch below.
                ManagedCollaborationIdentityBinding.EnsureCurrent(accessContext.AuthorizationIdentity, control.Origin);
                // The refresh callback activates the same board id again to obtain new credentials
                // during the session.
                await StartCollaborationSessionAsync(
                    tab,
                    invitation,
                    registration.WasCreated,
                    null,
                    proClaim: string.Empty,
                    checkpointInvitation: shareInvitation,
                    checkpointOrigin: control.Origin,
                    refreshCredentials: cancellationToken => RefreshManagedCredentialsAsync(boardId, cancellationToken),
                    expectedRole: activation.Role,
                    authorizationIdentity: accessContext.AuthorizationIdentity).ConfigureAwait(true);
                StatusText = registration.WasCreated
                    ? "Board is hosted by InRef. Copy the invite to add collaborators."
                    : "Reconnected to the InRef-hosted board.";
            }
        }
        catch (Exception ex)
        {
            // If the session had already been registered when the error occurred, its share
            // invitation is kept.
            if (!_collaborationSessions.ContainsKey(tab))
                _collaborationShareInvitations.Remove(tab);
            tab.Collaboration.ConnectionStatusText = "Could not use InRef hosting: " + ex.Message;
            StatusText = tab.Collaboration.ConnectionStatusText;
        }
        finally
        {
            // This runs on success and on failure, so a failed attempt does not leave the busy
            // flag set.
            _collaborationBusy = false;
            RefreshCollaborationBindings();
        }
    }

    /// <summary>
    /// Errors propagate to the caller. The only cleanup here is the share-invitation rule in the
    /// inner catch.
    /// </summary>
    private async Task JoinManagedCollaborationAsync(BoardTabViewModel tab, CollaborationInviteLink shareInvitation)
    {
        using (var control = ManagedCollaborationIdentityBinding.CreateControlClient())
        {
            var accessContext = ManagedCollaborationIdentityBinding.RequireAccessContext(control.Origin);
            var token = accessContext.AccessToken;
            // The origin is compared before the access token is sent in any request, so an invite
            // from another service is refused.
            if (!ManagedCollaborationIdentityBinding.SameOrigin(control.Origin, shareInvitation.Endpoint))
                throw new InvalidOperationException("This managed invitation belongs to a different InRef service.");
            tab.Collaboration.ConnectionStatusText = "Checking managed board access...";
            RefreshCollaborationBindings();
            ManagedSessionAccess access;
            // The first attempt assumes the account already has access. Only the
            // "boardAccessDenied" code triggers redeeming the invite and one retry; any other
            // failure propagates.
            try
            {
                access = await control.ActivateSessionAsync(token, shareInvitation.BoardId, _collaborationClientInstanceId).ConfigureAwait(true);
            }
            catch (ManagedControlRequestException ex) when (string.Equals(ex.Code, "boardAccessDenied", StringComparison.Ordinal))
            {
                await control.RedeemInviteAsync(token, shareInvitation.Token).ConfigureAwait(true);
                access = await control.ActivateSessionAsync(token, shareInvitation.BoardId, _collaborationClientInstanceId).ConfigureAwait(true);
            }
            var invitation = ManagedCollaborationControlClient.CreateRuntimeInvitation(access);
            try
            {
                _collaborationShareInvitations[tab] = shareInvitation;
                ManagedCollaborationIdentityBinding.EnsureCurrent(accessContext.AuthorizationIdentity, control.Origin);
                await StartCollaborationSessionAsync(
                    tab,
                    invitation,
                    seedFreshHost: false,
                    ownedHost: null,
                    proClaim: string.Empty,
                    expectedRole: access.Role,
                    authorizationIdentity: accessContext.AuthorizationIdentity,
                    checkpointInvitation: shareInvitation,
                    checkpointOrigin: control.Origin,
                    refreshCredentials: cancellationToken => RefreshManagedCredentialsAsync(shareInvitation.BoardId, cancellationToken)).ConfigureAwait(true);
            }
            catch
            {
                // This applies the same rule as hosting: drop the stored invitation unless a
                // session exists, then rethrow.
                if (!_collaborationSessions.ContainsKey(tab)) _collaborationShareInvitations.Remove(tab);
                throw;
            }
        }
    }
    /// <summary>
    /// Used as the refresh callback. It opens a fresh control client, activates again and returns
    /// credentials with an empty claim string. ConfigureAwait(false) is used because no view-model
    /// state is touched.
    /// </summary>
    private async Task<CollaborationSessionCredentials> RefreshManagedCredentialsAsync(string boardId, CancellationToken cancellationToken)
    {
        using var control = ManagedCollaborationIdentityBinding.CreateControlClient();
        var accessContext = ManagedCollaborationIdentityBinding.RequireAccessContext(control.Origin);
        var access = await control.ActivateSessionAsync(
            accessContext.AccessToken,
            boardId,
            _collaborationClientInstanceId,
            cancellationToken).ConfigureAwait(false);
        ManagedCollaborationIdentityBinding.EnsureCurrent(accessContext.AuthorizationIdentity, control.Origin);
        return new CollaborationSessionCredentials(
            ManagedCollaborationControlClient.CreateRuntimeInvitation(access),
            string.Empty,
            access.Role,
            accessContext.AuthorizationIdentity);
    }

    private void EnforceManagedCollaborationAccountBindings()
    {
        // Each mismatched tab is left. The leave tasks are started but not awaited.
        foreach (var tab in ManagedCollaborationIdentityBinding.FindMismatchedTabs(_collaborationSessions))
            _ = LeaveCollaborationForTabAsync(tab);
    }

    private void RemoveCollaborationShareInvitation(BoardTabViewModel tab)
    {
        _collaborationShareInvitations.Remove(tab);
    }

    private void ClearCollaborationShareInvitations()
    {
        _collaborationShareInvitations.Clear();
    }

    public ObservableCollection<BoardTabViewModel> BoardTabs => DocumentsState.BoardTabs;
    public RelayCommand<string> OpenRecentFileCommand { get; }

    public BoardTabViewModel ActiveBoardTab
    {
        // Falls back to the first tab. First throws if BoardTabs is empty.
        get => DocumentsState.ActiveBoardTab ?? DocumentsState.BoardTabs.First();
        set
        {
            // Null values and the tab that is already active are ignored. Any open model
            // inspection is closed before the switch.
            if (value is null)
                return;

            if (ReferenceEquals(DocumentsState.ActiveBoardTab, value))
                return;

            if (ActiveModelItem is not null)
                RequestCloseActiveModelInspection();

            DocumentsState.ActiveBoardTab = value;
        }
    }

    public BoardViewModel Board => ActiveBoardTab.Board;

    public string CurrentEditionName => LicensingFeatureGateService.GetEditionName();
    public int CurrentBoardItemLimit => LicensingFeatureGateService.GetMaxBoardItems();
    public string CurrentBoardItemUsageSummary => $"{Board.Items.Count} items";
    /// <summary>
    /// Reads the active tab directly rather than through the fallback. When no tab is active, the
    /// lifted comparison yields false.
    /// </summary>
    public bool HasOutlinerItems => DocumentsState.ActiveBoardTab?.Board.Items.Count > 0;
    public bool CanAddIcon => CanStartBoardItemCreation(1);
    public bool PinIconsToSelection
    {
        get => _pinIconsToSelection;
        set => SetField(ref _pinIconsToSelection, value);
    }

    private static void ApplyCollaborationBoardSettingsState(BoardViewModel board, JsonElement state)
    {
        // A JSON null deserializes to null and is rejected here, so the board is never partly
        // updated from empty settings.
        var settingsState = JsonSerializer.Deserialize<CollaborationBoardSettingsState>(
            state.GetRawText(),
            CollaborationProtocolJson.Options) ?? throw new InvalidDataException("The collaboration board settings were empty.");
        board.LoadColorPalette(settingsState.ColorPaletteArgb);
        board.LoadColorGradientPalette(settingsState.ColorGradientPaletteArgb);
        board.Settings.UseRelativePaths = settingsState.UseRelativePaths;
        // Out-of-range values are clamped, for example 100 becomes 256 and 2000000 becomes
        // 1048576.
        board.Settings.HugeImageThreshold = Math.Clamp(settingsState.HugeImageThreshold, 256, 1048576);
        board.Settings.PreviewDecodeWidth = board.Settings.QuantizePow2(settingsState.PreviewDecodeWidth);
        board.Settings.MaxLodDecodeWidth = board.Settings.QuantizePow2(settingsState.MaxLodDecodeWidth);
        // The grid is shown only when the step is finite and above zero. Otherwise the step is
        // reset to 10.
        board.Settings.ShowGrid = settingsState.ShowGrid && double.IsFinite(settingsState.GridStep) && settingsState.GridStep > 0;
        board.Settings.GridStep = board.Settings.ShowGrid ? settingsState.GridStep : 10d;
        // Only 1 selects dots; any other value gives lines.
        board.Settings.GridStyle = settingsState.GridStyle == 1 ? BoardGridStyle.Dots : BoardGridStyle.Lines;
        board.Settings.SnapEnabled = settingsState.SnapEnabled;
        // A NaN, infinite, zero or negative snap step falls back to 10.
        board.Settings.SnapStep = double.IsFinite(settingsState.SnapStep) && settingsState.SnapStep > 0 ? settingsState.SnapStep : 10d;
        board.Settings.AutoParentOnDrop = settingsState.AutoParentOnDrop;
        board.ViewBookmarks.Load(settingsState.ViewBookmarks);
    }

    private static JsonElement CloneNode(JsonNode node)
    {
        // The node is serialized and parsed again. Clone is required because the parsed document
        // is disposed when this method returns.
        using var document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(node, CollaborationProtocolJson.Options));
        return document.RootElement.Clone();
    }

    private static string NormalizeSha256(string value)
    {
        // Null becomes empty, and the value is trimmed and lowercased. Only exactly 64 ASCII hex
        // digits are kept, so a 63-character or non-hex value returns an empty string.
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized.Length == 64 && normalized.All(character => char.IsAsciiHexDigit(character))
            ? normalized
            : string.Empty;
    }

    private static long? TryGetFileLength(string path)
    {
        try
        {
            // Returns null for a blank path, a missing file, or any exception from the file
            // system.
            return string.IsNullOrWhiteSpace(path) || !File.Exists(path)
                ? null
                : new FileInfo(path).Length;
        }
        catch
        {
            return null;
        }
    }

    private static string TryGetFileName(string path)
    {
        try
        {
            // A blank path, or any exception from Path, yields an empty string rather than
            // throwing.
            return string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFileName(path);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string TryGetExtension(string path)
    {
        try
        {
            // Same rule as the file-name helper. GetExtension includes the leading dot when an
            // extension is present.
            return string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetExtension(path);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string? RetainRemoteMediaUrl(string? value)
    {
        // Only URLs accepted by the fetch policy are kept, in absolute form. Everything else
        // becomes null.
        return PublicHttpFetchPolicy.TryValidateUri(value, out var validatedUri)
            ? validatedUri.AbsoluteUri
            : null;
    }
}
