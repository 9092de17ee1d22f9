/*
 * Material preview shapes; RoundedCube, as value zero, is the default.
 */
namespace InRef.Services;

internal enum MaterialPreviewShape
{
    RoundedCube,
    Sphere,
    Plane,
    Cylinder,
    Cone,
    Capsule
}
