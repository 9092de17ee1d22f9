/*
 * Dock placement, node kind (stack or split) and split orientation for workspace dock layout
 * nodes.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace InRef.Workspace;

public enum WorkspaceDockPlacement
{
    Center,
    Left,
    Right,
    Top,
    Bottom
}

public enum WorkspaceDockNodeKind
{
    Stack,
    Split
}

public enum WorkspaceDockSplitOrientation
{
    Horizontal,
    Vertical
}
