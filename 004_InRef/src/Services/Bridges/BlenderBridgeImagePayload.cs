namespace InRef.Services.Bridges;

/// <summary>
/// One image of a Blender send: its encoded bytes and file extension, and where it stands on the
/// board (centre, size, rotation, opacity and stacking order).
/// </summary>
internal sealed record BlenderBridgeImagePayload(
    string Name,
    string Extension,
    byte[] ImageBytes,
    double CenterX,
    double CenterY,
    double Width,
    double Height,
    double RotationRadians,
    double Opacity,
    int Order);
