/*
 * Decides, by board object kind, what appears where and which features apply, and chooses the
 * default stem for generated item names. Folder is the only organisational-only kind, so every
 * other kind renders on the canvas and can take part in canvas parenting. Outliner tint is limited
 * to notes, shapes and folders.
 */
using System.IO;

namespace InRef.ViewModels;

/// <summary>
/// The outliner and canvas intentionally share board-object kind membership so an
/// organisational item cannot be independently introduced into only one surface.
/// </summary>
public static class OutlinerItemKinds
{
    public static bool IsFolder(ImageItemViewModel.BoardObjectKind kind) =>
        kind is ImageItemViewModel.BoardObjectKind.Folder;

    /// <summary>
    /// Every canvas-facing rule below is derived from this one. Adding a kind here removes it from
    /// the canvas and from canvas parenting together.
    /// </summary>
    public static bool IsOrganisationalOnly(ImageItemViewModel.BoardObjectKind kind) =>
        IsFolder(kind);

    public static bool RendersOnBoardCanvas(ImageItemViewModel.BoardObjectKind kind) =>
        !IsOrganisationalOnly(kind);

    public static bool SupportsCanvasParenting(ImageItemViewModel.BoardObjectKind kind) =>
        !IsOrganisationalOnly(kind);

    public static bool SupportsOutlinerTint(ImageItemViewModel.BoardObjectKind kind) =>
        kind is ImageItemViewModel.BoardObjectKind.Note
            or ImageItemViewModel.BoardObjectKind.Shape
            or ImageItemViewModel.BoardObjectKind.Folder;

    public static string GetDefaultGeneratedNameStem(ImageItemViewModel item)
    {
        // A null item still yields a usable stem.
        if (item is null)
        {
            return "Item";
        }

        // Several kinds share a stem: Frame and Group both give "Group", and FlowBox and Shape
        // both give "Shape". Audio takes the item's role label and Interactive takes its style
        // display name. Any other kind uses the file name without its extension, so a path of
        // "C:\refs\cat.png" gives "cat".
        var stem = item.Kind switch
        {
            ImageItemViewModel.BoardObjectKind.Text => "Text",
            ImageItemViewModel.BoardObjectKind.Empty => "Empty",
            ImageItemViewModel.BoardObjectKind.Frame => "Group",
            ImageItemViewModel.BoardObjectKind.FlowBox => "Shape",
            ImageItemViewModel.BoardObjectKind.Shape => "Shape",
            ImageItemViewModel.BoardObjectKind.Video => "Video",
            ImageItemViewModel.BoardObjectKind.Model => "Model",
            ImageItemViewModel.BoardObjectKind.Audio => item.AudioRoleLabel,
            ImageItemViewModel.BoardObjectKind.Table => "Table",
            ImageItemViewModel.BoardObjectKind.Gauge => "Gauge",
            ImageItemViewModel.BoardObjectKind.Interactive =>
                ImageItemViewModel.GetInteractiveStyleDisplayName(item.InteractiveStyle),
            ImageItemViewModel.BoardObjectKind.Group => "Group",
            ImageItemViewModel.BoardObjectKind.Note => "Note",
            ImageItemViewModel.BoardObjectKind.Stroke => "Stroke",
            ImageItemViewModel.BoardObjectKind.Icon => "Icon",
            ImageItemViewModel.BoardObjectKind.Folder => "Folder",
            _ => Path.GetFileNameWithoutExtension(item.Path ?? string.Empty)
        };
        // A blank stem, such as a null path or an empty audio role label, falls back to "Image".
        if (string.IsNullOrWhiteSpace(stem))
        {
            stem = item.Kind == ImageItemViewModel.BoardObjectKind.Video
                ? "Video"
                : "Image";
        }

        return stem;
    }
}
