/*
 * Enumerates the actions an inspector panel can raise. They cover text and font editing, colour
 * pickers and swatches for text, boxes, notes, containers, folders, image frames, flows, shapes
 * and links, and playback or preview controls for audio, models and video.
 */
namespace InRef.Controls;

public enum InspectorActionKind
{
    WorkspaceSurfaceActivated,
    PickTextColor,
    EditTextOnBoard,
    CopyCodeBlock,
    OpenFontLibrary,
    InstalledFontSelectionChanged,
    InstalledFontInputGotKeyboardFocus,
    InstalledFontInputTextChanged,
    InstalledFontInputLostKeyboardFocus,
    PickTextBoxFill,
    PickTextBoxBorder,
    PickNoteTint,
    PickContainerTint,
    PickFolderTint,
    FolderTintSwatch,
    PickImageFrameColor,
    ImageFrameColorSwatch,
    ToggleAudioPlayback,
    StopAudioPlayback,
    ToggleModelInspection,
    RefreshModelPreview,
    ToggleVideoPlayback,
    OpenVideoSource,
    CopyVideoUrl,
    RefreshVideoPoster,
    PickSegmentationColor,
    PickFlowFill,
    PickFlowBorder,
    PickFlowText,
    PickShapeFill,
    PickShapeBorder,
    PickLinkColor
}
