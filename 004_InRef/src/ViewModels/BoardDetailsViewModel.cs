/*
 * Backs one board tab's details panel for WPF bindings. It covers general board settings, image
 * decode limits, and an admin-password lock over the heading warning and watermark settings.
 * Setters for persisted settings clamp or quantize their input, write to the board's Settings and
 * mark the board dirty. Setters for heading and watermark values first pass through
 * TryBeginProtectedEdit, which can refuse the write and re-raise the property so the bound control
 * shows the stored value again. Change events from the tab, the board and its security settings
 * are translated into this object's property names. Commands are created lazily and run password
 * dialogs, a file picker or a colour picker before calling into the board.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using InRef.Foundation;
using InRef.Services;
using InRef.Windows;
using Microsoft.Win32;

namespace InRef.ViewModels;

/// <summary>
/// Holds no board state of its own apart from the selected tab and the last action message; every
/// other value is read live from the tab, its board, or the board's settings objects.
/// </summary>
public sealed class BoardDetailsViewModel : ObservableObject
{
	/// <summary>
	/// Board, Settings, Security and Title are read through this reference on each access rather
	/// than copied, so the getters always reflect the tab's current board.
	/// </summary>
	private readonly BoardTabViewModel _tab;
	/// <summary>
	/// Starts at the enum's default value until a view selects a tab; only the two Is...TabSelected
	/// flags depend on it.
	/// </summary>
	private BoardDetailsTab _selectedTab;
	/// <summary>
	/// Each command field stays null until its property is first read; RaiseSecurityCommandsChanged
	/// uses null-conditional calls, so commands that were never requested are skipped.
	/// </summary>
	private RelayCommand? _unlockBoardSecurityCommand;
	private RelayCommand? _lockBoardSecurityCommand;
	private RelayCommand? _protectBoardSecurityCommand;
	private RelayCommand? _changeBoardAdminPasswordCommand;
	private RelayCommand? _removeBoardAdminPasswordCommand;
	private RelayCommand? _resetInvalidBoardAdminProtectionCommand;
	private RelayCommand? _importWatermarkLogoCommand;
	private RelayCommand? _clearWatermarkLogoCommand;
	private RelayCommand? _pickHeadingBackgroundColorCommand;
	private RelayCommand? _pickHeadingForegroundColorCommand;
	private RelayCommand? _pickHeadingBorderColorCommand;
	private RelayCommand? _pickWatermarkBackgroundColorCommand;
	private RelayCommand? _pickWatermarkForegroundColorCommand;
	private RelayCommand? _pickWatermarkBorderColorCommand;
	/// <summary>
	/// Feedback line for the last security action or refused edit; the setter turns null into
	/// empty, and each command clears it before running.
	/// </summary>
	private string _securityActionMessage = string.Empty;

	/// <summary>
	/// Equal values return early so a binding that writes back the same value does not mark the
	/// board dirty.
	/// </summary>
	public bool AutoParentOnDrop
	{
		get => Settings.AutoParentOnDrop;
		set
		{
			if (Settings.AutoParentOnDrop == value)
				return;

			Settings.AutoParentOnDrop = value;
			Board.MarkDirtyAndEdited();
			Raise(nameof(AutoParentOnDrop));
		}
	}

	/// <summary>
	/// The handlers are attached to the board and security objects that exist at construction time.
	/// The two collection handlers only re-raise the counts, because ItemCount and LinkCount read
	/// the collections live.
	/// </summary>
	public BoardDetailsViewModel(BoardTabViewModel tab)
	{
		_tab = tab;
		_tab.PropertyChanged += OnTabPropertyChanged;
		Board.PropertyChanged += OnBoardPropertyChanged;
		Security.PropertyChanged += OnSecurityPropertyChanged;
		Board.Items.CollectionChanged += (_, _) => Raise(nameof(ItemCount));
		Board.Links.CollectionChanged += (_, _) => Raise(nameof(LinkCount));
	}

	/// <summary>
	/// The Settings-backed setters raise only on their own writes, so a caller that changes
	/// Settings directly uses this to push all five values to the view again.
	/// </summary>
	internal void RefreshPersistedBoardSettingsBindings()
	{
		Raise(nameof(UseRelativePaths));
		Raise(nameof(AutoParentOnDrop));
		Raise(nameof(HugeImageThreshold));
		Raise(nameof(PreviewDecodeWidth));
		Raise(nameof(MaxLodDecodeWidth));
	}

	/// <summary>
	/// Pass-through properties with no backing fields; their change notifications come from
	/// OnTabPropertyChanged and OnBoardPropertyChanged, not from setters here.
	/// </summary>
	public BoardViewModel Board => _tab.Board;
	public BoardSettings Settings => Board.Settings;
	public BoardSecuritySettings Security => Board.Security;
	public BoardSecurityState SecurityState => Board.SecurityState;
	public string Title => _tab.Title;
	public string? FilePath => Board.FilePath;
	public bool IsDirty => Board.IsDirty;
	public int ItemCount => Board.Items.Count;
	public int LinkCount => Board.Links.Count;
	public int SelectionCount => Board.SelectionCount;
	public bool HasBoardAdminPassword => Board.HasBoardAdminPassword;
	public bool HasValidBoardAdminPasswordVerifier => Board.HasValidBoardAdminPasswordVerifier;
	public bool HasInvalidBoardAdminPasswordVerifier => Board.HasInvalidBoardAdminPasswordVerifier;
	public bool IsBoardSecurityProtected => Board.IsBoardSecurityProtected;
	public bool IsBoardSecurityUnlocked => Board.IsBoardSecurityUnlocked;
	public bool CanEditBoardSecurity => Board.CanEditBoardSecurity;
	public bool CanEditHeadingWarning => Board.CanEditHeadingWarning;
	public bool CanEditWatermark => Board.CanEditWatermark;

	/// <summary>
	/// The two flag properties are raised only when SetField reports a real change, so reselecting
	/// the current tab does nothing.
	/// </summary>
	public BoardDetailsTab SelectedTab
	{
		get => _selectedTab;
		set
		{
			if (!SetField(ref _selectedTab, value))
				return;

			Raise(nameof(IsGeneralTabSelected));
			Raise(nameof(IsViewTabSelected));
		}
	}

	/// <summary>
	/// Radio-button style binding: a false write is ignored, so unchecking one option never changes
	/// the tab; only checking the other option does.
	/// </summary>
	public bool IsGeneralTabSelected
	{
		get => SelectedTab == BoardDetailsTab.General;
		set
		{
			if (value)
				SelectedTab = BoardDetailsTab.General;
		}
	}

	public bool IsViewTabSelected
	{
		get => SelectedTab == BoardDetailsTab.View;
		set
		{
			if (value)
				SelectedTab = BoardDetailsTab.View;
		}
	}

	public bool UseRelativePaths
	{
		get => Settings.UseRelativePaths;
		set
		{
			if (Settings.UseRelativePaths == value)
				return;

			Settings.UseRelativePaths = value;
			Board.MarkDirtyAndEdited();
			Raise(nameof(UseRelativePaths));
		}
	}

	public int HugeImageThreshold
	{
		get => Settings.HugeImageThreshold;
		set
		{
			// Clamped to 256..1048576 before the comparison, so 100 is stored as 256 and 2000000
			// as 1048576. Because the clamped value is what gets compared, entering 2000000 again
			// while 1048576 is stored does not mark the board dirty a second time.
			int quantized = Math.Clamp(value, 256, 1048576);
			if (Settings.HugeImageThreshold == quantized)
				return;

			Settings.HugeImageThreshold = quantized;
			Board.MarkDirtyAndEdited();
			Raise(nameof(HugeImageThreshold));
		}
	}

	public int PreviewDecodeWidth
	{
		get => Settings.PreviewDecodeWidth;
		set
		{
			// Settings.QuantizePow2 decides the rounding. The rounded value, not the raw input, is
			// compared and stored, so two inputs that round to the same width count as no change.
			int quantized = Settings.QuantizePow2(value);
			if (Settings.PreviewDecodeWidth == quantized)
				return;

			Settings.PreviewDecodeWidth = quantized;
			Board.MarkDirtyAndEdited();
			Raise(nameof(PreviewDecodeWidth));
		}
	}

	public int MaxLodDecodeWidth
	{
		get => Settings.MaxLodDecodeWidth;
		set
		{
			// Same quantization and early return as PreviewDecodeWidth.
			int quantized = Settings.QuantizePow2(value);
			if (Settings.MaxLodDecodeWidth == quantized)
				return;

			Settings.MaxLodDecodeWidth = quantized;
			Board.MarkDirtyAndEdited();
			Raise(nameof(MaxLodDecodeWidth));
		}
	}

	/// <summary>
	/// Checks run in priority order. A damaged verifier takes precedence over everything, then the
	/// case with no password, then the unlocked case. The fall-through is a valid password whose
	/// settings are still locked.
	/// </summary>
	public string SecurityStatusText
	{
		get
		{
			if (HasInvalidBoardAdminPasswordVerifier)
				return "The saved board-settings lock is damaged or unsupported. Protected settings remain locked; use Reset Invalid Lock to recover editing access. File encryption is unaffected.";
			if (!HasBoardAdminPassword)
				return "Settings editing is open. Add a board admin password to prevent in-app changes to protected settings. This edit lock does not encrypt the board file.";
			if (IsBoardSecurityUnlocked)
				return "Protected settings are unlocked for this session. The board file is encrypted only when File protection above says Encrypted.";

			return "Protected settings are locked. They remain visible, but cannot be edited until the board admin password is entered.";
		}
	}

	public string ProtectionSummaryText
	{
		get
		{
			// None short-circuits to a fixed sentence; any other combination is listed by
			// BuildScopeLabel.
			var scopes = SecurityState.EffectiveProtectedScopes;
			if (scopes == BoardProtectedSettingScope.None)
				return "No protected scopes are active yet.";

			return "Protected scopes: " + BuildScopeLabel(scopes);
		}
	}

	public string SecurityActionMessage
	{
		get => _securityActionMessage;
		// Storing empty instead of null lets ClearSecurityMessage and bindings treat "no message"
		// as a single value.
		private set => SetField(ref _securityActionMessage, value ?? string.Empty);
	}

	/// <summary>
	/// Reads the board's scope test directly. Writes go through SetProtectedScope, which requires
	/// the SecuritySettings scope rather than the heading scope itself.
	/// </summary>
	public bool ProtectHeadingWarning
	{
		get => Board.IsProtectedSettingScope(BoardProtectedSettingScope.HeadingWarning);
		set => SetProtectedScope(BoardProtectedSettingScope.HeadingWarning, value);
	}

	public bool ProtectWatermark
	{
		get => Board.IsProtectedSettingScope(BoardProtectedSettingScope.Watermark);
		set => SetProtectedScope(BoardProtectedSettingScope.Watermark, value);
	}

	/// <summary>
	/// Pattern shared by every heading and watermark setter. The setter returns when the value is
	/// unchanged and otherwise asks TryBeginProtectedEdit. On refusal nothing is written and the
	/// property is re-raised, so the control returns to the stored value.
	/// </summary>
	public bool HeadingEnabled
	{
		get => Security.HeadingEnabled;
		set
		{
			if (Security.HeadingEnabled == value)
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.HeadingWarning,
				    "The heading warning settings are protected by the board admin password.",
				    nameof(HeadingEnabled)))
			{
				return;
			}

			Security.HeadingEnabled = value;
			Raise(nameof(HeadingEnabled));
		}
	}

	public string HeadingText
	{
		get => Security.HeadingText;
		set
		{
			// Null input becomes empty before the comparison. The comparison is ordinal, so a
			// change only in letter case still counts as an edit and goes through the lock check.
			var quantized = value ?? string.Empty;
			if (string.Equals(Security.HeadingText, quantized, StringComparison.Ordinal))
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.HeadingWarning,
				    "The heading warning settings are protected by the board admin password.",
				    nameof(HeadingText)))
			{
				return;
			}

			Security.HeadingText = quantized;
			Raise(nameof(HeadingText));
		}
	}

	public string HeadingBackgroundHex
	{
		// Shown as # followed by eight uppercase hex digits in ARGB order, so 0xFF336699 displays
		// as #FF336699.
		get => $"#{Security.HeadingBackgroundArgb:X8}";
		set
		{
			// Parsing runs before the lock check. Text that cannot be parsed is dropped with no
			// message and no re-raise, so the box keeps the user's typed text.
			if (!TryParseArgbHex(value, out var argb) || Security.HeadingBackgroundArgb == argb)
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.HeadingWarning,
				    "The heading warning settings are protected by the board admin password.",
				    nameof(HeadingBackgroundHex)))
			{
				return;
			}

			Security.HeadingBackgroundArgb = argb;
			Raise(nameof(HeadingBackgroundHex));
		}
	}

	public string HeadingForegroundHex
	{
		get => $"#{Security.HeadingForegroundArgb:X8}";
		set
		{
			if (!TryParseArgbHex(value, out var argb) || Security.HeadingForegroundArgb == argb)
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.HeadingWarning,
				    "The heading warning settings are protected by the board admin password.",
				    nameof(HeadingForegroundHex)))
			{
				return;
			}

			Security.HeadingForegroundArgb = argb;
			Raise(nameof(HeadingForegroundHex));
		}
	}

	public string HeadingBorderHex
	{
		get => $"#{Security.HeadingBorderArgb:X8}";
		set
		{
			if (!TryParseArgbHex(value, out var argb) || Security.HeadingBorderArgb == argb)
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.HeadingWarning,
				    "The heading warning settings are protected by the board admin password.",
				    nameof(HeadingBorderHex)))
			{
				return;
			}

			Security.HeadingBorderArgb = argb;
			Raise(nameof(HeadingBorderHex));
		}
	}

	/// <summary>
	/// The brushes come ready-made from the security settings. Their change events arrive together
	/// with the matching hex properties in OnSecurityPropertyChanged.
	/// </summary>
	public Brush HeadingBackgroundBrush => Security.HeadingBackgroundBrush;
	public Brush HeadingForegroundBrush => Security.HeadingForegroundBrush;
	public Brush HeadingBorderBrush => Security.HeadingBorderBrush;

	/// <summary>
	/// Same parse, compare and lock sequence as the heading colours, but guarded by the Watermark
	/// scope and its message.
	/// </summary>
	public string WatermarkBackgroundHex
	{
		get => $"#{Security.WatermarkBackgroundArgb:X8}";
		set
		{
			if (!TryParseArgbHex(value, out var argb) || Security.WatermarkBackgroundArgb == argb)
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.Watermark,
				    "The watermark settings are protected by the board admin password.",
				    nameof(WatermarkBackgroundHex)))
			{
				return;
			}

			Security.WatermarkBackgroundArgb = argb;
			Raise(nameof(WatermarkBackgroundHex));
		}
	}

	public string WatermarkForegroundHex
	{
		get => $"#{Security.WatermarkForegroundArgb:X8}";
		set
		{
			if (!TryParseArgbHex(value, out var argb) || Security.WatermarkForegroundArgb == argb)
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.Watermark,
				    "The watermark settings are protected by the board admin password.",
				    nameof(WatermarkForegroundHex)))
			{
				return;
			}

			Security.WatermarkForegroundArgb = argb;
			Raise(nameof(WatermarkForegroundHex));
		}
	}

	public string WatermarkBorderHex
	{
		get => $"#{Security.WatermarkBorderArgb:X8}";
		set
		{
			if (!TryParseArgbHex(value, out var argb) || Security.WatermarkBorderArgb == argb)
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.Watermark,
				    "The watermark settings are protected by the board admin password.",
				    nameof(WatermarkBorderHex)))
			{
				return;
			}

			Security.WatermarkBorderArgb = argb;
			Raise(nameof(WatermarkBorderHex));
		}
	}

	public Brush WatermarkBackgroundBrush => Security.WatermarkBackgroundBrush;
	public Brush WatermarkForegroundBrush => Security.WatermarkForegroundBrush;
	public Brush WatermarkBorderBrush => Security.WatermarkBorderBrush;

	/// <summary>
	/// Guarded by the Watermark scope; a refusal re-raises WatermarkEnabled so the checkbox unticks
	/// or reticks itself.
	/// </summary>
	public bool WatermarkEnabled
	{
		get => Security.WatermarkEnabled;
		set
		{
			if (Security.WatermarkEnabled == value)
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.Watermark,
				    "The watermark settings are protected by the board admin password.",
				    nameof(WatermarkEnabled)))
			{
				return;
			}

			Security.WatermarkEnabled = value;
			Raise(nameof(WatermarkEnabled));
		}
	}

	/// <summary>
	/// Null becomes empty and the comparison is ordinal, as for HeadingText.
	/// </summary>
	public string WatermarkText
	{
		get => Security.WatermarkText;
		set
		{
			var quantized = value ?? string.Empty;
			if (string.Equals(Security.WatermarkText, quantized, StringComparison.Ordinal))
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.Watermark,
				    "The watermark settings are protected by the board admin password.",
				    nameof(WatermarkText)))
			{
				return;
			}

			Security.WatermarkText = quantized;
			Raise(nameof(WatermarkText));
		}
	}

	public double WatermarkOpacity
	{
		get => Security.WatermarkOpacity;
		set
		{
			// Clamped to 0..1, and differences under 0.0001 count as equal. A slider value such as
			// 0.50000001 against a stored 0.5 therefore returns early, before the lock check or
			// any write.
			var quantized = Math.Clamp(value, 0d, 1d);
			if (Math.Abs(Security.WatermarkOpacity - quantized) < 0.0001)
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.Watermark,
				    "The watermark settings are protected by the board admin password.",
				    nameof(WatermarkOpacity)))
			{
				return;
			}

			Security.WatermarkOpacity = quantized;
			Raise(nameof(WatermarkOpacity));
		}
	}

	public double WatermarkScale
	{
		get => Security.WatermarkScale;
		set
		{
			// Clamped to 0.1..16, so 20 becomes 16 and 0 becomes 0.1, with the same 0.0001
			// tolerance.
			var quantized = Math.Clamp(value, 0.1d, 16.0);
			if (Math.Abs(Security.WatermarkScale - quantized) < 0.0001)
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.Watermark,
				    "The watermark settings are protected by the board admin password.",
				    nameof(WatermarkScale)))
			{
				return;
			}

			Security.WatermarkScale = quantized;
			Raise(nameof(WatermarkScale));
		}
	}

	public double WatermarkPadding
	{
		get => Security.WatermarkPadding;
		set
		{
			// Clamped to 0..1024 with the same tolerance; a negative entry is stored as 0.
			var quantized = Math.Clamp(value, 0d, 1024d);
			if (Math.Abs(Security.WatermarkPadding - quantized) < 0.0001)
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.Watermark,
				    "The watermark settings are protected by the board admin password.",
				    nameof(WatermarkPadding)))
			{
				return;
			}

			Security.WatermarkPadding = quantized;
			Raise(nameof(WatermarkPadding));
		}
	}

	public int WatermarkModeIndex
	{
		get => (int)Security.WatermarkMode;
		set
		{
			// Index from a selector. An undefined integer such as -1 falls back to Text rather
			// than throwing, and the fallback still passes through the equality and lock checks.
			var quantized = Enum.IsDefined(typeof(BoardWatermarkMode), value)
				? (BoardWatermarkMode)value
				: BoardWatermarkMode.Text;
			if (Security.WatermarkMode == quantized)
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.Watermark,
				    "The watermark settings are protected by the board admin password.",
				    nameof(WatermarkModeIndex)))
			{
				return;
			}

			Security.WatermarkMode = quantized;
			Raise(nameof(WatermarkModeIndex));
		}
	}

	public int WatermarkAnchorIndex
	{
		get => (int)Security.WatermarkAnchor;
		set
		{
			// Undefined indexes fall back to default(BoardWatermarkAnchor), the zero value of the
			// enum.
			var quantized = Enum.IsDefined(typeof(BoardWatermarkAnchor), value)
				? (BoardWatermarkAnchor)value
				: default(BoardWatermarkAnchor);
			if (Security.WatermarkAnchor == quantized)
				return;
			if (!TryBeginProtectedEdit(BoardProtectedSettingScope.Watermark,
				    "The watermark settings are protected by the board admin password.",
				    nameof(WatermarkAnchorIndex)))
			{
				return;
			}

			Security.WatermarkAnchor = quantized;
			Raise(nameof(WatermarkAnchorIndex));
		}
	}

	public string WatermarkAssetSummary
	{
		get
		{
			// The display name prefers the original file name saved with the asset and otherwise
			// uses the file name of the runtime path; Path.GetFileName of null yields null.
			var fileName = !string.IsNullOrWhiteSpace(Security.WatermarkOriginalFileName)
				? Security.WatermarkOriginalFileName
				: Path.GetFileName(Security.WatermarkRuntimeSourcePath);
			// A load error takes precedence over every other state. Trailing periods are trimmed
			// and exactly one is added back, so "bad header." and "bad header" read the same. The
			// second sentence appears only while an earlier image is still loaded.
			if (Security.HasWatermarkLogoLoadError)
			{
				var errorDetail = Security.WatermarkLogoLoadError.Trim().TrimEnd('.');
				var previous = Security.WatermarkLogoImageSource is null
					? string.Empty
					: " The existing logo remains active.";
				return $"Logo could not be loaded: {errorDetail}.{previous}";
			}

			// Counts as ready only when both a loaded image and a runtime path exist.
			if (Security.WatermarkLogoImageSource is not null &&
			    !string.IsNullOrWhiteSpace(Security.WatermarkRuntimeSourcePath))
			{
				return "Logo ready: " + fileName;
			}

			// A saved id or name without a loaded image means the board names a logo it cannot
			// show, so the text asks the user to resolve it before saving.
			if (!string.IsNullOrWhiteSpace(Security.WatermarkPackedAssetId) ||
			    !string.IsNullOrWhiteSpace(Security.WatermarkOriginalFileName))
			{
				return "Saved logo identity is present" +
				       (string.IsNullOrWhiteSpace(fileName) ? string.Empty : ": " + fileName) +
				       ", but its image is not currently available. Re-select or clear it before saving.";
			}

			return "No watermark logo selected.";
		}
	}

	/// <summary>
	/// Enabled only for a valid verifier on a protected board that is currently locked; the Lock
	/// command below is the mirror case for an unlocked board.
	/// </summary>
	public RelayCommand UnlockBoardSecurityCommand
		=> _unlockBoardSecurityCommand ??= new RelayCommand(
			UnlockBoardSecurity,
			() => HasValidBoardAdminPasswordVerifier && IsBoardSecurityProtected && !IsBoardSecurityUnlocked);

	public RelayCommand LockBoardSecurityCommand
		=> _lockBoardSecurityCommand ??= new RelayCommand(
			LockBoardSecurity,
			() => HasValidBoardAdminPasswordVerifier && IsBoardSecurityProtected && IsBoardSecurityUnlocked);

	/// <summary>
	/// Creating a password needs editable security settings and no existing password.
	/// </summary>
	public RelayCommand ProtectBoardSecurityCommand
		=> _protectBoardSecurityCommand ??= new RelayCommand(
			ProtectBoardSecurity,
			() => CanEditBoardSecurity && !HasBoardAdminPassword);

	/// <summary>
	/// Change and Remove only require a valid verifier. The current password is checked in the
	/// dialog through ValidateCurrentBoardAdminPassword and again by the board call.
	/// </summary>
	public RelayCommand ChangeBoardAdminPasswordCommand
		=> _changeBoardAdminPasswordCommand ??= new RelayCommand(
			ChangeBoardAdminPassword,
			() => HasValidBoardAdminPasswordVerifier);

	public RelayCommand RemoveBoardAdminPasswordCommand
		=> _removeBoardAdminPasswordCommand ??= new RelayCommand(
			RemoveBoardAdminPassword,
			() => HasValidBoardAdminPasswordVerifier);

	/// <summary>
	/// Offered only while the stored verifier is invalid, which is the one state in which Unlock,
	/// Change and Remove are all disabled.
	/// </summary>
	public RelayCommand ResetInvalidBoardAdminProtectionCommand
		=> _resetInvalidBoardAdminProtectionCommand ??= new RelayCommand(
			ResetInvalidBoardAdminProtection,
			() => HasInvalidBoardAdminPasswordVerifier);

	public RelayCommand ImportWatermarkLogoCommand
		=> _importWatermarkLogoCommand ??= new RelayCommand(ImportWatermarkLogo, () => CanEditWatermark);

	/// <summary>
	/// Enabled when any of the three logo references is present, including a saved id whose image
	/// failed to load, so a broken reference can still be cleared.
	/// </summary>
	public RelayCommand ClearWatermarkLogoCommand
		=> _clearWatermarkLogoCommand ??= new RelayCommand(
			ClearWatermarkLogo,
			() => CanEditWatermark &&
			      (!string.IsNullOrWhiteSpace(Security.WatermarkRuntimeSourcePath) ||
			       !string.IsNullOrWhiteSpace(Security.WatermarkPackedAssetId) ||
			       !string.IsNullOrWhiteSpace(Security.WatermarkOriginalFileName)));

	/// <summary>
	/// Each picker is gated on its own scope's edit flag, and PickSecurityColor checks the lock
	/// again when the picker runs.
	/// </summary>
	public RelayCommand PickHeadingBackgroundColorCommand
		=> _pickHeadingBackgroundColorCommand ??= new RelayCommand(PickHeadingBackgroundColor, () => CanEditHeadingWarning);

	public RelayCommand PickHeadingForegroundColorCommand
		=> _pickHeadingForegroundColorCommand ??= new RelayCommand(PickHeadingForegroundColor, () => CanEditHeadingWarning);

	public RelayCommand PickHeadingBorderColorCommand
		=> _pickHeadingBorderColorCommand ??= new RelayCommand(PickHeadingBorderColor, () => CanEditHeadingWarning);

	public RelayCommand PickWatermarkBackgroundColorCommand
		=> _pickWatermarkBackgroundColorCommand ??= new RelayCommand(PickWatermarkBackgroundColor, () => CanEditWatermark);

	public RelayCommand PickWatermarkForegroundColorCommand
		=> _pickWatermarkForegroundColorCommand ??= new RelayCommand(PickWatermarkForegroundColor, () => CanEditWatermark);

	public RelayCommand PickWatermarkBorderColorCommand
		=> _pickWatermarkBorderColorCommand ??= new RelayCommand(PickWatermarkBorderColor, () => CanEditWatermark);

	/// <summary>
	/// Only Title is forwarded from the tab; the tab's other property changes are not mirrored
	/// here.
	/// </summary>
	private void OnTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(BoardTabViewModel.Title))
			Raise(nameof(Title));
	}

	/// <summary>
	/// Under the INotifyPropertyChanged convention, an empty or null property name means everything
	/// changed, so every branch fires in that case.
	/// </summary>
	private void OnBoardPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		var propertyName = e.PropertyName ?? string.Empty;
		// Collects whether any lock-related property changed, so RaiseSecurityBindings runs once
		// after all branches rather than once per flag.
		var changedRelevantSecurity = false;

		if (propertyName.Length == 0 || propertyName == nameof(BoardViewModel.FilePath))
			Raise(nameof(FilePath));
		if (propertyName.Length == 0 || propertyName == nameof(BoardViewModel.IsDirty))
			Raise(nameof(IsDirty));
		if (propertyName.Length == 0 || propertyName == nameof(BoardViewModel.SelectionCount))
			Raise(nameof(SelectionCount));
		if (propertyName.Length == 0 || propertyName == nameof(BoardViewModel.HasBoardAdminPassword))
		{
			Raise(nameof(HasBoardAdminPassword));
			changedRelevantSecurity = true;
		}
		if (propertyName.Length == 0 || propertyName == nameof(BoardViewModel.HasValidBoardAdminPasswordVerifier))
		{
			Raise(nameof(HasValidBoardAdminPasswordVerifier));
			changedRelevantSecurity = true;
		}
		if (propertyName.Length == 0 || propertyName == nameof(BoardViewModel.HasInvalidBoardAdminPasswordVerifier))
		{
			Raise(nameof(HasInvalidBoardAdminPasswordVerifier));
			changedRelevantSecurity = true;
		}
		if (propertyName.Length == 0 || propertyName == nameof(BoardViewModel.IsBoardSecurityProtected))
		{
			Raise(nameof(IsBoardSecurityProtected));
			changedRelevantSecurity = true;
		}
		if (propertyName.Length == 0 || propertyName == nameof(BoardViewModel.IsBoardSecurityUnlocked))
		{
			Raise(nameof(IsBoardSecurityUnlocked));
			changedRelevantSecurity = true;
		}
		if (propertyName.Length == 0 || propertyName == nameof(BoardViewModel.CanEditBoardSecurity))
		{
			Raise(nameof(CanEditBoardSecurity));
			changedRelevantSecurity = true;
		}
		if (propertyName.Length == 0 || propertyName == nameof(BoardViewModel.CanEditHeadingWarning))
		{
			Raise(nameof(CanEditHeadingWarning));
			changedRelevantSecurity = true;
		}
		if (propertyName.Length == 0 || propertyName == nameof(BoardViewModel.CanEditWatermark))
		{
			Raise(nameof(CanEditWatermark));
			changedRelevantSecurity = true;
		}

		// The empty-name check repeats here because a full refresh must also run when no branch
		// above would set the flag.
		if (changedRelevantSecurity || propertyName.Length == 0)
			RaiseSecurityBindings();
	}

	/// <summary>
	/// Maps each security-settings property name to this object's name for it. Both the ARGB and
	/// the brush names refresh the hex text and the brush, so the text box and the swatch stay in
	/// step whichever one the settings object reports.
	/// </summary>
	private void OnSecurityPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		switch (e.PropertyName)
		{
			case nameof(BoardSecuritySettings.HeadingEnabled):
				Raise(nameof(HeadingEnabled));
				break;
			case nameof(BoardSecuritySettings.HeadingText):
				Raise(nameof(HeadingText));
				break;
			case nameof(BoardSecuritySettings.HeadingBackgroundArgb):
			case nameof(BoardSecuritySettings.HeadingBackgroundBrush):
				Raise(nameof(HeadingBackgroundHex));
				Raise(nameof(HeadingBackgroundBrush));
				break;
			case nameof(BoardSecuritySettings.HeadingForegroundArgb):
			case nameof(BoardSecuritySettings.HeadingForegroundBrush):
				Raise(nameof(HeadingForegroundHex));
				Raise(nameof(HeadingForegroundBrush));
				break;
			case nameof(BoardSecuritySettings.HeadingBorderArgb):
			case nameof(BoardSecuritySettings.HeadingBorderBrush):
				Raise(nameof(HeadingBorderHex));
				Raise(nameof(HeadingBorderBrush));
				break;
			case nameof(BoardSecuritySettings.WatermarkEnabled):
				Raise(nameof(WatermarkEnabled));
				break;
			case nameof(BoardSecuritySettings.WatermarkText):
				Raise(nameof(WatermarkText));
				break;
			case nameof(BoardSecuritySettings.WatermarkMode):
				Raise(nameof(WatermarkModeIndex));
				break;
			case nameof(BoardSecuritySettings.WatermarkAnchor):
				Raise(nameof(WatermarkAnchorIndex));
				break;
			case nameof(BoardSecuritySettings.WatermarkOpacity):
				Raise(nameof(WatermarkOpacity));
				break;
			case nameof(BoardSecuritySettings.WatermarkScale):
				Raise(nameof(WatermarkScale));
				break;
			case nameof(BoardSecuritySettings.WatermarkPadding):
				Raise(nameof(WatermarkPadding));
				break;
			case nameof(BoardSecuritySettings.WatermarkBackgroundArgb):
			case nameof(BoardSecuritySettings.WatermarkBackgroundBrush):
				Raise(nameof(WatermarkBackgroundHex));
				Raise(nameof(WatermarkBackgroundBrush));
				break;
			case nameof(BoardSecuritySettings.WatermarkForegroundArgb):
			case nameof(BoardSecuritySettings.WatermarkForegroundBrush):
				Raise(nameof(WatermarkForegroundHex));
				Raise(nameof(WatermarkForegroundBrush));
				break;
			case nameof(BoardSecuritySettings.WatermarkBorderArgb):
			case nameof(BoardSecuritySettings.WatermarkBorderBrush):
				Raise(nameof(WatermarkBorderHex));
				Raise(nameof(WatermarkBorderBrush));
				break;
			// Any change to a logo reference rewrites the summary and re-evaluates the commands,
			// because ClearWatermarkLogoCommand's CanExecute reads these fields.
			case nameof(BoardSecuritySettings.WatermarkPackedAssetId):
			case nameof(BoardSecuritySettings.WatermarkLogoLoadError):
			case nameof(BoardSecuritySettings.WatermarkLogoImageSource):
			case nameof(BoardSecuritySettings.WatermarkOriginalFileName):
			case nameof(BoardSecuritySettings.HasWatermarkLogoLoadError):
			case nameof(BoardSecuritySettings.WatermarkRuntimeSourcePath):
				Raise(nameof(WatermarkAssetSummary));
				RaiseSecurityCommandsChanged();
				break;
			// A change in scopes affects the two checkboxes and the summary, and it can change
			// which commands are enabled.
			case nameof(BoardSecuritySettings.ProtectedScopes):
				Raise(nameof(ProtectHeadingWarning));
				Raise(nameof(ProtectWatermark));
				Raise(nameof(ProtectionSummaryText));
				RaiseSecurityCommandsChanged();
				break;
			// Changes to the verifier or the protection flag affect every derived lock state, so
			// the full refresh runs.
			case nameof(BoardSecuritySettings.AdminPasswordVerifier):
			case nameof(BoardSecuritySettings.AdminProtectionEnabled):
				RaiseSecurityBindings();
				break;
		}
	}

	/// <summary>
	/// Broad refresh. It raises Security and SecurityState themselves, so that bindings through
	/// their sub-paths re-read, then every bound security value, the status texts and the command
	/// states.
	/// </summary>
	private void RaiseSecurityBindings()
	{
		Raise(nameof(Security));
		Raise(nameof(SecurityState));
		Raise(nameof(HasBoardAdminPassword));
		Raise(nameof(HasValidBoardAdminPasswordVerifier));
		Raise(nameof(HasInvalidBoardAdminPasswordVerifier));
		Raise(nameof(IsBoardSecurityProtected));
		Raise(nameof(IsBoardSecurityUnlocked));
		Raise(nameof(CanEditBoardSecurity));
		Raise(nameof(CanEditHeadingWarning));
		Raise(nameof(CanEditWatermark));
		Raise(nameof(HeadingEnabled));
		Raise(nameof(HeadingText));
		Raise(nameof(HeadingBackgroundHex));
		Raise(nameof(HeadingBackgroundBrush));
		Raise(nameof(HeadingForegroundHex));
		Raise(nameof(HeadingForegroundBrush));
		Raise(nameof(HeadingBorderHex));
		Raise(nameof(HeadingBorderBrush));
		Raise(nameof(WatermarkEnabled));
		Raise(nameof(WatermarkText));
		Raise(nameof(WatermarkOpacity));
		Raise(nameof(WatermarkScale));
		Raise(nameof(WatermarkPadding));
		Raise(nameof(WatermarkModeIndex));
		Raise(nameof(WatermarkAnchorIndex));
		Raise(nameof(WatermarkBackgroundHex));
		Raise(nameof(WatermarkBackgroundBrush));
		Raise(nameof(WatermarkForegroundHex));
		Raise(nameof(WatermarkForegroundBrush));
		Raise(nameof(WatermarkBorderHex));
		Raise(nameof(WatermarkBorderBrush));
		Raise(nameof(SecurityStatusText));
		Raise(nameof(ProtectionSummaryText));
		Raise(nameof(ProtectHeadingWarning));
		Raise(nameof(ProtectWatermark));
		Raise(nameof(WatermarkAssetSummary));
		RaiseSecurityCommandsChanged();
	}

	/// <summary>
	/// Only commands that have already been created are notified; a null field means no view has
	/// asked for that command yet.
	/// </summary>
	private void RaiseSecurityCommandsChanged()
	{
		_unlockBoardSecurityCommand?.RaiseCanExecuteChanged();
		_lockBoardSecurityCommand?.RaiseCanExecuteChanged();
		_protectBoardSecurityCommand?.RaiseCanExecuteChanged();
		_changeBoardAdminPasswordCommand?.RaiseCanExecuteChanged();
		_removeBoardAdminPasswordCommand?.RaiseCanExecuteChanged();
		_resetInvalidBoardAdminProtectionCommand?.RaiseCanExecuteChanged();
		_importWatermarkLogoCommand?.RaiseCanExecuteChanged();
		_clearWatermarkLogoCommand?.RaiseCanExecuteChanged();
		_pickHeadingBackgroundColorCommand?.RaiseCanExecuteChanged();
		_pickHeadingForegroundColorCommand?.RaiseCanExecuteChanged();
		_pickHeadingBorderColorCommand?.RaiseCanExecuteChanged();
		_pickWatermarkBackgroundColorCommand?.RaiseCanExecuteChanged();
		_pickWatermarkForegroundColorCommand?.RaiseCanExecuteChanged();
		_pickWatermarkBorderColorCommand?.RaiseCanExecuteChanged();
	}

	/// <summary>
	/// Toggling a scope is itself guarded by the SecuritySettings scope. The chosen name decides
	/// which checkbox is re-raised after a refusal; any other scope re-raises the summary instead.
	/// </summary>
	private void SetProtectedScope(BoardProtectedSettingScope scope, bool enabled)
	{
		var propertyName = scope switch
		{
			BoardProtectedSettingScope.HeadingWarning => nameof(ProtectHeadingWarning),
			BoardProtectedSettingScope.Watermark => nameof(ProtectWatermark),
			_ => nameof(ProtectionSummaryText)
		};
		if (!TryBeginProtectedEdit(BoardProtectedSettingScope.SecuritySettings,
			    "The security settings are protected by the board admin password.",
			    propertyName))
		{
			return;
		}

		// Masked to All so bits outside the known set are dropped, then only the requested flag is
		// added or removed. For example, a current HeadingWarning with Watermark enabled gives
		// HeadingWarning|Watermark.
		var current = Board.GetConfiguredProtectedScopes() & BoardProtectedSettingScope.All;
		var next = enabled
			? current | scope
			: current & ~scope;
		// The board checks the SecuritySettings scope again before it writes.
		Board.SetBoardProtectedScopes(next);
		// Raised whether or not the board accepted the new scopes, so the checkboxes always
		// re-read the board's actual value.
		Raise(nameof(ProtectHeadingWarning));
		Raise(nameof(ProtectWatermark));
		Raise(nameof(ProtectionSummaryText));
	}

	/// <summary>
	/// The dialog receives ValidateCurrentBoardAdminPassword as its checker; a null result is
	/// treated as a cancel and leaves the state unchanged.
	/// </summary>
	private void UnlockBoardSecurity()
	{
		ClearSecurityMessage();
		var result = BoardAdminPasswordWindow.PromptToUnlock(
			GetDialogOwner(),
			Title,
			ValidateCurrentBoardAdminPassword);
		if (result is null)
			return;

		Board.TryUnlockBoardSecurityForCurrentSession(result.CurrentPassword);
		SecurityActionMessage = "Protected settings unlocked for this session.";
	}

	/// <summary>
	/// Relocking needs no password, only the command's enabled state.
	/// </summary>
	private void LockBoardSecurity()
	{
		ClearSecurityMessage();
		Board.LockBoardSecurityForCurrentSession();
		SecurityActionMessage = "Board security locked again for this session.";
	}

	/// <summary>
	/// CanEditBoardSecurity is checked again because the command's enabled state can be stale; a
	/// refused click then reports the lock instead of opening the dialog.
	/// </summary>
	private void ProtectBoardSecurity()
	{
		ClearSecurityMessage();
		if (!CanEditBoardSecurity)
		{
			SecurityActionMessage = "The security settings are protected by the board admin password.";
			return;
		}

		var result = BoardAdminPasswordWindow.PromptToCreate(GetDialogOwner(), Title);
		if (result is null)
			return;

		// The new password is created with the scopes already configured, so scopes ticked before
		// the password existed carry over into protection.
		if (Board.SetBoardAdminPassword(result.NewPassword, Board.GetConfiguredProtectedScopes()))
			SecurityActionMessage = "Board admin password created. Security settings are now protected.";
		else
			SecurityActionMessage = "A board admin password is required.";
	}

	/// <summary>
	/// Same prompt-then-call shape as Unlock; the board call receives both the old and the new
	/// password and reports failure through its bool.
	/// </summary>
	private void ChangeBoardAdminPassword()
	{
		ClearSecurityMessage();
		var result = BoardAdminPasswordWindow.PromptToChange(
			GetDialogOwner(),
			Title,
			ValidateCurrentBoardAdminPassword);
		if (result is null)
			return;

		if (Board.ChangeBoardAdminPassword(result.CurrentPassword, result.NewPassword))
			SecurityActionMessage = "Board admin password changed.";
		else
			SecurityActionMessage = "The board admin password could not be changed.";
	}

	/// <summary>
	/// Removal needs the current password, which is passed on so the board can verify it before
	/// dropping protection.
	/// </summary>
	private void RemoveBoardAdminPassword()
	{
		ClearSecurityMessage();
		var result = BoardAdminPasswordWindow.PromptToRemove(
			GetDialogOwner(),
			Title,
			ValidateCurrentBoardAdminPassword);
		if (result is null)
			return;

		if (Board.RemoveBoardAdminPassword(result.CurrentPassword))
			SecurityActionMessage = "Board admin protection removed.";
		else
			SecurityActionMessage = "The current board admin password was not accepted.";
	}

	/// <summary>
	/// Returns null on success and a message otherwise, the convention the password dialogs expect
	/// from their validator.
	/// </summary>
	private string? ValidateCurrentBoardAdminPassword(string? password)
	{
		return Board.VerifyBoardAdminPassword(password)
			? null
			: "The board admin password was not accepted. Try again.";
	}

	/// <summary>
	/// Guarded again here because the dialog could open after the state has changed. Any answer
	/// other than Yes, including closing the box, aborts without a message.
	/// </summary>
	private void ResetInvalidBoardAdminProtection()
	{
		ClearSecurityMessage();
		if (!HasInvalidBoardAdminPasswordVerifier)
			return;

		var choice = MessageBox.Show(
			GetDialogOwner(),
			"The saved board-settings password record is damaged or unsupported, so it cannot be verified. Resetting removes only this in-app settings lock; it does not decrypt or change file protection.\n\nReset the invalid lock?",
			"Reset Invalid Board Settings Lock",
			MessageBoxButton.YesNo,
			MessageBoxImage.Warning);
		if (choice != MessageBoxResult.Yes)
			return;

		SecurityActionMessage = Board.ResetInvalidBoardAdminProtection()
			? "The invalid board-settings lock was removed. You can create a new one now."
			: "The invalid board-settings lock could not be reset.";
	}

	/// <summary>
	/// The lock is checked before the file dialog opens, and the asset is configured before the
	/// mode is adjusted, so a failed load leaves the mode as it was.
	/// </summary>
	private void ImportWatermarkLogo()
	{
		ClearSecurityMessage();
		if (!CanEditWatermark)
		{
			SecurityActionMessage = "The watermark settings are protected by the board admin password.";
			return;
		}

		var dialog = new OpenFileDialog
		{
			Title = "Choose watermark logo",
			Filter = "Supported images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff",
			CheckFileExists = true,
			Multiselect = false
		};

		if (dialog.ShowDialog(GetDialogOwner()) != true)
			return;

		// The existing packed asset id is passed through with the new path. On failure the
		// settings' own load error text, when there is one, is appended to the message.
		if (!Security.ConfigureWatermarkRuntimeAsset(
			    dialog.FileName,
			    Path.GetFileName(dialog.FileName),
			    Security.WatermarkPackedAssetId))
		{
			SecurityActionMessage = string.IsNullOrWhiteSpace(Security.WatermarkLogoLoadError)
				? "That file could not be used as a watermark logo."
				: "That file could not be used as a watermark logo: " + Security.WatermarkLogoLoadError;
			Raise(nameof(WatermarkAssetSummary));
			return;
		}

		// A text-only watermark with no text would show nothing, so it switches to TextAndLogo to
		// make the new logo visible; a watermark that already has text keeps its mode.
		if (Security.WatermarkMode == BoardWatermarkMode.Text &&
		    string.IsNullOrWhiteSpace(Security.WatermarkText))
		{
			Security.WatermarkMode = BoardWatermarkMode.TextAndLogo;
		}

		// The board is marked dirty here because the asset call does not pass through the
		// protected setters. The full refresh then follows, since the mode and asset fields
		// changed together.
		Board.MarkDirtyAndEdited();
		SecurityActionMessage = "Watermark logo ready: " + Path.GetFileName(dialog.FileName);
		Raise(nameof(WatermarkAssetSummary));
		RaiseSecurityBindings();
	}

	private void ClearWatermarkLogo()
	{
		ClearSecurityMessage();
		if (!CanEditWatermark)
		{
			SecurityActionMessage = "The watermark settings are protected by the board admin password.";
			return;
		}

		Security.ClearWatermarkRuntimeAsset(true);
		// Both modes that use a logo fall back to Text, so the watermark does not stay in a mode
		// whose image was just removed.
		if (Security.WatermarkMode == BoardWatermarkMode.Logo)
			Security.WatermarkMode = BoardWatermarkMode.Text;
		else if (Security.WatermarkMode == BoardWatermarkMode.TextAndLogo)
			Security.WatermarkMode = BoardWatermarkMode.Text;

		Board.MarkDirtyAndEdited();
		SecurityActionMessage = "Watermark logo cleared.";
		Raise(nameof(WatermarkAssetSummary));
		RaiseSecurityBindings();
	}

	/// <summary>
	/// Each picker passes its scope, dialog title, current value, a setter and the two property
	/// names that PickSecurityColor raises after a change or a refusal.
	/// </summary>
	private void PickHeadingBackgroundColor()
	{
		PickSecurityColor(BoardProtectedSettingScope.HeadingWarning, "Pick heading background", Security.HeadingBackgroundArgb, argb => Security.HeadingBackgroundArgb = argb, nameof(HeadingBackgroundHex), nameof(HeadingBackgroundBrush));
	}

	private void PickHeadingForegroundColor()
	{
		PickSecurityColor(BoardProtectedSettingScope.HeadingWarning, "Pick heading text colour", Security.HeadingForegroundArgb, argb => Security.HeadingForegroundArgb = argb, nameof(HeadingForegroundHex), nameof(HeadingForegroundBrush));
	}

	private void PickHeadingBorderColor()
	{
		PickSecurityColor(BoardProtectedSettingScope.HeadingWarning, "Pick heading border", Security.HeadingBorderArgb, argb => Security.HeadingBorderArgb = argb, nameof(HeadingBorderHex), nameof(HeadingBorderBrush));
	}

	private void PickWatermarkBackgroundColor()
	{
		PickSecurityColor(BoardProtectedSettingScope.Watermark, "Pick watermark background", Security.WatermarkBackgroundArgb, argb => Security.WatermarkBackgroundArgb = argb, nameof(WatermarkBackgroundHex), nameof(WatermarkBackgroundBrush));
	}

	private void PickWatermarkForegroundColor()
	{
		PickSecurityColor(BoardProtectedSettingScope.Watermark, "Pick watermark text colour", Security.WatermarkForegroundArgb, argb => Security.WatermarkForegroundArgb = argb, nameof(WatermarkForegroundHex), nameof(WatermarkForegroundBrush));
	}

	private void PickWatermarkBorderColor()
	{
		PickSecurityColor(BoardProtectedSettingScope.Watermark, "Pick watermark border", Security.WatermarkBorderArgb, argb => Security.WatermarkBorderArgb = argb, nameof(WatermarkBorderHex), nameof(WatermarkBorderBrush));
	}

	/// <summary>
	/// Flow: lock check, a colour dialog seeded with the current ARGB and with alpha enabled, then
	/// a write only when a colour was chosen and differs from the current one.
	/// </summary>
	private void PickSecurityColor(
		BoardProtectedSettingScope scope,
		string title,
		uint currentArgb,
		Action<uint> apply,
		params string[] propertyNamesToRaise)
	{
		ClearSecurityMessage();

		// Any scope other than Watermark gets the heading warning message. The same names serve
		// both as the ones to re-raise on refusal and as the ones to raise after a change.
		if (!TryBeginProtectedEdit(scope,
			    scope == BoardProtectedSettingScope.Watermark
				    ? "The watermark settings are protected by the board admin password."
				    : "The heading warning settings are protected by the board admin password.",
			    propertyNamesToRaise))
			return;

		var picked = ColorPickerService.PickColor(GetDialogOwner(), ToColor(currentArgb), allowAlpha: true, title: title, board: Board);
		if (!picked.HasValue)
			return;

		var pickedArgb = ToArgb(picked.Value);
		// Packed values are compared, so choosing the same colour returns without writing or
		// raising.
		if (pickedArgb == currentArgb)
			return;

		apply(pickedArgb);
		foreach (var propertyName in propertyNamesToRaise)
			Raise(propertyName);
	}

	/// <summary>
	/// Returns true when the board allows editing the scope. Otherwise it posts the message and
	/// re-raises each named property, so a two-way bound control that still shows the rejected
	/// input re-reads the stored value; blank names are skipped.
	/// </summary>
	private bool TryBeginProtectedEdit(BoardProtectedSettingScope scope, string message, params string[] propertyNamesToReset)
	{
		if (Board.CanEditProtectedSettingScope(scope))
			return true;

		SecurityActionMessage = message;
		foreach (var propertyName in propertyNamesToReset)
		{
			if (!string.IsNullOrWhiteSpace(propertyName))
				Raise(propertyName);
		}
		return false;
	}

	/// <summary>
	/// Writes only when a message is present, which avoids a redundant change notification for an
	/// already empty message.
	/// </summary>
	private void ClearSecurityMessage()
	{
		if (!string.IsNullOrEmpty(SecurityActionMessage))
			SecurityActionMessage = string.Empty;
	}

	/// <summary>
	/// Lists the set flags in a fixed order joined by a middle dot, so
	/// HeadingWarning|SecuritySettings gives "heading warning · security settings". "none" covers a
	/// value whose only bits lie outside these three.
	/// </summary>
	private static string BuildScopeLabel(BoardProtectedSettingScope scopes)
	{
		var parts = new System.Collections.Generic.List<string>(3);
		if ((scopes & BoardProtectedSettingScope.HeadingWarning) != 0)
			parts.Add("heading warning");
		if ((scopes & BoardProtectedSettingScope.Watermark) != 0)
			parts.Add("watermark");
		if ((scopes & BoardProtectedSettingScope.SecuritySettings) != 0)
			parts.Add("security settings");
		return parts.Count == 0 ? "none" : string.Join(" · ", parts);
	}

	/// <summary>
	/// Prefers the active window, so dialogs open over the window the user is working in. It falls
	/// back to MainWindow and yields null when there is no Application.
	/// </summary>
	private static Window? GetDialogOwner()
	{
		return Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
		       ?? Application.Current?.MainWindow;
	}

	/// <summary>
	/// Unpacks an AARRGGBB value into bytes. Freezing makes the WPF brush immutable, which lets it
	/// be shared and read from other threads.
	/// </summary>
	private static Brush CreateBrush(uint argb)
	{
		var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
			(byte)((argb >> 24) & 0xFF),
			(byte)((argb >> 16) & 0xFF),
			(byte)((argb >> 8) & 0xFF),
			(byte)(argb & 0xFF)));
		if (brush.CanFreeze)
			brush.Freeze();
		return brush;
	}

	/// <summary>
	/// Same unpacking as CreateBrush: 0x80FF0000 gives A=0x80, R=0xFF, G=0 and B=0.
	/// </summary>
	private static System.Windows.Media.Color ToColor(uint argb)
	{
		return System.Windows.Media.Color.FromArgb(
			(byte)((argb >> 24) & 0xFF),
			(byte)((argb >> 16) & 0xFF),
			(byte)((argb >> 8) & 0xFF),
			(byte)(argb & 0xFF));
	}

	/// <summary>
	/// Inverse of ToColor: alpha goes in the high byte, so A=0x80, R=0xFF, G=0, B=0 packs back to
	/// 0x80FF0000.
	/// </summary>
	private static uint ToArgb(System.Windows.Media.Color color)
	{
		return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
	}

	/// <summary>
	/// The accepted text formats are ColorUtil's. Null is parsed as empty, and argb stays 0 on
	/// failure; callers return on false, so that 0 is never applied.
	/// </summary>
	private static bool TryParseArgbHex(string? value, out uint argb)
	{
		argb = 0;
		if (!ColorUtil.TryParseHex(value ?? string.Empty, out var color))
			return false;

		argb = ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
		return true;
	}
}
