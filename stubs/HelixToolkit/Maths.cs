// Stand-in for HelixToolkit: a linear RGBA colour with float channels.
namespace HelixToolkit.Maths;

public readonly record struct Color4(float Red, float Green, float Blue, float Alpha);
