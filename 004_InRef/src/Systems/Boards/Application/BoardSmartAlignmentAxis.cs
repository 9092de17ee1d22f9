/*
 * Axis of a smart alignment guide: vertical or horizontal.
 */
using System.Windows;
using InRef.ViewModels;

namespace InRef.Systems.Boards.Application;

internal enum BoardSmartAlignmentAxis
{
    Vertical,
    Horizontal
}
