/*
 * Enumerations of pack payloads and append outcomes, plus the board bridge. On the bridge a caller
 * can test CanAppendPack, then await AppendPackAsync with an optional placement.
 */
using System.Threading;
using System.Threading.Tasks;
using InRef.Models.Assets;
using InRef.Services.Auth;

namespace InRef.Models.AssetLibrary;

public enum AssetPackPayloadKind
{
    Image,
    Video,
    Model
}

public enum AssetPackNonBoardPayloadKind
{
    Brush,
    Font
}

public enum AssetPackAppendFailureKind
{
    /// <summary>
    /// None is the zero value, so a default failure kind reads as no failure.
    /// </summary>
    None,
    InvalidRequest,
    MissingPayload,
    UnsupportedPayload,
    BoardItemLimit,
    BoardBusy,
    ImportFailed
}

public interface IAssetPackBoardBridge
{
    bool CanAppendPack(AssetPackAppendRequest request);
    Task<AssetPackAppendResult> AppendPackAsync(
        AssetPackAppendRequest request,
        AssetPackPlacementRequest? placement = null,
        CancellationToken cancellationToken = default);
}
