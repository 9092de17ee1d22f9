/*
 * Records grouping a quarantined board item's string references: file, folder, preview, font and
 * video fields, plus a nested record of model material texture paths.
 */
namespace InRef.Services;

internal sealed record QuarantinedBoardItemReferences(
    string Path,
    string LinkedFolderPath,
    string ModelPreviewPath,
    string TextFontSourcePath,
    string VideoPosterPath,
    string VideoUrl,
    QuarantinedModelMaterialReferences ModelMaterial);

internal sealed record QuarantinedModelMaterialReferences(
    string BaseColorPath,
    string NormalPath,
    string HeightPath,
    string RoughnessPath,
    string MetallicPath,
    string EmissivePath,
    string OpacityPath,
    string AmbientOcclusionPath);
