/*
 * Record grouping an image item, a board link and an output path.
 */
using InRef.ViewModels;
namespace InRef;

internal sealed record AiImagePlacementResult(ImageItemViewModel Image, BoardLinkViewModel Link, string OutputPath);
