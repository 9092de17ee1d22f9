/*
 * Holds a board's path, fingerprint and external references; HasExternalReferences is true when
 * any are listed.
 */
using System.Collections.Generic;

namespace InRef.Services;

internal sealed record BoardExternalReferenceAssessment(
    string BoardPath,
    string Fingerprint,
    IReadOnlyList<string> ExternalReferences)
{
    public bool HasExternalReferences => ExternalReferences.Count > 0;
}
