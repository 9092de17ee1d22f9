/*
 * Checks candidate URLs and IP addresses for remote fetching. TryValidateUri parses and screens
 * the URL text, including a literal IP host. IsPublicAddress classifies one address against
 * non-public ranges, and AreAllResolvedAddressesPublic applies that test to every address in a
 * list, since the name check here does no DNS lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace InRef.Services;

/// <summary>
/// Whitelist for anonymous remote asset retrieval: only http(s) URLs whose host is a
/// public internet address or name are accepted, so no request can reach a local or
/// private-network HTTP listener.
/// </summary>
internal static class PublicHttpFetchPolicy
{
    internal const int MaximumUrlChars = 8192;
    internal const int MaximumRedirects = 5;
    internal const int MaximumResponseHeadersLengthKb = 64;

    internal static bool TryValidateUri(string? candidate, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(candidate) || candidate.Length > MaximumUrlChars)
            return false;

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var parsed))
            return false;
        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
            return false;
        // URLs carrying credentials are refused, as is an empty host.
        if (!string.IsNullOrEmpty(parsed.UserInfo) || string.IsNullOrWhiteSpace(parsed.Host))
            return false;

        if (IPAddress.TryParse(parsed.IdnHost, out var ip))
        {
            if (!IsPublicAddress(ip))
                return false;
        }
        else
        {
            // The trailing dot of a fully qualified name is trimmed, so "localhost." is treated
            // like "localhost". Single-label names with no dot at all are refused.
            var host = parsed.IdnHost.TrimEnd('.');
            if (host.Length == 0 ||
                host.IndexOf('.') < 0 ||
                host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".lan", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".localdomain", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        uri = parsed;
        return true;
    }

    internal static bool AreAllResolvedAddressesPublic(IReadOnlyCollection<IPAddress>? addresses)
    {
        // A null or empty list returns false, so an unresolved host is never reported as public.
        return addresses is { Count: > 0 } && addresses.All(IsPublicAddress);
    }

    internal static bool IsPublicAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address) ||
            address.Equals(IPAddress.Any) ||
            address.Equals(IPAddress.IPv6Any) ||
            address.Equals(IPAddress.IPv6None) ||
            address.IsIPv6LinkLocal ||
            address.IsIPv6Multicast ||
            address.IsIPv6SiteLocal)
        {
            return false;
        }

        if (address.IsIPv4MappedToIPv6)
            return IsPublicAddress(address.MapToIPv4());

        var bytes = address.GetAddressBytes();
        if (bytes.Length == 4)
        {
            var first = bytes[0];
            var second = bytes[1];
            var third = bytes[2];
            // Refused IPv4 blocks: 0/8, private 10/8, 172.16/12 and 192.168/16, loopback 127/8,
            // shared 100.64/10, link-local 169.254/16, 192.0.0/24, documentation 192.0.2/24,
            // 198.51.100/24 and 203.0.113/24, 192.88.99/24, benchmarking 198.18/15, and everything
            // from 224 up (multicast and reserved).
            if (first is 0 or 10 or 127 ||
                (first == 100 && second is >= 64 and <= 127) ||
                (first == 169 && second == 254) ||
                (first == 172 && second is >= 16 and <= 31) ||
                (first == 192 && second == 168) ||
                (first == 192 && second == 0 && (third == 0 || third == 2)) ||
                (first == 192 && second == 88 && third == 99) ||
                (first == 198 && second is 18 or 19) ||
                (first == 198 && second == 51 && third == 100) ||
                (first == 203 && second == 0 && third == 113) ||
                first >= 224)
            {
                return false;
            }

            return true;
        }

        // Only global unicast 2000::/3 passes this step, because the top three bits must be 001.
        // This also excludes unique-local fc00::/7 and any address of another byte length.
        if (bytes.Length != 16 || (bytes[0] & 0xe0) != 0x20)
            return false;

        // Within 2000::/3, this refuses 2001:0000::/23, documentation 2001:db8::/32, 2002::/16 and
        // 3ffe::/16. For 2001:db8::1 the bytes are 20 01 0d b8, so the first group is false and
        // the address is refused. For 2001:4860:: byte 2 is 0x48, so the address passes.
        return (bytes[0] != 0x20 ||
            bytes[1] != 0x01 ||
            bytes[2] > 0x01 && (bytes[2] != 0x0d || bytes[3] != 0xb8)) &&
            !(bytes[0] == 0x20 && bytes[1] == 0x02) &&
            !(bytes[0] == 0x3f && bytes[1] == 0xfe);
    }
}
