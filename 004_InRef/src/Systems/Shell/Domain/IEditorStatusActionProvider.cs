/*
 * Resolves a status action for a context, or returns null for none.
 */
namespace InRef.Systems.Shell.Domain;

public interface IEditorStatusActionProvider
{
    string ProviderId { get; }
    EditorStatusActionContribution? Resolve(EditorStatusActionContext context);
}
