using System.Text;

namespace InRef.Services;

public readonly record struct ConsoleCommandResult(bool Success, string Message)
{
    public static ConsoleCommandResult Ok(string message = "") => new ConsoleCommandResult(true, message);
    public static ConsoleCommandResult Error(string message) => new ConsoleCommandResult(false, message);
}

/// <summary>
/// Immutable command description whose public constructor is hidden, so every instance comes from
/// one of the static factories below. Each factory turns a typed callback into a delegate that
/// takes the raw token list, checks the token count and any allowed values, and answers wrong input
/// with a usage error instead of calling the callback.
/// </summary>
public sealed class ConsoleCommandDefinition
{
    /// <summary>
    /// Completion candidates for OptionalSwitch; they match the two words its parser accepts.
    /// </summary>
    private static readonly string[] SwitchValues = ["on", "off"];

    private ConsoleCommandDefinition(
        string name,
        string arguments,
        string description,
        Func<IReadOnlyList<string>, ConsoleCommandResult> execute,
        Func<string, IReadOnlyList<string>>? completeArguments)
    {
        Name = name;
        Arguments = arguments;
        Description = description;
        Execute = execute;
        CompleteArguments = completeArguments;
    }

    public string Name { get; }

    public string Arguments { get; }

    public string Description { get; }

    public Func<IReadOnlyList<string>, ConsoleCommandResult> Execute { get; }

    public Func<string, IReadOnlyList<string>>? CompleteArguments { get; }

    /// <summary>
    /// Commands without argument usage show only the name, e.g. "clear"; otherwise the name and
    /// usage are joined with a space, e.g. "help [command]".
    /// </summary>
    public string Usage => string.IsNullOrEmpty(Arguments) ? Name : $"{Name} {Arguments}";

    public static ConsoleCommandDefinition NoArguments(string name, string description, Func<ConsoleCommandResult> execute)
    {
        ArgumentNullException.ThrowIfNull(execute);
        // Any token at all yields the usage error, and the callback is not invoked.
        return Create(name, string.Empty, description, arguments => arguments.Count == 0
            ? execute()
            : UsageError(name, string.Empty));
    }

    public static ConsoleCommandDefinition OptionalText(string name, string argumentName, string description, Func<string, ConsoleCommandResult> execute)
    {
        ArgumentNullException.ThrowIfNull(execute);
        // Argument names appear in the usage text, so they follow the same token rules as command
        // names.
        ValidateToken(argumentName, nameof(argumentName), "Argument names");
        string argumentUsage = $"[{argumentName}]";
        // All tokens are rejoined with single spaces, so the original spacing is lost: tokens "a"
        // and "b  c" become "a b  c", but `a   b` becomes "a b". No arguments gives an empty
        // string, never null.
        return Create(name, argumentUsage, description, arguments => execute(string.Join(" ", arguments)));
    }

    public static ConsoleCommandDefinition OptionalSingle(
        string name,
        string argumentName,
        string description,
        Func<string?, ConsoleCommandResult> execute,
        Func<string, IReadOnlyList<string>>? completeArguments = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        ValidateToken(argumentName, nameof(argumentName), "Argument names");
        string argumentUsage = $"[{argumentName}]";
        // Zero tokens passes null so the callback can tell "no argument" apart from an empty
        // quoted argument, which arrives as "".
        return Create(name, argumentUsage, description, arguments => arguments.Count switch
        {
            0 => execute(null),
            1 => execute(arguments[0]),
            _ => UsageError(name, argumentUsage)
        }, completeArguments);
    }

    public static ConsoleCommandDefinition OptionalChoice(
        string name,
        IReadOnlyList<string> choices,
        string description,
        Func<string?, ConsoleCommandResult> execute,
        IReadOnlyDictionary<string, string>? aliases = null)
    {
        ArgumentNullException.ThrowIfNull(choices);
        ArgumentNullException.ThrowIfNull(execute);
        // Blank entries are rejected here as a group with their own message before the per-token
        // checks run.
        if (choices.Count == 0 || choices.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("Choice commands require at least one non-empty value.", nameof(choices));
        foreach (string choice in choices)
            ValidateToken(choice, nameof(choices), "Choice values");
        // Duplicates are detected by comparing the count after a case-insensitive Distinct with
        // the original count. Because ValidateToken already forces lowercase, this amounts to an
        // exact-duplicate check, and the order of the choices is kept.
        string[] canonicalChoices = choices.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (canonicalChoices.Length != choices.Count)
            throw new ArgumentException("Choice values must be unique.", nameof(choices));

        var canonicalAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (aliases is not null)
        {
            foreach (var alias in aliases)
            {
                ValidateToken(alias.Key, nameof(aliases), "Choice aliases");
                // Each alias must point at an existing choice, must not itself be a choice, and
                // must not repeat another alias case-insensitively. The stored target is the
                // canonical spelling, so the pair "warning" to "WARN" would store "warn".
                string? target = canonicalChoices.FirstOrDefault(value =>
                    string.Equals(value, alias.Value, StringComparison.OrdinalIgnoreCase));
                if (target is null || canonicalChoices.Contains(alias.Key, StringComparer.OrdinalIgnoreCase) ||
                    !canonicalAliases.TryAdd(alias.Key, target))
                    throw new ArgumentException("Choice aliases must be unique and target a canonical value.", nameof(aliases));
            }
        }

        // The usage lists the choices in their given order, e.g. "[all|trace|info|warn|error]".
        // Completion offers only these choices, never the aliases.
        string argumentUsage = $"[{string.Join('|', canonicalChoices)}]";
        return Create(name, argumentUsage, description, arguments =>
        {
            if (arguments.Count > 1)
                return UsageError(name, argumentUsage);
            if (arguments.Count == 0)
                return execute(null);

            // A direct choice match is tried first, then an alias. Either way the callback
            // receives the canonical spelling: "WARN" and "Warning" both arrive as "warn".
            string? match = canonicalChoices.FirstOrDefault(value =>
                string.Equals(value, arguments[0], StringComparison.OrdinalIgnoreCase));
            if (match is null)
                canonicalAliases.TryGetValue(arguments[0], out match);
            return match is null
                ? UsageError(name, argumentUsage)
                : execute(match);
        }, prefix => Complete(canonicalChoices, prefix));
    }

    public static ConsoleCommandDefinition OptionalSwitch(string name, string description, Func<bool, ConsoleCommandResult> execute)
    {
        ArgumentNullException.ThrowIfNull(execute);
        return Create(name, "[on|off]", description, arguments =>
        {
            if (arguments.Count > 1)
                return UsageError(name, "[on|off]");
            // A bare switch means on. The argument is lowercased, so "ON" and "Off" are accepted,
            // and any other word yields the usage error.
            bool? value = arguments.Count == 0
                ? true
                : arguments[0].ToLowerInvariant() switch
                {
                    "on" => true,
                    "off" => false,
                    _ => null
                };
            return value is null
                ? UsageError(name, "[on|off]")
                : execute(value.Value);
        }, prefix => Complete(SwitchValues, prefix));
    }

    public static ConsoleCommandDefinition RequiredSingle(
        string name,
        string argumentName,
        string description,
        Func<string, ConsoleCommandResult> execute,
        Func<string, IReadOnlyList<string>>? completeArguments = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        ValidateToken(argumentName, nameof(argumentName), "Argument names");
        // Angle brackets mark a required argument, while the optional factories use square
        // brackets.
        string argumentUsage = $"<{argumentName}>";
        // Exactly one token is required, so both zero and two tokens give the usage error.
        return Create(name, argumentUsage, description, arguments => arguments.Count == 1
            ? execute(arguments[0])
            : UsageError(name, argumentUsage), completeArguments);
    }

    /// <summary>
    /// Shared validation for every factory. The usage text must be one line of at most 128
    /// characters. The description must be non-blank, at most 240 characters, already trimmed,
    /// single-line, and end with a period. The blank check runs first, so description[^1] is never
    /// read on an empty string.
    /// </summary>
    private static ConsoleCommandDefinition Create(
        string name,
        string arguments,
        string description,
        Func<IReadOnlyList<string>, ConsoleCommandResult> execute,
        Func<string, IReadOnlyList<string>>? completeArguments = null)
    {
        ValidateToken(name, nameof(name), "Command names");
        if (arguments.Length > 128 ||
            arguments.Contains('\r') || arguments.Contains('\n'))
            throw new ArgumentException("Command argument usage must be a single-line value of at most 128 characters.", nameof(arguments));
        if (string.IsNullOrWhiteSpace(description) ||
            description.Length > 240 ||
            !string.Equals(description, description.Trim(), StringComparison.Ordinal) ||
            description.Contains('\r') || description.Contains('\n') ||
            description[^1] != '.')
            throw new ArgumentException(
                "Command descriptions must be trimmed single-line sentences ending in a period.",
                nameof(description));
        ArgumentNullException.ThrowIfNull(execute);
        return new ConsoleCommandDefinition(name, arguments, description, execute, completeArguments);
    }

    /// <summary>
    /// Accepts 1–64 characters that are unchanged by invariant lowercasing and are letters, digits,
    /// '.', '-' or '_'. Letters are judged by char.IsLetterOrDigit, so non-ASCII letters pass as
    /// long as lowercasing leaves them unchanged.
    /// </summary>
    private static void ValidateToken(string value, string parameterName, string label)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > 64 ||
            !string.Equals(value, value.ToLowerInvariant(), StringComparison.Ordinal) ||
            value.Any(static character => !char.IsLetterOrDigit(character) &&
                character is not '.' and not '-' and not '_'))
        {
            throw new ArgumentException(
                $"{label} must be lowercase and contain only letters, numbers, dots, dashes or underscores.",
                parameterName);
        }
    }

    /// <summary>
    /// Example: ("level", "[all|warn]") gives "Usage: level [all|warn]", and an empty usage gives
    /// just "Usage: clear".
    /// </summary>
    private static ConsoleCommandResult UsageError(string name, string arguments) =>
        ConsoleCommandResult.Error($"Usage: {name}{(arguments.Length == 0 ? string.Empty : " " + arguments)}");

    /// <summary>
    /// An empty prefix matches every candidate. The result is not capped here;
    /// ConsoleCommandService.Complete applies MaxSuggestions.
    /// </summary>
    private static IReadOnlyList<string> Complete(IEnumerable<string> candidates, string prefix) =>
        candidates.Where(value => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(static value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
}

/// <summary>
/// Registry and dispatcher for console commands. The constructor registers the built-in commands.
/// Execute parses the input, looks up the first token and hands the remaining tokens to that
/// command's delegate. Complete produces tab suggestions either for the command name or for that
/// command's argument.
/// </summary>
public sealed class ConsoleCommandService
{
    /// <summary>
    /// Shared limit that the parser and the history also enforce.
    /// </summary>
    public const int MaxInputLength = 4096;
    private const int MaxSuggestions = 64;
    private readonly ConsoleCommandContext _context;
    /// <summary>
    /// Case-insensitive keys let "HELP" find "help" and make Register reject names that differ only
    /// in case.
    /// </summary>
    private readonly Dictionary<string, ConsoleCommandDefinition> _commands =
        new(StringComparer.OrdinalIgnoreCase);

    public ConsoleCommandService(ConsoleCommandContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        // The completion lambda reads _commands.Keys each time it is called, so commands added
        // later through Register are also suggested.
        Register(ConsoleCommandDefinition.OptionalSingle(
            "help", "command", "List console commands or explain one command.",
            Help, prefix => Match(_commands.Keys, prefix)));
        Register(ConsoleCommandDefinition.NoArguments(
            "clear", "Clear retained output and queued log entries.",
            () =>
            {
                _context.Clear();
                return ConsoleCommandResult.Ok("Console cleared.");
            }));
        Register(ConsoleCommandDefinition.NoArguments(
            "stats", "Show console capacity and logging statistics.",
            () => ConsoleCommandResult.Ok(_context.GetStats())));
        Register(ConsoleCommandDefinition.OptionalText(
            "filter", "text", "Filter source, message and details; omit text to clear the filter.",
            filter =>
            {
                _context.SetFilter(filter);
                return ConsoleCommandResult.Ok(filter.Length == 0
                    ? "Text filter cleared."
                    : "Text filter: " + filter);
            }));
        // "warning" is accepted as an alias and reaches SetLevel as "warn".
        Register(ConsoleCommandDefinition.OptionalChoice(
            "level", ["all", "trace", "info", "warn", "error"],
            "Show all entries or one severity.", SetLevel,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["warning"] = "warn"
            }));
        // A bare "pause" pauses because switches default to on; "pause off" and "resume" both
        // resume.
        Register(ConsoleCommandDefinition.OptionalSwitch(
            "pause", "Pause or resume displayed output; logging continues.",
            value =>
            {
                _context.SetPaused(value);
                return ConsoleCommandResult.Ok(value ? "Display paused. Logging continues." : "Display resumed.");
            }));
        Register(ConsoleCommandDefinition.NoArguments(
            "resume", "Resume displayed output.",
            () =>
            {
                _context.SetPaused(false);
                return ConsoleCommandResult.Ok("Display resumed.");
            }));
        Register(ConsoleCommandDefinition.OptionalSwitch(
            "follow", "Enable or disable automatic scrolling to new entries.",
            value =>
            {
                _context.SetFollow(value);
                return ConsoleCommandResult.Ok(value ? "Follow enabled." : "Follow disabled.");
            }));
        Register(ConsoleCommandDefinition.NoArguments(
            "close", "Hide the console.",
            () =>
            {
                _context.Close();
                return ConsoleCommandResult.Ok();
            }));
        Register(ConsoleCommandDefinition.OptionalText(
            "commands", "text", "List available application command IDs, optionally filtered.",
            ListAppCommands));
        // Completion candidates are fetched from the context on every request, so they follow the
        // currently available application commands.
        Register(ConsoleCommandDefinition.RequiredSingle(
            "run", "command-id", "Run an available application command by its exact ID.",
            RunAppCommand, prefix => Match(
                _context.GetAppCommands().Select(command => command.Id), prefix)));
    }

    /// <summary>
    /// Public so callers can add commands after construction. A duplicate name throws instead of
    /// replacing the existing command.
    /// </summary>
    public void Register(ConsoleCommandDefinition command)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (!_commands.TryAdd(command.Name, command))
            throw new ArgumentException($"Command '{command.Name}' is already registered.", nameof(command));
    }

    /// <summary>
    /// Parse errors and unknown names become Error results, and blank input returns an Ok result
    /// with an empty message. An exception thrown by a command's delegate is caught and reported as
    /// a failure message rather than propagated.
    /// </summary>
    public ConsoleCommandResult Execute(string input)
    {
        if (!ConsoleCommandParser.TryParse(input, out var tokens, out string? error))
            return ConsoleCommandResult.Error(error!);
        if (tokens.Count == 0)
            return ConsoleCommandResult.Ok();
        if (!_commands.TryGetValue(tokens[0], out var command))
            return ConsoleCommandResult.Error($"Unknown command '{tokens[0]}'. Type help to list commands.");
        try
        {
            // Arguments are copied into a new array, so the delegate gets only the tokens after
            // the command name.
            return command.Execute(tokens.Skip(1).ToArray());
        }
        catch (Exception ex)
        {
            return ConsoleCommandResult.Error($"Command '{command.Name}' failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The completion path does not use the parser, so quotes are not interpreted here. Returned
    /// suggestions include the registered command name, e.g. "LEVEL w" gives "level warn".
    /// </summary>
    public IReadOnlyList<string> Complete(string input)
    {
        if (input is null || input.Length > MaxInputLength)
            return Array.Empty<string>();

        // Only leading whitespace is removed; trailing whitespace matters because it signals that
        // the name is finished.
        string trimmed = input.TrimStart();
        int commandEnd = -1;
        for (int i = 0; i < trimmed.Length; i++)
            if (char.IsWhiteSpace(trimmed[i])) { commandEnd = i; break; }
        // No whitespace means the user is still typing the name, so names are completed. Empty
        // input lists every name up to the cap.
        if (commandEnd < 0)
            return Match(_commands.Keys, trimmed);

        string commandName = trimmed[..commandEnd];
        if (!_commands.TryGetValue(commandName, out var command) || command.CompleteArguments is null)
            return Array.Empty<string>();
        try
        {
            // Everything after the first whitespace run is the prefix, including later spaces.
            // "level " gives prefix "" and therefore all choices.
            string argumentPrefix = trimmed[(commandEnd + 1)..].TrimStart();
            // Provider exceptions are swallowed below and become an empty suggestion list.
            return command.CompleteArguments(argumentPrefix)
                .Take(MaxSuggestions)
                .Select(argument => command.Name + " " + argument)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// With an argument, returns that command's usage and description on two lines; unknown names
    /// are errors. Without one, lists every command sorted by name, then a line about the keys.
    /// </summary>
    private ConsoleCommandResult Help(string? commandName)
    {
        if (commandName is not null)
        {
            if (!_commands.TryGetValue(commandName, out var exact))
                return ConsoleCommandResult.Error($"Unknown command '{commandName}'. Type help to list commands.");
            return ConsoleCommandResult.Ok(exact.Usage + "\n" + exact.Description);
        }

        string lines = string.Join("\n", _commands.Values
            .OrderBy(static command => command.Name, StringComparer.OrdinalIgnoreCase)
            .Select(static command => command.Usage + " — " + command.Description));
        return ConsoleCommandResult.Ok(lines +
            "\nEnter runs commands · Up/Down recalls history · Tab completes commands.");
    }

    /// <summary>
    /// A missing argument means "all". Any other value is already a canonical choice, thanks to
    /// OptionalChoice.
    /// </summary>
    private ConsoleCommandResult SetLevel(string? level)
    {
        level ??= "all";
        _context.SetLevel(level);
        return ConsoleCommandResult.Ok("Severity filter: " + level + ".");
    }

    /// <summary>
    /// An empty query matches every command because Contains("") is true. Matches on ID, title or
    /// description are case-insensitive.
    /// </summary>
    private ConsoleCommandResult ListAppCommands(string query)
    {
        var commands = _context.GetAppCommands()
            .Where(command => command.Id.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                              command.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                              command.Description.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(static command => command.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (commands.Length == 0)
            return ConsoleCommandResult.Ok("No application commands match.");

        // At most 40 lines are shown. Disabled commands are listed and marked rather than hidden.
        string lines = string.Join("\n", commands.Take(40)
            .Select(static command => command.Id + " — " + command.Title +
                (command.IsEnabled ? string.Empty : " (unavailable)")));
        // The hint takes its usage text from the registered "commands" entry, giving "commands
        // [text]".
        if (commands.Length > 40)
            lines += $"\nShowing 40 of {commands.Length}. Use {_commands["commands"].Usage} to narrow the list.";
        return ConsoleCommandResult.Ok(lines);
    }

    /// <summary>
    /// The first ID match wins, case-insensitively. The checks run in order: unknown ID, disabled
    /// command, then a false result from the context, and each has its own error. The stored ID
    /// spelling, not the typed one, is passed on.
    /// </summary>
    private ConsoleCommandResult RunAppCommand(string commandId)
    {
        var command = _context.GetAppCommands().FirstOrDefault(
            candidate => string.Equals(candidate.Id, commandId, StringComparison.OrdinalIgnoreCase));
        if (command is null)
            return ConsoleCommandResult.Error($"Unknown application command '{commandId}'. Type commands to list available IDs.");
        if (!command.IsEnabled)
            return ConsoleCommandResult.Error($"'{command.Title}' is unavailable in the current context.");
        if (!_context.ExecuteAppCommand(command.Id))
            return ConsoleCommandResult.Error($"'{command.Title}' could not run in the current context.");
        return ConsoleCommandResult.Ok($"Executed: {command.Title}.");
    }

    private static IReadOnlyList<string> Match(IEnumerable<string> candidates, string prefix) =>
        candidates
            .Where(candidate => candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static candidate => candidate, StringComparer.OrdinalIgnoreCase)
            .Take(MaxSuggestions)
            .ToArray();
}

public static class ConsoleCommandParser
{
    /// <summary>
    /// Splits input on whitespace into tokens and reports only a length overflow or an unclosed
    /// quote as failures. Null or blank input succeeds with no tokens.
    /// </summary>
    public static bool TryParse(string? input, out IReadOnlyList<string> tokens, out string? error)
    {
        tokens = Array.Empty<string>();
        error = null;
        // The length check runs before the blank check, so an over-long all-space input still
        // fails.
        if (input?.Length > ConsoleCommandService.MaxInputLength)
        {
            error = $"Commands are limited to {ConsoleCommandService.MaxInputLength} characters.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(input))
            return true;

        var parsed = new List<string>();
        var current = new StringBuilder();
        bool started = false;
        char quote = '\0';
        for (int i = 0; i < input.Length; i++)
        {
            char character = input[i];
            if (quote != '\0')
            {
                if (character == quote)
                {
                    // Inside quotes, a doubled quote character gives one literal quote: 'it''s'
                    // gives it's. The other quote kind is ordinary text, as in "it's".
                    if (i + 1 < input.Length && input[i + 1] == quote)
                    {
                        current.Append(character);
                        i++;
                    }
                    else
                    {
                        // Closing a quote does not end the token, so "ab"cd gives abcd and "a b"c
                        // gives "a bc".
                        quote = '\0';
                    }
                }
                else
                {
                    current.Append(character);
                }
                continue;
            }

            if (char.IsWhiteSpace(character))
            {
                // The started flag, not the buffer length, decides whether a token exists, so ''
                // produces an empty token.
                if (started)
                {
                    parsed.Add(current.ToString());
                    current.Clear();
                    started = false;
                }
                continue;
            }

            // A quote opens only at the start of a token; mid-token, as in a"b, it is a literal
            // character.
            if ((started == false && character is '"' or '\'') == true)
            {
                quote = character;
                started = true;
            }
            else
            {
                current.Append(character);
                started = true;
            }
        }
        if (quote != '\0')
        {
            error = "Unclosed quote. Close the quoted argument before running the command.";
            return false;
        }
        // The final token has no trailing whitespace to flush it, so it is added here.
        if (started)
            parsed.Add(current.ToString());
        tokens = parsed;
        return true;
    }
}

/// <summary>
/// Keeps recent inputs in order, oldest first, and walks through them with a cursor. A cursor equal
/// to Count means the user is back at their own unsent text, which is kept in _draft.
/// </summary>
public sealed class ConsoleCommandHistory
{
    /// <summary>
    /// Clamped to 1–1000: 0 becomes 1 and 5000 becomes 1000.
    /// </summary>
    private readonly int _capacity;
    private readonly List<string> _entries = new();
    /// <summary>
    /// Ranges from 0 to Count, where Count is the draft position.
    /// </summary>
    private int _position;
    private string _draft = string.Empty;

    public ConsoleCommandHistory(int capacity = 100)
    {
        _capacity = Math.Clamp(capacity, 1, 1000);
    }

    public int Count => _entries.Count;

    /// <summary>
    /// Blank, over-long or exact repeats of the last entry are not stored. In every case the cursor
    /// returns to the draft position and the draft is cleared. When capacity is exceeded, the
    /// oldest entry is dropped.
    /// </summary>
    public void Add(string? input)
    {
        string trimmed = input?.Trim() ?? string.Empty;
        if (trimmed.Length > 0 && trimmed.Length <= ConsoleCommandService.MaxInputLength &&
            (_entries.Count == 0 || !string.Equals(_entries[^1], trimmed, StringComparison.Ordinal)))
        {
            _entries.Add(trimmed);
            if (_entries.Count > _capacity)
                _entries.RemoveAt(0);
        }
        _position = _entries.Count;
        _draft = string.Empty;
    }

    /// <summary>
    /// With an empty history the input comes back unchanged. Leaving the draft position saves the
    /// current text. At the oldest entry the cursor stays put: with [a, b], calls return "b", then
    /// "a", then "a" again.
    /// </summary>
    public string? Previous(string currentInput)
    {
        if (_entries.Count == 0) return currentInput;
        if (_position == _entries.Count)
            _draft = currentInput;
        if (_position > 0)
            _position--;
        return _entries[_position];
    }

    /// <summary>
    /// At the draft position, a non-null input is returned as typed, while null returns the saved
    /// draft. Otherwise the cursor advances, and reaching Count returns the draft: from "a" in [a,
    /// b], calls give "b", then the saved text.
    /// </summary>
    public string? Next(string? currentInput = null)
    {
        if (_position == _entries.Count && currentInput is not null)
            return currentInput;
        if (_position < _entries.Count)
            _position++;
        return _position == _entries.Count ? _draft : _entries[_position];
    }
}
