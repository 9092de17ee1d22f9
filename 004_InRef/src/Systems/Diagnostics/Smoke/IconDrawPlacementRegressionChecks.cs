/*
 * Checks emoji placement on the board: resolving drag bounds, committing items through the view
 * model, and how BoardItemPlacementTool handles mouse gestures on a canvas. The first part arms
 * placement of the first catalog icon at three zoom levels and four drag directions. It then
 * compares the resolved bounds with a square computed by hand. The second part drives the tool
 * with synthetic mouse events through one cancelled gesture and one plain click, and any failed
 * check throws InvalidOperationException.
 */
using InRef.Collaboration.Protocol;
using InRef.Controls;
using InRef.Services;
using InRef.Tools;
using InRef.Tools.Placement;
using InRef.ViewModels;
using Microsoft.Data.Sqlite;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using Vector = System.Windows.Vector;

namespace InRef.Systems.Diagnostics.Smoke;

internal static class IconDrawPlacementRegressionChecks
{
    internal static void Run()
    {
        using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        var icon = Services.EmojiCatalog.AllIcons.First();
        foreach (var zoom in new[] { .25, 1, 4 })
        {
            foreach (var direction in new[] { new Vector(1, 1), new Vector(-1, 1), new Vector(1, -1), new Vector(-1, -1) })
            {
                // The viewport is reset on every pass so each case starts from the same view at
                // its own zoom.
                viewModel.UpdateViewport(new ViewportState(new Rect(-4000, -3000, 8000, 6000), zoom));
                var itemsBeforePreview = viewModel.Board.Items.Count;
                Require(viewModel.BeginIconPlacement(icon), "Emoji placement failed to arm.");
                var request = viewModel.PendingBoardItemPlacement!;
                var anchor = new Point(300, 190);
                // The drag spans 120 by 80 screen pixels, divided by zoom to give world units. The
                // expected bounds are a square whose side is the shorter 80 pixels, anchored at
                // the anchor and extending toward the drag. For example, at zoom 4 with direction
                // (-1,1), current is (270,210) and the expected bounds are Rect(280,190,20,20).
                var current = anchor + new Vector(direction.X * 120 / zoom, direction.Y * 80 / zoom);
                var preview = BoardItemPlacementTool.ResolveSizedItemDrawBounds(request, anchor, current, zoom, minimumDragPixels: 5)
                    ?? throw new InvalidOperationException("Emoji drag failed to resolve bounds.");
                var expectedPreview = new Rect(
                    direction.X > 0 ? anchor.X : anchor.X - 80 / zoom,
                    direction.Y > 0 ? anchor.Y : anchor.Y - 80 / zoom,
                    80 / zoom,
                    80 / zoom);
                Require(preview == expectedPreview, "Emoji drag lost its anchor or proportions.");
                // A move of 2/zoom world units equals 2 screen pixels, which is below the 5-pixel
                // minimum, so it must resolve to null.
                Require(BoardItemPlacementTool.ResolveSizedItemDrawBounds(
                        request,
                        anchor,
                        anchor + new Vector(2 / zoom, 2 / zoom),
                        zoom,
                        minimumDragPixels: 5) is null,
                    "Click jitter became a drag.");
                // With a minimum of 0 the same drag must give the same rectangle, so the preview
                // and the commit agree.
                Require(BoardItemPlacementTool.ResolveSizedItemDrawBounds(request, anchor, current, zoom, minimumDragPixels: 0) == preview,
                    "Emoji preview and commit bounds diverged.");
                var commitBounds = preview;
                var item = viewModel.CommitBoardItemPlacement(anchor, shapeBoundsWorld: commitBounds);
                // The commit must use the given bounds, carry the icon id and glyph, add exactly
                // one item and select it.
                Require(item is { WorldBounds: var bounds }
                        && bounds == expectedPreview
                        && item.IconCatalogId == icon.Id
                        && item.TextContent == icon.Glyph
                        && viewModel.Board.Items.Count == itemsBeforePreview + 1
                        && viewModel.Board.SelectedItem == item,
                    "Emoji drag committed incorrect geometry or identity.");
            }
        }
        // The canvas is never shown in a window, and the context gets no-op callbacks.
        var canvas = new BoardCanvas { Width = 640, Height = 480, ViewModel = viewModel };
        var context = new BoardToolContext(canvas, viewModel, () => { }, () => { });
        var tool = new BoardItemPlacementTool();
        try
        {
            viewModel.BeginIconPlacement(icon);
            tool.Activate(context);
            var itemsBeforeGesture = viewModel.Board.Items.Count;
            // Mouse-down must begin a sized draw without adding any item.
            Require(tool.OnMouseDown(context, Button(canvas, MouseButton.Left, Mouse.MouseDownEvent))
                    && tool.IsDrawingSizedItem
                    && viewModel.Board.Items.Count == itemsBeforeGesture,
                "Emoji mouse-down placed immediately instead of starting a size gesture.");
            // A right-button release must return false and add nothing.
            Require(!tool.OnMouseUp(context, Button(canvas, MouseButton.Right, Mouse.MouseUpEvent))
                    && viewModel.Board.Items.Count == itemsBeforeGesture,
                "A non-left release committed an emoji.");
            Require(tool.CancelSizedItemDrawAfterCaptureLoss() && !tool.IsDrawingSizedItem,
                "Capture loss retained the emoji drag anchor.");
            viewModel.CancelBoardItemPlacement();
            Require(viewModel.Board.Items.Count == itemsBeforeGesture,
                "Cancelling an emoji drag created an item.");
            tool.Deactivate(context);

            // After the cancel, placement is re-armed. A down and up with no movement in between
            // must commit exactly one item and clear the pending placement.
            viewModel.BeginIconPlacement(icon);
            tool.Activate(context);
            tool.OnMouseDown(context, Button(canvas, MouseButton.Left, Mouse.MouseDownEvent));
            Require(tool.OnMouseUp(context, Button(canvas, MouseButton.Left, Mouse.MouseUpEvent))
                    && viewModel.Board.Items.Count == itemsBeforeGesture + 1
                    && !viewModel.HasPendingBoardItemPlacement,
                "A simple emoji click did not commit on release.");
        }
        finally
        {
            // Cleanup deactivates the tool, releases mouse capture and detaches the view model
            // from the canvas, which the using statement disposes afterwards.
            tool.Deactivate(context);
            if (canvas.IsMouseCaptured) canvas.ReleaseMouseCapture();
            canvas.ViewModel = null;
        }
    }

    /// <summary>
    /// Builds a button event from the primary mouse device, stamped with the current tick count and
    /// with the routed event and source set to the canvas.
    /// </summary>
    private static MouseButtonEventArgs Button(BoardCanvas canvas, MouseButton button, System.Windows.RoutedEvent routedEvent) =>
        new(Mouse.PrimaryDevice, Environment.TickCount, button)
        {
            RoutedEvent = routedEvent,
            Source = canvas
        };

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
