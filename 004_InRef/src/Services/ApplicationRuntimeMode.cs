/*
 * Reports offline mode only when INREF_RUNTIME_OFFLINE is exactly "1", compared ordinally.
 */
using System;

namespace InRef.Services;

public static class ApplicationRuntimeMode
{
    public static bool IsOffline
        => string.Equals(Environment.GetEnvironmentVariable("INREF_RUNTIME_OFFLINE"), "1", StringComparison.Ordinal);
}
