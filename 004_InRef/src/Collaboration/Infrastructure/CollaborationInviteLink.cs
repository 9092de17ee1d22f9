namespace InRef.Collaboration.Infrastructure;

/// <summary>
/// A join invitation of the form inref://join?endpoint=..&amp;board=..&amp;token=.., each value
/// percent-encoded. The endpoint is an http, https, ws or wss URI without credentials or fragment,
/// the board id is 1 to 128 ASCII letters, digits, '-' or '_', and the token has 16 or more
/// characters.
/// </summary>
public sealed class CollaborationInviteLink
{
    private const string Prefix = "inref://join?";
    private const int MinimumTokenLength = 16;

    public CollaborationInviteLink(Uri endpoint, string boardId, string token)
    {
        if (Validate(endpoint, boardId, token) is { } error)
            throw new ArgumentException(error);
        Endpoint = endpoint;
        BoardId = boardId;
        Token = token;
    }

    public Uri Endpoint { get; }
    public string BoardId { get; }
    public string Token { get; }

    public static string Format(Uri endpoint, string boardId, string token) =>
        new CollaborationInviteLink(endpoint, boardId, token).Format();

    public string Format() =>
        Prefix
        + "endpoint=" + Uri.EscapeDataString(Endpoint.AbsoluteUri)
        + "&board=" + Uri.EscapeDataString(BoardId)
        + "&token=" + Uri.EscapeDataString(Token);

    public static CollaborationInviteLink Parse(string value) =>
        TryParse(value, out var link, out var error) ? link! : throw new FormatException(error);

    public static bool TryParse(string? value, out CollaborationInviteLink? link, out string error)
    {
        link = null;
        value = value?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            error = "The invite link is empty.";
            return false;
        }
        if (!value.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            error = "The invite link must start with " + Prefix;
            return false;
        }

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in value[Prefix.Length..].Split('&'))
        {
            var separator = pair.IndexOf('=');
            var key = separator < 0 ? pair : pair[..separator];
            if (key is not ("endpoint" or "board" or "token"))
            {
                error = "The invite link holds an unknown field '" + key + "'.";
                return false;
            }
            if (values.ContainsKey(key))
            {
                error = "The invite link holds the field '" + key + "' twice.";
                return false;
            }
            var encoded = separator < 0 ? string.Empty : pair[(separator + 1)..];
            if (!IsWellFormedPercentEncoding(encoded))
            {
                error = "The invite link field '" + key + "' is not percent-encoded correctly.";
                return false;
            }
            values[key] = Uri.UnescapeDataString(encoded);
        }

        if (!values.TryGetValue("endpoint", out var endpointText)
            || !values.TryGetValue("board", out var boardId)
            || !values.TryGetValue("token", out var token))
        {
            error = "The invite link needs an endpoint, a board and a token.";
            return false;
        }
        if (!Uri.TryCreate(endpointText, UriKind.Absolute, out var endpoint))
        {
            error = "The invite endpoint is not an absolute URI.";
            return false;
        }
        if (endpointText.Contains('#'))
        {
            error = "The invite endpoint must not carry a fragment.";
            return false;
        }
        if (Validate(endpoint, boardId, token) is { } invalid)
        {
            error = invalid;
            return false;
        }

        link = new CollaborationInviteLink(endpoint, boardId, token);
        error = string.Empty;
        return true;
    }

    private static string? Validate(Uri endpoint, string boardId, string token)
    {
        if (endpoint is null || !endpoint.IsAbsoluteUri
            || endpoint.Scheme is not ("http" or "https" or "ws" or "wss"))
            return "The invite endpoint must be an absolute http, https, ws or wss URI.";
        if (!string.IsNullOrEmpty(endpoint.UserInfo))
            return "The invite endpoint must not carry credentials.";
        if (!string.IsNullOrEmpty(endpoint.Fragment))
            return "The invite endpoint must not carry a fragment.";
        if (string.IsNullOrEmpty(boardId) || boardId.Length > 128
            || !boardId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            return "The board id must be 1 to 128 letters, digits, '-' or '_'.";
        if (string.IsNullOrWhiteSpace(token) || token.Length < MinimumTokenLength)
            return "The invite token must have at least 16 characters.";
        return null;
    }

    private static bool IsWellFormedPercentEncoding(string value)
    {
        for (var index = value.IndexOf('%'); index >= 0; index = value.IndexOf('%', index + 1))
        {
            if (index + 2 >= value.Length
                || !char.IsAsciiHexDigit(value[index + 1])
                || !char.IsAsciiHexDigit(value[index + 2]))
                return false;
        }
        return true;
    }
}
