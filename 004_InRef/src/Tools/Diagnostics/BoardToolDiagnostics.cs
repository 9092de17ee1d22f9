/*
 * Immutable records describing board tools for diagnostics: one routed event, one registration,
 * and a snapshot combining the active tool, all registrations and a route sequence number.
 * FromTool turns a live tool into a registration record, and the snapshot answers which standard
 * tools are registered and renders a text summary. Constructors replace null strings and lists
 * with empty values, so readers can format without null checks; only the active tool display name
 * is kept as passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InRef.Tools;

namespace InRef.Tools.Diagnostics;

/// <summary>
/// One event routed to a tool, with its sequence number and time, whether it was handled, and any
/// exception it raised.
/// </summary>
public sealed class BoardToolRoutedEventArgs : EventArgs
{
    public BoardToolRoutedEventArgs(
        long sequenceId,
        DateTime timestampUtc,
        BoardToolId toolId,
        string toolDisplayName,
        string eventName,
        bool handled,
        Exception? exception)
    {
        SequenceId = sequenceId;
        TimestampUtc = timestampUtc;
        ToolId = toolId;
        ToolDisplayName = toolDisplayName ?? string.Empty;
        EventName = eventName ?? string.Empty;
        Handled = handled;
        Exception = exception;
    }

    public long SequenceId { get; }
    public DateTime TimestampUtc { get; }
    public BoardToolId ToolId { get; }
    public string ToolDisplayName { get; }
    public string EventName { get; }
    public bool Handled { get; }
    public Exception? Exception { get; }
}

public sealed class BoardToolRegistrationDiagnostic
{
    public BoardToolRegistrationDiagnostic(
        BoardToolId id,
        string displayName,
        bool isActive,
        string runtimeTypeName)
    {
        Id = id;
        DisplayName = displayName ?? string.Empty;
        IsActive = isActive;
        RuntimeTypeName = runtimeTypeName ?? string.Empty;
    }

    public BoardToolId Id { get; }
    public string DisplayName { get; }
    public bool IsActive { get; }
    public string RuntimeTypeName { get; }

    /// <summary>
    /// Copies the tool's current state, so the record does not change if the tool is activated or
    /// deactivated later.
    /// </summary>
    public static BoardToolRegistrationDiagnostic FromTool(IBoardTool tool)
    {
        if (tool == null) throw new ArgumentNullException(nameof(tool));
        return new BoardToolRegistrationDiagnostic(
            tool.Id,
            tool.DisplayName,
            tool.IsActive,
            tool.GetType().FullName ?? tool.GetType().Name);
    }
}

public sealed class BoardToolDiagnosticsSnapshot
{
    public BoardToolDiagnosticsSnapshot(
        DateTime timestampUtc,
        BoardToolId activeToolId,
        string activeToolDisplayName,
        IReadOnlyList<BoardToolRegistrationDiagnostic> registrations,
        long routeSequence)
    {
        TimestampUtc = timestampUtc;
        ActiveToolId = activeToolId;
        ActiveToolDisplayName = activeToolDisplayName;
        // A null list becomes empty, so the Has properties and the summary work without checks.
        Registrations = registrations ?? Array.Empty<BoardToolRegistrationDiagnostic>();
        RouteSequence = routeSequence;
    }

    public DateTime TimestampUtc { get; }
    public BoardToolId ActiveToolId { get; }
    public string ActiveToolDisplayName { get; }
    public IReadOnlyList<BoardToolRegistrationDiagnostic> Registrations { get; }
    public long RouteSequence { get; }

    /// <summary>
    /// Each property scans the registration list again on every read.
    /// </summary>
    public bool HasSelectionTool => Registrations.Any(tool => tool.Id == BoardToolId.Selection);
    public bool HasPenTool => Registrations.Any(tool => tool.Id == BoardToolId.Pen);
    public bool HasBrushTool => Registrations.Any(tool => tool.Id == BoardToolId.Brush);
    public bool HasTextTool => Registrations.Any(tool => tool.Id == BoardToolId.Text);
    public bool HasArrowTool => Registrations.Any(tool => tool.Id == BoardToolId.Arrow);
    public bool HasTransformTool => Registrations.Any(tool => tool.Id == BoardToolId.Transform);

    public string ToMultilineSummary()
    {
        var lines = new List<string>();
        // The "O" format writes the round-trip ISO 8601 form of the timestamp.
        lines.Add($"Board tool diagnostics @ {TimestampUtc:O}");
        // A null display name prints as "none".
        lines.Add($"Active: {ActiveToolId} ({ActiveToolDisplayName ?? "none"})");
        lines.Add($"Registered: {Registrations.Count}");
        lines.Add($"Route sequence: {RouteSequence}");

        // Sorted by the tool id's enum value, not by registration order.
        foreach (var tool in Registrations.OrderBy(tool => tool.Id))
        {
            lines.Add($"- {tool.Id}: {tool.DisplayName} [{tool.RuntimeTypeName}] Active={tool.IsActive}");
        }

        return string.Join(Environment.NewLine, lines);
    }
}
