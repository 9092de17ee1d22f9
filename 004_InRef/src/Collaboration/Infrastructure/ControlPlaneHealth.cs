using System.Text.Json.Serialization;

namespace InRef.Collaboration.Infrastructure;

/// <summary>
/// The body of a control plane's GET /health answer, for example
/// {"status":"ok","service":"inref-control-plane"}.
/// </summary>
internal sealed record ControlPlaneHealth(
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("service")] string? Service);
