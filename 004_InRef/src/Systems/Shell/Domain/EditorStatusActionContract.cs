/*
 * Status-bar action resolution is modelled as data here. A context record carries the editor's
 * selection and tool state, and a provider turns that context into an optional contribution. Each
 * contribution holds a provider id, a priority, an exclusivity flag and a list of action offers.
 * Offers come from two factories that normalize their input and derive a stable id. The delegate
 * provider adapts any function into a provider, checking its id and resolver once at construction.
 */
using System;
using System.Collections.Generic;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Shell.Domain;

/// <summary>
/// Editor-owned facts for status-bar action resolution.
/// </summary>
public sealed record EditorStatusActionContext(
    IReadOnlyList<ImageItemViewModel> SelectedItems,
    ImageItemViewModel? PrimaryItem,
    BoardLinkViewModel? SelectedLink,
    string InteractionMode,
    bool PenToolEnabled,
    bool PenHighlighter,
    bool PenStraightLine,
    bool EraserToolEnabled,
    bool ArrowToolEnabled,
    bool SnipToolEnabled,
    bool IsOutlinerRenaming,
    bool CanJoinSelection,
    bool CanNormalizeSelection,
    bool CanArrangeSelection,
    bool BoardBrushToolEnabled = false,
    bool EyedropperToolEnabled = false,
    EyedropperSamplingMode EyedropperMode = EyedropperSamplingMode.Point,
    int EyedropperRadiusPx = 5)
{
    public bool HasItemSelection => SelectedItems.Count > 0;
    /// <summary>
    /// A selected link counts as a selection even when no items are selected.
    /// </summary>
    public bool HasAnySelection => HasItemSelection || SelectedLink is not null;
}

/// <summary>
/// A semantic editor action, optionally using an app-defined key binding, or a literal gesture.
/// </summary>
public sealed record EditorStatusActionOffer(
    string StableId,
    string ActionId,
    string KeyBindingId,
    string Label,
    string LiteralGesture,
    int Priority,
    bool IsEnabled = true,
    bool IsVisible = true)
{
    public static EditorStatusActionOffer Bound(string actionId, string label, int priority,
        string? keyBindingId = null, bool isEnabled = true)
    {
        // A null action id becomes empty, and the id is trimmed. A null or blank key binding id
        // falls back to the action id, so Bound(" copy ", "Copy", 1) yields StableId "action:copy"
        // and KeyBindingId "copy".
        string normalizedActionId = (actionId ?? string.Empty).Trim();
        return new("action:" + normalizedActionId, normalizedActionId,
            string.IsNullOrWhiteSpace(keyBindingId) ? normalizedActionId : keyBindingId.Trim(),
            (label ?? string.Empty).Trim(), string.Empty, priority, isEnabled);
    }

    public static EditorStatusActionOffer Literal(string gesture, string label, int priority)
    {
        string normalized = (gesture ?? string.Empty).Trim();
        string normalizedLabel = (label ?? string.Empty).Trim();
        // The label is part of the stable id, so two offers with the same gesture but different
        // labels get distinct ids, such as "literal:Ctrl+C:Copy". The action and binding ids stay
        // empty.
        return new("literal:" + normalized + ':' + normalizedLabel, string.Empty, string.Empty,
            normalizedLabel, normalized, priority);
    }
}

public sealed record EditorStatusActionContribution(
    string ProviderId,
    int Priority,
    bool IsExclusive,
    IReadOnlyList<EditorStatusActionOffer> Actions);

public sealed class DelegateEditorStatusActionProvider : IEditorStatusActionProvider
{
    private readonly Func<EditorStatusActionContext, EditorStatusActionContribution?> _resolver;

    public DelegateEditorStatusActionProvider(string providerId,
        Func<EditorStatusActionContext, EditorStatusActionContribution?> resolver)
    {
        // Null, empty or whitespace ids throw, and all other ids are stored trimmed.
        ProviderId = string.IsNullOrWhiteSpace(providerId)
            ? throw new ArgumentException("A provider id is required.", nameof(providerId))
            : providerId.Trim();
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    public string ProviderId { get; }

    /// <summary>
    /// Returns whatever the delegate returns, including null, without further checks.
    /// </summary>
    public EditorStatusActionContribution? Resolve(EditorStatusActionContext context) =>
        _resolver(context);
}
