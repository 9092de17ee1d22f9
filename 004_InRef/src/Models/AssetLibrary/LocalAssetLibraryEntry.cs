using InRef.Models.Assets;

namespace InRef.Models.AssetLibrary;

/// <summary>
/// Shared origins and content vocabulary for InRef-managed and Windows-installed
/// assets.
/// </summary>
public enum LocalAssetLibraryOrigin
{
    /// <summary>A transient file/folder not registered with InRef.</summary>
    LocalFile,
    /// <summary>A durable InRef-managed library item.</summary>
    ManagedLibrary,
    /// <summary>A font already installed in Windows.</summary>
    WindowsInstalled,
    /// <summary>A first-party InRef content pack.</summary>
    BuiltIn,
    /// <summary>Existing packed asset from an open board package.</summary>
    BoardPackage,
    /// <summary>InRef Store/marketplace entry.</summary>
    Store
}

/// <summary>
/// Members are appended at the end, so existing numeric values keep their meaning;
/// UnreadablePackage sits between Brush and Audio.
/// </summary>
public enum LocalAssetLibraryContentKind
{
    BoardPackage,
    AssetPack,
    Image,
    Video,
    Model,
    Font,
    Brush,
    UnreadablePackage,
    Audio,
    Material
}

/// <summary>
/// ApplyMaterial comes after Unavailable because it was appended, and
/// default(LocalAssetLibraryUseMode) is InsertOnBoard.
/// </summary>
public enum LocalAssetLibraryUseMode
{
    InsertOnBoard,
    ApplyFont,
    ApplyBrush,
    OpenPackage,
    Acquire,
    Unavailable,
    ApplyMaterial
}

/// <summary>
/// None is not the first member, so default(LocalAssetLibraryInsertOperation) is AddMediaFile; set
/// None explicitly when no operation applies.
/// </summary>
public enum LocalAssetLibraryInsertOperation
{
    AddMediaFile,
    ApplyFont,
    ApplyBrush,
    AppendBoardPackage,
    Acquire,
    None,
    ApplyMaterial
}

/// <summary>
/// Where the asset lives.
/// </summary>
public enum LocalAssetLibrarySourceScope
{
    /// <summary>
    /// All is 0, so an unset scope matches both local and vault assets.
    /// </summary>
    All,
    Local,
    Vault
}

/// <summary>
/// Available is 0 and is the state an unset entry reports.
/// </summary>
public enum LocalAssetLibraryAvailability
{
    Available,
    Installed,
    OwnedNotInstalled,
    Purchasable,
    UpdateAvailable,
    Unavailable
}

/// <summary>
/// Music vs sound-effect classification for audio AssetLibrary rows.
/// </summary>
public enum LocalAssetLibraryAudioRole
{
    Unspecified,
    Music,
    SoundEffect
}
