using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Tools.Diagnostics;

namespace InRef.Tools;

/// <summary>Owns board-tool registration and activation for one workbench canvas.</summary>
public sealed class BoardToolManager
{
    /// <summary>
    /// Keyed by tool id, so registering a second tool with the same id replaces the first rather
    /// than adding a duplicate.
    /// </summary>
    private readonly Dictionary<BoardToolId, IBoardTool> _tools = new();
    /// <summary>
    /// Shared counter for every routed event; it increases only in the finally blocks, so thrown
    /// handlers still consume a sequence number.
    /// </summary>
    private long _routeSequence;

    /// <summary>Raised after the active tool changes.</summary>
    public event EventHandler<BoardToolChangedEventArgs>? ActiveToolChanged;

    /// <summary>Raised after an active tool receives a routed board input event.</summary>
    public event EventHandler<BoardToolRoutedEventArgs>? ToolEventRouted;

    /// <summary>Gets the active tool.</summary>
    public IBoardTool? ActiveTool { get; private set; }

    /// <summary>Gets registered tools in stable identity order.</summary>
    public IReadOnlyCollection<IBoardTool> Tools => _tools.OrderBy(pair => pair.Key).Select(pair => pair.Value).ToList();

    /// <summary>Registers or replaces a concrete board tool.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="tool"/> is null.</exception>
    /// <exception cref="ArgumentException">The tool identity is <see cref="BoardToolId.None"/>.</exception>
    public void Register(IBoardTool tool)
    {
        if (tool == null)
        {
            throw new ArgumentNullException(nameof(tool));
        }

        if (tool.Id == BoardToolId.None)
        {
            throw new ArgumentException("Board tool registrations must use a concrete tool id.", nameof(tool));
        }

        // Replacing a tool that is currently active leaves ActiveTool pointing at the old instance
        // until the next Activate call.
        _tools[tool.Id] = tool;
    }

    /// <summary>Tries to resolve a registered tool.</summary>
    public bool TryGet(BoardToolId id, [NotNullWhen(true)] out IBoardTool? tool) => _tools.TryGetValue(id, out tool);

    /// <summary>Makes the tool active when registered and previously inactive.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="context"/> is null.</exception>
    /// <returns><c>true</c> when the requested tool is active after the call.</returns>
    public bool Activate(BoardToolId id, BoardToolContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        if (!_tools.TryGetValue(id, out var nextTool))
        {
            return false;
        }

        // Re-activating the current tool is a no-op that still reports success, so
        // Deactivate/Activate never run twice for the same instance.
        if (ReferenceEquals(ActiveTool, nextTool))
        {
            return true;
        }

        var previousTool = ActiveTool;
        // Order matters: the old tool is deactivated before ActiveTool changes, so its Deactivate
        // still sees itself as active.
        previousTool?.Deactivate(context);
        ActiveTool = nextTool;
        ActiveTool.Activate(context);
        // Status and invalidation run after the swap so both reflect the new tool before listeners
        // hear about the change.
        context.RefreshInteractionStatus();
        context.RequestInvalidate();
        // A first activation reports BoardToolId.None and a null display name as the previous
        // tool.
        ActiveToolChanged?.Invoke(this, new BoardToolChangedEventArgs(previousTool?.Id ?? BoardToolId.None, ActiveTool.Id, previousTool?.DisplayName, ActiveTool.DisplayName));
        return true;
    }

    /// <summary>Deactivates the current tool without changing registrations.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="context"/> is null.</exception>
    public void DeactivateCurrent(BoardToolContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // Deactivating with no active tool does nothing and raises no event.
        if (ActiveTool == null)
        {
            return;
        }

        var previousTool = ActiveTool;
        previousTool.Deactivate(context);
        ActiveTool = null;
        context.RefreshInteractionStatus();
        context.RequestInvalidate();
        ActiveToolChanged?.Invoke(this, new BoardToolChangedEventArgs(previousTool.Id, BoardToolId.None, previousTool.DisplayName, null));
    }

    /// <summary>Routes a mouse down event to the active tool.</summary>
    public bool OnMouseDown(BoardToolContext context, MouseButtonEventArgs e) =>
        Route(context, "MouseDown", tool => tool.OnMouseDown(context, e));

    /// <summary>Routes a mouse move event to the active tool.</summary>
    public bool OnMouseMove(BoardToolContext context, MouseEventArgs e)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // Captured once so the finally block reports the tool that actually handled the event even
        // if a handler switches tools.
        var tool = ActiveTool;
        if (tool == null)
        {
            return false;
        }

        var handled = false;
        var failure = (Exception?)null;

        try
        {
            handled = tool.OnMouseMove(context, e);
            return handled;
        }
        catch (Exception ex)
        {
            failure = ex;
            // Rethrown after recording, so ToolEventRouted sees the failure and the caller still
            // gets the exception.
            throw;
        }
        finally
        {
            // Raised for every routed event, handled or not; a failure reports handled as false.
            var sequence = Interlocked.Increment(ref _routeSequence);
            ToolEventRouted?.Invoke(this, new BoardToolRoutedEventArgs(sequence, DateTime.UtcNow, tool.Id, tool.DisplayName, "MouseMove", handled, failure));
        }
    }

    /// <summary>Routes a mouse up event to the active tool.</summary>
    public bool OnMouseUp(BoardToolContext context, MouseButtonEventArgs e) =>
        Route(context, "MouseUp", tool => tool.OnMouseUp(context, e));

    /// <summary>Routes a key down event to the active tool.</summary>
    public bool OnKeyDown(BoardToolContext context, KeyEventArgs e) =>
        Route(context, "KeyDown", tool => tool.OnKeyDown(context, e));

    /// <summary>Routes a key up event to the active tool.</summary>
    public bool OnKeyUp(BoardToolContext context, KeyEventArgs e) =>
        Route(context, "KeyUp", tool => tool.OnKeyUp(context, e));

    /// <summary>Renders the active tool when it needs screen-space feedback.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="drawingContext"/> is null.</exception>
    public void OnRender(BoardToolContext context, DrawingContext drawingContext)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        if (drawingContext == null)
        {
            throw new ArgumentNullException(nameof(drawingContext));
        }

        // With no active tool nothing is drawn, though the null checks still apply.
        ActiveTool?.OnRender(context, drawingContext);
    }

    /// <summary>Returns stable registration metadata for diagnostics surfaces.</summary>
    public BoardToolDiagnosticsSnapshot CreateDiagnosticsSnapshot()
    {
        var registrations = _tools
            .OrderBy(pair => pair.Key)
            .Select(pair => BoardToolRegistrationDiagnostic.FromTool(pair.Value))
            .ToList();
        // Reads _routeSequence without Interlocked, so the count may lag a concurrent increment.
        return new BoardToolDiagnosticsSnapshot(
            DateTime.UtcNow,
            ActiveTool?.Id ?? BoardToolId.None,
            ActiveTool?.DisplayName,
            registrations,
            _routeSequence);
    }

    /// <summary>
    /// Shared body for the button and key events; OnMouseMove repeats the same steps inline with
    /// the same sequencing and error reporting.
    /// </summary>
    private bool Route(BoardToolContext context, string eventName, Func<IBoardTool, bool> route)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        if (route == null)
        {
            throw new ArgumentNullException(nameof(route));
        }

        var tool = ActiveTool;
        if (tool == null)
        {
            return false;
        }

        var handled = false;
        var failure = (Exception?)null;

        try
        {
            handled = route(tool);
            return handled;
        }
        catch (Exception ex)
        {
            failure = ex;
            throw;
        }
        finally
        {
            var sequence = Interlocked.Increment(ref _routeSequence);
            ToolEventRouted?.Invoke(this, new BoardToolRoutedEventArgs(sequence, DateTime.UtcNow, tool.Id, tool.DisplayName, eventName, handled, failure));
        }
    }
}
