using System.Windows;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Puts a raster document on the board and checks that it is drawn, and that an edit of the
/// document (a hue shift) reaches the rendered board and a reset brings the first look back.
/// </summary>
public static class RasterVisualSmokeHarness
{
    public const string CommandLineSwitch = "--raster-visual-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, Run, out exitCode);

    private static object Run(string outputDirectory)
    {
        string source = Path.Combine(outputDirectory, "raster-fixture.png");
        var bitmap = DiagnosticSmokeRun.WriteFixturePng(source, 128, 128);
        using var viewModel = new MainViewModel(suppressStartupRecovery: true);
        var raster = new ImageItemViewModel(source, FileStamp.FromPath(source), bitmap.PixelWidth, bitmap.PixelHeight, false)
        {
            Name = "Raster fixture",
            RasterDocument = RasterDocumentViewModel.FromBitmap(bitmap, "Background", "Raster fixture")
        };
        viewModel.Board.Add(raster);

        string beforePath = Path.Combine(outputDirectory, "raster-before.png");
        // before is reassigned on each poll, so after WaitFor it holds the last capture, the one
        // that passed the 500-pixel check. If the wait times out, the Require below stops the run
        // first.
        byte[] before = [];
        bool drawn = DiagnosticSmokeRun.WaitFor(() => DiagnosticSmokeRun.CountFixturePixels(before = DiagnosticSmokeRun.CaptureBoard(viewModel, beforePath)) > 500,
            TimeSpan.FromSeconds(10));
        Require(drawn, "The raster document was not drawn on the board.");

        // A 180-degree shift moves every hue to its opposite, so coloured pixels of the fixture
        // change.
        raster.RasterDocument!.HueDegrees = 180d;
        byte[] shifted = DiagnosticSmokeRun.CaptureBoard(viewModel, Path.Combine(outputDirectory, "raster-hue-shifted.png"));
        int changed = DiagnosticSmokeRun.CountChangedPixels(before, shifted);
        Require(changed > 500, $"The hue shift barely reached the rendered board ({changed} pixels changed).");

        raster.RasterDocument.ResetImageAdjustments();
        byte[] reset = DiagnosticSmokeRun.CaptureBoard(viewModel, Path.Combine(outputDirectory, "raster-reset.png"));
        int left = DiagnosticSmokeRun.CountChangedPixels(before, reset);
        // At most a twentieth of the shifted difference may remain. With 4,000 pixels changed,
        // fewer than 200 may still differ. Because changed exceeds 500, the bound is at least 25.
        Require(left < changed / 20, $"Resetting the adjustment did not restore the drawn raster ({left} pixels still differ).");
        return new { changedPixels = changed, pixelsLeftAfterReset = left };
    }

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
