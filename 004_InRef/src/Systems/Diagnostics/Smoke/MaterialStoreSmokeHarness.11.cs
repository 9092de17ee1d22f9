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
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using StudioPhongMaterial = InRef.Services.PhongMaterial;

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
