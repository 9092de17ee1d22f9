using System.Windows;

namespace InRef.UI;

/// <summary>
/// Attached tags that name a workspace area in the window's XAML: its role, a stable id such as
/// "Document.Board", a display title and whether it is the primary area of its role. Workspace
/// bootstrap, composition and focus navigation find the areas by walking the visual tree.
/// </summary>
public static class WorkspaceSurface
{
    public static readonly DependencyProperty RoleProperty = DependencyProperty.RegisterAttached(
        "Role", typeof(WorkspaceSurfaceRole), typeof(WorkspaceSurface), new PropertyMetadata(WorkspaceSurfaceRole.None));

    public static readonly DependencyProperty IdProperty = DependencyProperty.RegisterAttached(
        "Id", typeof(string), typeof(WorkspaceSurface), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.RegisterAttached(
        "Title", typeof(string), typeof(WorkspaceSurface), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsPrimaryProperty = DependencyProperty.RegisterAttached(
        "IsPrimary", typeof(bool), typeof(WorkspaceSurface), new PropertyMetadata(false));

    public static WorkspaceSurfaceRole GetRole(DependencyObject element) => (WorkspaceSurfaceRole)element.GetValue(RoleProperty);

    public static void SetRole(DependencyObject element, WorkspaceSurfaceRole value) => element.SetValue(RoleProperty, value);

    public static string GetId(DependencyObject element) => (string)element.GetValue(IdProperty);

    public static void SetId(DependencyObject element, string value) => element.SetValue(IdProperty, value);

    public static string GetTitle(DependencyObject element) => (string)element.GetValue(TitleProperty);

    public static void SetTitle(DependencyObject element, string value) => element.SetValue(TitleProperty, value);

    public static bool GetIsPrimary(DependencyObject element) => (bool)element.GetValue(IsPrimaryProperty);

    public static void SetIsPrimary(DependencyObject element, bool value) => element.SetValue(IsPrimaryProperty, value);
}
