using InRef.Models.Assets;

namespace InRef.Services.Package;

/// <summary>
/// Writes the readable state of a damaged package to a new package: media whose blob can no longer
/// be read is left out (reported as a warning), the rest is rewritten as one clean checkpoint with
/// the source's encryption. The returned report validates the repaired package.
/// </summary>
internal static class InRefPackageRepairService
{
    public static InRefPackageValidationReport Repair(string sourcePath, string destinationPath)
    {
        var document = InRefPackageReader.ReadDocument(sourcePath);
        var kept = new List<PackedAssetRecord>();
        var dropped = new List<string>();
        foreach (var asset in document.PackedAssets ?? [])
        {
            if (asset == null)
                continue;
            if (InRefPackageMediaSource.TryReadBytes(asset.SourcePathHint, out var bytes, out _))
            {
                asset.TransientEncodedBytes = bytes;
                kept.Add(asset);
            }
            else
            {
                dropped.Add(asset.PackedAssetId);
            }
        }

        document.PackedAssets = kept;
        InRefPackageWriter.Write(destinationPath, document, new InRefPackageWriteOptions
        {
            SaveKind = InRefPackageSaveKind.Compact,
            BasePackagePath = sourcePath
        });

        var report = InRefPackageValidator.Validate(destinationPath, verifyBlobHashes: true);
        foreach (var assetId in dropped)
        {
            report.Add(InRefPackageValidationSeverity.Warning, "repair_asset_dropped",
                $"Packed asset '{assetId}' could not be read from the damaged package and was left out.");
        }

        report.RepairedPackageWritten = true;
        report.RepairedPackagePath = Path.GetFullPath(destinationPath);
        return report;
    }
}
