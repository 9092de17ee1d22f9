using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using InRef.Controls;
using InRef.Mechatronics.Taguchi.Studio.Dialogs;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using InRef.Services.Lighting;
using InRef.Services.ModelAnalysis;
using HelixToolkit.SharpDX;
using HelixToolkit.Wpf.SharpDX;
using HelixEffect = HelixToolkit.Wpf.SharpDX.Effect;
using HelixMaterial = HelixToolkit.Wpf.SharpDX.Material;
using HelixTextureCoordinateArray = HelixToolkit.Wpf.SharpDX.TextureCoordinateArray;
using HelixToolkitPhongMaterial = HelixToolkit.Wpf.SharpDX.PhongMaterial;
using HelixToolkitPbrMaterial = HelixToolkit.Wpf.SharpDX.PBRMaterial;
using StudioPhongMaterial = InRef.Services.PhongMaterial;
using StudioPbrMaterial = HelixToolkit.Wpf.SharpDX.PBRMaterial;
using PointColour = HelixToolkit.SharpDX.Color;

namespace InRef.Systems.Diagnostics.Smoke;

internal static partial class MaterialStoreSmokeHarness
{
    /// <summary>
    /// Evidence captured for one generated studio thumbnail: its file path, whether that file
    /// exists, and its pixel width and height. Error carries the failure text when the thumbnail
    /// could not be checked, so a missing or unreadable file is reported instead of stopping the
    /// smoke run.
    /// </summary>
    private sealed record StudioThumbnailEvidence(
        string Path,
        bool Exists,
        int Width,
        int Height,
        string Error);
}
