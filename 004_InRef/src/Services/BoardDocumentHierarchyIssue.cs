namespace InRef.Services;

/// <summary>
/// One problem BoardDocumentHierarchyValidator found: a snake_case code such as "parent_cycle", the
/// item it concerns (null when the item has no id) and a readable message.
/// </summary>
internal sealed record BoardDocumentHierarchyIssue(string Code, Guid? ItemId, string Message);
