/*
 * Bundles a project with a target board and folder into one immutable request object; the
 * constructor stores each reference exactly as given, with no null checks.
 */
namespace InRef.ViewModels;

public sealed class BoardProjectMoveRequest
{
    public BoardProjectMoveRequest(
        BoardProjectViewModel project,
        BoardProjectBoardViewModel board,
        BoardProjectFolderViewModel folder)
    {
        Project = project;
        Board = board;
        Folder = folder;
    }

    public BoardProjectViewModel Project { get; }

    public BoardProjectBoardViewModel Board { get; }

    public BoardProjectFolderViewModel Folder { get; }
}
