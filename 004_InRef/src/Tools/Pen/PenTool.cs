/*
 * Pen tool that keeps no state of its own: on activation, deactivation, mouse and key events it
 * calls the matching pen method on the context's canvas and returns that method's result.
 * Activation runs the base step before the canvas step, and deactivation runs them in the reverse
 * order.
 */
using System.Windows;
using System.Windows.Input;
using InRef.Services;

namespace InRef.Tools;

public sealed class PenTool : BoardToolBase
{
    public PenTool()
        : base(BoardToolId.Pen, "Pen")
    {
    }

    public override void Activate(BoardToolContext context)
    {
        base.Activate(context);
        context.Canvas.ActivatePenToolFromManager(context);
    }

    public override void Deactivate(BoardToolContext context)
    {
        // The canvas pen state is released before the base deactivation runs, the reverse of
        // Activate.
        context.Canvas.DeactivatePenToolFromManager(context);
        base.Deactivate(context);
    }

    /// <summary>
    /// The result comes straight from the canvas call, so whether the event counts as handled is
    /// decided there.
    /// </summary>
    public override bool OnMouseDown(BoardToolContext context, MouseButtonEventArgs e)
    {
        return context.Canvas.TryBeginPenToolStroke(context, e);
    }

    public override bool OnMouseMove(BoardToolContext context, MouseEventArgs e)
    {
        return context.Canvas.TryUpdatePenToolStrokeOrHover(context, e);
    }

    public override bool OnMouseUp(BoardToolContext context, MouseButtonEventArgs e)
    {
        return context.Canvas.TryCommitPenToolStroke(context, e);
    }

    public override bool OnKeyDown(BoardToolContext context, KeyEventArgs e)
    {
        return context.Canvas.TryHandlePenToolKeyDown(context, e);
    }

    public override bool OnKeyUp(BoardToolContext context, KeyEventArgs e)
    {
        return context.Canvas.TryHandlePenToolKeyUp(context, e);
    }

    /// <summary>
    /// Draws nothing here.
    /// </summary>
    public override void OnRender(BoardToolContext context,
        System.Windows.Media.DrawingContext drawingContext)
    {
    }
}
