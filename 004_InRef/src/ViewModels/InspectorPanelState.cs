/*
 * Holds the expanded or collapsed state of each inspector section as a bindable flag, with one
 * backing field per section and each change going through SetField. Most sections start expanded.
 * The board debug and segmentation sections start collapsed because their fields keep the bool
 * default of false. SetAll pushes one value through every public setter in turn, so each section
 * takes the same SetField path that a single toggle would.
 */
using InRef.Foundation;

namespace InRef.ViewModels;

public sealed class InspectorPanelState : ObservableObject
{
    /// <summary>
    /// Left at the default false, so the debug section opens collapsed; only this field and the
    /// segmentation field have no explicit true initializer.
    /// </summary>
    private bool _boardDebugExpanded;
    private bool _penToolExpanded = true;
    private bool _boardOverviewExpanded = true;
    private bool _boardStatsExpanded = true;
    private bool _itemOverviewExpanded = true;
    private bool _transformExpanded = true;
    private bool _imageExpanded = true;
    private bool _appearanceExpanded = true;
    private bool _textExpanded = true;
    private bool _containerExpanded = true;
    private bool _tableExpanded = true;
    /// <summary>
    /// Starts collapsed like the debug section, unlike the sections declared around it.
    /// </summary>
    private bool _segmentationExpanded;
    private bool _noteExpanded = true;
    private bool _flowExpanded = true;
    private bool _shapeExpanded = true;
    private bool _linkExpanded = true;

    public bool PenToolExpanded { get => _penToolExpanded; set => SetField(ref _penToolExpanded, value); }
    public bool BoardOverviewExpanded { get => _boardOverviewExpanded; set => SetField(ref _boardOverviewExpanded, value); }
    public bool BoardStatsExpanded { get => _boardStatsExpanded; set => SetField(ref _boardStatsExpanded, value); }
    public bool BoardDebugExpanded { get => _boardDebugExpanded; set => SetField(ref _boardDebugExpanded, value); }
    public bool ItemOverviewExpanded { get => _itemOverviewExpanded; set => SetField(ref _itemOverviewExpanded, value); }
    public bool TransformExpanded { get => _transformExpanded; set => SetField(ref _transformExpanded, value); }
    public bool ImageExpanded { get => _imageExpanded; set => SetField(ref _imageExpanded, value); }
    public bool AppearanceExpanded { get => _appearanceExpanded; set => SetField(ref _appearanceExpanded, value); }
    public bool TextExpanded { get => _textExpanded; set => SetField(ref _textExpanded, value); }
    public bool ContainerExpanded { get => _containerExpanded; set => SetField(ref _containerExpanded, value); }
    public bool TableExpanded { get => _tableExpanded; set => SetField(ref _tableExpanded, value); }
    public bool SegmentationExpanded { get => _segmentationExpanded; set => SetField(ref _segmentationExpanded, value); }
    public bool NoteExpanded { get => _noteExpanded; set => SetField(ref _noteExpanded, value); }
    public bool FlowExpanded { get => _flowExpanded; set => SetField(ref _flowExpanded, value); }
    public bool ShapeExpanded { get => _shapeExpanded; set => SetField(ref _shapeExpanded, value); }
    public bool LinkExpanded { get => _linkExpanded; set => SetField(ref _linkExpanded, value); }

    /// <summary>
    /// Assigns through the properties rather than the fields, so each of the sixteen sections goes
    /// through SetField. Adding a section means adding a field, a property and a line here, or
    /// SetAll will skip the new section.
    /// </summary>
    public void SetAll(bool isExpanded)
    {
        PenToolExpanded = isExpanded;
        BoardOverviewExpanded = isExpanded;
        BoardStatsExpanded = isExpanded;
        BoardDebugExpanded = isExpanded;
        ItemOverviewExpanded = isExpanded;
        TransformExpanded = isExpanded;
        ImageExpanded = isExpanded;
        AppearanceExpanded = isExpanded;
        TextExpanded = isExpanded;
        ContainerExpanded = isExpanded;
        TableExpanded = isExpanded;
        SegmentationExpanded = isExpanded;
        NoteExpanded = isExpanded;
        FlowExpanded = isExpanded;
        ShapeExpanded = isExpanded;
        LinkExpanded = isExpanded;
    }
}
