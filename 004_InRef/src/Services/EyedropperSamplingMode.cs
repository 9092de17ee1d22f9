namespace InRef.Services;

/// <summary>
/// Controls how the eyedropper reads colour when the user clicks with it.
/// </summary>
public enum EyedropperSamplingMode
{
    /// <summary>
    /// Point is 0 and is the mode used until another is chosen.
    /// </summary>
    Point,
    Average,
    Gradient
}
