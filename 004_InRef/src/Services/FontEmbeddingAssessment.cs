using System.Windows.Media;

namespace InRef.Services;

/// <summary>
/// The outcome of checking a font file's embedding rights: whether its bytes may be embedded in an
/// editable board, the right that decided it (when one was read), and a message for the user.
/// </summary>
public sealed record FontEmbeddingAssessment(
    bool CanEmbedForEditing,
    FontEmbeddingRight? EmbeddingRight,
    string Message);
