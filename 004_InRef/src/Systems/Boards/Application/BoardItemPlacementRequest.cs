/*
 * Immutable description of one placement request: the item kind, plus the shape, icon, model,
 * interactive or gauge options that kind reads, with defaults for the rest.
 */
using InRef.ViewModels;

namespace InRef.Systems.Boards.Application;

public sealed record BoardItemPlacementRequest(
    BoardItemPlacementKind Kind,
    ImageItemViewModel.ShapePresetKind ShapePreset = ImageItemViewModel.ShapePresetKind.Rectangle,
    string? ShapeGeometryData = null,
    string? ShapeName = null,
    string? ShapeText = null,
    string? IconGlyph = null,
    string? IconCatalogId = null,
    string? IconName = null,
    BoardModelPlacementPayload? ModelPlacement = null,
    ImageItemViewModel.InteractiveStyleKind InteractiveStyle = ImageItemViewModel.InteractiveStyleKind.Checkbox,
    ImageItemViewModel.GaugeStyleKind GaugeStyle = ImageItemViewModel.GaugeStyleKind.Scale)
{
    /// <summary>
    /// The controller uses this label in status text, lowercased in some messages. Interactive
    /// items take their label from the chosen style, and any unlisted kind shows as "Item".
    /// </summary>
    public string DisplayName => Kind switch
    {
        BoardItemPlacementKind.Text => "Text",
        BoardItemPlacementKind.CodeBlock => "Code block",
        BoardItemPlacementKind.Note => "Note",
        BoardItemPlacementKind.FeedbackNote => "Feedback note",
        BoardItemPlacementKind.Table => "Table",
        BoardItemPlacementKind.Shape => "Shape",
        BoardItemPlacementKind.Icon => "Icon",
        BoardItemPlacementKind.Group => "Group",
        BoardItemPlacementKind.Model => "3D model",
        BoardItemPlacementKind.Interactive => ImageItemViewModel.GetInteractiveStyleDisplayName(InteractiveStyle),
        BoardItemPlacementKind.Gauge => "Gauge",
        _ => "Item"
    };
}
