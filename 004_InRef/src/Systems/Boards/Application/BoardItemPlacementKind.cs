/*
 * Kinds of item a board can place, from text and notes through models and gauges to math text in
 * display and inline display forms.
 */
using System.Text.Json;
using System.Windows;
using InRef.ViewModels;
using SharpDX;
using MediaPoint = System.Windows.Point;
using MediaSize = System.Windows.Size;
using RectangleDouble = System.Windows.Rect;
using SharpDXVector3 = SharpDX.Vector3;

namespace InRef.Systems.Boards.Application;

public enum BoardItemPlacementKind
{
    Text,
    CodeBlock,
    Note,
    FeedbackNote,
    Table,
    Shape,
    Icon,
    Group,
    Model,
    Interactive,
    Gauge,
    MathDisplayText,
    MathInlineDisplayText
}
