/*
 * Turns timing samples from a navigation run into percentile summaries and a pass/fail assessment
 * against a per-frame budget derived from a target frame rate. Evaluate converts the frame rate to
 * milliseconds and summarizes each sample list with Summarize. It splits input-to-presentation
 * latencies into an early window and the rest, and collects readable failure messages through a
 * local gate. The resulting Assessment passes only when the route completed and no failure was
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InRef.Services;

public static class NavigationFrameBudget
{
    public static Distribution Summarize(IReadOnlyList<double> samples, double budgetMs)
    {
        // A zero, negative, NaN or infinite budget throws before any sample is read.
        if (!double.IsFinite(budgetMs) || budgetMs <= 0d)
            throw new ArgumentOutOfRangeException(nameof(budgetMs));

        // Negative, NaN and infinite samples are dropped rather than clamped, and the next step
        // counts them as invalid by the length difference.
        var sorted = samples
            .Where(sample => double.IsFinite(sample) && sample >= 0d)
            .Order()
            .ToArray();
        var invalidSampleCount = samples.Count - sorted.Length;
        var p50 = Percentile(.50);
        var p95 = Percentile(.95);
        var p99 = Percentile(.99);
        var maximum = sorted.Length == 0 ? 0d : sorted[^1];
        // The 1e-6 ms tolerance keeps samples that equal the budget up to floating-point rounding
        // from being counted as over budget.
        return new Distribution(
            samples.Count,
            invalidSampleCount,
            p50,
            p95,
            p99,
            maximum,
            sorted.Count(sample => sample > budgetMs + 1e-6));

        // Nearest-rank percentile: the index is ceil(n*p)-1, clamped to the array. With 10
        // samples, p50 gives index 4 (the fifth smallest) and p95 gives ceil(9.5)-1 = 9 (the
        // largest); an empty array yields 0.
        double Percentile(double percentile)
            => sorted.Length == 0
                ? 0d
                : sorted[Math.Clamp((int)Math.Ceiling(sorted.Length * percentile) - 1, 0, sorted.Length - 1)];
    }

    public static Assessment Evaluate(
        double targetFps,
        bool enforced,
        bool routeValid,
        IReadOnlyList<double> renderCpuMs,
        IReadOnlyList<double> inputTimesMs,
        IReadOnlyList<double> inputToPresentationMs,
        IReadOnlyList<double> movingPresentationGapsMs,
        IReadOnlyList<double> postGestureCallbackGapsMs,
        IReadOnlyList<double> startupWorkMs)
    {
        if (!double.IsFinite(targetFps) || targetFps <= 0d)
            throw new ArgumentOutOfRangeException(nameof(targetFps));

        // Every distribution is judged against this one budget; for example, 60 FPS gives about
        // 16.667 ms.
        var budget = 1000d / targetFps;
        var renderCpu = Summarize(renderCpuMs, budget);
        var inputToPresentation = Summarize(inputToPresentationMs, budget);
        var movingGaps = Summarize(movingPresentationGapsMs, budget);
        var postGestureGaps = Summarize(postGestureCallbackGapsMs, budget);
        var startup = Summarize(startupWorkMs, budget);

        var firstSamples = new List<double>();
        var steadySamples = new List<double>();
        // The early window ends 250 ms after the first entry of inputTimesMs, which is taken as
        // the start of input.
        var firstInput = inputTimesMs.Count == 0 ? 0d : inputTimesMs[0] + 250d;
        // Input times and latencies are paired by index, so extra entries in the longer list are
        // ignored; invalid values are split unfiltered and are caught when each part is
        // summarized.
        for (var index = 0; index < Math.Min(inputTimesMs.Count, inputToPresentationMs.Count); index++)
            (inputTimesMs[index] <= firstInput ? firstSamples : steadySamples).Add(inputToPresentationMs[index]);

        var failures = new List<string>();
        // requireSamples makes an empty list a failure, while invalid and over-budget samples fail
        // in every case.
        void Gate(string name, Distribution timing, bool requireSamples)
        {
            if (requireSamples && timing.SampleCount == 0) failures.Add($"{name} has no samples.");
            if (timing.InvalidSampleCount > 0) failures.Add($"{name} has {timing.InvalidSampleCount} invalid samples.");
            if (timing.SamplesOverBudget > 0)
                failures.Add($"{name}: {timing.SamplesOverBudget}/{timing.SampleCount} samples exceed " +
                    $"{budget:0.###} ms ({targetFps:0.##} FPS budget); p99 {timing.P99Ms:0.###} ms, max {timing.MaxMs:0.###} ms.");
        }

        // An invalid route fails the assessment even when every timing is within budget.
        if (!routeValid)
            failures.Add("The navigation route did not complete correctly; its timings cannot establish a performance pass.");
        // Board CPU and startup timings may be empty without failing.
        Gate("Board CPU recording", renderCpu, requireSamples: false);
        Gate("Input-to-WPF-presentation", inputToPresentation, requireSamples: true);
        Gate("Moving WPF-presentation gap", movingGaps, requireSamples: true);
        Gate("Post-gesture WPF callback gap", postGestureGaps, requireSamples: true);
        Gate("Selection/setup and gesture-start elapsed", startup, requireSamples: false);

        // The early and steady input splits are reported but not gated.
        return new Assessment(
            targetFps,
            budget,
            enforced,
            routeValid,
            renderCpu,
            inputToPresentation,
            movingGaps,
            postGestureGaps,
            Summarize(firstSamples, budget),
            Summarize(steadySamples, budget),
            startup,
            failures);
    }

    public sealed record Distribution(
        int SampleCount,
        int InvalidSampleCount,
        double P50Ms,
        double P95Ms,
        double P99Ms,
        double MaxMs,
        int SamplesOverBudget)
    {
        /// <summary>
        /// SampleCount is not checked, so an empty distribution counts as within budget.
        /// </summary>
        public bool WithinBudget => InvalidSampleCount == 0 && SamplesOverBudget == 0;
    }

    public sealed record Assessment(
        double TargetFps,
        double BudgetMs,
        bool Enforced,
        bool RouteValid,
        Distribution RenderCpu,
        Distribution InputToPresentation,
        Distribution MovingPresentationGaps,
        Distribution PostGestureCallbackGaps,
        Distribution First250MsInputToPresentation,
        Distribution SteadyInputToPresentation,
        Distribution StartupWork,
        IReadOnlyList<string> Failures)
    {
        /// <summary>
        /// Enforced does not affect the result; callers decide what a failed assessment means.
        /// </summary>
        public bool Passed => RouteValid && Failures.Count == 0;
        /// <summary>WPF rendering callbacks are not a monitor scanout trace.</summary>
        public bool PhysicalPresentationVerified => false;
        public string MeasurementBasis =>
            "WPF input dispatch, board CPU recording and CompositionTarget.Rendering callbacks; physical monitor presentation is not measured.";
    }
}
