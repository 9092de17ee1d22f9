/*
 * Manages protection and upkeep of the active board's packed .inref file: bindable status text,
 * validate and repair, encrypt, change or remove the password, and forget the password for the
 * session, plus the helpers that unlock encrypted packages and choose encryption settings for
 * writes. Each command re-checks its Can predicate, unlocks through TryUnlockPackageWithUi, and
 * rewrites through SaveActiveBoardWithExplicitProtection, which saves, records the password,
 * audits the written file and only then commits board state. The status text depends on three
 * fields kept in step by RefreshActivePackageStatus, UpdateActivePackageStatusFromReport and
 * InvalidateActivePackageValidationState. It also gives pasted items in-memory asset bytes in
 * place of package-relative paths.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Assets;
using static InRef.Models.BoardDocument;
using InRef.Services;
using InRef.Services.Crypto;
using InRef.Services.Package;
using InRef.Windows;
using Microsoft.Win32;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
	/// <summary>
	/// Rebinds a pasted item's packed media to bytes and materialized paths taken from assetsById.
	/// Preview and poster bytes are applied only when the referenced asset exists and has at least
	/// one byte; otherwise the item keeps its current values.
	/// </summary>
	private static void ApplyDetachedImportedAssetOwnership(
		BoardItemDto dto,
		ImageItemViewModel item,
		IReadOnlyDictionary<string, PackedAssetRecord> assetsById)
	{
		// Copy/paste is still an in-memory session, so we must never restore to a package-relative asset path.
		item.PackedPackagePath = string.Empty;

		// Original bytes are restored only for image items whose PackedAssetId is found in
		// assetsById; models and videos use the texture, preview and poster branches below.
		if (!string.IsNullOrWhiteSpace(dto.PackedMedia?.PackedAssetId) &&
			assetsById.TryGetValue(dto.PackedMedia.PackedAssetId!, out var originalAsset) &&
			item.Kind == ImageItemViewModel.BoardObjectKind.Image)
		{
			item.SetPackedOriginalBytes(originalAsset.TransientEncodedBytes);
		}

		// Each of the eight material slots is resolved separately, so a slot with no asset id
		// keeps its existing path while a slot with a stale id is cleared.
		if (item.Kind == ImageItemViewModel.BoardObjectKind.Model)
		{
			var m = item.ModelMaterial;
			m.BaseColorPath = ResolveDetachedModelTexturePath(m.BaseColorAssetId, m.BaseColorPath, assetsById);
			m.NormalPath = ResolveDetachedModelTexturePath(m.NormalAssetId, m.NormalPath, assetsById);
			m.HeightPath = ResolveDetachedModelTexturePath(m.HeightAssetId, m.HeightPath, assetsById);
			m.RoughnessPath = ResolveDetachedModelTexturePath(m.RoughnessAssetId, m.RoughnessPath, assetsById);
			m.MetallicPath = ResolveDetachedModelTexturePath(m.MetallicAssetId, m.MetallicPath, assetsById);
			m.EmissivePath = ResolveDetachedModelTexturePath(m.EmissiveAssetId, m.EmissivePath, assetsById);
			m.OpacityPath = ResolveDetachedModelTexturePath(m.OpacityAssetId, m.OpacityPath, assetsById);
			m.AmbientOcclusionPath = ResolveDetachedModelTexturePath(m.AmbientOcclusionAssetId, m.AmbientOcclusionPath, assetsById);
		}

		var packedPreviewAssetId = item.PackedPreviewAssetId;
		if (!string.IsNullOrWhiteSpace(packedPreviewAssetId) &&
			assetsById.TryGetValue(packedPreviewAssetId!, out var previewAsset))
		{
			var previewBytes = previewAsset.TransientEncodedBytes;
			if (previewBytes is { Length: > 0 })
			{
				item.SetPackedPreviewBytes(previewBytes);
				// The preview is set both as bytes and as a materialized file path; models also
				// point ModelPreviewPath at that file.
				item.PackedPreviewMaterializedPath = MaterializeTransientPackedAsset(previewAsset);
				if (item.Kind == ImageItemViewModel.BoardObjectKind.Model)
				{
					item.ModelPreviewPath = item.PackedPreviewMaterializedPath;
				}
			}
		}

		// The poster path is written to VideoPosterPath whatever the item kind, as long as the
		// poster asset has bytes.
		var packedPosterAssetId = item.PackedPosterAssetId;
		if (!string.IsNullOrWhiteSpace(packedPosterAssetId) &&
			assetsById.TryGetValue(packedPosterAssetId!, out var posterAsset))
		{
			var posterBytes = posterAsset.TransientEncodedBytes;
			if (posterBytes is { Length: > 0 })
			{
				item.SetPackedPosterBytes(posterBytes);
				item.PackedPosterMaterializedPath = MaterializeTransientPackedAsset(posterAsset);
				item.VideoPosterPath = item.PackedPosterMaterializedPath;
			}
		}
	}

	/// <summary>
	/// A blank asset id returns currentPath unchanged. An id that is missing from the map, or that
	/// maps to a non-ModelTexture asset, returns an empty string. A found texture returns its
	/// MaterializedPathHint, or empty if that is null. For example, id "a1" mapped to a
	/// ModelTexture with hint "x.png" gives "x.png"; id "a1" mapped to a preview asset gives "".
	/// </summary>
	private static string? ResolveDetachedModelTexturePath(
		string? assetId,
		string? currentPath,
		IReadOnlyDictionary<string, PackedAssetRecord> assetsById)
	{
		if (string.IsNullOrWhiteSpace(assetId))
		{
			return currentPath;
		}
		return assetsById.TryGetValue(assetId, out var asset) && asset is not null && asset.Kind == PackedAssetKind.ModelTexture
			? asset.MaterializedPathHint ?? string.Empty
			: string.Empty;
	}

	/// <summary>
	/// Both values are cached in fields and change only when the refresh and report methods below
	/// raise their notifications.
	/// </summary>
	public string PackageStatusSummary => _packageStatusSummary;
	public string PackageValidationStateLabel => _packageValidationStateLabel;

	public bool IsActivePackageEncrypted => SafeIsEncryptedPackage(Board?.FilePath);

	/// <summary>
	/// True only for an encrypted file whose password the key service currently holds for this
	/// exact path.
	/// </summary>
	public bool IsActivePackageSessionUnlocked => IsActivePackageEncrypted
		&& InRefPackageKeyService.TryGetSessionPassword(Board?.FilePath, out _);

	/// <summary>
	/// "Not saved" covers three cases: no path, a path whose file is missing, and a file that is
	/// not a packed package.
	/// </summary>
	public string ActivePackageProtectionLabel
	{
		get
		{
			var filePath = Board?.FilePath;
			if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath) || !SafeIsPackedPackage(filePath))
			{
				return "Not saved";
			}

			return SafeIsEncryptedPackage(filePath) ? "Encrypted" : "Not encrypted";
		}
	}

	public string ActivePackageProtectionStatusText
	{
		get
		{
			var filePath = Board?.FilePath;
			if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath) || !SafeIsPackedPackage(filePath))
			{
				return "This board is not yet a saved .inref package. Protecting the file will ask where to save an encrypted package.";
			}

			if (!SafeIsEncryptedPackage(filePath))
			{
				return "This package is not encrypted. Anyone who can access the file can read its board data and embedded assets.";
			}

			// The second sentence shows whether reads and rewrites can proceed without prompting.
			var sessionState = InRefPackageKeyService.TryGetSessionPassword(filePath, out _)
				? "The password is available only for this InRef session."
				: "The password will be requested before the package is read or rewritten.";
			return "Board data and embedded assets are encrypted with the package password. " + sessionState;
		}
	}

	/// <summary>
	/// Commands are created on first access and cached in fields, so RefreshPackageCommandSurfaces
	/// can raise CanExecuteChanged on the same instances; fields that are still null are skipped
	/// there.
	/// </summary>
	public RelayCommand ValidatePackageCommand => _validatePackageCommand ??= new RelayCommand(
		ValidateCurrentPackage,
		CanValidateCurrentPackage);

	/// <summary>
	/// Repair uses the validate predicate, so it is enabled exactly when validation is.
	/// </summary>
	public RelayCommand RepairPackageCommand => _repairPackageCommand ??= new RelayCommand(
		RepairCurrentPackage,
		CanValidateCurrentPackage);

	public RelayCommand ProtectPackageCommand => _protectPackageCommand ??= new RelayCommand(
		ProtectCurrentPackage,
		CanProtectCurrentPackage);

	public RelayCommand ChangePackagePasswordCommand => _changePackagePasswordCommand ??= new RelayCommand(
		ChangeCurrentPackagePassword,
		CanChangeCurrentPackagePassword);

	public RelayCommand RemovePackagePasswordCommand => _removePackagePasswordCommand ??= new RelayCommand(
		RemoveCurrentPackagePassword,
		CanRemoveCurrentPackagePassword);

	public RelayCommand LockPackageForSessionCommand => _lockPackageForSessionCommand ??= new RelayCommand(
		LockCurrentPackageForSession,
		CanLockCurrentPackageForSession);

	/// <summary>
	/// String checks run before the file-system and package-header checks, so an unsaved board
	/// never touches the disk.
	/// </summary>
	private bool CanValidateCurrentPackage()
	{
		var filePath = Board?.FilePath;
		return !string.IsNullOrWhiteSpace(filePath)
			&& InRefProjectFormat.IsPackagePath(filePath)
			&& File.Exists(filePath)
			&& InRefPackageReader.IsPackedPackage(filePath);
	}

	/// <summary>
	/// Protect is available even for an unsaved or non-package board, because ProtectCurrentPackage
	/// can ask for a target path; already encrypted files use change or remove instead.
	/// </summary>
	private bool CanProtectCurrentPackage()
	{
		return Board is not null && !SafeIsEncryptedPackage(Board.FilePath);
	}

	private bool CanChangeCurrentPackagePassword()
	{
		var filePath = Board?.FilePath;
		return !string.IsNullOrWhiteSpace(filePath)
			&& File.Exists(filePath)
			&& InRefPackageReader.IsPackedPackage(filePath)
			&& SafeIsEncryptedPackage(filePath);
	}

	private bool CanRemoveCurrentPackagePassword()
	{
		return CanChangeCurrentPackagePassword();
	}

	private bool CanLockCurrentPackageForSession()
	{
		return IsActivePackageSessionUnlocked;
	}

	/// <summary>
	/// Only drops the cached password; the file itself is not rewritten, so it stays encrypted.
	/// </summary>
	private void LockCurrentPackageForSession()
	{
		var filePath = Board?.FilePath;
		if (string.IsNullOrWhiteSpace(filePath))
		{
			return;
		}

		InRefPackageKeyService.ForgetPasswordForPath(filePath);
		StatusText = "The package password was forgotten for this session. It will be requested before the file is read or rewritten.";
		RefreshPackageCommandSurfaces();
	}

	private void ValidateCurrentPackage()
	{
		var filePath = Board?.FilePath;
		// Checked again because the command can run after the board or file changed without a
		// CanExecute refresh.
		if (!CanValidateCurrentPackage())
		{
			StatusText = "No packed .inref package is active to validate.";
			return;
		}

		// Unlocking happens before validation so the validator can read encrypted content;
		// canceling the prompt ends the command silently.
		if (!TryUnlockPackageWithUi(filePath!, "validate this package"))
		{
			return;
		}

		try
		{
			var report = InRefPackageValidator.Validate(filePath!, true);
			PresentPackageReport("Package Validation", report);
			UpdateActivePackageStatusFromReport(report);
			// Errors outrank warnings in the message: 2 errors and 3 warnings give "Package
			// validation found 2 error(s)."; warnings are only reported when there are no errors.
			StatusText = report.HasErrors
				? $"Package validation found {report.Issues.Count(x => x.Severity == InRefPackageValidationSeverity.Error)} error(s)."
				: report.HasWarnings
					? $"Package validation found {report.Issues.Count(x => x.Severity == InRefPackageValidationSeverity.Warning)} warning(s)."
					: "Package validation completed with no issues.";
		}
		catch (Exception ex)
		{
			AppLog.Error("Package", "Validation failed.", ex);
			StatusText = "Package validation failed: " + ex.Message;
			System.Windows.MessageBox.Show(ex.Message, "Validate Package", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
		}
	}

	/// <summary>
	/// Repair writes a new file chosen by the user; the active board's FilePath is not changed
	/// here, only the status display.
	/// </summary>
	private void RepairCurrentPackage()
	{
		var filePath = Board?.FilePath;
		if (!CanValidateCurrentPackage())
		{
			StatusText = "No packed .inref package is active to repair.";
			return;
		}

		if (!TryUnlockPackageWithUi(filePath!, "repair this package"))
		{
			return;
		}

		try
		{
			// For "board.inref" the suggested name is "board.repaired.inref" in the same folder; a
			// path with no directory falls back to the current working directory.
			var baseName = Path.GetFileNameWithoutExtension(filePath)!;
			var directory = Path.GetDirectoryName(filePath) ?? Environment.CurrentDirectory;
			var dialog = new SaveFileDialog
			{
				Filter = "InRef Project (*.inref)|*.inref",
				DefaultExt = ".inref",
				FileName = baseName + ".repaired.inref",
				InitialDirectory = directory,
				Title = "Save Repaired Package"
			};
			if (dialog.ShowDialog() != true)
			{
				return;
			}

			var report = InRefPackageRepairService.Repair(filePath!, dialog.FileName);
			PresentPackageReport("Package Repair", report);
			UpdateActivePackageStatusFromReport(report);
			StatusText = string.IsNullOrWhiteSpace(report.RepairedPackagePath)
				? "Package repair completed."
				: "Package repair wrote " + Path.GetFileName(report.RepairedPackagePath) + ".";
		}
		catch (Exception ex)
		{
			AppLog.Error("Package", "Repair failed.", ex);
			StatusText = "Package repair failed: " + ex.Message;
			System.Windows.MessageBox.Show(ex.Message, "Repair Package", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
		}
	}

	/// <summary>
	/// The target path is chosen before the password prompt, so an unsaved board picks its
	/// destination first; canceling either dialog leaves everything unchanged.
	/// </summary>
	private void ProtectCurrentPackage()
	{
		if (!TryResolvePackageTargetPath(out var targetPath))
		{
			return;
		}

		// A currently encrypted source must be unlocked before it can be rewritten, because the
		// full save preserves existing blobs from it.
		if (SafeIsEncryptedPackage(Board?.FilePath) && !TryUnlockPackageWithUi(Board!.FilePath!, "rewrite this encrypted package"))
		{
			return;
		}

		var newPassword = InRef.Windows.PackagePasswordWindow.PromptForCreate(
			GetPackageDialogOwner(),
			Path.GetFileName(targetPath),
			"open this protected package");
		// Null or empty counts as canceled, so an empty password can never be used for encryption.
		if (string.IsNullOrEmpty(newPassword))
		{
			StatusText = "Package protection canceled.";
			return;
		}

		SaveActiveBoardWithExplicitProtection(targetPath, encryptPackage: true, password: newPassword, successVerb: "Protected package");
	}

	/// <summary>
	/// The old password must unlock the file before the new one is prompted for; the rewrite goes
	/// to the same path.
	/// </summary>
	private void ChangeCurrentPackagePassword()
	{
		var filePath = Board?.FilePath;
		if (!CanChangeCurrentPackagePassword())
		{
			StatusText = "No encrypted packed .inref package is active.";
			return;
		}

		if (!TryUnlockPackageWithUi(filePath!, "change this package password"))
		{
			return;
		}

		var newPassword = InRef.Windows.PackagePasswordWindow.PromptForCreate(
			GetPackageDialogOwner(),
			Path.GetFileName(filePath) ?? "package",
			"open this package after the password change");
		if (string.IsNullOrEmpty(newPassword))
		{
			StatusText = "Password change canceled.";
			return;
		}

		SaveActiveBoardWithExplicitProtection(filePath!, encryptPackage: true, password: newPassword, successVerb: "Changed package password for");
	}

	/// <summary>
	/// Requires both an unlock and an explicit Yes; the rewrite passes encryptPackage false with no
	/// password, which makes RememberPackageWriteAlias forget the stored password.
	/// </summary>
	private void RemoveCurrentPackagePassword()
	{
		var filePath = Board?.FilePath;
		if (!CanRemoveCurrentPackagePassword())
		{
			StatusText = "No encrypted packed .inref package is active.";
			return;
		}

		if (!TryUnlockPackageWithUi(filePath!, "remove this package password"))
		{
			return;
		}

		var confirm = System.Windows.MessageBox.Show(
			GetPackageDialogOwner(),
			"Remove the password from " + Path.GetFileName(filePath) + "?\n\nThe package will be rewritten without encryption.",
			"Remove Package Password",
			System.Windows.MessageBoxButton.YesNo,
			System.Windows.MessageBoxImage.Warning);
		if (confirm != System.Windows.MessageBoxResult.Yes)
		{
			StatusText = "Password removal canceled.";
			return;
		}

		SaveActiveBoardWithExplicitProtection(filePath!, encryptPackage: false, password: null, successVerb: "Removed package password from");
	}

	/// <summary>
	/// Writes a full package at path with the requested encryption, then commits board state only
	/// if the required post-write audit allows it. If the audit blocks the commit, FilePath, dirty
	/// flag and history are left as they were and recoverable state is preserved instead. Any
	/// exception is logged, shown in the status bar and reported in a message box.
	/// </summary>
	private void SaveActiveBoardWithExplicitProtection(string path, bool encryptPackage, string? password, string successVerb)
	{
		try
		{
			// Captured before FilePath is reassigned, so the audit receives the board's previous
			// location as the source package.
			var previousPath = Board.FilePath;
			var document = BuildDocumentForPath(path);
			// BasePackagePath is the target itself, and PreserveExistingBlobs lets blobs already
			// present there be kept.
			var options = new InRefPackageWriteOptions
			{
				SaveKind = InRefPackageSaveKind.Full,
				BasePackagePath = path,
				PreserveExistingBlobs = true,
				EncryptPackage = encryptPackage,
				Password = password
			};

			InRefProjectFormat.Save(path, document, options);
			// Recorded right after the save, so the key service already holds the new password, or
			// has forgotten the old one, when the audit runs.
			RememberPackageWriteAlias(path, options);
			var auditResult = RunRequiredPostWritePackageAudit(path, options.SaveKind, previousPath, options.BasePackagePath);
			if (!PackageWriteCommitPolicy.CanFinalizeBoardState(auditResult))
			{
				PreserveRecoverableBoardStateAfterWriteAuditFailure(Board, auditResult);
				return;
			}

			// These commit steps run only after a passing audit: adopt the new path, sync the tab
			// title, clear dirty state, mark history saved, drop the untitled autosave and add a
			// recent-file entry.
			Board.FilePath = path;
			SyncActiveTabTitleToFilePath();
			Board.IsDirty = false;
			MarkHistorySaved(Board);
			CleanupUntitledAutosave(Board);
			AddRecentFile(path);
			// The file content changed, so any earlier validation verdict no longer applies.
			InvalidateActivePackageValidationState();
			StatusText = auditResult.BuildStatusMessage(successVerb);
			ShowTransientStatus(StatusText, 2600, true);
			RefreshPackageCommandSurfaces();
		}
		catch (Exception ex)
		{
			AppLog.Error("Package", "Package protection write failed.", ex);
			StatusText = "Package write failed: " + ex.Message;
			ShowTransientStatus(StatusText, 3200, true);
			System.Windows.MessageBox.Show(GetPackageDialogOwner(), ex.Message, "Package Protection", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
		}
	}

	/// <summary>
	/// A board already at a package path is rewritten in place with no dialog, even if that file
	/// does not exist yet. Otherwise a save dialog suggests a name and uses the board's folder or
	/// the working directory. Returns false only when that dialog is canceled.
	/// </summary>
	private bool TryResolvePackageTargetPath(out string targetPath)
	{
		targetPath = string.Empty;
		var filePath = Board?.FilePath;
		if (!string.IsNullOrWhiteSpace(filePath) && InRefProjectFormat.IsPackagePath(filePath))
		{
			targetPath = filePath;
			return true;
		}

		var dialog = new SaveFileDialog
		{
			Filter = "InRef Package (*.inref)|*.inref",
			DefaultExt = ".inref",
			FileName = BuildSuggestedPackageFileName(filePath),
			InitialDirectory = !string.IsNullOrWhiteSpace(filePath)
				? Path.GetDirectoryName(filePath) ?? Environment.CurrentDirectory
				: Environment.CurrentDirectory,
			Title = "Choose Package Path"
		};
		if (dialog.ShowDialog(GetPackageDialogOwner()) != true)
		{
			return false;
		}

		targetPath = dialog.FileName;
		return true;
	}

	/// <summary>
	/// Returns true for anything that is not an existing packed package, so callers can go on
	/// opening other formats. For an autosave checkpoint, its encrypted base package must also be
	/// unlocked, because packed media is read from it. Metadata read failures are only logged and
	/// do not block the open.
	/// </summary>
	private bool TryPreparePackageOpen(string chosenPath, string actionDescription = "open this package")
	{
		if (string.IsNullOrWhiteSpace(chosenPath) || !File.Exists(chosenPath) || !InRefPackageReader.IsPackedPackage(chosenPath))
		{
			return true;
		}

		if (!TryUnlockPackageWithUi(chosenPath, actionDescription))
		{
			return false;
		}

		try
		{
			var metadata = InRefPackageReader.ReadMetadata(chosenPath);
			if (metadata.SaveKind == InRefPackageSaveKind.AutosaveCheckpoint)
			{
				var basePath = InRefRecoverySnapshotStore.ResolveBasePackagePath(chosenPath, metadata);
				if (!string.IsNullOrWhiteSpace(basePath)
					&& File.Exists(basePath)
					&& InRefPackageReader.IsEncryptedPackage(basePath)
					&& !TryUnlockPackageWithUi(basePath, "read packed media from this base package"))
				{
					return false;
				}
			}
		}
		catch (Exception ex)
		{
			AppLog.Warn("Package", $"Package unlock preflight failed for '{chosenPath}': {ex.Message}");
		}

		return true;
	}

	/// <summary>
	/// Copies the unlocked password from the opened file, and from an autosave checkpoint's base
	/// package, to the board's path so later saves there find it. Every exception is swallowed, so
	/// a failure only means the user may be prompted again.
	/// </summary>
	private void CopyPackageAliasesAfterOpen(string? chosenPath, string boardPath)
	{
		try
		{
			if (!string.IsNullOrWhiteSpace(chosenPath) && !string.IsNullOrWhiteSpace(boardPath))
			{
				InRefPackageKeyService.CopyPasswordAlias(chosenPath, boardPath);
			}

			if (string.IsNullOrWhiteSpace(chosenPath) || !File.Exists(chosenPath) || !InRefPackageReader.IsPackedPackage(chosenPath))
			{
				return;
			}

			var metadata = InRefPackageReader.ReadMetadata(chosenPath);
			if (metadata.SaveKind != InRefPackageSaveKind.AutosaveCheckpoint)
			{
				return;
			}

			var basePath = InRefRecoverySnapshotStore.ResolveBasePackagePath(chosenPath, metadata);
			if (!string.IsNullOrWhiteSpace(basePath) && File.Exists(basePath))
			{
				InRefPackageKeyService.CopyPasswordAlias(basePath, boardPath);
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Builds write options that inherit encryption from the board's package or its base. No packed
	/// source leaves EncryptPackage unset. An unencrypted source sets it to false. An encrypted
	/// source needs the session password, which is asked for interactively or else tried silently.
	/// Returns false when a write must not proceed.
	/// </summary>
	private bool TryCreateWriteOptionsForBoard(
		string sourceBoardPath,
		InRefPackageSaveKind saveKind,
		string? basePackagePath,
		bool allowInteractiveUnlock,
		out InRefPackageWriteOptions options)
	{
		options = new InRefPackageWriteOptions
		{
			SaveKind = saveKind,
			BasePackagePath = basePackagePath,
			PreserveExistingBlobs = true
		};

		// The board file takes priority over the base package; see
		// ResolvePackageWriteProtectionSourcePath.
		var protectionSource = ResolvePackageWriteProtectionSourcePath(sourceBoardPath, basePackagePath);
		if (string.IsNullOrWhiteSpace(protectionSource))
		{
			return true;
		}

		if (!InRefPackageReader.ReadMetadata(protectionSource).IsEncrypted)
		{
			options.EncryptPackage = false;
			return true;
		}

		if (allowInteractiveUnlock)
		{
			if (!TryUnlockPackageWithUi(protectionSource, "save this encrypted package"))
			{
				return false;
			}
		}
		else if (!InRefPackageReader.TryEnsureUnlocked(protectionSource, out var unlockMessage))
		{
			var autosavePausedMessage = "Autosave paused because the source package is encrypted and locked.";
			AppLog.Warn("Package", autosavePausedMessage + " " + unlockMessage);
			// The status update is posted through the application dispatcher instead of being
			// assigned directly, and it is skipped if there is no current application.
			System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() =>
			{
				StatusText = autosavePausedMessage;
			});
			return false;
		}

		// An unlock check can pass while the key service still holds no password for this path;
		// without a password an encrypted rewrite cannot proceed, so the save stops.
		if (!InRefPackageKeyService.TryGetSessionPassword(protectionSource, out var sessionPassword))
		{
			if (allowInteractiveUnlock)
			{
				StatusText = "The current encrypted package password is not available for save.";
			}
			else
			{
				System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() =>
				{
					StatusText = "The current encrypted package password is not available for save.";
				});
			}
			return false;
		}

		options.EncryptPackage = true;
		options.Password = sessionPassword;
		return true;
	}

	/// <summary>
	/// Returns the first of the two paths that is an existing packed package, checking the board
	/// path first. For example, an unsaved board with a valid base package returns the base; if
	/// neither qualifies it returns null.
	/// </summary>
	internal static string? ResolvePackageWriteProtectionSourcePath(string? sourceBoardPath, string? basePackagePath)
	{
		if (!string.IsNullOrWhiteSpace(sourceBoardPath)
			&& File.Exists(sourceBoardPath)
			&& InRefPackageReader.IsPackedPackage(sourceBoardPath))
		{
			return sourceBoardPath;
		}

		if (!string.IsNullOrWhiteSpace(basePackagePath)
			&& File.Exists(basePackagePath)
			&& InRefPackageReader.IsPackedPackage(basePackagePath))
		{
			return basePackagePath;
		}

		return null;
	}

	/// <summary>
	/// Three outcomes: encrypted with a password stores it for path; explicitly unencrypted forgets
	/// any stored password; EncryptPackage left unset changes nothing.
	/// </summary>
	private void RememberPackageWriteAlias(string path, InRefPackageWriteOptions options)
	{
		if (options.EncryptPackage == true && !string.IsNullOrWhiteSpace(options.Password))
		{
			InRefPackageKeyService.RememberPasswordForPath(path, options.Password!);
			return;
		}

		if (options.EncryptPackage == false)
		{
			InRefPackageKeyService.ForgetPasswordForPath(path);
		}
	}

	/// <summary>
	/// Returns true without prompting for anything that needs no unlock: a blank path, a missing or
	/// non-packed file, an unencrypted package, or one the reader can already unlock. Otherwise it
	/// shows the password window, whose callback returns null to accept a candidate and the
	/// reader's message to reject it. A null result is treated as a cancel.
	/// </summary>
	private bool TryUnlockPackageWithUi(string path, string purpose)
	{
		if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !InRefPackageReader.IsPackedPackage(path))
		{
			return true;
		}
		if (!InRefPackageReader.IsEncryptedPackage(path))
		{
			return true;
		}
		if (InRefPackageReader.TryEnsureUnlocked(path, out _))
		{
			return true;
		}

		var fileName = Path.GetFileName(path);
		var password = InRef.Windows.PackagePasswordWindow.PromptForOpen(
			GetPackageDialogOwner(),
			fileName,
			purpose,
			candidate =>
			{
				if (InRefPackageReader.TryUnlockPackage(path, candidate, out var message))
				{
					return null;
				}

				AppLog.Warn("Package", "Failed to unlock package '" + path + "': " + message);
				return message;
			});

		if (password is null)
		{
			StatusText = "Package unlock canceled.";
			return false;
		}

		return true;
	}

	/// <summary>
	/// Called after protection changes so every cached command re-evaluates CanExecute and every
	/// protection label, menu and workspace surface reads the new file state.
	/// </summary>
	private void RefreshPackageCommandSurfaces()
	{
		_validatePackageCommand?.RaiseCanExecuteChanged();
		_repairPackageCommand?.RaiseCanExecuteChanged();
		_protectPackageCommand?.RaiseCanExecuteChanged();
		_changePackagePasswordCommand?.RaiseCanExecuteChanged();
		_removePackagePasswordCommand?.RaiseCanExecuteChanged();
		_lockPackageForSessionCommand?.RaiseCanExecuteChanged();
		RefreshActivePackageStatus();
		RaisePackageProtectionBindings();
		RefreshEditorMenus();
		RefreshWorkspaceCommandSurface(false);
	}

	/// <summary>
	/// Clears the verdict and the compaction flag, but raises a notification only when one of them
	/// actually held something else.
	/// </summary>
	private void InvalidateActivePackageValidationState()
	{
		if (!string.Equals(_packageValidationStateLabel, "Not validated", StringComparison.Ordinal)
			|| _packageCompactionRecommended)
		{
			_packageValidationStateLabel = "Not validated";
			_packageCompactionRecommended = false;
			Raise(nameof(PackageValidationStateLabel));
		}
	}

	/// <summary>
	/// For a board with no existing packed package, resets all three status fields and notifies
	/// only if something was shown before. Otherwise it rebuilds the summary from the package
	/// metadata and raises it only when the text changed. A metadata read failure shows "status
	/// unavailable" instead of throwing.
	/// </summary>
	private void RefreshActivePackageStatus()
	{
		var filePath = Board?.FilePath;
		if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath) || !InRefProjectFormat.IsPackagePath(filePath) || !InRefPackageReader.IsPackedPackage(filePath))
		{
			var cleared = !string.IsNullOrWhiteSpace(_packageStatusSummary)
				|| !string.Equals(_packageValidationStateLabel, "Not validated", StringComparison.Ordinal)
				|| _packageCompactionRecommended;
			_packageStatusSummary = string.Empty;
			_packageValidationStateLabel = "Not validated";
			_packageCompactionRecommended = false;
			if (cleared)
			{
				Raise(nameof(PackageStatusSummary));
				Raise(nameof(PackageValidationStateLabel));
				RefreshStatusBarState();
			}
			return;
		}

		try
		{
			var metadata = InRefPackageReader.ReadMetadata(filePath);
			// The current compaction flag is passed in, so a recommendation from an earlier
			// validation report can carry into the summary.
			var recommendCompaction = InRefPackageMaintenancePolicy.ShouldRecommendCompaction(metadata, _packageCompactionRecommended);

			var protectionSummary = metadata.IsEncrypted ? "Encrypted" : "Unencrypted";
			// Negative counts clamp to zero, so the output is "0 checkpoints"; only exactly 1 uses
			// the singular.
			var checkpointSummary = Math.Max(0, metadata.CheckpointCount) switch
			{
				1 => "1 checkpoint",
				var count => $"{count} checkpoints"
			};
			var saveKindSummary = metadata.SaveKind switch
			{
				InRefPackageSaveKind.AppendCheckpoint => "Append checkpoint",
				InRefPackageSaveKind.AutosaveCheckpoint => "Autosave checkpoint",
				InRefPackageSaveKind.Compact => "Compacted package",
				_ => "Full package"
			};
			var summaryParts = new[]
			{
				"Package " + Path.GetFileName(filePath),
				protectionSummary,
				saveKindSummary,
				checkpointSummary,
				_packageValidationStateLabel,
				recommendCompaction ? "Compact recommended" : string.Empty
			};
			// Empty parts are dropped, so an encrypted full package with one checkpoint and no
			// recommendation reads "Package b.inref · Encrypted · Full package · 1 checkpoint ·
			// Not validated".
			var nextStatusSummary = string.Join(" · ", summaryParts.Where(static x => !string.IsNullOrWhiteSpace(x)));
			if (!string.Equals(_packageStatusSummary, nextStatusSummary, StringComparison.Ordinal))
			{
				_packageStatusSummary = nextStatusSummary;
				Raise(nameof(PackageStatusSummary));
				RefreshStatusBarState();
			}
		}
		catch
		{
			// The summary becomes the file name plus "status unavailable" instead of clearing it,
			// so the bar still shows which package is active.
			var nextSummary = "Package " + Path.GetFileName(filePath) + " · status unavailable";
			if (!string.Equals(_packageStatusSummary, nextSummary, StringComparison.Ordinal))
			{
				_packageStatusSummary = nextSummary;
				Raise(nameof(PackageStatusSummary));
				RefreshStatusBarState();
			}
		}
	}

	/// <summary>
	/// A null report leaves the state untouched. Otherwise errors outrank warnings in the label,
	/// and the summary is rebuilt so the new label and compaction flag appear in it.
	/// </summary>
	private void UpdateActivePackageStatusFromReport(InRefPackageValidationReport? report)
	{
		if (report is null)
		{
			return;
		}

		_packageValidationStateLabel = report.HasErrors
			? "Validation errors"
			: report.HasWarnings
				? "Validation warnings"
				: "Validation healthy";
		_packageCompactionRecommended = report.CompactionRecommended;
		Raise(nameof(PackageValidationStateLabel));
		RefreshActivePackageStatus();
	}

	/// <summary>
	/// Returns null without auditing when the path is not an existing package path or the user has
	/// turned off autosave validation. Blob hashes are not verified here. Any report updates the
	/// status display, and failures or warnings are logged at warning level.
	/// </summary>
	private InRefPackageWriteAuditResult? RunOptionalAutosaveAudit(
		string path,
		InRefPackageSaveKind saveKind,
		string? sourcePackagePath,
		string? basePackagePath)
	{
		if (string.IsNullOrWhiteSpace(path)
			|| !File.Exists(path)
			|| !InRefProjectFormat.IsPackagePath(path))
		{
			return null;
		}

		if (!UserPreferencesService.Current.PackageValidateAutosaves)
		{
			return null;
		}

		var auditResult = InRefPackageWriteAuditService.Audit(
			path,
			saveKind,
			verifyBlobHashes: false,
			sourcePackagePath: sourcePackagePath,
			basePackagePath: basePackagePath);
		if (auditResult.ValidationReport is not null)
		{
			UpdateActivePackageStatusFromReport(auditResult.ValidationReport);
		}

		if (!auditResult.Success || auditResult.HasWarnings)
		{
			AppLog.Warn("Package", auditResult.BuildStatusMessage("Autosaved"));
		}
		else
		{
			AppLog.Info("Package", auditResult.BuildStatusMessage("Autosaved"));
		}

		return auditResult;
	}

	/// <summary>
	/// Always audits through the commit policy; whether blob hashes are checked follows the user's
	/// preference. The result decides whether SaveActiveBoardWithExplicitProtection may commit
	/// board state.
	/// </summary>
	private InRefPackageWriteAuditResult RunRequiredPostWritePackageAudit(
		string path,
		InRefPackageSaveKind saveKind,
		string? sourcePackagePath,
		string? basePackagePath)
	{
		var auditResult = PackageWriteCommitPolicy.AuditRequired(
			path,
			saveKind,
			verifyBlobHashes: UserPreferencesService.Current.PackageVerifyBlobHashesOnWriteValidation,
			sourcePackagePath: sourcePackagePath,
			basePackagePath: basePackagePath);
		if (auditResult.ValidationReport is not null)
		{
			UpdateActivePackageStatusFromReport(auditResult.ValidationReport);
		}

		return auditResult;
	}

}
