using InRef.Tools;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Arms a board tool by its id through the tool's own switch, which deactivates the tools it
    /// conflicts with. Returns whether the tool is armed; tools without a switch here return false.
    /// </summary>
    public bool SetActiveTool(BoardToolId tool)
    {
        switch (tool)
        {
            case BoardToolId.Selection:
                ActivateSelectionTool();
                return true;
            case BoardToolId.Pen:
                PenToolEnabled = true;
                return PenToolEnabled;
            case BoardToolId.Arrow:
                ArrowToolEnabled = true;
                return ArrowToolEnabled;
            case BoardToolId.Text:
                TextToolEnabled = true;
                return TextToolEnabled;
            case BoardToolId.Brush:
                BoardBrushToolEnabled = true;
                return BoardBrushToolEnabled;
            default:
                return false;
        }
    }
}
