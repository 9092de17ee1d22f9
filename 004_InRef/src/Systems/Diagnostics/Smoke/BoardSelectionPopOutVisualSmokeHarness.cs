/*
 * Runs a visual smoke check of popping the board selection out into a floating window. It writes a
 * 160×120 fixture PNG and builds a MainViewModel holding that image and a note. It then asks
 * BoardSelectionPopOutResolver about a note-only selection and a mixed one, hosts the resolved
 * items in an off-screen WorkspaceFloatingHostWindow, and counts fixture-coloured pixels in
 * captures until the image shows. TryRunFromArgs hands Run to DiagnosticSmokeRun, which reports
 * any thrown Require as FAIL with exit code 1 and stores Run's returned object as the report
 * details.
 */
using System.Windows;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Pops the board's selected images out into a floating window and checks it: only the visible
/// selected image goes (not a selected note), the pop-out action is offered only while an image is
/// selected, and the floating window shows the image under the board's title.
/// </summary>
public static class BoardSelectionPopOutVisualSmokeHarness
{
    public const string CommandLineSwitch = "--board-selection-pop-out-visual-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, Run, out exitCode);

    private static object Run(string outputDirectory)
    {
        // Explicit shutdown stops the window closed in the finally block from ending the
        // application before the runner writes its report and exit code.
        if (Application.Current is { } application) application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        string source = Path.Combine(outputDirectory, "pop-out-fixture.png");
        // The returned bitmap is the one just written, so its 160×120 size goes straight into the
        // image item without reading the file back.
        var bitmap = DiagnosticSmokeRun.WriteFixturePng(source, 160, 120);
        using var viewModel = new MainViewModel(suppressStartupRecovery: true);
        var image = new ImageItemViewModel(source, FileStamp.FromPath(source), bitmap.PixelWidth, bitmap.PixelHeight, false) { Name = "Pop-out image" };
        viewModel.Board.Add(image);
        // The note sits at world (400, 0), apart from the image, so the two are separate items
        // with separate selection flags.
        ImageItemViewModel note = viewModel.AddNoteAtWorld(new Point(400, 0));

        // Clearing first means only the assignments that follow decide the selection. The
        // note-only case must be refused before the image joins it.
        viewModel.Board.ClearSelection();
        note.IsSelected = true;
        Require(!BoardSelectionPopOutResolver.HasVisibleImage(viewModel.Board), "A selected note alone was offered for pop-out.");
        image.IsSelected = true;
        // Resolve must return exactly one item, and it must be the same instance as the image.
        // This shows the selected note was filtered out.
        IReadOnlyList<ImageItemViewModel> items = BoardSelectionPopOutResolver.Resolve(viewModel.Board);
        Require(BoardSelectionPopOutResolver.HasVisibleImage(viewModel.Board) && items.Count == 1 && ReferenceEquals(items[0], image),
            "The pop-out selection was not exactly the selected image.");

        // Placed at -10000 so it renders without appearing on screen. It is not activated, so it
        // does not take focus during the run.
        var window = new WorkspaceFloatingHostWindow
        {
            Width = 640,
            Height = 480,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -10000,
            Top = -10000,
            ShowInTaskbar = false,
            ShowActivated = false
        };
        try
        {
            window.ShowBoardSelection(viewModel, viewModel.Board, items, "Smoke board");
            window.Show();
            // The check expects exactly "Smoke board — Image" for this single-image selection
            // shown under the name "Smoke board".
            Require(window.HostedContent is BoardSelectionPopOutView && window.HostTitle == "Smoke board — Image",
                "The floating window did not host the board selection under the board's title.");
            string capturePath = Path.Combine(outputDirectory, "board-selection-pop-out.png");
            // Declared outside the lambda so the last count reaches both the failure message and
            // the report.
            int fixturePixels = 0;
            // Each poll re-captures to the same PNG and counts pixels near the fixture's red value
            // of 200. More than 1000 of the image's 19,200 pixels must show within 10 seconds,
            // because drawing can lag behind Show.
            bool shown = DiagnosticSmokeRun.WaitFor(
                () => (fixturePixels = DiagnosticSmokeRun.CountFixturePixels(DiagnosticSmokeRun.Capture(window, capturePath))) > 1000,
                TimeSpan.FromSeconds(10));
            Require(shown, $"The popped-out image was not drawn ({fixturePixels} image pixels).");
            return new { fixturePixels, title = window.HostTitle };
        }
        finally { window.Close(); }
    }

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
