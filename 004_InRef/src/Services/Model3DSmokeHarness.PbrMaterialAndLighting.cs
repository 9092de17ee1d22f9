/*
 * Smoke-test helpers that check PBR material slot binding, the live viewport and lighting rig, and
 * the keep-in-frame camera framing, throwing InvalidDataException when a check fails. Validators
 * build real materials and scenes through Model3DPbrMaterialPipeline and compare them against
 * Model3DLightingRig and Model3DFraming. The pixel helpers decode PNGs or bitmaps into Bgra32 byte
 * arrays so they can count saturated, visible or differing pixels. The dispatcher helpers run
 * nested DispatcherFrames on the calling thread so that layout, rendering and queued continuations
 * can run between steps. Because they create a Window and use Dispatcher.CurrentDispatcher,
 * callers must run on an STA thread with a dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using HelixToolkit;
using HelixToolkit.Wpf;
using HelixToolkit.Wpf.SharpDX;
using Media3DVector3 = System.Windows.Media.Media3D.Vector3D;
using GeometryModel3D = System.Windows.Media.Media3D.GeometryModel3D;
using Model3D = System.Windows.Media.Media3D.Model3D;
using MapRect = System.Windows.Int32Rect;
using InRef.Models;

namespace InRef.Services;

public static partial class Model3DSmokeHarness
{
    private static void WaitUntil(Func<bool> condition, TimeSpan timeout, Func<string> describe)
    {
        // Polls the condition and pumps the dispatcher for about 16 ms between checks. The
        // condition is tested before the deadline, so a condition that is already true returns at
        // once even with a zero timeout. The describe callback is called only when building the
        // timeout message.
        var deadline = DateTime.UtcNow + timeout;
        while (!condition())
        {
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException("Timed out waiting for model overlay interaction state: " + describe());
            PumpDispatcherFor(TimeSpan.FromMilliseconds(16));
        }
    }

    private static void PumpDispatcherFor(TimeSpan duration)
    {
        // The do-while runs at least one pump cycle even when the duration is zero. The 4 ms sleep
        // keeps the loop from spinning while it waits.
        var deadline = DateTime.UtcNow + duration;
        do
        {
            PumpDispatcher(1);
            Thread.Sleep(4);
        }
        while (DateTime.UtcNow < deadline);
    }

    /// <summary>
    /// Walks the model graph depth first and yields each GeometryModel3D it finds. A model that is
    /// neither geometry nor a Model3DGroup yields nothing.
    /// </summary>
    private static IEnumerable<GeometryModel3D> EnumerateGeometry(Model3D model)
    {
        if (model is GeometryModel3D geometry) yield return geometry;
        // Only groups have children, so recursion stops at any leaf model.
        if (model is not Model3DGroup group) yield break;
        foreach (var child in group.Children)
            foreach (var nested in EnumerateGeometry(child)) yield return nested;
    }

    /// <summary>
    /// Pre-order, depth-first search of the visual tree. The root itself is never yielded. A
    /// matching child is still searched, so nested matches are returned after their ancestor.
    /// </summary>
    private static IEnumerable<T> FindVisualDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match) yield return match;
            foreach (var nested in FindVisualDescendants<T>(child)) yield return nested;
        }
    }

    private static void WriteMaterialProbeTexture(string path)
    {
        // 64x64 Bgra32 image: 4 bytes per pixel gives a row stride of 256 bytes. An 8x8 white
        // block sits in the top-left corner, and the rest is a checkerboard of 8-pixel cells.
        var pixels = new byte[64 * 64 * 4];
        for (var y = 0; y < 64; y++)
        for (var x = 0; x < 64; x++)
        {
            // Bytes are in B, G, R, A order, so offset points at the blue byte.
            var offset = y * 256 + x * 4;
            var corner = x < 8 && y < 8;
            // Cells alternate by the parity of the cell column plus the cell row. For example,
            // x=8,y=0 gives 1+0=1, which is odd, so that pixel gets B35,G30,R230. x=16,y=0 gives
            // 2, which is even, so it gets B230,G30,R45.
            var checker = (x / 8 + y / 8) % 2 == 0;
            pixels[offset] = corner ? (byte)255 : checker ? (byte)230 : (byte)35;
            pixels[offset + 1] = corner ? (byte)255 : (byte)30;
            pixels[offset + 2] = corner ? (byte)255 : checker ? (byte)45 : (byte)230;
            pixels[offset + 3] = 255;
        }

        var bitmap = BitmapSource.Create(64, 64, 96, 96, PixelFormats.Bgra32, null, pixels, 256);
        // The frozen bitmap cannot change while the encoder reads it.
        bitmap.Freeze();
        // FileMode.Create overwrites any earlier probe texture at the same path.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(stream);
    }

    /// <summary>
    /// Builds one material per texture slot, each with only that path set, and checks that exactly
    /// one map is active and routed to the expected shader input. The same probe texture is reused
    /// for every slot.
    /// </summary>
    private static void ValidatePbrMaterialSlots(string texturePath)
    {
        var albedoOnly = Model3DPbrMaterialPipeline.CreateMaterial(new ModelMaterialSettings
        {
            BaseColorPath = texturePath
        }, false);
        var normalOnly = Model3DPbrMaterialPipeline.CreateMaterial(new ModelMaterialSettings
        {
            NormalPath = texturePath
        }, false);
        // These POM settings are kept in a variable so they can be cloned later. The clone check
        // confirms that Clone carries the parallax fields over.
        var pomSettings = new ModelMaterialSettings
        {
            HeightPath = texturePath,
            ParallaxOcclusionEnabled = true,
            ParallaxDepth = 0.20,
            ParallaxSteps = 56
        };
        var heightOnly = Model3DPbrMaterialPipeline.CreateMaterial(pomSettings, false);
        var pomDisabled = Model3DPbrMaterialPipeline.CreateMaterial(new ModelMaterialSettings
        {
            HeightPath = texturePath,
            ParallaxOcclusionEnabled = false
        }, false);
        var roughnessOnly = Model3DPbrMaterialPipeline.CreateMaterial(new ModelMaterialSettings
        {
            RoughnessPath = texturePath
        }, false);
        var metallicOnly = Model3DPbrMaterialPipeline.CreateMaterial(new ModelMaterialSettings
        {
            MetallicPath = texturePath
        }, false);
        var emissiveOnly = Model3DPbrMaterialPipeline.CreateMaterial(new ModelMaterialSettings
        {
            EmissivePath = texturePath
        }, false);
        var opacityOnly = Model3DPbrMaterialPipeline.CreateMaterial(new ModelMaterialSettings
        {
            OpacityPath = texturePath
        }, false);
        var ambientOnly = Model3DPbrMaterialPipeline.CreateMaterial(new ModelMaterialSettings
        {
            AmbientOcclusionPath = texturePath
        }, false);
        // The height material's DisplacementMapScaleMask must read (0.20, 14, 56, 1). X matches
        // ParallaxDepth and Z matches ParallaxSteps. The POM-disabled material must have W at 0,
        // so W is the flag that separates the two cases.
        var scale = heightOnly.Material.DisplacementMapScaleMask;
        var normalizedPomSettings = pomSettings.Clone();
        // A height map is expected to bind to the normal-map slot with auto-tangent off. It must
        // not bind as a real displacement map or turn on tessellation. With POM disabled, the
        // height map must leave the normal slot empty while still counting as one active map.
        if (albedoOnly.ActiveMapCount != 1 || albedoOnly.Material.AlbedoMap is null ||
            !albedoOnly.Material.RenderAlbedoMap ||
            normalOnly.ActiveMapCount != 1 || normalOnly.Material.NormalMap is null ||
            !normalOnly.Material.RenderNormalMap || normalOnly.Material.EnableAutoTangent ||
            heightOnly.ActiveMapCount != 1 || heightOnly.Material.NormalMap is null ||
            !heightOnly.Material.RenderNormalMap || heightOnly.Material.EnableAutoTangent ||
            heightOnly.Material.DisplacementMap is not null ||
            heightOnly.Material.RenderDisplacementMap || heightOnly.Material.EnableTessellation ||
            Math.Abs(scale.X - 0.20f) > 0.0001f || Math.Abs(scale.Y - 14f) > 0.0001f ||
            Math.Abs(scale.Z - 56f) > 0.0001f || Math.Abs(scale.W - 1f) > 0.0001f ||
            pomDisabled.ActiveMapCount != 1 || pomDisabled.Material.NormalMap is not null ||
            pomDisabled.Material.RenderNormalMap ||
            pomDisabled.Material.RenderDisplacementMap || pomDisabled.Material.EnableTessellation ||
            Math.Abs(pomDisabled.Material.DisplacementMapScaleMask.W) > 0.0001f ||
            roughnessOnly.ActiveMapCount != 1 ||
            roughnessOnly.Material.RoughnessMetallicMap is null ||
            !roughnessOnly.Material.RenderRoughnessMetallicMap ||
            metallicOnly.ActiveMapCount != 1 ||
            metallicOnly.Material.RoughnessMetallicMap is null ||
            !metallicOnly.Material.RenderRoughnessMetallicMap ||
            emissiveOnly.ActiveMapCount != 1 ||
            emissiveOnly.Material.EmissiveMap is null ||
            !emissiveOnly.Material.RenderEmissiveMap ||
            opacityOnly.ActiveMapCount != 1 ||
            opacityOnly.Material.AlbedoMap is null || !opacityOnly.HasTransparency ||
            ambientOnly.ActiveMapCount != 1 ||
            ambientOnly.Material.AmbientOcculsionMap is null ||
            !ambientOnly.Material.RenderAmbientOcclusionMap ||
            !ReferenceEquals(ambientOnly.Material.RoughnessMetallicMap,
                ambientOnly.Material.AmbientOcculsionMap) ||
            !normalizedPomSettings.ParallaxOcclusionEnabled ||
            Math.Abs(normalizedPomSettings.ParallaxDepth - 0.20) > 0.0001 ||
            normalizedPomSettings.ParallaxSteps != 56)
        {
            throw new InvalidDataException(
                "One or more PBR/POM material slots did not bind to the expected shader input.");
        }
    }

    private static int ValidatePbrViewportAndLighting(Model3DGroup model)
    {
        // Disposed at the end of the method. The viewport is borrowed by
        // ValidateLivePbrComposition before then.
        using var scene = Model3DPbrMaterialPipeline.CreateScene(
            model, new ModelMaterialSettings(), 28, -18, 1.0, false);
        // The background must be fully transparent, both as a brush and as a color. Swap-chain and
        // D2D rendering must be off, FXAA off, MSAA at four and OIT off.
        // ValidateLivePbrComposition below checks the visible result of this setup.
        if (scene.Viewport.Background is not SolidColorBrush transparentBackground ||
            transparentBackground.Color.A != 0 ||
            scene.Viewport.BackgroundColor.A != 0 ||
            scene.Viewport.EnableSwapChainRendering ||
            scene.Viewport.EnableD2DRendering ||
            scene.Viewport.FXAALevel != HelixToolkit.SharpDX.FXAALevel.None ||
            scene.Viewport.MSAA != HelixToolkit.SharpDX.MSAALevel.Four ||
            scene.Viewport.OITRenderMode != HelixToolkit.SharpDX.OITRenderType.None)
        {
            throw new InvalidDataException(
                "The live PBR viewport is not configured for transparent WPF composition.");
        }
        // A new scene must start with only the key light lit: fill and rim are black, and ambient
        // uses the single-light color.
        if (scene.AmbientLight.Color != Model3DLightingRig.AmbientColor(false) ||
            scene.KeyLight.Color != Model3DLightingRig.KeyColor ||
            scene.FillLight.Color != Colors.Black ||
            scene.RimLight.Color != Colors.Black)
        {
            throw new InvalidDataException(
                "The single-light viewport state did not match the shared lighting rig.");
        }
        // Enabling three-point lighting must switch ambient to its three-point color and give fill
        // and rim their rig colors.
        scene.SetThreePointLighting(true);
        if (scene.AmbientLight.Color != Model3DLightingRig.AmbientColor(true) ||
            scene.FillLight.Color != Model3DLightingRig.FillColor ||
            scene.RimLight.Color != Model3DLightingRig.RimColor)
        {
            throw new InvalidDataException(
                "The three-point lighting option did not activate fill and rim lights.");
        }
        // The key light's direction after orbiting must match the rig's own formula for the same
        // angle, within 1e-6 per axis.
        scene.SetOrbitLightAngle(90);
        AssertVectorNear(scene.KeyLight.Direction,
            Model3DLightingRig.OrbitKeyDirection(90), "PBR orbit light");
        ValidateLiveModelSelectionOutline(scene);
        ValidateLivePbrComposition(scene.Viewport);

        // The zoom is computed for a 4000x64 frame, a very wide aspect, so the camera ends up at
        // the largest distance the framing allows.
        var currentZoom = Model3DFraming.MaximumZoom(model.Bounds, 31, -22,
            4000, 64);
        scene.SetRotation(31, -22);
        scene.SetZoom(currentZoom);
        var cameraDistance = Model3DFraming.CameraDistance(currentZoom);
        // After SetZoom, the camera's Z position and its near and far planes must equal the values
        // Model3DFraming derives from the zoom. This shows the depth range follows the camera
        // distance.
        if (Math.Abs(scene.Camera.Position.Z - cameraDistance) > 0.0001 ||
            Math.Abs(scene.Camera.NearPlaneDistance -
                Model3DFraming.NearPlaneDistance(cameraDistance)) > 0.0001 ||
            Math.Abs(scene.Camera.FarPlaneDistance -
                Model3DFraming.FarPlaneDistance(cameraDistance)) > 0.0001)
        {
            throw new InvalidDataException(
                "The keep-in-frame camera did not update its depth range with distance.");
        }
        // A second scene at the same extreme zoom, with its field of view narrowed to 1, must
        // still render at least 25 pixels with alpha above 16. Otherwise the model would have been
        // clipped by the near or far plane. The pixel count is returned to the caller.
        using var extremeScene = Model3DPbrMaterialPipeline.CreateScene(
            model, new ModelMaterialSettings(), 31, -22, currentZoom, true);
        extremeScene.Camera.FieldOfView = 1;
        var extremeVisiblePixels = CountVisiblePixels(
            Model3DPbrMaterialPipeline.CaptureTransparentPreview(
                extremeScene, UvCheckerTileWidth, 240));
        if (extremeVisiblePixels < 25)
            throw new InvalidDataException(
                $"The extreme-distance keep-in-frame depth render lost the model " +
                $"(pixels={extremeVisiblePixels}, zoom={currentZoom:F6}, distance={cameraDistance:F3}, " +
                $"near={extremeScene.Camera.NearPlaneDistance:F3}, far={extremeScene.Camera.FarPlaneDistance:F3}).");
        return extremeVisiblePixels;
    }

    /// <summary>
    /// Places the viewport on an opaque colored Grid inside an off-screen window, renders the
    /// board, and checks that the board color shows through at fixed points near the corners. This
    /// proves the viewport clears to transparent.
    /// </summary>
    private static void ValidateLivePbrComposition(Viewport3DX viewport)
    {
        var boardColor = Color.FromRgb(32, 117, 181);
        var board = new Grid
        {
            Width = UvCheckerTileWidth,
            Height = 240,
            Background = new SolidColorBrush(boardColor)
        };
        board.Children.Add(viewport);
        // The window sits far off-screen, is not shown in the taskbar and is not activated, so it
        // does not take focus while it renders.
        var window = new Window
        {
            Width = UvCheckerTileWidth,
            Height = 240,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Left = -20000,
            Top = -20000,
            Content = board
        };
        try
        {
            window.Show();
            // Pumping before and after ResizeAndArrange gives WPF layout and the viewport's render
            // pass time to finish before capture.
            PumpDispatcher(5);
            viewport.ResizeAndArrange(UvCheckerTileWidth, 240);
            PumpDispatcher(3);
            // The board is opaque, so premultiplied Pbgra32 values equal straight color here, and
            // the byte order is B, G, R, A.
            var rendered = new RenderTargetBitmap(
                UvCheckerTileWidth, 240, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(board);
            const int stride = UvCheckerTileWidth * 4;
            var pixels = new byte[stride * 240];
            rendered.CopyPixels(pixels, stride, 0);
            foreach (var sample in new[] { (2, 2), (317, 2), (2, 237), (317, 237) })
            {
                var offset = sample.Item2 * stride + sample.Item1 * 4;
                // Each channel may differ from the board color by at most 3, and alpha must be at
                // least 250, at each sample point.
                if (Math.Abs(pixels[offset] - boardColor.B) > 3 ||
                    Math.Abs(pixels[offset + 1] - boardColor.G) > 3 ||
                    Math.Abs(pixels[offset + 2] - boardColor.R) > 3 ||
                    pixels[offset + 3] < 250)
                    throw new InvalidDataException(
                        "The live PBR viewport clear did not reveal the WPF board background.");
            }
        }
        finally
        {
            // The viewport is detached in finally because a WPF element can have only one parent.
            // This lets the caller keep using the viewport and dispose its scene.
            board.Children.Remove(viewport);
            window.Content = null;
            window.Close();
        }
    }

    private static void ValidateLightingRigAndFraming()
    {
        // Orbiting the key light around the vertical axis must keep its length and Y component. At
        // 0 degrees it must equal KeyDirection. At 90 degrees its X must equal KeyDirection.Z. At
        // 180 degrees its X must equal minus KeyDirection.X.
        var initialDirection = Model3DLightingRig.OrbitKeyDirection(0);
        var orbitDirection = Model3DLightingRig.OrbitKeyDirection(90);
        var returnDirection = Model3DLightingRig.OrbitKeyDirection(180);
        AssertVectorNear(initialDirection, Model3DLightingRig.KeyDirection,
            "zero-degree orbit light");
        if (Math.Abs(initialDirection.Length - orbitDirection.Length) > 0.000001 ||
            Math.Abs(initialDirection.Length - returnDirection.Length) > 0.000001 ||
            Math.Abs(initialDirection.Y - orbitDirection.Y) > 0.000001 ||
            Math.Abs(initialDirection.Y - returnDirection.Y) > 0.000001 ||
            Math.Abs(orbitDirection.X - Model3DLightingRig.KeyDirection.Z) > 0.000001 ||
            Math.Abs(returnDirection.X + Model3DLightingRig.KeyDirection.X) > 0.000001)
        {
            throw new InvalidDataException(
                "The orbiting key light did not preserve its radius and vertical angle.");
        }

        // The test box is 2 by 1.5 by 1, centered on the origin.
        var bounds = new Rect3D(-1, -0.75, -0.5, 2, 1.5, 1);
        // The scenarios cover a neutral view, wide and tall frames, a pitch near straight down,
        // and an extreme 4000x20 aspect.
        foreach (var scenario in new[]
        {
            (yaw: 0.0, pitch: 0.0, width: 640.0, height: 420.0),
            (yaw: 48.0, pitch: -32.0, width: 1200.0, height: 300.0),
            (yaw: -135.0, pitch: 68.0, width: 300.0, height: 900.0),
            (yaw: 179.0, pitch: -89.0, width: 320.0, height: 240.0),
            (yaw: 31.0, pitch: -22.0, width: 4000.0, height: 20.0)
        })
        {
            var zoom = Model3DFraming.MaximumZoom(
                bounds, scenario.yaw, scenario.pitch, scenario.width, scenario.height);
            // The zoom limit must be finite and lie within [0.001, 3] before the geometric fit is
            // checked.
            if (!double.IsFinite(zoom) || zoom < 0.001 ||
                zoom > 3)
                throw new InvalidDataException(
                    "The keep-in-frame zoom gate returned an invalid limit.");
            AssertBoundsFit(bounds, scenario.yaw, scenario.pitch,
                scenario.width, scenario.height, zoom);
        }
    }

    private static void AssertBoundsFit(
        Rect3D bounds, double yawDegrees, double pitchDegrees,
        double width, double height, double zoom)
    {
        // Transform3DGroup applies its children in order, so pitch about X is applied first and
        // then yaw about Y.
        var rotation = new Transform3DGroup();
        rotation.Children.Add(new RotateTransform3D(
            new AxisAngleRotation3D(new Media3DVector3(1, 0, 0), pitchDegrees)));
        rotation.Children.Add(new RotateTransform3D(
            new AxisAngleRotation3D(new Media3DVector3(0, 1, 0), yawDegrees)));
        // A half-angle whose tangent gives the half-size of the view at unit depth.
        const double horizontalHalfExtent = 0.3665191429188092;
        var aspect = width / height;
        // The narrower frame dimension is scaled down by the aspect ratio, and both are scaled by
        // 0.9 to leave a margin. For example, 640x420 gives aspect 1.524, so the half-width factor
        // is tan*0.9 and the half-height factor is tan*0.656*0.9.
        var frameHalfWidth = Math.Tan(horizontalHalfExtent) *
                             Math.Min(1, aspect) * 0.9;
        var frameHalfHeight = Math.Tan(horizontalHalfExtent) *
                              Math.Min(1, 1 / aspect) * 0.9;
        var distance = Model3DFraming.CameraDistance(zoom);
        var near = Model3DFraming.NearPlaneDistance(distance);
        var far = Model3DFraming.FarPlaneDistance(distance);
        // Checks all eight corners of the box.
        foreach (var x in new[] { bounds.X, bounds.X + bounds.SizeX })
        foreach (var y in new[] { bounds.Y, bounds.Y + bounds.SizeY })
        foreach (var z in new[] { bounds.Z, bounds.Z + bounds.SizeZ })
        {
            var transformed = rotation.Transform(new Point3D(x, y, z));
            // The camera sits on +Z at the given distance, so depth is the distance minus the
            // rotated corner's Z.
            var depth = distance - transformed.Z;
            // Each corner must lie strictly between the near and far planes, and inside the frame
            // cone at its depth, with a 1e-4 tolerance.
            if (depth <= near || depth >= far ||
                Math.Abs(transformed.X) > depth * frameHalfWidth + 0.0001 ||
                Math.Abs(transformed.Y) > depth * frameHalfHeight + 0.0001)
                throw new InvalidDataException(
                    "The keep-in-frame zoom limit allowed a rotated model corner outside the viewport.");
        }
    }

    private static void AssertVectorNear(
        Media3DVector3 actual, Media3DVector3 expected, string label)
    {
        // Tolerance is 1e-6 per component. The label appears only in the exception message.
        if (Math.Abs(actual.X - expected.X) > 0.000001 ||
            Math.Abs(actual.Y - expected.Y) > 0.000001 ||
            Math.Abs(actual.Z - expected.Z) > 0.000001)
            throw new InvalidDataException($"The {label} direction was incorrect.");
    }

    private static void SavePng(BitmapSource bitmap, string path)
    {
        // FileMode.Create replaces any existing file at the path.
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(output);
    }

    /// <summary>
    /// Counts pixels whose alpha is at least 32 and whose largest and smallest color channels
    /// differ by at least 45. For example, B230,G30,R45 gives 230-30=200 and is counted, while a
    /// grey 120,120,120 gives 0 and is not.
    /// </summary>
    private static int CountSaturatedOpaquePixels(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var frame = BitmapDecoder.Create(
            input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames.FirstOrDefault() ??
            throw new InvalidDataException("The textured material preview has no frame.");
        // Converting to Bgra32 lets the loop read any source format with fixed 4-byte offsets.
        var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        var stride = converted.PixelWidth * 4;
        var pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);
        var count = 0;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            if (pixels[i + 3] < 32) continue;
            var min = Math.Min(pixels[i], Math.Min(pixels[i + 1], pixels[i + 2]));
            if (Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2])) - min >= 45) count++;
        }
        return count;
    }

    /// <summary>
    /// Counts pixels whose alpha is above 16.
    /// </summary>
    private static int CountVisiblePixels(BitmapSource source)
    {
        var bitmap = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var stride = bitmap.PixelWidth * 4;
        var pixels = new byte[stride * bitmap.PixelHeight];
        bitmap.CopyPixels(pixels, stride, 0);
        var count = 0;
        // Starting at index 3 and stepping by 4 visits only the alpha byte of each Bgra32 pixel.
        for (var i = 3; i < pixels.Length; i += 4)
        {
            if (pixels[i] > 16) count++;
        }
        return count;
    }

    /// <summary>
    /// Counts pixels where the absolute differences over all four channels add up to 8 or more. For
    /// example, a pixel that differs by 3 in blue and 5 in red is counted, while one that differs
    /// by 7 in a single channel is not.
    /// </summary>
    private static int CountDifferentPixels(string firstPath, string secondPath)
    {
        using var firstInput = new FileStream(firstPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var secondInput = new FileStream(secondPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var firstFrame = BitmapDecoder.Create(
            firstInput, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
            .Frames.FirstOrDefault() ??
            throw new InvalidDataException("The first POM comparison image has no frame.");
        var secondFrame = BitmapDecoder.Create(
            secondInput, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
            .Frames.FirstOrDefault() ??
            throw new InvalidDataException("The second POM comparison image has no frame.");
        // The images must have the same size because both arrays share one stride and are compared
        // index by index.
        if (firstFrame.PixelWidth != secondFrame.PixelWidth ||
            firstFrame.PixelHeight != secondFrame.PixelHeight)
            throw new InvalidDataException(
                "The POM comparison images had different dimensions.");
        var firstConverted = new FormatConvertedBitmap(
            firstFrame, PixelFormats.Bgra32, null, 0);
        var secondConverted = new FormatConvertedBitmap(
            secondFrame, PixelFormats.Bgra32, null, 0);
        var stride = firstConverted.PixelWidth * 4;
        var first = new byte[stride * firstConverted.PixelHeight];
        var second = new byte[first.Length];
        firstConverted.CopyPixels(first, stride, 0);
        secondConverted.CopyPixels(second, stride, 0);
        var count = 0;
        for (var i = 0; i < first.Length; i += 4)
        {
            if (Math.Abs(first[i] - second[i]) + Math.Abs(first[i + 1] - second[i + 1]) +
                Math.Abs(first[i + 2] - second[i + 2]) +
                Math.Abs(first[i + 3] - second[i + 3]) >= 8) count++;
        }
        return count;
    }

    /// <summary>
    /// Returns the alpha of the top-left, top-right, bottom-left and bottom-right pixels, in that
    /// order.
    /// </summary>
    private static byte[] ReadCornerAlphas(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var frame = decoder.Frames.FirstOrDefault() ??
            throw new InvalidDataException("The preview has no bitmap frame.");
        var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        var stride = converted.PixelWidth * 4;
        var pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);
        return
        [
            pixels[3],
            pixels[(converted.PixelWidth - 1) * 4 + 3],
            pixels[(converted.PixelHeight - 1) * stride + 3],
            pixels[converted.PixelHeight * stride - 1]
        ];
    }

    /// <summary>
    /// Spins nested dispatcher frames until the task completes. Each frame ends after
    /// Background-priority work has run, which lets UI-thread continuations of the task execute
    /// instead of deadlocking.
    /// </summary>
    private static void WaitWithDispatcher(Task task)
    {
        while (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }
        // GetResult rethrows the task's own exception rather than wrapping it in an
        // AggregateException.
        task.GetAwaiter().GetResult();
    }
    /// <summary>
    /// Each cycle queues an ApplicationIdle callback that ends the frame. Pushing the frame
    /// therefore runs all higher-priority work, such as layout, rendering and input, before
    /// returning.
    /// </summary>
    private static void PumpDispatcher(int cycles)
    {
        for (var cycle = 0; cycle < cycles; cycle++)
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }
    }
}
