/*
 * Builds the Video insert menu entry with two children, one for a pasted link and one for local
 * files. Each entry is given an id, a label, a tooltip, a slash-separated menu path and an
 * optional icon.
 */
using System.Windows.Media;

namespace InRef.ViewModels;

public static class EditorMediaMenuFactory
{
    public static EditorMenuItemViewModel CreateVideoMenuItem(
        ImageSource? videoIcon,
        ImageSource? linkIcon,
        ImageSource? fileIcon)
    {
        var videoItem = Create(
            "insert.video",
            "Video",
            "Add a video from a link or a local video file.",
            "Add/Video",
            videoIcon);
        // Each child's MenuPath extends the parent's "Add/Video" path by one segment.
        videoItem.Children.Add(Create(
            "insert.videoLink",
            "Link…",
            "Paste a YouTube or other supported video link.",
            "Add/Video/Link",
            linkIcon));
        videoItem.Children.Add(Create(
            "insert.videoFile",
            "Video File…",
            "Choose one or more video files from this computer.",
            "Add/Video/Video File",
            fileIcon));
        return videoItem;
    }

    /// <summary>
    /// Every item is created enabled. A null icon is passed through unchanged as IconData.
    /// </summary>
    private static EditorMenuItemViewModel Create(
        string id,
        string label,
        string toolTip,
        string menuPath,
        ImageSource? icon) =>
        new()
        {
            Id = id,
            Label = label,
            ToolTip = toolTip,
            MenuPath = menuPath,
            IsEnabled = true,
            IconData = icon
        };
}
