/*
 * Tracks the pointer in world coordinates while the text tool is active and draws a text placement
 * cursor there. Mouse-down is handed to the canvas's text authoring, and Escape turns the tool off
 * through the view model. Pointer state is seeded from the canvas's cached pointer on activation
 * and cleared on deactivation, so the cursor only draws once a position is known.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Systems.Boards.Application;
using InRef.ViewModels;
using InRef.Tools.Placement;

namespace InRef.Tools.Text;

/// <summary>Single-click text content authoring through the board text content command seam.</summary>
public sealed class TextTool : BoardToolBase
{
    private bool _hasPointer;
    private Point _pointerWorld;

    /// <summary>Creates the text tool.</summary>
    public TextTool()
        : base(BoardToolId.Text, "Text")
    {
    }

    /// <inheritdoc />
    public override bool OnMouseDown(BoardToolContext context, MouseButtonEventArgs e) => context.Canvas.TryUseTextTool(context, e);

    /// <inheritdoc />
    public override void Activate(BoardToolContext context)
    {
        base.Activate(context);
        // Seeding from the cached pointer lets the cursor appear right after activation, before
        // any mouse move arrives.
        _hasPointer = context.Canvas.TryGetCachedToolPointerWorld(out _pointerWorld);
    }

    /// <inheritdoc />
    public override void Deactivate(BoardToolContext context)
    {
        _hasPointer = false;
        base.Deactivate(context);
    }

    /// <inheritdoc />
    public override bool OnMouseMove(BoardToolContext context, MouseEventArgs e)
    {
        // Converts the screen position into world coordinates. Marking the event handled and
        // returning true claims every move while this tool is active.
        _pointerWorld = context.Canvas.ScreenToWorld(e.GetPosition(context.Canvas));
        _hasPointer = true;
        e.Handled = true;
        return true;
    }

    /// <inheritdoc />
    public override void OnRender(BoardToolContext context, DrawingContext drawingContext)
    {
        // Nothing is drawn without a known pointer, when the mouse is off the canvas, or while the
        // canvas reports its active tool cursor visual as visible.
        if (!_hasPointer || !context.Canvas.IsMouseOver || context.Canvas.ActiveToolCursorVisualVisibleForDiagnostics)
        {
            return;
        }

        BoardItemPlacementCursorRenderer.Draw(
            drawingContext,
            new BoardItemPlacementRequest(
                BoardItemPlacementKind.Text,
                ImageItemViewModel.ShapePresetKind.Circle,
                GaugeStyle: ImageItemViewModel.GaugeStyleKind.Dial),
            _pointerWorld,
            context.Canvas.RasterToolWorldToScreenScale,
            useParentingFeedback: false);
    }

    /// <inheritdoc />
    public override bool OnKeyDown(BoardToolContext context, KeyEventArgs e)
    {
        // Keys other than Escape return false and stay unhandled for other handlers.
        if (e.Key != Key.Escape)
        {
            return false;
        }

        // Disables the tool through the view model flag and then refreshes status and redraws.
        context.ViewModel.TextToolEnabled = false;
        context.ViewModel.StatusText = "Text tool disabled.";
        context.RefreshInteractionStatus();
        context.RequestInvalidate();
        e.Handled = true;
        return true;
    }
}
