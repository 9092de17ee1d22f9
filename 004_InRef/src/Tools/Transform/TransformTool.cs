namespace InRef.Tools.Transform;

/// <summary>Board transform tool identity that delegates to the existing selection transform semantics.</summary>
public sealed class TransformTool : BoardToolBase
{
    /// <summary>Creates the board transform tool.</summary>
    public TransformTool()
        : base(BoardToolId.Transform, "Transform")
    {
    }
}
