using InRef.Models;
using InRef.Systems.Diagnostics.Smoke;

namespace InRef.Services.Package;

/// <summary>
/// Runs the .inref package checks on their own: a write, validate and read round trip, refusal of
/// a file that is not a package, and the package maintenance, cache and media-session checks.
/// Prints one PASS or FAIL line per check.
/// </summary>
internal static class InRefPackageRegressionRunner
{
    public const string CommandLineSwitch = "--package-regression-smoke";

    /// <summary>
    /// Returns false when the switch is absent, so normal startup continues.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, Run, out exitCode);

    /// <summary>
    /// Every check runs even after an earlier one fails; the run fails only at the end.
    /// </summary>
    private static object Run(string outputDirectory)
    {
        var report = new RuntimeRegressionSmokeRunner.Report();
        Check(report, "PackageRoundTrip", () => RunRoundTrip(outputDirectory));
        Check(report, "PackageMaintenancePolicy", PackageMaintenancePolicyRegressionChecks.Run);
        Check(report, "PackageCacheLifecycle", PackageCacheLifecycleRegressionChecks.Run);
        Check(report, "EncryptedMediaSessionLifecycle", EncryptedMediaSessionDirectoryPolicyRegressionChecks.Run);
        foreach (string entry in report.Entries) Console.WriteLine(entry);
        Console.WriteLine(report.Summary);
        // Checked after printing so every PASS or FAIL line is shown first.
        DiagnosticSmokeRun.Require(!report.HasFailures, report.Summary);
        return report.Entries;
    }

    private static void RunRoundTrip(string outputDirectory)
    {
        string path = Path.Combine(outputDirectory, "round-trip.inref");
        // A non-default title and palette make the read-back comparison meaningful.
        var document = new BoardDocument { Title = "Package regression", ColorPaletteArgb = [0xFF336699u, 0xFFCC8844u] };
        InRefPackageWriter.Write(path, document);
        Require(InRefPackageReader.IsPackedPackage(path) && !InRefPackageReader.IsEncryptedPackage(path), "The written board is not an unencrypted packed package.");

        var validation = InRefPackageValidator.Validate(path);
        Require(!validation.HasErrors, "The written package did not validate: "
            + string.Join("; ", validation.Issues.Select(static issue => issue.Code + " " + issue.Message)));

        BoardDocument read = InRefPackageReader.ReadDocument(path);
        Require(read.Title == document.Title && read.ColorPaletteArgb.SequenceEqual(document.ColorPaletteArgb),
            "The package did not read back the board it was written with.");

        string notAPackage = Path.Combine(outputDirectory, "not-a-package.inref");
        File.WriteAllText(notAPackage, "plain text, not a board");
        // Both package detection and the validator must reject the plain text file.
        Require(!InRefPackageReader.IsPackedPackage(notAPackage) && InRefPackageValidator.Validate(notAPackage).HasErrors,
            "A file that is not a package was accepted.");
    }

    private static void Check(RuntimeRegressionSmokeRunner.Report report, string name, Action check)
    {
        // GetBaseException reports the innermost message when a failure is wrapped.
        try { check(); report.AddPass(name); }
        catch (Exception exception) { report.AddFail(name, exception.GetBaseException().Message); }
    }

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
