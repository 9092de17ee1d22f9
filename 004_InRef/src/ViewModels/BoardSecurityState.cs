/*
 * Derives board security permissions from a BoardSecuritySettings object and two per-session
 * flags, unlocked and unlock attempted. The board counts as protected whenever verifier data is
 * present; the protected scopes are the parsed scope names plus SecuritySettings, which is always
 * added. An edit check passes when the scope is None, the board is unprotected, the session is
 * unlocked, or the scope is not fully protected. Changes to the relevant settings and to the
 * session flags re-raise every computed property, so bindings re-read them together.
 */
using InRef.Foundation;
using InRef.Services.Crypto;
using System.ComponentModel;

namespace InRef.ViewModels;

public sealed class BoardSecurityState : ObservableObject
{
    private readonly BoardSecuritySettings _settings;

    private bool _isAdminUnlockedForSession;
    private bool _hasSessionUnlockAttempt;

    public BoardSecuritySettings Settings => _settings;

    public BoardSecurityState(BoardSecuritySettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Subscribing lets setting edits re-evaluate protection and drop a stale unlock.
        _settings.PropertyChanged += OnSettingsPropertyChanged;
        RaiseAllComputedProperties();
    }

    public bool IsAdminUnlockedForSession
    {
        get => _isAdminUnlockedForSession;
        private set => SetField(ref _isAdminUnlockedForSession, value);
    }

    public bool HasSessionUnlockAttempt
    {
        get => _hasSessionUnlockAttempt;
        private set => SetField(ref _hasSessionUnlockAttempt, value);
    }

    public bool HasAdminPasswordVerifier =>
        BoardAdminPasswordService.HasPasswordVerifier(Settings.AdminPasswordVerifier);

    /// <summary>
    /// Protection depends on the verifier data being present, not on it being valid, so unreadable
    /// data still protects the board and HasInvalidAdminPasswordVerifier reports it.
    /// </summary>
    public bool HasAdminPasswordVerifierData => Settings.AdminPasswordVerifier is not null;

    public bool HasInvalidAdminPasswordVerifier =>
        HasAdminPasswordVerifierData && !HasAdminPasswordVerifier;

    public bool IsBoardSecurityProtected => HasAdminPasswordVerifierData;

    public bool IsBoardSecurityUnlocked => !IsBoardSecurityProtected || IsAdminUnlockedForSession;

    public BoardProtectedSettingScope EffectiveProtectedScopes
    {
        get
        {
            if (!IsBoardSecurityProtected)
            {
                return BoardProtectedSettingScope.None;
            }

            // Each configured name is parsed and OR-ed in; SecuritySettings is then always added,
            // and masking with All drops any bits outside the known set.
            var scope = BoardProtectedSettingScope.None;

            foreach (var scopeName in Settings.ProtectedScopes)
            {
                scope |= BoardProtectedSettingScopeNames.Parse(scopeName);
            }

            scope |= BoardProtectedSettingScope.SecuritySettings;
            return scope & BoardProtectedSettingScope.All;
        }
    }

    public bool CanEditBoardSecurity => CanEditScope(BoardProtectedSettingScope.SecuritySettings);

    public bool CanEditSecuritySettings => CanEditBoardSecurity;

    public bool CanEditHeadingWarning => CanEditScope(BoardProtectedSettingScope.HeadingWarning);

    public bool CanEditWatermark => CanEditScope(BoardProtectedSettingScope.Watermark);

    public bool IsHeadingWarningProtected => IsScopeProtected(BoardProtectedSettingScope.HeadingWarning);

    public bool IsWatermarkProtected => IsScopeProtected(BoardProtectedSettingScope.Watermark);

    public bool IsSecuritySettingsProtected => IsScopeProtected(BoardProtectedSettingScope.SecuritySettings);

    /// <summary>
    /// The checks are ordered from cheapest to most specific; None is always editable.
    /// </summary>
    public bool CanEditScope(BoardProtectedSettingScope scope)
    {
        if (scope == BoardProtectedSettingScope.None)
        {
            return true;
        }

        if (!IsBoardSecurityProtected)
        {
            return true;
        }

        if (IsAdminUnlockedForSession)
        {
            return true;
        }

        return !IsScopeProtected(scope);
    }

    public bool IsScopeProtected(BoardProtectedSettingScope scope)
    {
        if (scope == BoardProtectedSettingScope.None)
        {
            return false;
        }

        // A combined scope counts as protected only if every bit is in the effective set;
        // HeadingWarning|Watermark with only Watermark protected returns false.
        return (EffectiveProtectedScopes & scope) == scope;
    }

    internal void UnlockForCurrentSession()
    {
        HasSessionUnlockAttempt = true;

        // An already unlocked session records the attempt but skips re-raising the computed
        // properties.
        if (IsAdminUnlockedForSession)
        {
            return;
        }

        IsAdminUnlockedForSession = true;
        RaiseAllComputedProperties();
    }

    public void RegisterFailedUnlockAttempt()
    {
        HasSessionUnlockAttempt = true;
        Raise(nameof(HasSessionUnlockAttempt));
    }

    public void LockForCurrentSession()
    {
        // Fields are written directly so each changed flag raises once, and the computed
        // properties are refreshed only when something changed.
        var hasChanges = false;

        if (_hasSessionUnlockAttempt)
        {
            _hasSessionUnlockAttempt = false;
            Raise(nameof(HasSessionUnlockAttempt));
            hasChanges = true;
        }

        if (_isAdminUnlockedForSession)
        {
            _isAdminUnlockedForSession = false;
            Raise(nameof(IsAdminUnlockedForSession));
            hasChanges = true;
        }

        if (hasChanges)
        {
            RaiseAllComputedProperties();
        }
    }

    /// <summary>
    /// Clears both flags as LockForCurrentSession does, and refreshes the computed properties in
    /// either case.
    /// </summary>
    public void ResetSessionState()
    {
        var hasChanges = false;

        if (_hasSessionUnlockAttempt)
        {
            _hasSessionUnlockAttempt = false;
            Raise(nameof(HasSessionUnlockAttempt));
            hasChanges = true;
        }

        if (_isAdminUnlockedForSession)
        {
            _isAdminUnlockedForSession = false;
            Raise(nameof(IsAdminUnlockedForSession));
            hasChanges = true;
        }

        if (hasChanges)
        {
            RaiseAllComputedProperties();
        }
        else
        {
            RaiseAllComputedProperties();
        }
    }

    private void OnSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name, meaning every property may have changed, passes through;
        // otherwise only the three security-related names are handled.
        if (!string.IsNullOrEmpty(e.PropertyName) &&
            e.PropertyName is not (
                nameof(BoardSecuritySettings.AdminProtectionEnabled) or
                nameof(BoardSecuritySettings.AdminPasswordVerifier) or
                nameof(BoardSecuritySettings.ProtectedScopes)))
        {
            return;
        }

        // Once protection is removed, the session unlock is dropped too, so a verifier added later
        // needs a fresh unlock.
        if (!IsBoardSecurityProtected && _isAdminUnlockedForSession)
        {
            _isAdminUnlockedForSession = false;
            Raise(nameof(IsAdminUnlockedForSession));
        }

        RaiseAllComputedProperties();
    }

    private void RaiseAllComputedProperties()
    {
        Raise(nameof(HasAdminPasswordVerifier));
        Raise(nameof(HasAdminPasswordVerifierData));
        Raise(nameof(HasInvalidAdminPasswordVerifier));
        Raise(nameof(IsBoardSecurityProtected));
        Raise(nameof(IsBoardSecurityUnlocked));
        Raise(nameof(EffectiveProtectedScopes));
        Raise(nameof(CanEditBoardSecurity));
        Raise(nameof(CanEditSecuritySettings));
        Raise(nameof(CanEditHeadingWarning));
        Raise(nameof(CanEditWatermark));
        Raise(nameof(IsHeadingWarningProtected));
        Raise(nameof(IsWatermarkProtected));
        Raise(nameof(IsSecuritySettingsProtected));
    }
}
