namespace InRef.ViewModels;

/// <summary>
/// Marks a view model that the tool options bar shows as the active tool's content; the host view
/// picks the bar's view for it by the content's type.
/// </summary>
public interface IToolOptionsBarContent
{
}
