/*
 * 3D model drawing styles; Lit, value zero, is the default.
 */
namespace InRef.Services;

public enum Model3DRenderMode
{
    Lit,
    Clay,
    Wireframe,
    SolidWire
}
