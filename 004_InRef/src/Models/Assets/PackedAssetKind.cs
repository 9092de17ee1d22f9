/*
 * Packed asset kinds are written to JSON by member name, not by number.
 */
using System.Text.Json.Serialization;

namespace InRef.Models.Assets;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PackedAssetKind
{
    Unknown,
    Image,
    Video,
    Poster,
    Preview,
    Model,
    Font,
    Audio,
    ModelTexture,
    Document
}
