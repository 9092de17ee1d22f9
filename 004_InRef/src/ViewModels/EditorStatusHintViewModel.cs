/*
 * Describes keyboard hints and the observable view models that show them. An EditorStatusHintSpec
 * record is pushed into an EditorStatusHintViewModel through Apply, which copies the scalar fields
 * and syncs the KeyTokens collection in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using InRef.Foundation;

namespace InRef.ViewModels;

public sealed record EditorStatusHintSpec(
    string StableId,
    string ActionId,
    IReadOnlyList<string> KeyTokens,
    string Description,
    int Priority,
    bool IsEnabled = true);

public sealed class EditorStatusHintTokenViewModel : ObservableObject
{
    private string _text = string.Empty;

    public string Text
    {
        get => _text;
        set => SetField(ref _text, value ?? string.Empty);
    }
}

public sealed class EditorStatusHintViewModel : ObservableObject
{
    private string _stableId = string.Empty;
    private string _actionId = string.Empty;
    private int _priority;
    private bool _isEnabled = true;
    private string _description = string.Empty;

    public string StableId
    {
        get => _stableId;
        // Ids are trimmed and null becomes empty, while Description below is only null-guarded,
        // not trimmed.
        set => SetField(ref _stableId, value?.Trim() ?? string.Empty);
    }

    public string ActionId
    {
        get => _actionId;
        set => SetField(ref _actionId, value?.Trim() ?? string.Empty);
    }

    public int Priority
    {
        get => _priority;
        set => SetField(ref _priority, value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    public string Description
    {
        get => _description;
        set => SetField(ref _description, value ?? string.Empty);
    }

    public ObservableCollection<EditorStatusHintTokenViewModel> KeyTokens { get; } = new();

    /// <summary>
    /// Reuses existing token view models by rewriting their Text, appends new ones and removes
    /// extras from the end, so bound views see item edits instead of a full replacement.
    /// </summary>
    public void SetTokens(IEnumerable<string>? tokens)
    {
        // Null input counts as empty, each token is trimmed, and null or blank tokens are dropped.
        // Example: ["Ctrl", " ", " S "] becomes ["Ctrl", "S"]. With three existing tokens, the
        // first two get new text and the third is removed.
        var normalized = (tokens ?? Array.Empty<string>())
            .Select(x => x?.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!)
            .ToArray();

        for (var i = 0; i < normalized.Length; i++)
        {
            if (i < KeyTokens.Count)
            {
                KeyTokens[i].Text = normalized[i];
            }
            else
            {
                KeyTokens.Add(new EditorStatusHintTokenViewModel { Text = normalized[i] });
            }
        }

        while (KeyTokens.Count > normalized.Length)
        {
            KeyTokens.RemoveAt(KeyTokens.Count - 1);
        }
    }

    public void Apply(EditorStatusHintSpec spec)
    {
        StableId = spec.StableId;
        ActionId = spec.ActionId;
        Description = spec.Description;
        Priority = spec.Priority;
        IsEnabled = spec.IsEnabled;
        // The spec's token list goes through SetTokens, so blank tokens in the spec never reach
        // the collection.
        SetTokens(spec.KeyTokens);
    }
}
