/*
 * Turns one grant file on disk into a GrantRecord. It parses the file's bytes, hands objects
 * without FormatVersion to LoadLegacy and checks a version 2 record field by field. A file that is
 * malformed, unreadable or not a JSON object comes back as null instead of throwing.
 */
using System.Text.Json;

namespace NorveDor.Collaboration.Server;

internal sealed partial class BoardInviteTokenRegistry
{
    /// <summary>
    /// Reads one grant file as Persist writes it (FormatVersion 2, PascalCase fields), or a
    /// legacy record without a version; returns null for anything malformed.
    /// </summary>
    private static GrantRecord? TryLoad(string path)
    {
        try
        {
            // MaxDepth 8 makes a more deeply nested file fail with a JsonException, which the
            // catch below turns into null.
            using var document = JsonDocument.Parse(ReadBoundedGrantFile(path), new JsonDocumentOptions { MaxDepth = 8 });
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            if (!root.TryGetProperty("FormatVersion", out JsonElement version))
            {
                return LoadLegacy(path, root);
            }
            if (!version.TryGetInt32(out int formatVersion) || formatVersion != 2)
            {
                return null;
            }

            string grantId = RequiredString(root, "GrantId", 64);
            string tokenHash = RequiredString(root, "TokenHash", 64);
            if (!IsGrantId(grantId) || !IsHash(tokenHash))
            {
                return null;
            }
            DateTimeOffset? revokedAt = OptionalTimestamp(root, "RevokedAt");
            // Each record gets its own token source. A revoked grant starts already cancelled, so
            // any holder of its Invalidated token sees the revocation at once.
            var invalidated = new CancellationTokenSource();
            if (revokedAt is not null)
            {
                invalidated.Cancel();
            }
            return new GrantRecord(
                grantId,
                tokenHash,
                RequiredRole(root),
                RequiredString(root, "Label", 80, allowEmpty: true),
                RequiredString(root, "Origin", 32),
                RequiredTimestamp(root, "CreatedAt"),
                RequiredTimestamp(root, "UpdatedAt"),
                revokedAt,
                path,
                invalidated);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or IOException)
        {
            return null;
        }
    }
}
