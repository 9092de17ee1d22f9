/*
 * Builds a fixture under a GUID folder and runs the model ingress checks in order: the OBJ
 * companion plan, a round trip of the portable payload into a board folder, plain bytes for a
 * model with no companions, rejection of hostile, truncated and plain payloads for a managed
 * import, staging cleanup, and preview size bounds. Run is handed to DiagnosticSmokeRun.TryRun
 * under its command-line switch and returns the companion list and payload size as evidence. The
 * fixture root is deleted in a finally block, and any error from that is swallowed.
 */
using System.Text;
using InRef.Services;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Checks how model files enter the app: an OBJ travels with the material libraries and maps it
/// names from its own folder (never one outside it), the portable payload writes back byte for
/// byte, a payload naming a path outside its folder is refused, and preview sizes stay bounded.
/// </summary>
internal static class Model3DIngressRegressionChecks
{
    public const string CommandLineSwitch = "--model-ingress-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, Run, out exitCode);

    private static object Run(string outputDirectory)
    {
        string root = Path.Combine(outputDirectory, "fixture-" + Guid.NewGuid().ToString("N"));
        try
        {
            string source = Path.Combine(root, "source", "model");
            Directory.CreateDirectory(Path.Combine(source, "textures"));
            string obj = Path.Combine(source, "crate.obj");
            // The OBJ names only crate.mtl, and that material library names one map inside the
            // folder and one reached through two parent steps.
            File.WriteAllText(obj, "mtllib crate.mtl\nv 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
            File.WriteAllText(Path.Combine(source, "crate.mtl"), "newmtl wood\nmap_Kd textures/wood.png\nbump ../../outside.png\n");
            File.WriteAllBytes(Path.Combine(source, "textures", "wood.png"), [137, 80, 78, 71, 1, 2, 3]);
            // From root/source/model, ../../outside.png resolves to root/outside.png, so the file
            // really exists and only the containment rule can keep it out of the plan.
            File.WriteAllBytes(Path.Combine(root, "outside.png"), [9, 9, 9]);

            var plan = Model3DIngressPolicy.CreateObjIngressPlan(obj);
            // Companion paths are relative to the OBJ folder, and Path.Combine uses the platform
            // separator for the map's expected path; the exact count of 2 rules out outside.png.
            Require(plan.CompanionPaths.Count == 2 && plan.CompanionPaths.Contains("crate.mtl")
                    && plan.CompanionPaths.Contains(Path.Combine("textures", "wood.png")),
                "The OBJ plan did not take exactly its own material library and map: " + string.Join(", ", plan.CompanionPaths));

            byte[] payload = Model3DIngressPolicy.CreatePortableModelPayload(obj);
            Require(Model3DIngressPolicy.IsPortableModelPayload(payload), "An OBJ with companions was not packed as a portable payload.");
            // Writing into a new board folder shows that the payload carries its companions: the
            // map must appear at textures/wood.png beside the written model, byte for byte.
            string written = Model3DIngressPolicy.MaterializePortableModelPayload(payload, Path.Combine(root, "board", "crate.obj"));
            Require(File.ReadAllBytes(written).AsSpan().SequenceEqual(File.ReadAllBytes(obj))
                    && File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(written)!, "textures", "wood.png")).AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(source, "textures", "wood.png"))),
                "The portable payload did not write the model and its map back unchanged.");
            Require(!File.Exists(Path.Combine(root, "board", "outside.png")), "A file outside the OBJ folder travelled with it.");

            string stl = Path.Combine(source, "part.stl");
            File.WriteAllText(stl, "solid part\nendsolid part\n");
            // An STL with no companion files must come back as its own bytes, not wrapped in the
            // portable format.
            byte[] plain = Model3DIngressPolicy.CreatePortableModelPayload(stl);
            Require(!Model3DIngressPolicy.IsPortableModelPayload(plain) && plain.AsSpan().SequenceEqual(File.ReadAllBytes(stl)),
                "A model without companions was not carried as its own bytes.");

            string staging = Path.Combine(root, "staging");
            // The hostile payload must be rejected with InvalidDataException and must leave no
            // escaped.obj at the fixture root or in staging.
            RequireInvalid(() => Model3DIngressPolicy.MaterializePortableModelForManagedImport(Escaping(), staging, null, CancellationToken.None),
                "A payload naming a file outside its folder was written.");
            Require(!File.Exists(Path.Combine(root, "escaped.obj")) && !File.Exists(Path.Combine(staging, "escaped.obj")),
                "A file of a hostile payload escaped its folder.");
            // Half of a valid payload checks that a cut-off stream is refused rather than partly
            // written.
            RequireInvalid(() => Model3DIngressPolicy.MaterializePortableModelForManagedImport(payload[..(payload.Length / 2)], staging, null, CancellationToken.None),
                "A truncated payload was written.");
            RequireInvalid(() => Model3DIngressPolicy.MaterializePortableModelForManagedImport(plain, staging, null, CancellationToken.None),
                "A plain model was taken for a managed portable import.");
            Require(Model3DIngressPolicy.TryDeleteStagingDirectory(staging) && !Directory.Exists(staging), "The staging folder was not removed.");

            Model3DIngressPolicy.ValidatePreviewDimensions(1024, 768);
            // 1024 by 768 must pass without throwing; the rejected pairs are a zero width, a
            // negative height, a width of 8193 and a square of 8192 per side.
            foreach (var (width, height) in new[] { (0, 10), (10, -1), (8193, 10), (8192, 8192) })
                RequireInvalid(() => Model3DIngressPolicy.ValidatePreviewDimensions(width, height), $"A {width}x{height} preview was accepted.");
            return new { companions = plan.CompanionPaths, payloadBytes = payload.Length };
        }
        finally
        {
            try { Directory.Delete(root, recursive: true); } catch { }
        }
    }

    /// <summary>A payload in the portable format whose one file climbs out of its folder.</summary>
    private static byte[] Escaping()
    {
        using var stream = new MemoryStream();
        // The bytes written are the raw magic bytes, a single byte 1, an Int32 1, the path as a
        // BinaryWriter length-prefixed UTF-8 string, an Int32 3, and then three raw bytes.
        // leaveOpen keeps the stream usable after the writer is disposed, so ToArray can read it.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write("INREFMDL"u8);
            writer.Write((byte)1);
            writer.Write(1);
            writer.Write("../../escaped.obj");
            writer.Write(3);
            writer.Write("v 0"u8);
        }
        return stream.ToArray();
    }

    private static void RequireInvalid(Action action, string message)
    {
        try { action(); }
        catch (InvalidDataException) { return; }
        throw new InvalidOperationException(message);
    }

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
