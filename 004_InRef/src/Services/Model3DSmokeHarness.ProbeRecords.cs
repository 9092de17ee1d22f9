/*
 * Holds probe results for the smoke harness as private readonly record structs; MaterialUvProbe
 * nests a PrimitiveUvProbe with the probed Model3DGroup.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using InRef.Models;
using InRef.ViewModels;
using InRef.Controls;
using Point = System.Windows.Point;

namespace InRef.Services;

public static partial class Model3DSmokeHarness
{
	/// <summary>
	/// As a record struct, two probes are equal only when all three fields match.
	/// </summary>
	private readonly record struct RotationStabilityProbe(
		int ComparedChannels,
		double RepeatRms,
		int MaximumDelta);
	private readonly record struct ModelLightingProbe(int HardEdgeNormalSplits, int LegacyHardEdgeNormalSplits);

	private readonly record struct PrimitiveUvProbe(
		int PrimitiveCount,
		int TriangleCount,
		int AuthoredUvMeshCount,
		int CheckerTileCount,
		int OverlapCount,
		string ContactSheetPath);

	/// <summary>
	/// Carries the primitive UV counts and the source model group in one value.
	/// </summary>
	private readonly record struct MaterialUvProbe(
		PrimitiveUvProbe Primitives,
		Model3DGroup Source,
		int GeneratedTextureCoordinateMeshes,
		int FallbackTextureCoordinateMeshes,
		int TexturedPixelCount);

	/// <summary>
	/// Stores one triangle's three corners as System.Numerics vectors, not WPF Point values.
	/// </summary>
	private readonly record struct UvTriangle(
		System.Numerics.Vector2 First,
		System.Numerics.Vector2 Second,
		System.Numerics.Vector2 Third);
}
