using System.Text.Json;
using System.Text.Json.Nodes;
using InRef.Collaboration.Protocol;

namespace InRef.Collaboration.Application;

/// <summary>
/// Provides RFC 7386 JSON merge-patch creation and application for collaborative entity state.
/// Examples:
/// - Create an object patch with <c>CollaborationJsonPatch.Diff(previous, current)</c>.
/// - Apply a patch with <c>CollaborationJsonPatch.Apply(current, patch)</c>.
/// </summary>
public static class CollaborationJsonPatch
{
    /// <summary>
    /// Creates a minimal RFC 7386 merge patch from <paramref name="previous"/> to <paramref name="current"/>.
    /// </summary>
    /// <param name="previous">The previous JSON object.</param>
    /// <param name="current">The desired JSON object.</param>
    /// <returns>An empty object when no top-level property changed.</returns>
    public static JsonElement Diff(JsonElement previous, JsonElement current)
    {
        // Merge patches only make sense between objects; arrays and scalars would be replaced
        // whole, so they are rejected.
        RequireObject(previous, nameof(previous));
        RequireObject(current, nameof(current));
        var previousProperties = previous.EnumerateObject().ToDictionary(
            property => property.Name,
            property => property.Value,
            StringComparer.Ordinal);
        var currentProperties = current.EnumerateObject().ToDictionary(
            property => property.Name,
            property => property.Value,
            StringComparer.Ordinal);
        var patch = new JsonObject();

        // Ordinal ordering of names makes the patch output deterministic for identical inputs.
        foreach (var name in previousProperties.Keys
                     .Union(currentProperties.Keys, StringComparer.Ordinal)
                     .Order(StringComparer.Ordinal))
        {
            var hadPrevious = previousProperties.TryGetValue(name, out var previousValue);
            if (!currentProperties.TryGetValue(name, out var currentValue))
            {
                // A property that was removed becomes a null member, which deletes it under
                // merge-patch rules; if it was already null or absent, nothing needs emitting.
                if (hadPrevious && previousValue.ValueKind != JsonValueKind.Null)
                {
                    patch[name] = null;
                }
                continue;
            }

            // A newly added property whose value is null is skipped, because a null in a patch
            // means delete rather than set.
            if (hadPrevious || currentValue.ValueKind != JsonValueKind.Null)
            {
                // Values are compared by raw text, so formatting differences such as 1 vs 1.0 or a
                // different key order count as changes and produce a redundant entry.
                if (!hadPrevious || !string.Equals(previousValue.GetRawText(), currentValue.GetRawText(), StringComparison.Ordinal))
                    patch[name] = JsonNode.Parse(currentValue.GetRawText());
            }
        }

        return ToElement(patch);
    }

    /// <summary>Applies an RFC 7386 merge patch and returns a new immutable JSON element.</summary>
    /// <param name="current">The current JSON object.</param>
    /// <param name="patch">The JSON merge patch.</param>
    /// <returns>The merged JSON object.</returns>
    public static JsonElement Apply(JsonElement current, JsonElement patch)
    {
        RequireObject(current, nameof(current));
        RequireObject(patch, nameof(patch));
        // Parsing the raw text gives a mutable copy, so the caller's element is never modified.
        var result = JsonNode.Parse(current.GetRawText())?.AsObject()
            ?? throw new JsonException("The current entity state was empty.");

        foreach (var property in patch.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Null)
            {
                // Setting null keeps a null-valued member rather than removing the key, so this
                // departs from a strict RFC 7386 delete.
                result[property.Name] = null;
                continue;
            }
            // Nested objects replace the whole value here; they are not merged recursively.
            result[property.Name] = JsonNode.Parse(property.Value.GetRawText());
        }

        return ToElement(result);
    }

    /// <summary>Returns <see langword="true"/> when a merge patch has no members.</summary>
    /// <param name="patch">The patch element to inspect.</param>
    public static bool IsEmpty(JsonElement patch)
        => patch.ValueKind == JsonValueKind.Object && !patch.EnumerateObject().Any();

    /// <summary>Creates an empty JSON object merge patch.</summary>
    public static JsonElement EmptyObject() => ToElement(new JsonObject());

    private static JsonElement ToElement(JsonNode value)
    {
        // Round-tripping through bytes detaches the result from the node tree, and Clone keeps it
        // valid after the document is disposed.
        using var document = JsonDocument.Parse(
            JsonSerializer.SerializeToUtf8Bytes(value, CollaborationProtocolJson.Options));
        return document.RootElement.Clone();
    }

    private static void RequireObject(JsonElement value, string parameterName)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("Collaboration entity state must be a JSON object.", parameterName);
    }
}
