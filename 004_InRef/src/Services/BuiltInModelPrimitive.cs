namespace InRef.Services;

/// <summary>
/// Identifies the basic shapes that can be inserted as models.
/// </summary>
public enum BuiltInModelPrimitive
{
    /// <summary>
    /// Shapes offered for model insertion; MaterialPreviewShape uses RoundedCube instead of Cube.
    /// </summary>
    Cube,
    Sphere,
    Plane,
    Cylinder,
    Cone,
    Capsule
}
