/*
 * Uses reflection on a supplied assembly to build table items and call a non-public static Draw
 * method into a DrawingVisual. It covers three scenarios: an 800-cell unrotated table, and
 * 10000-cell tables rotated 45 degrees, one of them with crosshatch fill styles on every cell. For
 * each scenario it reports the first-draw time, the average and 95th-percentile frame times, and
 * allocation per call. It also counts the glyph runs left by the last frame and the pixels that
 * change once all cell text is replaced by empty strings. Brushes come from a local cache that is
 * handed to Draw as a Func<uint, Brush>.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace InRef.Services;

public static class BoardTableRenderingPerformanceProbe
{
    public static string Run(Assembly targetAssembly, int iterations = 30)
    {
        // Clamps to 5..1000, so the percentile index below stays within the samples array.
        iterations = Math.Clamp(iterations, 5, 1_000);
        Type imageType = Type(targetAssembly, "InRef.ViewModels.ImageItemViewModel");
        // Single throws when no constructor, or more than one, takes eight parameters.
        ConstructorInfo imageConstructor = imageType.GetConstructors().Single(candidate => candidate.GetParameters().Length == 8);
        Type viewportType = Type(targetAssembly, "InRef.ViewModels.ViewportState");
        Type paletteType = Type(targetAssembly, "InRef.Controls.BoardTableThemePalette");
        MethodInfo draw = Type(targetAssembly, "InRef.Controls.BoardTableRenderer").GetMethod(
            "Draw", BindingFlags.Static | BindingFlags.NonPublic) ??
            throw new MissingMethodException("BoardTableRenderer.Draw");

        // Eight ARGB values are passed in constructor order. The u suffix makes the one value
        // small enough for int a uint, matching the other seven.
        object palette = Activator.CreateInstance(
            paletteType,
            0xFF_20_24_2C,
            0xFF_24_29_30,
            0xFF_30_38_46,
            0x88_79_85_94,
            0xD0_A0_AA_B8,
            0xFF_F0_F2_F6,
            0x22_3F_8F_E8u,
            0xFF_77_AE_EF)!;
        // Caches brushes by ARGB value, so each color is built and frozen once and the same
        // instance comes back on later calls.
        var brushes = new Dictionary<uint, Brush>();
        Brush BrushFor(uint argb)
        {
            if (brushes.TryGetValue(argb, out Brush? existing)) return existing;
            // Takes each byte by shifting; for example, 0xFF_70_90_B0 gives A=0xFF, R=0x70,
            // G=0x90, B=0xB0.
            var brush = new SolidColorBrush(Color.FromArgb(
                (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
            brush.Freeze();
            brushes.Add(argb, brush);
            return brush;
        }

        var results = new List<object>();
        foreach (int scenario in new[] { 0, 1, 2 }) // axis-aligned fill, rotated fill, rotated styled cells
        {
            // Scenario 0 is 40x20 = 800 cells on a 1600x1000 host. Scenarios 1 and 2 are 200x50 =
            // 10000 cells on a 5000x6000 host.
            bool rotated = scenario != 0;
            int rows = rotated ? 200 : 40;
            int columns = rotated ? 50 : 20;
            int width = rotated ? 5000 : 1600;
            int height = rotated ? 6000 : 1000;
            // The second argument is a new instance of whatever type that constructor parameter
            // declares, built by its parameterless constructor.
            object image = imageConstructor.Invoke(new object?[] { string.Empty, Activator.CreateInstance(imageConstructor.GetParameters()[1].ParameterType)!,
                width, height, false, false, false, null })!;
            PropertyInfo kindProperty = imageType.GetProperty("Kind")!;
            kindProperty.SetValue(image, Enum.Parse(kindProperty.PropertyType, "Table"));
            imageType.GetProperty("Scale")!.SetValue(image, 1d);
            imageType.GetProperty("Rotation")!.SetValue(image, rotated ? 45d : 0d);
            Array? fillStyles = null;
            // Only scenario 2 builds a fill-style entry for every cell. The other scenarios pass
            // null.
            if (scenario == 2)
            {
                Type cellType = Type(targetAssembly, "InRef.Models.TableCellFillStyleEntry");
                fillStyles = Array.CreateInstance(cellType, rows * columns);
                PropertyInfo rowProperty = cellType.GetProperty("Row")!;
                PropertyInfo columnProperty = cellType.GetProperty("Column")!;
                PropertyInfo fillKindProperty = cellType.GetProperty("FillKind")!;
                PropertyInfo primaryProperty = cellType.GetProperty("PrimaryArgb")!;
                PropertyInfo secondaryProperty = cellType.GetProperty("SecondaryArgb")!;
                object crosshatch = Enum.Parse(fillKindProperty.PropertyType, "Crosshatch");
                for (int index = 0; index < fillStyles.Length; index++)
                {
                    object style = Activator.CreateInstance(cellType)!;
                    // Row is index / columns and column is index % columns, as the loop sets them.
                    rowProperty.SetValue(style, index / columns);
                    columnProperty.SetValue(style, index % columns);
                    fillKindProperty.SetValue(style, crosshatch);
                    primaryProperty.SetValue(style, 0xFF_70_90_B0);
                    secondaryProperty.SetValue(style, 0xFF_20_24_2C);
                    fillStyles.SetValue(style, index);
                }
            }
            // Cell texts are "Cell 0" through "Cell n-1", one per cell in row-major count.
            imageType.GetMethod("SetTableData")!.Invoke(image, new object?[]
            {
                rows, columns,
                Enumerable.Range(0, rows * columns).Select(index => $"Cell {index}"),
                true, fillStyles, null
            });
            var hostBounds = new Rect(0, 0, width, height);
            // The rotated viewport is a 500x500 window centered on (2500, 3000), which is the host
            // center and the pivot of the rotation.
            Rect viewport = rotated ? new Rect(2_250, 2_750, 500, 500) : hostBounds;
            DrawingVisual visual = new();
            // The argument array is reused for every frame. Only slot 0 (the context) and slot 3
            // (the viewport state) change per frame.
            object?[] args =
            {
                null, image, hostBounds, null,
                new CornerRadius(8), palette, false, -1, -1, 1.0, new Func<uint, Brush>(BrushFor)
            };
            // Each frame reopens the visual, so it replaces rather than adds to the previous
            // drawing. The rotation is pushed before Draw and popped after it. The viewport
            // state's second argument cycles .8 + (frame % 8) * .04: frame 0 gives .8, frame 7
            // gives 1.08, and frame 8 gives .8 again.
            void DrawFrame(int frame)
            {
                using DrawingContext context = visual.RenderOpen();
                if (rotated) context.PushTransform(new RotateTransform(45, width * .5, height * .5));
                args[0] = context;
                args[3] = Activator.CreateInstance(viewportType, viewport, .8 + frame % 8 * .04)!;
                draw.Invoke(null, args);
                if (rotated) context.Pop();
            }

            // The first frame is timed on its own before warm-up, so its one-off costs stay out of
            // the samples.
            long firstStarted = Stopwatch.GetTimestamp();
            DrawFrame(0);
            TimeSpan elapsed = Stopwatch.GetElapsedTime(firstStarted);
            double firstDrawingCreationMs = elapsed.TotalMilliseconds;
            for (int warmup = 0; warmup < 5; warmup++) DrawFrame(warmup);
            double[] samples = new double[iterations];
            // Allocation is taken across the whole sampled loop and then divided by the iteration
            // count.
            long allocatedBefore = GC.GetAllocatedBytesForCurrentThread();
            for (int iteration = 0; iteration < iterations; iteration++)
            {
                long started = Stopwatch.GetTimestamp();
                DrawFrame(iteration);
                elapsed = Stopwatch.GetElapsedTime(started);
                samples[iteration] = elapsed.TotalMilliseconds;
            }
            long allocatedAfter = GC.GetAllocatedBytesForCurrentThread();
            // Sorting allows the percentile lookup by index. With 30 iterations, ceil(28.5) - 1 =
            // 28, the second-slowest sample.
            Array.Sort(samples);

            int glyphRuns = CountGlyphRuns(visual.Drawing);
            // Compare pixels, but keep it out of the measured paint critical path.
            byte[] before = ReadPixels(visual.Drawing, viewport);
            // All texts are replaced with empty strings while the same fill styles are kept. The
            // last frame is then redrawn so its pixels can be compared with the earlier capture.
            imageType.GetMethod("SetTableData")!.Invoke(image, new object?[]
            {
                rows, columns, Enumerable.Repeat(string.Empty, columns * rows), true, fillStyles, null
            });
            DrawFrame(iterations - 1);
            byte[] after = ReadPixels(visual.Drawing, viewport);
            int changedSamples = 0;
            // Pbgra32 stores each pixel as B, G, R, A. The loop compares the three color bytes,
            // ignores alpha, and counts each differing pixel once.
            for (int index = 0; index < before.Length; index += 4)
                if (before[index] != after[index] || before[index + 1] != after[index + 1] || before[index + 2] != after[index + 2])
                    changedSamples++;

            results.Add(new
            {
                Scenario = scenario == 0 ? "800-visible-cell-zoom" : scenario == 1 ? "rotated-10000-cell-local-viewport"
                    : "styled-rotated-10000-cell-local-viewport",
                Cells = rows * columns,
                FirstDrawingCreationMs = firstDrawingCreationMs,
                AverageMs = samples.Average(),
                P95Ms = samples[(int)Math.Ceiling(iterations * .95) - 1],
                AllocatedBytesPerCall = (double)(allocatedAfter - allocatedBefore) / iterations,
                GlyphRunsInVisibleTile = glyphRuns,
                FilledPixelsChangedAfterEmptyEdit = changedSamples,
            });
        }

        return JsonSerializer.Serialize(new { Iterations = iterations, Results = results },
            new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// With throwOnError set to true, GetType throws on an unknown name instead of returning null.
    /// </summary>
    private static Type Type(Assembly assembly, string name) => assembly.GetType(name, true)!;

    /// <summary>
    /// Renders the viewport region of the drawing into a 640-pixel-wide bitmap at 96 DPI. A
    /// 500-wide viewport gives a scale of 1.28 and a height of 640; the 1600x1000 host gives a
    /// scale of .4 and a height of 400. The matrix moves the viewport's top-left corner to the
    /// origin.
    /// </summary>
    private static byte[] ReadPixels(Drawing drawing, Rect viewport)
    {
        const int width = 640;
        double scale = width / viewport.Width;
        int height = (int)Math.Ceiling(viewport.Height * scale);
        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.PushTransform(new MatrixTransform(scale, 0, 0, scale, -viewport.Left * scale, -viewport.Top * scale));
            context.DrawDrawing(drawing);
            context.Pop();
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        byte[] pixels = new byte[width * height * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);
        return pixels;
    }

    /// <summary>
    /// Walks the drawing tree recursively. Each GlyphRunDrawing counts 1, a group sums its
    /// children, and every other drawing kind counts 0.
    /// </summary>
    private static int CountGlyphRuns(Drawing drawing) => drawing switch
    {
        GlyphRunDrawing => 1,
        DrawingGroup group => group.Children.Sum(CountGlyphRuns),
        _ => 0,
    };
}
