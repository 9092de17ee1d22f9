/*
 * Small view-option enums: audio role, details tab, grid style, message tone, feedback marker,
 * tool details and join mode. Several are byte-backed, and each enum's first member is its zero
 * default.
 */
namespace InRef.ViewModels;

public enum AudioBoardRole : byte
{
    Music,
    SoundEffect
}

public enum BoardDetailsTab
{
    General,
    View
}

public enum BoardGridStyle : byte
{
    Lines,
    Dots
}

public enum EditorStatusMessageTone
{
    Neutral,
    Success,
    Warning,
    Error
}

public enum FeedbackNoteMarkerStyle
{
    Circle,
    Pin,
    Diamond
}

public enum ToolDetailsId
{
    None,
    Pen,
    Eraser,
    Snip,
    Text,
    Arrow,
    RasterPaint,
    Brush,
    Selection,
    Eyedropper
}

internal enum EditorContextJoinMode
{
    None,
    StrokeMerge,
    ShapeGroup,
    RasterMerge
}
