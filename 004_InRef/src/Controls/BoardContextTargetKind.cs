/*
 * Names the kinds of board element that a context action can target.
 */
namespace InRef.Controls;

public enum BoardContextTargetKind
{
    Canvas,
    Item,
    Link,
    FeedbackNote
}
