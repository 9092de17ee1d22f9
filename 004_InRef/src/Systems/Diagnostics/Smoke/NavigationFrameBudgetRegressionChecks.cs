/*
 * Exercises NavigationFrameBudget with hand-built samples. Summarize is run on a 1 to 100 ms ramp,
 * on invalid values and on an empty list; the argument checks cover a zero budget and a NaN frame
 * rate; Evaluate is run on a passing run, a slow input, missing timings and an incomplete route.
 * Each expectation goes through Require with a message naming the rule broken. Run takes no output
 * folder, so TryRunFromArgs wraps it in a lambda that returns null as its evidence.
 */
using InRef.Services;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Checks the frame-budget rules that gate the real-mouse navigation runs: percentile ranking,
/// invalid-sample handling, the over-budget count and the pass/fail assessment.
/// </summary>
internal static class NavigationFrameBudgetRegressionChecks
{
    public const string CommandLineSwitch = "--navigation-frame-budget-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, _ => { Run(); return null; }, out exitCode);

    public static void Run()
    {
        // 1..100 ms: the nearest-rank percentiles are the 50th, 95th and 99th values.
        double[] ramp = Enumerable.Range(1, 100).Select(static value => (double)value).ToArray();
        var distribution = NavigationFrameBudget.Summarize(ramp, 60d);
        // With a 60 ms budget the samples 61 to 100 exceed it, giving 40. Nearest rank takes the
        // ceiling of p times 100, so P95 is the 95th sorted value, 95.
        Require(distribution is { SampleCount: 100, InvalidSampleCount: 0, P50Ms: 50d, P95Ms: 95d, P99Ms: 99d, MaxMs: 100d, SamplesOverBudget: 40 },
            "Summarize did not rank the samples by nearest rank or count the samples over budget.");

        var withInvalid = NavigationFrameBudget.Summarize([double.NaN, -1d, double.PositiveInfinity, 4d], 16d);
        // NaN, -1 and positive infinity are counted as invalid and dropped, leaving 4 as the only
        // ranked value, so P50 and Max are both 4.
        Require(withInvalid is { SampleCount: 4, InvalidSampleCount: 3, P50Ms: 4d, MaxMs: 4d } && !withInvalid.WithinBudget,
            "Invalid samples must be counted, kept out of the percentiles, and fail the budget.");
        Require(NavigationFrameBudget.Summarize([], 16d) is { SampleCount: 0, P99Ms: 0d, WithinBudget: true },
            "An empty sample list must summarize to zeros.");
        RequireThrows(() => NavigationFrameBudget.Summarize([1d], 0d), "A zero budget must be rejected.");
        RequireThrows(() => NavigationFrameBudget.Evaluate(double.NaN, true, true, [], [], [], [], [], []), "A NaN frame rate must be rejected.");

        double[] fast = [4d, 5d, 6d];
        var passed = NavigationFrameBudget.Evaluate(60d, true, true, [], [0d, 100d, 400d], fast, fast, fast, []);
        // At 60 FPS the budget is 1000 / 60, about 16.67 ms, compared within 1e-9 because it is
        // not exact in binary.
        Require(passed.Passed && Math.Abs(passed.BudgetMs - 1000d / 60d) < 1e-9,
            $"A run inside the 60 FPS budget must pass: {string.Join(" ", passed.Failures)}");
        // Inputs at 0 and 100 ms fall in the first 250 ms; the one at 400 ms is steady state.
        Require(passed.First250MsInputToPresentation.SampleCount == 2 && passed.SteadyInputToPresentation.SampleCount == 1,
            "Input-to-presentation samples were not split at 250 ms after the first input.");
        Require(!passed.PhysicalPresentationVerified, "WPF callbacks must never claim physical presentation.");

        // The slow run passes false as its first flag and a single 40 ms latency, well over 16.67
        // ms, so it must fail on the input-to-presentation timing.
        var slow = NavigationFrameBudget.Evaluate(60d, false, true, [], [0d], [40d], fast, fast, []);
        Require(!slow.Passed && slow.Failures.Any(static failure => failure.StartsWith("Input-to-WPF-presentation", StringComparison.Ordinal)),
            "An input answered after 40 ms must fail the 60 FPS gate, enforced or not.");
        var missing = NavigationFrameBudget.Evaluate(60d, true, true, [], [], [], [], [], []);
        // With every sample list empty, exactly three failures are expected, one per required
        // timing.
        Require(!missing.Passed && missing.Failures.Count == 3, "Each required timing without samples must fail.");
        var invalidRoute = NavigationFrameBudget.Evaluate(60d, true, false, [], [0d], fast, fast, fast, []);
        Require(!invalidRoute.Passed, "An incomplete navigation route must never pass on its timings.");
    }

    /// <summary>
    /// Only ArgumentOutOfRangeException counts as the expected rejection; any other exception
    /// propagates.
    /// </summary>
    private static void RequireThrows(Action action, string message)
    {
        try { action(); }
        catch (ArgumentOutOfRangeException) { return; }
        throw new InvalidOperationException(message);
    }

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
