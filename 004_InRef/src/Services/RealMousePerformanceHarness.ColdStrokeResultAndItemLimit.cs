/*
 * Provides pieces of the real-mouse performance harness: teardown for the cold-stroke observation,
 * records that carry probe, fixture and heartbeat results, and a disposable scope that swaps the
 * current account's entitlements. The scope reaches the non-public setter of
 * AuthSessionCoordinator.CurrentEntitlements through reflection, publishes a snapshot whose
 * "limits.maxBoardItems" gate is raised, and puts the saved snapshot back on Dispose, so callers
 * should hold it in a using block around the diagnostic run.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using InRef.Models.Licensing;
using InRef.Services.Auth;
using InRef.Services.Licensing;
using InRef.ViewModels;

namespace InRef.Services;

public static partial class RealMousePerformanceHarness
{
    private sealed partial class ColdStrokeProbeObservation : IDisposable
    {
        /// <summary>
        /// Detaches the timer tick and rendering handlers so no callback runs after teardown;
        /// ColdStrokeTiming.Stop is called here only when _completed is false, and the
        /// application's shutdown mode is restored last.
        /// </summary>
        public void Dispose()
        {
            _dispatcherTimer.Stop();
            _dispatcherTimer.Tick -= OnDispatcherTick;
            CompositionTarget.Rendering -= OnRendering;
            StopOperationTracking();

            if (!_completed)
            {
                ColdStrokeTiming.Stop();
            }

            Application.Current.ShutdownMode = _previousShutdownMode;
        }

        /// <summary>
        /// Resolved once per type; the null-forgiving operator only silences the warning, so if
        /// DispatcherOperation has no private _method field this holds null.
        /// </summary>
        private static readonly FieldInfo DispatcherOperationCallbackField =
            typeof(DispatcherOperation).GetField(
                "_method",
                BindingFlags.Instance | BindingFlags.NonPublic)!;
    }

    /// <summary>
    /// Times are in milliseconds; FirstInjectedPressToBoardRenderMs is nullable, so consumers must
    /// handle a missing value.
    /// </summary>
    private sealed record ColdStrokeProbeResult(
        bool FullMainWindow,
        bool WelcomeStart,
        int RequestedSettleMilliseconds,
        double GestureStartMs,
        double ObservationEndMs,
        double SetupAndGestureDispatcherGapMaxMs,
        double GestureDispatcherGapMaxMs,
        IReadOnlyList<double> DispatcherEventTimesMs,
        IReadOnlyList<double> CompositionEventTimesMs,
        IReadOnlyList<ColdStrokeTiming.Sample> StageTimings,
        double? FirstInjectedPressToBoardRenderMs);

    /// <summary>
    /// Diagnostic-only replacement for the current-account board item limit.
    /// </summary>
    private sealed class DiagnosticBoardItemLimitScope : IDisposable
    {
        private readonly EntitlementSet _originalEntitlements;
        private readonly MethodInfo _entitlementSetter;
        private bool _disposed;

        private DiagnosticBoardItemLimitScope(
            EntitlementSet originalEntitlements,
            MethodInfo entitlementSetter)
        {
            _originalEntitlements = originalEntitlements;
            _entitlementSetter = entitlementSetter;
        }

        /// <summary>
        /// Throws InvalidOperationException when the property or its setter cannot be found, before
        /// any entitlements are changed.
        /// </summary>
        public static DiagnosticBoardItemLimitScope Enter(int requiredBoardItems)
        {
            MethodInfo? entitlementSetter = typeof(AuthSessionCoordinator)
                .GetProperty(
                    nameof(AuthSessionCoordinator.CurrentEntitlements),
                    BindingFlags.Public | BindingFlags.Static)?
                .GetSetMethod(nonPublic: true);
            if (entitlementSetter is null)
            {
                throw new InvalidOperationException(
                    "The authentication coordinator entitlement setter was not found.");
            }

            // Captured before the setter runs so Dispose can hand back this exact instance.
            EntitlementSet originalEntitlements =
                AuthSessionCoordinator.CurrentEntitlements;
            EntitlementSet elevatedEntitlements =
                LicensingFeatureGateService.GetEffectiveEntitlements();

            FeatureGate? boardItemLimit = elevatedEntitlements.Features
                .FirstOrDefault(feature => string.Equals(
                    feature.FeatureKey,
                    "limits.maxBoardItems",
                    StringComparison.Ordinal));
            // When the effective set has no board-item gate, one is created and added so the limit
            // below always has a target.
            if (boardItemLimit is null)
            {
                boardItemLimit = new FeatureGate
                {
                    FeatureKey = "limits.maxBoardItems",
                };
                elevatedEntitlements.Features.Add(boardItemLimit);
            }

            boardItemLimit.Enabled = true;
            // Never lowers an existing limit: required 500 with limit 200 gives 500; with limit
            // 1000 it stays 1000; with no limit it becomes 500.
            boardItemLimit.Limit = Math.Max(
                requiredBoardItems,
                boardItemLimit.Limit ?? 0);

            // Publish one replacement snapshot.
            entitlementSetter.Invoke(
                null,
                [elevatedEntitlements]);
            return new DiagnosticBoardItemLimitScope(
                originalEntitlements,
                entitlementSetter);
        }

        /// <summary>
        /// Repeated calls do nothing after the first, so the original snapshot is restored once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _entitlementSetter.Invoke(null, [_originalEntitlements]);
        }
    }

    /// <summary>
    /// Immutable pair of integer screen coordinates.
    /// </summary>
    private readonly struct NativeMousePoint
    {
        public readonly int X;
        public readonly int Y;

        public NativeMousePoint(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    private sealed record DenseVectorFixture(
        ImageItemViewModel Target,
        int ShapeCount,
        int LinkCount,
        int WideDocumentShapeCount,
        int TallDocumentShapeCount,
        int CustomShapeCount);

    /// <summary>
    /// MaximumGapMs and the event times describe one observation window of ObservationMilliseconds.
    /// </summary>
    private sealed record CompositionHeartbeatAnalysis(
        int RenderingEventCount,
        double ObservationMilliseconds,
        double MaximumGapMs,
        IReadOnlyList<double> RenderingEventTimesMs);

    private readonly record struct WheelInputPlan(int DirectionChangeCount);
}
