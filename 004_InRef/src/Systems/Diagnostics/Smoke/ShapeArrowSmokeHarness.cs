using System.Windows;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Places two shapes and joins them with arrows in each drawing style (curved, straight and a
/// dashed elbow, plus one to a free point), and checks that the board keeps the links and that the
/// arrows reach the rendered board.
/// </summary>
public static class ShapeArrowSmokeHarness
{
    public const string CommandLineSwitch = "--shape-arrow-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, Run, out exitCode);

    private static object Run(string outputDirectory)
    {
        using var viewModel = new MainViewModel(suppressStartupRecovery: true);
        ImageItemViewModel box = viewModel.AddShapeAtWorld(new Point(-300, 0), ImageItemViewModel.ShapePresetKind.Rectangle);
        ImageItemViewModel circle = viewModel.AddShapeAtWorld(new Point(300, 200), ImageItemViewModel.ShapePresetKind.Circle);
        Require(box.ShapePreset == ImageItemViewModel.ShapePresetKind.Rectangle && circle.ShapePreset == ImageItemViewModel.ShapePresetKind.Circle,
            "The shapes were not placed with their presets.");
        byte[] shapes = DiagnosticSmokeRun.CaptureBoard(viewModel, Path.Combine(outputDirectory, "shapes.png"));

        BoardLinkViewModel[] links =
        [
            Link(box, circle, BoardLinkViewModel.ArrowStyle.Curved, BoardLinkViewModel.ArrowLinePattern.Solid),
            Link(circle, box, BoardLinkViewModel.ArrowStyle.Straight, BoardLinkViewModel.ArrowLinePattern.Solid),
            Link(box, circle, BoardLinkViewModel.ArrowStyle.Elbow, BoardLinkViewModel.ArrowLinePattern.Dashed),
        ];
        var free = Link(box, circle, BoardLinkViewModel.ArrowStyle.Straight, BoardLinkViewModel.ArrowLinePattern.Dotted);
        free.ToEndpointKind = BoardLinkViewModel.EndpointKind.Free;
        free.ToWorldX = -300;
        free.ToWorldY = 300;
        foreach (var link in links.Append(free)) viewModel.Board.AddLink(link);
        Require(viewModel.Board.Links.Count == 4 && viewModel.Board.IsDirty, "The board did not keep the four arrows.");

        byte[] arrows = DiagnosticSmokeRun.CaptureBoard(viewModel, Path.Combine(outputDirectory, "shape-arrows.png"));
        int changed = DiagnosticSmokeRun.CountChangedPixels(shapes, arrows);
        Require(changed > 300, $"The arrows barely reached the rendered board ({changed} pixels changed).");
        return new { links = viewModel.Board.Links.Count, changedPixels = changed };
    }

    private static BoardLinkViewModel Link(ImageItemViewModel from, ImageItemViewModel to, BoardLinkViewModel.ArrowStyle style, BoardLinkViewModel.ArrowLinePattern pattern)
        => new()
        {
            Id = Guid.NewGuid(),
            FromId = from.Id,
            FromPort = BoardLinkViewModel.Port.Right,
            ToId = to.Id,
            ToPort = BoardLinkViewModel.Port.Left,
            Style = style,
            LinePattern = pattern,
            StrokeWidthPx = 4,
            ColorArgb = 0xFFFF8800
        };

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
