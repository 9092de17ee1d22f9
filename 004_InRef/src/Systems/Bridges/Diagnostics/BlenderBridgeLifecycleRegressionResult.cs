/*
 * Immutable result of a Blender bridge lifecycle regression check: counts and bytes of retained
 * archive manifests, plus a boolean for each checked cleanup, preservation or limit behaviour.
 */
namespace InRef.Systems.Bridges.Diagnostics;

internal sealed record BlenderBridgeLifecycleRegressionResult(
    int RetainedArchiveManifests,
    long RetainedArchiveBytes,
    bool ActiveJobPreserved,
    bool ReparseSentinelPreserved,
    bool CancelledProcessTreeStopped,
    bool TimeoutProcessTreeStopped,
    bool LateWritesPrevented,
    bool HostileReceiptRejected,
    bool OversizedBundleRejected,
    bool FileCountLimitEnforced,
    bool AggregateLimitEnforced,
    bool FingerprintReparseSentinelPreserved);
