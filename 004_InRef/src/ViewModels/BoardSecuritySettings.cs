using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using InRef.Foundation;
using InRef.Models;
using InRef.Services.Crypto;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace InRef.ViewModels
{
    public sealed class BoardSecuritySettings : ObservableObject
    {
        private bool _headingEnabled;
        private string _headingText = string.Empty;
        /// <summary>
        /// Colour fields start at the same defaults that ResetToDefaults assigns, so the
        /// constructor's reset reports no change for them.
        /// </summary>
        private uint _headingBackgroundArgb = DefaultHeadingBackgroundArgb;
        private uint _headingForegroundArgb = DefaultHeadingForegroundArgb;
        private uint _headingBorderArgb = DefaultHeadingBorderArgb;
        /// <summary>
        /// Brush caches: null means the cached brush is stale or not yet built, and the matching
        /// Brush getter rebuilds it on its next read.
        /// </summary>
        private Brush _headingBackgroundBrush;
        private Brush _headingForegroundBrush;
        private Brush _headingBorderBrush;
        private Brush _watermarkBackgroundBrush;
        private Brush _watermarkForegroundBrush;
        private Brush _watermarkBorderBrush;
        private bool _watermarkEnabled;
        private BoardWatermarkMode _watermarkMode;
        private string _watermarkText = string.Empty;
        /// <summary>
        /// These initial values match ResetToDefaults; the enum fields start at their zero value
        /// and only get their real defaults in that reset.
        /// </summary>
        private double _watermarkOpacity = 0.18;
        private double _watermarkScale = 1.0;
        private double _watermarkPadding = 16.0;
        private BoardWatermarkAnchor _watermarkAnchor;
        private uint _watermarkBackgroundArgb = DefaultWatermarkBackgroundArgb;
        private uint _watermarkForegroundArgb = DefaultWatermarkForegroundArgb;
        private uint _watermarkBorderArgb = DefaultWatermarkBorderArgb;
        private string _watermarkPackedAssetId;
        private string _watermarkOriginalFileName;
        private string _watermarkRuntimeSourcePath;
        private ImageSource _watermarkLogoImageSource;
        private string _watermarkLogoLoadError = string.Empty;
        private bool _adminProtectionEnabled;
        private BoardAdminPasswordVerifierDocument _adminPasswordVerifier;

        /// <summary>
        /// Colours are packed as 0xAARRGGBB, alpha in the top byte, which is how CreateBrush splits
        /// them.
        /// </summary>
        private const uint DefaultHeadingBackgroundArgb = 0xE62A2A2Au;
        private const uint DefaultHeadingForegroundArgb = 0xFFFFFFFFu;
        private const uint DefaultHeadingBorderArgb = 0x66FFFFFFu;
        private const uint DefaultWatermarkBackgroundArgb = 0x40111111u;
        private const uint DefaultWatermarkForegroundArgb = 0xE6FFFFFFu;
        private const uint DefaultWatermarkBorderArgb = 0x40FFFFFFu;

        public BoardSecuritySettings()
        {
            // Subscribed before the reset so that every later change to the collection, including
            // any Clear, is relayed as a ProtectedScopes property change.
            ProtectedScopes.CollectionChanged += OnProtectedScopesChanged;
            ResetToDefaults();
        }

        /// <summary>
        /// Getter-only, so the instance is never replaced and the handler attached in the
        /// constructor stays valid for the object's life.
        /// </summary>
        public ObservableCollection<string> ProtectedScopes { get; } = new ObservableCollection<string>();

        public bool HeadingEnabled
        {
            get => _headingEnabled;
            set
            {
                // Derived heading properties are re-announced only when SetField reports a real
                // change.
                if (SetField(ref _headingEnabled, value))
                    RaiseHeadingOverlayProperties();
            }
        }

        public string HeadingText
        {
            get => _headingText;
            set
            {
                // Null is stored as empty, so HeadingText is never null once set.
                if (SetField(ref _headingText, value ?? string.Empty))
                    RaiseHeadingOverlayProperties();
            }
        }

        public uint HeadingBackgroundArgb
        {
            get => _headingBackgroundArgb;
            set
            {
                if (SetField(ref _headingBackgroundArgb, value))
                {
                    // Dropping the cached brush and raising the brush property makes bindings
                    // re-read the getter, which builds a brush for the new colour.
                    _headingBackgroundBrush = null;
                    Raise(nameof(HeadingBackgroundBrush));
                }
            }
        }

        public uint HeadingForegroundArgb
        {
            get => _headingForegroundArgb;
            set
            {
                if (SetField(ref _headingForegroundArgb, value))
                {
                    _headingForegroundBrush = null;
                    Raise(nameof(HeadingForegroundBrush));
                }
            }
        }

        public uint HeadingBorderArgb
        {
            get => _headingBorderArgb;
            set
            {
                if (SetField(ref _headingBorderArgb, value))
                {
                    _headingBorderBrush = null;
                    Raise(nameof(HeadingBorderBrush));
                }
            }
        }

        /// <summary>
        /// Whitespace-only text counts as no text, so a heading of "   " keeps the overlay hidden
        /// even when enabled.
        /// </summary>
        public bool HasHeadingText => !string.IsNullOrWhiteSpace(HeadingText);

        public bool IsHeadingOverlayVisible => HeadingEnabled && HasHeadingText;

        public string HeadingDisplayText => HeadingText?.Trim() ?? string.Empty;

        /// <summary>
        /// Lazily built and cached until HeadingBackgroundArgb changes; the same pattern holds for
        /// the other five brushes.
        /// </summary>
        public Brush HeadingBackgroundBrush => _headingBackgroundBrush ?? (_headingBackgroundBrush = CreateBrush(HeadingBackgroundArgb));

        public Brush HeadingForegroundBrush => _headingForegroundBrush ?? (_headingForegroundBrush = CreateBrush(HeadingForegroundArgb));

        public Brush HeadingBorderBrush => _headingBorderBrush ?? (_headingBorderBrush = CreateBrush(HeadingBorderArgb));

        public bool HasWatermarkText => !string.IsNullOrWhiteSpace(WatermarkText);

        /// <summary>
        /// TextAndLogo counts for both text and logo, so it sets this flag and WatermarkShowsLogo
        /// together.
        /// </summary>
        public bool WatermarkShowsText => WatermarkMode == BoardWatermarkMode.Text || WatermarkMode == BoardWatermarkMode.TextAndLogo;

        public bool WatermarkShowsLogo => WatermarkMode == BoardWatermarkMode.Logo || WatermarkMode == BoardWatermarkMode.TextAndLogo;

        public bool HasWatermarkLogo => WatermarkLogoImageSource != null;

        /// <summary>
        /// Example: enabled, mode Logo, text "Draft", no image loaded: text is hidden by the mode,
        /// logo is hidden for lack of a source, so the whole overlay is hidden.
        /// </summary>
        public bool IsWatermarkTextVisible => WatermarkEnabled && WatermarkShowsText && HasWatermarkText;

        public bool IsWatermarkLogoVisible => WatermarkEnabled && WatermarkShowsLogo && HasWatermarkLogo;

        public bool IsWatermarkOverlayVisible => WatermarkEnabled && (IsWatermarkTextVisible || IsWatermarkLogoVisible);

        public string WatermarkDisplayText => WatermarkText?.Trim() ?? string.Empty;

        /// <summary>
        /// The two left anchors map to Left; every other anchor value, including any undefined one,
        /// maps to Right.
        /// </summary>
        public HorizontalAlignment WatermarkHorizontalAlignment
        {
            get
            {
                return WatermarkAnchor == BoardWatermarkAnchor.BottomLeft || WatermarkAnchor == BoardWatermarkAnchor.TopLeft
                    ? HorizontalAlignment.Left
                    : HorizontalAlignment.Right;
            }
        }

        public VerticalAlignment WatermarkVerticalAlignment
        {
            get
            {
                // The two top anchors map to Top; everything else maps to Bottom.
                return WatermarkAnchor == BoardWatermarkAnchor.TopLeft || WatermarkAnchor == BoardWatermarkAnchor.TopRight
                    ? VerticalAlignment.Top
                    : VerticalAlignment.Bottom;
            }
        }

        /// <summary>
        /// Uniform margin from the padding, so a padding of 16 gives 16 on every side.
        /// </summary>
        public Thickness WatermarkMargin => new Thickness(WatermarkPadding);

        /// <summary>
        /// Always Horizontal, yet it is still re-announced with the other overlay properties.
        /// </summary>
        public Orientation WatermarkLayoutOrientation => Orientation.Horizontal;

        public uint WatermarkBackgroundArgb
        {
            get => _watermarkBackgroundArgb;
            set
            {
                if (SetField(ref _watermarkBackgroundArgb, value))
                {
                    _watermarkBackgroundBrush = null;
                    Raise(nameof(WatermarkBackgroundBrush));
                }
            }
        }

        public uint WatermarkForegroundArgb
        {
            get => _watermarkForegroundArgb;
            set
            {
                if (SetField(ref _watermarkForegroundArgb, value))
                {
                    _watermarkForegroundBrush = null;
                    Raise(nameof(WatermarkForegroundBrush));
                }
            }
        }

        public uint WatermarkBorderArgb
        {
            get => _watermarkBorderArgb;
            set
            {
                if (SetField(ref _watermarkBorderArgb, value))
                {
                    _watermarkBorderBrush = null;
                    Raise(nameof(WatermarkBorderBrush));
                }
            }
        }

        public Brush WatermarkBackgroundBrush => _watermarkBackgroundBrush ?? (_watermarkBackgroundBrush = CreateBrush(WatermarkBackgroundArgb));

        public Brush WatermarkForegroundBrush => _watermarkForegroundBrush ?? (_watermarkForegroundBrush = CreateBrush(WatermarkForegroundArgb));

        public Brush WatermarkBorderBrush => _watermarkBorderBrush ?? (_watermarkBorderBrush = CreateBrush(WatermarkBorderArgb));

        public bool WatermarkEnabled
        {
            get => _watermarkEnabled;
            set
            {
                if (SetField(ref _watermarkEnabled, value))
                    RaiseWatermarkOverlayProperties();
            }
        }

        public BoardWatermarkMode WatermarkMode
        {
            get => _watermarkMode;
            set
            {
                if (SetField(ref _watermarkMode, value))
                    RaiseWatermarkOverlayProperties();
            }
        }

        public string WatermarkText
        {
            get => _watermarkText;
            set
            {
                if (SetField(ref _watermarkText, value ?? string.Empty))
                    RaiseWatermarkOverlayProperties();
            }
        }

        public double WatermarkOpacity
        {
            get => _watermarkOpacity;
            set
            {
                // Clamped before SetField, so the stored value stays in 0..1; setting 1.5 stores
                // 1.0 and reports no change if 1.0 was already stored.
                if (SetField(ref _watermarkOpacity, Math.Clamp(value, 0.0, 1.0)))
                    RaiseWatermarkOverlayProperties();
            }
        }

        public double WatermarkScale
        {
            get => _watermarkScale;
            set
            {
                // Kept in 0.1..16, so a scale of 0 is stored as 0.1.
                if (SetField(ref _watermarkScale, Math.Clamp(value, 0.1, 16.0)))
                    RaiseWatermarkOverlayProperties();
            }
        }

        public double WatermarkPadding
        {
            get => _watermarkPadding;
            set
            {
                // Kept in 0..1024; WatermarkMargin is raised here because it is built from this
                // value.
                if (SetField(ref _watermarkPadding, Math.Clamp(value, 0.0, 1024.0)))
                {
                    Raise(nameof(WatermarkMargin));
                    RaiseWatermarkOverlayProperties();
                }
            }
        }

        public BoardWatermarkAnchor WatermarkAnchor
        {
            get => _watermarkAnchor;
            set
            {
                // The alignments depend only on the anchor, so they are re-announced whenever it
                // changes.
                if (SetField(ref _watermarkAnchor, value))
                {
                    Raise(nameof(WatermarkHorizontalAlignment));
                    Raise(nameof(WatermarkVerticalAlignment));
                    RaiseWatermarkOverlayProperties();
                }
            }
        }

        public string WatermarkPackedAssetId
        {
            get => _watermarkPackedAssetId;
            // Blank input is stored as null, anything else is trimmed; no overlay notifications
            // follow because no visibility rule reads this value.
            set => SetField(ref _watermarkPackedAssetId, string.IsNullOrWhiteSpace(value) ? null : value.Trim());
        }

        public string WatermarkOriginalFileName
        {
            get => _watermarkOriginalFileName;
            set => SetField(ref _watermarkOriginalFileName, string.IsNullOrWhiteSpace(value) ? null : value.Trim());
        }

        /// <summary>
        /// No setter; only the runtime-asset methods change it, passing the property name to
        /// SetField explicitly.
        /// </summary>
        public string WatermarkRuntimeSourcePath => _watermarkRuntimeSourcePath;

        /// <summary>
        /// Assigned through the backing field and announced by hand in the runtime-asset methods.
        /// </summary>
        public ImageSource WatermarkLogoImageSource => _watermarkLogoImageSource;

        public string WatermarkLogoLoadError
        {
            get => _watermarkLogoLoadError;
            // Empty string means no error; null is normalized to empty so
            // HasWatermarkLogoLoadError stays consistent.
            private set
            {
                if (SetField(ref _watermarkLogoLoadError, value ?? string.Empty))
                    Raise(nameof(HasWatermarkLogoLoadError));
            }
        }

        public bool HasWatermarkLogoLoadError => !string.IsNullOrWhiteSpace(WatermarkLogoLoadError);

        public bool AdminProtectionEnabled
        {
            get => _adminProtectionEnabled;
            set => SetField(ref _adminProtectionEnabled, value);
        }

        public BoardAdminPasswordVerifierDocument AdminPasswordVerifier
        {
            get => _adminPasswordVerifier;
            set
            {
                // Compared by reference, so assigning a new object with identical content still
                // notifies, while reassigning the same instance does nothing.
                if (!ReferenceEquals(_adminPasswordVerifier, value))
                {
                    _adminPasswordVerifier = value;
                    Raise(nameof(AdminPasswordVerifier));
                    Raise(nameof(HasAdminPasswordVerifier));
                }
            }
        }

        /// <summary>
        /// Whether a verifier counts is decided by BoardAdminPasswordService, not here.
        /// </summary>
        public bool HasAdminPasswordVerifier => BoardAdminPasswordService.HasPasswordVerifier(AdminPasswordVerifier);

        /// <summary>
        /// Goes through the public setters, so each value that actually changes raises its
        /// notifications; the runtime logo is cleared along with its persisted identity.
        /// </summary>
        public void ResetToDefaults()
        {
            HeadingEnabled = false;
            HeadingText = string.Empty;
            HeadingBackgroundArgb = DefaultHeadingBackgroundArgb;
            HeadingForegroundArgb = DefaultHeadingForegroundArgb;
            HeadingBorderArgb = DefaultHeadingBorderArgb;

            WatermarkEnabled = false;
            WatermarkMode = BoardWatermarkMode.Text;
            WatermarkText = string.Empty;
            WatermarkOpacity = 0.18;
            WatermarkScale = 1.0;
            WatermarkPadding = 16.0;
            WatermarkAnchor = BoardWatermarkAnchor.BottomRight;
            WatermarkBackgroundArgb = DefaultWatermarkBackgroundArgb;
            WatermarkForegroundArgb = DefaultWatermarkForegroundArgb;
            WatermarkBorderArgb = DefaultWatermarkBorderArgb;
            WatermarkPackedAssetId = null;
            WatermarkOriginalFileName = null;
            ClearWatermarkRuntimeAsset();

            AdminProtectionEnabled = false;
            AdminPasswordVerifier = null;
            ProtectedScopes.Clear();
        }

        /// <summary>
        /// A null document resets everything to defaults instead of leaving the earlier state.
        /// </summary>
        public void LoadFromDocument(BoardSecuritySettingsDocument document)
        {
            if (document == null)
            {
                ResetToDefaults();
                return;
            }

            HeadingEnabled = document.HeadingEnabled;
            HeadingText = document.HeadingText ?? string.Empty;
            // Colours missing from the document fall back to the defaults instead of zero.
            HeadingBackgroundArgb = document.HeadingBackgroundArgb ?? DefaultHeadingBackgroundArgb;
            HeadingForegroundArgb = document.HeadingForegroundArgb ?? DefaultHeadingForegroundArgb;
            HeadingBorderArgb = document.HeadingBorderArgb ?? DefaultHeadingBorderArgb;

            WatermarkEnabled = document.WatermarkEnabled;
            // Numbers that are not defined members of the enum fall back to Text, so a corrupt or
            // newer file still loads.
            WatermarkMode = Enum.IsDefined(typeof(BoardWatermarkMode), document.WatermarkMode) ? (BoardWatermarkMode)document.WatermarkMode : BoardWatermarkMode.Text;
            WatermarkText = document.WatermarkText ?? string.Empty;
            // These three pass through the clamping setters, so out-of-range values from a file
            // are pulled into range.
            WatermarkOpacity = document.WatermarkOpacity;
            WatermarkScale = document.WatermarkScale;
            WatermarkPadding = document.WatermarkPadding;
            WatermarkAnchor = Enum.IsDefined(typeof(BoardWatermarkAnchor), document.WatermarkAnchor) ? (BoardWatermarkAnchor)document.WatermarkAnchor : BoardWatermarkAnchor.BottomRight;
            WatermarkBackgroundArgb = document.WatermarkBackgroundArgb ?? DefaultWatermarkBackgroundArgb;
            WatermarkForegroundArgb = document.WatermarkForegroundArgb ?? DefaultWatermarkForegroundArgb;
            WatermarkBorderArgb = document.WatermarkBorderArgb ?? DefaultWatermarkBorderArgb;
            WatermarkPackedAssetId = document.WatermarkPackedAssetId;
            WatermarkOriginalFileName = document.WatermarkOriginalFileName;
            // Drops any loaded bitmap and path but keeps the id and file name just read; the logo
            // shows only after ConfigureWatermarkRuntimeAsset loads an image again.
            ClearWatermarkRuntimeAsset(clearIdentity: false);

            AdminProtectionEnabled = document.AdminProtectionEnabled;
            // A new verifier object is built, so later changes to the document's verifier object
            // do not reach this one.
            AdminPasswordVerifier = document.AdminPasswordVerifier == null
                ? null
                : new BoardAdminPasswordVerifierDocument
                {
                    Algorithm = document.AdminPasswordVerifier.Algorithm,
                    Iterations = document.AdminPasswordVerifier.Iterations,
                    SaltBase64 = document.AdminPasswordVerifier.SaltBase64,
                    HashBase64 = document.AdminPasswordVerifier.HashBase64
                };

            // Scopes are cleaned: blanks dropped, entries trimmed, case-insensitive duplicates
            // removed keeping the first. For example [" Watermark", "watermark", "",
            // "HeadingWarning"] becomes ["Watermark", "HeadingWarning"]. Each Add also raises a
            // ProtectedScopes notification.
            ProtectedScopes.Clear();
            foreach (var scope in (document.ProtectedScopes ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                ProtectedScopes.Add(scope);
            }
        }

        /// <summary>
        /// Mirrors LoadFromDocument: blank texts become null, enums are stored as bytes, the
        /// verifier is copied into a new object and scopes get the same cleaning; the runtime path
        /// and bitmap are not saved.
        /// </summary>
        public BoardSecuritySettingsDocument ToDocument()
        {
            return new BoardSecuritySettingsDocument
            {
                HeadingEnabled = HeadingEnabled,
                HeadingText = string.IsNullOrWhiteSpace(HeadingText) ? null : HeadingText,
                HeadingBackgroundArgb = HeadingBackgroundArgb,
                HeadingForegroundArgb = HeadingForegroundArgb,
                HeadingBorderArgb = HeadingBorderArgb,
                WatermarkEnabled = WatermarkEnabled,
                WatermarkMode = (byte)WatermarkMode,
                WatermarkText = string.IsNullOrWhiteSpace(WatermarkText) ? null : WatermarkText,
                WatermarkOpacity = WatermarkOpacity,
                WatermarkScale = WatermarkScale,
                WatermarkPadding = WatermarkPadding,
                WatermarkAnchor = (byte)WatermarkAnchor,
                WatermarkBackgroundArgb = WatermarkBackgroundArgb,
                WatermarkForegroundArgb = WatermarkForegroundArgb,
                WatermarkBorderArgb = WatermarkBorderArgb,
                WatermarkPackedAssetId = WatermarkPackedAssetId,
                WatermarkOriginalFileName = WatermarkOriginalFileName,
                AdminProtectionEnabled = AdminProtectionEnabled,
                AdminPasswordVerifier = AdminPasswordVerifier == null
                    ? null
                    : new BoardAdminPasswordVerifierDocument
                    {
                        Algorithm = AdminPasswordVerifier.Algorithm,
                        Iterations = AdminPasswordVerifier.Iterations,
                        SaltBase64 = AdminPasswordVerifier.SaltBase64,
                        HashBase64 = AdminPasswordVerifier.HashBase64
                    },
                ProtectedScopes = ProtectedScopes
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };
        }

        /// <summary>
        /// On failure only the error is set, and any previously loaded path and image stay in
        /// place. On success the file name is reduced to its last part, so "C:\logos\brand.png"
        /// becomes "brand.png", and a blank name keeps the old one. An explicit packedAssetId wins;
        /// otherwise an existing id is kept, or a new GUID in 32-hex-digit "N" form is generated.
        /// </summary>
        public bool ConfigureWatermarkRuntimeAsset(string sourcePath, string originalFileName = null, string packedAssetId = null)
        {
            if (!TryCreateImageSource(sourcePath, out var normalizedPath, out var imageSource, out var error))
            {
                WatermarkLogoLoadError = error;
                return false;
            }

            // The stored path is the normalized full path from TryCreateImageSource, not the raw
            // argument.
            SetField(ref _watermarkRuntimeSourcePath, normalizedPath, nameof(WatermarkRuntimeSourcePath));
            _watermarkLogoImageSource = imageSource;
            Raise(nameof(WatermarkLogoImageSource));
            WatermarkLogoLoadError = string.Empty;

            WatermarkOriginalFileName = string.IsNullOrWhiteSpace(originalFileName)
                ? WatermarkOriginalFileName
                : Path.GetFileName(originalFileName);
            if (!string.IsNullOrWhiteSpace(packedAssetId))
                WatermarkPackedAssetId = packedAssetId;
            else if (string.IsNullOrWhiteSpace(WatermarkPackedAssetId) && !string.IsNullOrWhiteSpace(sourcePath))
                WatermarkPackedAssetId = Guid.NewGuid().ToString("N");

            RaiseWatermarkOverlayProperties();
            return true;
        }

        /// <summary>
        /// Re-reads the stored path, for example after the file changed on disk. Unlike Configure,
        /// a failure clears the image, so the logo disappears, while the path is kept for a later
        /// retry. With no stored path it fails with the choose-an-image error.
        /// </summary>
        public bool ReloadWatermarkRuntimeAsset()
        {
            if (!TryCreateImageSource(WatermarkRuntimeSourcePath, out var normalizedPath, out var imageSource, out var error))
            {
                _watermarkLogoImageSource = null;
                Raise(nameof(WatermarkLogoImageSource));
                WatermarkLogoLoadError = error;
                RaiseWatermarkOverlayProperties();
                return false;
            }

            SetField(ref _watermarkRuntimeSourcePath, normalizedPath, nameof(WatermarkRuntimeSourcePath));
            _watermarkLogoImageSource = imageSource;
            Raise(nameof(WatermarkLogoImageSource));
            WatermarkLogoLoadError = string.Empty;
            RaiseWatermarkOverlayProperties();
            return true;
        }

        /// <summary>
        /// With clearIdentity false the persisted id and file name survive; LoadFromDocument relies
        /// on this to keep what it just read.
        /// </summary>
        public void ClearWatermarkRuntimeAsset(bool clearIdentity = true)
        {
            SetField(ref _watermarkRuntimeSourcePath, null, nameof(WatermarkRuntimeSourcePath));
            _watermarkLogoImageSource = null;
            Raise(nameof(WatermarkLogoImageSource));
            WatermarkLogoLoadError = string.Empty;
            if (clearIdentity)
            {
                WatermarkPackedAssetId = null;
                WatermarkOriginalFileName = null;
            }
            RaiseWatermarkOverlayProperties();
        }

        /// <summary>
        /// Re-announces every heading property derived from HeadingEnabled and HeadingText.
        /// </summary>
        private void RaiseHeadingOverlayProperties()
        {
            Raise(nameof(HasHeadingText));
            Raise(nameof(IsHeadingOverlayVisible));
            Raise(nameof(HeadingDisplayText));
        }

        /// <summary>
        /// Re-announces every derived watermark property, so a setter does not need to know which
        /// ones its change affects.
        /// </summary>
        private void RaiseWatermarkOverlayProperties()
        {
            Raise(nameof(HasWatermarkText));
            Raise(nameof(WatermarkShowsText));
            Raise(nameof(WatermarkShowsLogo));
            Raise(nameof(HasWatermarkLogo));
            Raise(nameof(IsWatermarkTextVisible));
            Raise(nameof(IsWatermarkLogoVisible));
            Raise(nameof(IsWatermarkOverlayVisible));
            Raise(nameof(WatermarkDisplayText));
            Raise(nameof(WatermarkHorizontalAlignment));
            Raise(nameof(WatermarkVerticalAlignment));
            Raise(nameof(WatermarkMargin));
            Raise(nameof(WatermarkLayoutOrientation));
        }

        /// <summary>
        /// Example: 0x80FF0000 gives a = 128, r = 255, g = 0, b = 0, a half-transparent red.
        /// Freezing makes the brush immutable, so it can be cached and shared.
        /// </summary>
        private static Brush CreateBrush(uint argb)
        {
            var a = (byte)((argb >> 24) & 0xFF);
            var r = (byte)((argb >> 16) & 0xFF);
            var g = (byte)((argb >> 8) & 0xFF);
            var b = (byte)(argb & 0xFF);
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }
        /// <summary>
        /// Every path assigns all out values. Any exception, from GetFullPath, the Uri constructor
        /// or the decoder, becomes one generic message with null path and image.
        /// </summary>
        private static bool TryCreateImageSource(string sourcePath, out string normalizedPath, out ImageSource imageSource, out string error)
        {
            normalizedPath = null;
            imageSource = null;
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                error = "Choose a watermark image first.";
                return false;
            }

            try
            {
                normalizedPath = Path.GetFullPath(sourcePath.Trim());
                if (!File.Exists(normalizedPath))
                {
                    error = "The watermark image file could not be found.";
                    return false;
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole file during EndInit, so the file is not kept open
                // afterwards. IgnoreImageCache forces a fresh read when the same path is reloaded.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache | BitmapCreateOptions.IgnoreColorProfile;
                bitmap.UriSource = new Uri(normalizedPath, UriKind.Absolute);
                bitmap.EndInit();
                // A zero-sized result is treated as an unreadable image rather than a success.
                if (bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0)
                {
                    error = "The selected file does not contain a readable image.";
                    return false;
                }

                if (bitmap.CanFreeze)
                    bitmap.Freeze();

                imageSource = bitmap;
                error = string.Empty;
                return true;
            }
            catch (Exception)
            {
                normalizedPath = null;
                imageSource = null;
                error = "The selected file is not a supported or readable watermark image.";
                return false;
            }
        }

        /// <summary>
        /// Turns collection changes into a ProtectedScopes property change, so bindings on the
        /// property itself also refresh.
        /// </summary>
        private void OnProtectedScopesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Raise(nameof(ProtectedScopes));
        }
    }

    /// <summary>
    /// Persisted names for protected scopes and a tolerant parser that maps free-form names back to
    /// BoardProtectedSettingScope.
    /// </summary>
    internal static class BoardProtectedSettingScopeNames
    {
        public const string HeadingWarning = "HeadingWarning";
        public const string Watermark = "Watermark";
        public const string SecuritySettings = "SecuritySettings";

        /// <summary>
        /// Only underscores, hyphens and spaces are removed before the case-insensitive match. For
        /// example " heading-warning " becomes "HEADINGWARNING" and maps to HeadingWarning, and
        /// "board_settings" maps to SecuritySettings; blank or unknown input gives None.
        /// </summary>
        public static BoardProtectedSettingScope Parse(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return BoardProtectedSettingScope.None;

            var normalized = value
                .Trim()
                .Replace("_", string.Empty, StringComparison.Ordinal)
                .Replace("-", string.Empty, StringComparison.Ordinal)
                .Replace(" ", string.Empty, StringComparison.Ordinal)
                .ToUpperInvariant();

            return normalized switch
            {
                "HEADING" or "HEADINGWARNING" or "WARNINGHEADING" => BoardProtectedSettingScope.HeadingWarning,
                "WATERMARK" => BoardProtectedSettingScope.Watermark,
                "SECURITY" or "SETTINGS" or "SECURITYSETTINGS" or "BOARDSETTINGS" => BoardProtectedSettingScope.SecuritySettings,
                _ => BoardProtectedSettingScope.None,
            };
        }

        /// <summary>
        /// None and any undefined value give an empty string. Each of the three persisted names
        /// parses back to the same scope, because its upper-case form is in Parse's list.
        /// </summary>
        public static string ToPersistedName(BoardProtectedSettingScope scope)
        {
            return scope switch
            {
                BoardProtectedSettingScope.HeadingWarning => HeadingWarning,
                BoardProtectedSettingScope.Watermark => Watermark,
                BoardProtectedSettingScope.SecuritySettings => SecuritySettings,
                _ => string.Empty
            };
        }
    }
}
