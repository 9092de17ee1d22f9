using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace InRef.Services;

public static partial class Model3DSmokeHarness
{
    /// <summary>
    /// The written preview must carry the current preview contract, and the same pixels re-encoded
    /// without it must read as a legacy still.
    /// </summary>
    private static void ValidateCurrentPreviewContract(string modelPath, string previewPath)
    {
        if (!Model3DPreviewService.HasCurrentPreviewContract(previewPath))
            throw new InvalidDataException($"The preview of '{Path.GetFileName(modelPath)}' does not carry the current preview contract.");

        var legacyPath = previewPath + ".legacy.png";
        try
        {
            var encoder = new PngBitmapEncoder();
            var source = BitmapFrame.Create(new Uri(previewPath), BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad);
            // Only the pixels are carried over; the frame's metadata stays behind.
            encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0)));
            using (var stream = File.Create(legacyPath))
                encoder.Save(stream);
            if (Model3DPreviewService.HasCurrentPreviewContract(legacyPath))
                throw new InvalidDataException("A preview without the contract marker was taken as current.");
        }
        finally
        {
            File.Delete(legacyPath);
        }
    }

    /// <summary>
    /// Both legacy cube files (no UVs) are recognised byte for byte and load as today's cube, with
    /// one texture coordinate per position.
    /// </summary>
    private static void ValidateLegacyPrimitiveUvUpgrade(Model3DPreviewService service, string outputDirectory)
    {
        foreach (var (name, text, hash) in new[]
                 {
                     ("legacy-cube-pre-hard-edge.obj", PreHardEdgeCubeObj, PreHardEdgeCubeHash),
                     ("legacy-cube-hard-edge-pre-uv.obj", HardEdgePreUvCubeObj, HardEdgePreUvCubeHash)
                 })
        {
            var path = Path.Combine(outputDirectory, name);
            File.WriteAllText(path, text, new UTF8Encoding(false));
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), hash, StringComparison.Ordinal))
                throw new InvalidDataException($"The {name} fixture is not byte-identical to its legacy primitive.");
            var geometry = EnumerateGeometry(service.LoadNormalizedModel(path)).ToArray();
            if (geometry.Length == 0 || geometry.Any(model => model.Geometry is not MeshGeometry3D mesh
                    || mesh.TextureCoordinates.Count == 0 || mesh.TextureCoordinates.Count != mesh.Positions.Count))
                throw new InvalidDataException($"The legacy primitive {name} was not upgraded to the current UV layout.");
        }
    }
}
