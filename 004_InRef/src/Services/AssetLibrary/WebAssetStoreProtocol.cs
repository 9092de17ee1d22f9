/*
 * Builds authenticated JSON requests for a remote asset store and turns its responses into checked
 * values. Responses are read under a byte cap by ReadBoundedAsync, parsed strictly by ParseJson,
 * then taken apart by the Require and Read helpers, each of which throws InvalidDataException on a
 * missing, mistyped, out-of-range or control-character field. ReadOffer combines these helpers to
 * build an AssetStoreOfferRecord and checks that any sale agrees with the effective price. Failed
 * calls become InvalidOperationException through CreateApiException. The class keeps no state; the
 * tag limit is its only shared value.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

internal static class InRefWebAssetStoreProtocol
{
    /// <summary>
    /// Highest number of tags ReadOptionalMetadataTags accepts for one field; each tag may have at
    /// most 64 characters.
    /// </summary>
    internal const int MaximumMetadataTags = 16_384;

    /// <summary>
    /// The body is serialised with the default System.Text.Json options, so property names keep
    /// their .NET casing.
    /// </summary>
    internal static HttpRequestMessage CreateAuthenticatedJsonRequest(
        HttpMethod method,
        Uri uri,
        string accessToken,
        object body)
    {
        HttpRequestMessage request = new(method, uri)
        {
            Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body)),
        };
        // The token is sent as given, with no check that it is empty or well formed.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return request;
    }

    /// <summary>
    /// Builds the message in order: a usable "message" string from the body, then a known "error"
    /// code mapped to fixed text, then the caller's fallback. The status number is always appended,
    /// for example "… (HTTP 401)".
    /// </summary>
    internal static InvalidOperationException CreateApiException(HttpStatusCode status, byte[] body, string fallback)
    {
        string message = fallback;

        try
        {
            using JsonDocument document = JsonDocument.Parse(body);

            // A "message" of more than 500 characters is not used; the "error" branch is then
            // tried instead.
            if (
                document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("message", out JsonElement detail)
                && detail.ValueKind == JsonValueKind.String
                && detail.GetString() is { Length: > 0 } text
                && text.Length <= 500
            )
            {
                message = text;
            }
            else if (
                document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out JsonElement error)
                && error.ValueKind == JsonValueKind.String
            )
            {
                // An unrecognised error code falls back to the caller's text rather than showing
                // the raw code.
                message = error.GetString() switch
                {
                    "entitlement_required" => "This account does not own the selected asset yet.",
                    "commerce_not_configured" => "Secure checkout is not configured on this NorveDor Vault deployment.",
                    "delivery_not_configured" => "Private asset delivery is not configured on this NorveDor Vault deployment.",
                    "invalid_token" => "Your NorveDor sign-in expired. Sign in again.",
                    _ => fallback,
                };
            }
        }
        catch (JsonException)
        {
        }

        return new InvalidOperationException($"{message} (HTTP {(int)status})");
    }

    /// <summary>
    /// The caller owns the returned document and must dispose it. Trailing commas and comments are
    /// rejected, and nesting beyond 16 levels fails like any other syntax error.
    /// </summary>
    internal static JsonDocument ParseJson(byte[] bytes, string label)
    {
        try
        {
            return JsonDocument.Parse(
                bytes,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 16,
                }
            );
        }
        catch (JsonException e)
        {
            throw new InvalidDataException($"The Vault {label} is not valid JSON.", e);
        }
    }

    /// <summary>
    /// Accepts only the kinds "asset" and "pack" (case-sensitive), together with an id that
    /// IsSafeTargetId accepts.
    /// </summary>
    internal static void ValidateTarget(string targetKind, string targetId)
    {
        if ((targetKind != "asset" && targetKind != "pack") || !IsSafeTargetId(targetId))
            throw new ArgumentException("The Vault target is invalid.", nameof(targetId));
    }

    /// <summary>
    /// Allows 1 to 200 characters, each an ASCII letter, digit, '-', '.', ':' or '_'. Unlike
    /// ReadSafeId, it does not trim and it allows ':'.
    /// </summary>
    internal static bool IsSafeTargetId(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length <= 200
            && value.All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or ':' or '_'
            );
    }

    internal static bool IsSha256(string value)
    {
        // The null-conditional makes a null value return false; a 64-character hex string of
        // either case passes.
        return value?.Length == 64 && value.All(character => char.IsAsciiHexDigit(character));
    }

    /// <summary>
    /// Returns only the scheme, host and explicit port, with a root path; any path or query is
    /// dropped. For example, an HTTPS address on port 443 with a path comes back as the host with a
    /// single "/".
    /// </summary>
    internal static Uri ValidateAndNormalizeOrigin(Uri value)
    {
        ArgumentNullException.ThrowIfNull(value);

        if (!value.IsAbsoluteUri || value.UserInfo.Length != 0 || value.Fragment.Length != 0)
            throw new InvalidDataException(
                "The NorveDor Vault address must be an absolute origin without credentials or fragments."
            );

        // Plain HTTP is allowed only for loopback hosts; every other host must use HTTPS.
        bool local = value.Scheme == Uri.UriSchemeHttp && value.IsLoopback;

        if (value.Scheme != Uri.UriSchemeHttps && !local)
            throw new InvalidDataException(
                "The NorveDor Vault address must use HTTPS, or HTTP on loopback for local testing."
            );

        // A port of -1 makes UriBuilder leave the default port out of the result.
        return new UriBuilder(value.Scheme, value.Host, value.IsDefaultPort ? -1 : value.Port, "/").Uri;
    }

    /// <summary>
    /// Collects the whole body in memory, failing once it would pass the limit. A body of exactly
    /// limit bytes is accepted.
    /// </summary>
    internal static async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response,
        int limit,
        CancellationToken cancellationToken
    )
    {
        // A declared Content-Length over the limit fails before anything is read. A missing header
        // skips this check and leaves the loop to enforce the limit.
        if (
            response.Content.Headers.ContentLength is { } declared
            && (declared < 0 || declared > limit)
        )
            throw new InvalidDataException("The Vault response exceeded its size limit.");

        await using Stream stream = await response
            .Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        using MemoryStream output = new();
        byte[] buffer = new byte[64 * 1024];

        while (true)
        {
            int read = await stream
                .ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                .ConfigureAwait(false);

            if (read == 0)
                break;

            // The check runs before writing. With a limit of 100,000, a first read of 65,536 and a
            // second of 40,000 reach 105,536, so the call throws and nothing more is stored.
            if (output.Length + read > limit)
                throw new InvalidDataException("The Vault response exceeded its size limit.");

            output.Write(buffer, 0, read);
        }

        return output.ToArray();
    }

    internal static JsonElement RequireObject(JsonElement value, string label)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException($"The {label} must be an object.");

        return value;
    }

    internal static JsonElement RequireArray(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException($"The catalogue is missing its {name} array.");

        return value;
    }

    /// <summary>
    /// The value is trimmed before checking, so text that is empty after trimming or has any
    /// control character is rejected.
    /// </summary>
    internal static string ReadString(JsonElement parent, string name, int maximumLength)
    {
        if (!parent.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
            throw new InvalidDataException($"The catalogue is missing string field '{name}'.");

        string text = value.GetString()?.Trim() ?? string.Empty;

        if (text.Length == 0 || text.Length > maximumLength || text.Any(char.IsControl))
            throw new InvalidDataException($"The catalogue field '{name}' is invalid.");

        return text;
    }

    /// <summary>
    /// A missing property or a JSON null both give an empty string; unlike ReadString, an empty
    /// value is allowed.
    /// </summary>
    internal static string ReadOptionalString(JsonElement parent, string name, int maximumLength)
    {
        if (!parent.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            return string.Empty;

        if (value.ValueKind != JsonValueKind.String)
            throw new InvalidDataException($"The catalogue field '{name}' must be a string or null.");

        string text = value.GetString()?.Trim() ?? string.Empty;

        if (text.Length > maximumLength || text.Any(char.IsControl))
            throw new InvalidDataException($"The catalogue field '{name}' is invalid.");

        return text;
    }

    /// <summary>
    /// The id is trimmed and limited to 200 characters by ReadString, then allowed only ASCII
    /// letters, digits, '-', '.' and '_'.
    /// </summary>
    internal static string ReadSafeId(JsonElement parent, string name)
    {
        string id = ReadString(parent, name, 200);

        if (!id.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'))
            throw new InvalidDataException($"The catalogue field '{name}' is not a safe id.");

        return id;
    }

    internal static int ReadInt(JsonElement parent, string name)
    {
        // Accepts only whole numbers that fit in an Int32 and are zero or more; fractions and
        // negatives are rejected.
        if (!parent.TryGetProperty(name, out JsonElement value) || !value.TryGetInt32(out int number) || number < 0)
            throw new InvalidDataException($"The catalogue field '{name}' is invalid.");

        return number;
    }

    internal static int ReadPositiveInt(JsonElement parent, string name, int maximum)
    {
        int number = ReadInt(parent, name);

        // Zero is allowed by ReadInt but rejected here, so the range is 1 to maximum.
        if (number <= 0 || number > maximum)
            throw new InvalidDataException($"The catalogue field '{name}' is outside its supported range.");

        return number;
    }

    internal static long ReadNonNegativeLong(JsonElement parent, string name, long maximum)
    {
        if (
            !parent.TryGetProperty(name, out JsonElement value)
            || !value.TryGetInt64(out long number)
            || number < 0
            || number > maximum
        )
            throw new InvalidDataException($"The catalogue field '{name}' is invalid.");

        return number;
    }

    /// <summary>
    /// The array itself is required; each item must be a non-empty trimmed string with no control
    /// characters.
    /// </summary>
    internal static IReadOnlyList<string> ReadStringArray(
        JsonElement parent,
        string name,
        int maximumCount,
        int maximumItemLength
    )
    {
        JsonElement array = RequireArray(parent, name);
        List<string> values = [];

        foreach (JsonElement item in array.EnumerateArray())
        {
            // The count is checked before each add, so exactly maximumCount items pass and one
            // more throws.
            if (values.Count >= maximumCount || item.ValueKind != JsonValueKind.String)
                throw new InvalidDataException($"The catalogue field '{name}' is invalid.");

            string text = item.GetString()?.Trim() ?? string.Empty;

            if (text.Length == 0 || text.Length > maximumItemLength || text.Any(char.IsControl))
                throw new InvalidDataException($"The catalogue field '{name}' is invalid.");

            values.Add(text);
        }

        return values;
    }

    internal static IReadOnlyList<string> ReadOptionalMetadataTags(JsonElement parent, string name)
    {
        // A missing or null field gives an empty list; a present field must be a string array and
        // follows the ReadStringArray rules.
        if (
            parent.TryGetProperty(name, out JsonElement value)
            && value.ValueKind != JsonValueKind.Null
        )
            return ReadStringArray(parent, name, MaximumMetadataTags, 64);

        return Array.Empty<string>();
    }

    internal static bool ReadOwnership(JsonElement parent)
    {
        string ownership = ReadOptionalString(parent, "ownership", 32);

        // The comparison is case-sensitive after trimming. A missing field, or any other value,
        // means not owned.
        return ownership is "owned" or "included-in-pack";
    }

    /// <summary>
    /// Reads the price and any sale first, then the offer's id, target kind and target id.
    /// </summary>
    internal static AssetStoreOfferRecord ReadOffer(JsonElement value)
    {
        JsonElement offer = RequireObject(value, "catalogue offer");
        // The price object is required, but its currency and formatted text may be empty unless a
        // sale is present.
        JsonElement price = RequireObject(offer.GetProperty("price"), "offer price");
        string currency = ReadOptionalString(price, "currency", 8);
        long amountMinor = ReadNonNegativeLong(price, "amountMinor", long.MaxValue);
        string formatted = ReadOptionalString(price, "formatted", 64);
        string checkoutState = ReadOptionalString(offer, "checkoutState", 32);
        AssetStoreSale? sale = null;

        if (
            offer.TryGetProperty("sale", out JsonElement rawSale)
            && rawSale.ValueKind != JsonValueKind.Null
        )
        {
            JsonElement saleObject = RequireObject(rawSale, "offer sale");
            JsonElement regular = RequireObject(
                saleObject.GetProperty("regularPrice"),
                "sale regular price"
            );
            string regularCurrency = ReadString(regular, "currency", 8);
            long regularAmount = ReadNonNegativeLong(regular, "amountMinor", long.MaxValue);
            string regularFormatted = ReadString(regular, "formatted", 64);
            // A discount must be 1 to 95 percent.
            int discountPercent = ReadPositiveInt(saleObject, "discountPercent", 95);

            // The sale must exactly reproduce the effective price. With a regular price of 2000
            // and 25 percent off, 1500 × 100 = 150,000 equals 2000 × 75, so it passes. At 20
            // percent, 160,000 does not match and the offer is rejected. The price must also be
            // positive, below the regular price and in the same currency, compared without regard
            // to case.
            if (
                amountMinor <= 0
                || regularAmount <= amountMinor
                || string.IsNullOrWhiteSpace(currency)
                || !string.Equals(currency, regularCurrency, StringComparison.OrdinalIgnoreCase)
                || checked(amountMinor * 100m)
                    != checked(regularAmount * (100m - discountPercent))
            )
                throw new InvalidDataException(
                    "The catalogue offer sale does not match its effective price."
                );

            sale = new AssetStoreSale
            {
                CampaignId = ReadSafeId(saleObject, "campaignId"),
                CampaignLabel = ReadString(saleObject, "campaignLabel", 80),
                RegularAmountMinor = regularAmount,
                Currency = regularCurrency,
                FormattedRegularPrice = regularFormatted,
                DiscountPercent = discountPercent,
            };
        }

        // Only the exact text "configured" enables checkout. A "retired" offer drops its sale, but
        // the sale is still validated above and can still make the read fail.
        return new AssetStoreOfferRecord(
            ReadSafeId(offer, "id"),
            ReadString(offer, "targetKind", 16),
            ReadSafeId(offer, "targetId"),
            currency,
            amountMinor,
            formatted,
            string.Equals(checkoutState, "configured", StringComparison.Ordinal),
            string.Equals(checkoutState, "retired", StringComparison.Ordinal) ? null : sale
        );
    }
}

/// <summary>
/// Amounts are in minor currency units. Sale is null when the offer has no sale or when checkout is
/// retired.
/// </summary>
internal sealed record AssetStoreOfferRecord(
    string Id,
    string TargetKind,
    string TargetId,
    string Currency,
    long AmountMinor,
    string FormattedPrice,
    bool CheckoutAvailable,
    AssetStoreSale? Sale
);
