/*
 * Name sources for outliner batch rename, and where a dragged item lands.
 */
namespace InRef.ViewModels;

public enum OutlinerBatchRenameNameSource
{
    ExistingName,
    Custom,
    ParentName,
    ObjectType
}

public enum OutlinerDropPlacement
{
    RootAppend,
    Before,
    After,
    IntoFolder,
    IntoParent
}
