/*
 * Splits source text into coloured spans for a code block: a language name is first mapped to a
 * canonical id through Aliases or Languages, that id selects a Syntax rule set from Syntaxes, and
 * Highlight walks the text once, character by character, asking TryMatchComment, StringEnd,
 * ClassifyWord and the small scanners where each token ends. The three tables are static and
 * read-only after type initialisation, so the methods share no changing state. An id with no
 * Syntaxes entry, such as plain text according to Highlight's summary, still has a display name
 * but gives no spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InRef.Services;

/// <summary>
/// The code languages code blocks know: their ids (the ones clipboard detection produces), the
/// names shown for them and the usual aliases (file extensions, fence info strings); and a light
/// lexical highlighter that marks comments, strings, numbers, keywords, type names, function
/// calls, member names, variables and preprocessor lines.
/// </summary>
internal static class CodeSyntaxHighlighter
{
    /// <summary>
    /// Lists the canonical ids, each with its shown name; GetDisplayName relies on every id that
    /// NormalizeLanguage can return being present here.
    /// </summary>
    private static readonly CodeLanguageOption[] Languages =
    [
        new(TextFileFormat.PlainText, "Plain text"),
        new("csharp", "C#"),
        new("cpp", "C++"),
        new("typescript", "TypeScript"),
        new("javascript", "JavaScript"),
        new("python", "Python"),
        new("powershell", "PowerShell"),
        new("sql", "SQL"),
        new("gdscript", "GDScript"),
        new("rust", "Rust"),
        new("go", "Go"),
        new("java", "Java"),
        new("kotlin", "Kotlin"),
        new("swift", "Swift"),
        new("ruby", "Ruby"),
        new("bash", "Bash"),
        new("css", "CSS"),
        new("yaml", "YAML"),
        new("markdown", "Markdown"),
        new("json", "JSON"),
        new("php", "PHP"),
        new("xml", "XML"),
        new("html", "HTML"),
    ];

    /// <summary>
    /// Maps aliases, case-insensitively, to canonical ids; every value is an id that also appears
    /// in Languages, so an alias never leads to an id without a display name.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["text"] = TextFileFormat.PlainText, ["txt"] = TextFileFormat.PlainText,
        ["plain"] = TextFileFormat.PlainText, ["plaintext"] = TextFileFormat.PlainText,
        ["c#"] = "csharp", ["cs"] = "csharp", ["csharp"] = "csharp",
        ["c++"] = "cpp", ["cc"] = "cpp", ["cxx"] = "cpp", ["hpp"] = "cpp", ["h"] = "cpp", ["c"] = "cpp",
        ["ts"] = "typescript", ["tsx"] = "typescript",
        ["js"] = "javascript", ["jsx"] = "javascript", ["mjs"] = "javascript", ["node"] = "javascript",
        ["py"] = "python", ["python3"] = "python",
        ["ps1"] = "powershell", ["pwsh"] = "powershell", ["ps"] = "powershell",
        ["gd"] = "gdscript",
        ["rs"] = "rust",
        ["golang"] = "go",
        ["kt"] = "kotlin", ["kts"] = "kotlin",
        ["rb"] = "ruby",
        ["sh"] = "bash", ["shell"] = "bash", ["zsh"] = "bash", ["shellscript"] = "bash",
        ["yml"] = "yaml",
        ["md"] = "markdown",
        ["htm"] = "html", ["xhtml"] = "html",
        ["xaml"] = "xml", ["svg"] = "xml",
    };

    /// <summary>
    /// The canonical id for a language name, alias or id, ignoring case and surrounding space;
    /// blank or unknown names give plain text.
    /// </summary>
    public static string NormalizeLanguage(string? language)
    {
        // Surrounding whitespace is removed first, so "  cs " resolves like "cs"; null and
        // whitespace-only input both end up empty here.
        var value = language?.Trim();
        if (string.IsNullOrEmpty(value))
            return TextFileFormat.PlainText;
        // Aliases are checked before ids, so for example "c" and "h" both map to "cpp".
        if (Aliases.TryGetValue(value, out var alias))
            return alias;
        // Ids that have no alias, such as "SQL", are matched ignoring case here, and the Id as it
        // is stored in Languages ("sql") is returned, which is the casing the ordinal Syntaxes
        // lookup needs.
        var known = Languages.FirstOrDefault(option => string.Equals(option.Id, value, StringComparison.OrdinalIgnoreCase));
        return known.Id ?? TextFileFormat.PlainText;
    }

    /// <summary>The name shown for a language, for example "C#" for "cs".</summary>
    public static string GetDisplayName(string? language)
    {
        var id = NormalizeLanguage(language);
        // First cannot fail here because the normalized id always comes from Aliases or Languages,
        // and every alias target is listed in Languages.
        return Languages.First(option => option.Id == id).DisplayName;
    }

    /// <summary>
    /// Coloured spans of <paramref name="code"/> in text order, never overlapping; characters not
    /// covered keep the default colour. Plain text gives no spans.
    /// </summary>
    public static IReadOnlyList<CodeSyntaxSpan> Highlight(string? code, string? language)
    {
        var text = code ?? string.Empty;
        var spans = new List<CodeSyntaxSpan>();
        // Unknown names normalize to plain text, which falls through to the early return below
        // when it has no Syntaxes entry.
        var syntax = SyntaxFor(NormalizeLanguage(language));
        if (syntax is null || text.Length == 0)
            return spans;

        // Each branch below moves i forward by at least one character, so the loop always ends,
        // and spans are added in increasing, non-overlapping order.
        int i = 0;
        // Set only by a newline; spaces and tabs leave it unchanged, so an indented "#if" still
        // counts as being at the start of its line.
        bool lineStart = true;
        while (i < text.Length)
        {
            char c = text[i];
            // Whitespace produces no span; a newline also resets lineStart so that the next line
            // can begin with a preprocessor directive.
            if (c == '\n')
            {
                lineStart = true;
                i++;
                continue;
            }

            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            int start = i;
            // The directive span stops before the '\n', so the next pass sees that newline and
            // sets lineStart again; "#" in the middle of a line is not treated as a directive.
            if (lineStart && syntax.Preprocessor && c == '#')
            {
                i = LineEnd(text, i);
                spans.Add(new CodeSyntaxSpan(start, i - start, CodeSyntaxTokenKind.Preprocessor));
                continue;
            }

            // Any token other than whitespace ends the line start, so "x #y" never yields a
            // preprocessor span.
            lineStart = false;
            // Comments are tried before quotes, so Python's """ is caught as a block comment
            // before '"' could open a string.
            if (TryMatchComment(text, i, syntax, out int commentEnd))
            {
                spans.Add(new CodeSyntaxSpan(start, commentEnd - start, CodeSyntaxTokenKind.Comment));
                i = commentEnd;
                continue;
            }

            // The quote character is passed to StringEnd, so a string only closes on the same kind
            // of quote, for example '"' inside '...' does not close it.
            if (syntax.Quotes.Contains(c))
            {
                i = StringEnd(text, i, c);
                spans.Add(new CodeSyntaxSpan(start, i - start, CodeSyntaxTokenKind.String));
                continue;
            }

            // A number consumes letters, digits, dots and underscores, so "0x1F", "3.14f" and
            // "1_000" each form one span, and "1..10" also forms one.
            if (char.IsDigit(c))
            {
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '.' || text[i] == '_'))
                    i++;
                spans.Add(new CodeSyntaxSpan(start, i - start, CodeSyntaxTokenKind.Number));
                continue;
            }

            // Only in languages that set DollarVariables, and only when an identifier character
            // follows: "$name" becomes one Variable span that includes the '$', while a lone "$"
            // or "$(" is skipped as punctuation.
            if (c == '$' && syntax.DollarVariables && i + 1 < text.Length && IsIdentifierPart(text[i + 1]))
            {
                i++;
                while (i < text.Length && IsIdentifierPart(text[i]))
                    i++;
                spans.Add(new CodeSyntaxSpan(start, i - start, CodeSyntaxTokenKind.Variable));
                continue;
            }

            // '@' may start a word but cannot continue one, so in C# a bare "@" before a quote
            // ends as a one-character word and the string is scanned on the next pass.
            if (IsIdentifierStart(c))
            {
                // With DashedWords, a name like "Get-ChildItem" or "background-color" is read as a
                // single word.
                while (i < text.Length && (IsIdentifierPart(text[i]) || (syntax.DashedWords && text[i] == '-')))
                    i++;
                var word = text[start..i];
                var kind = ClassifyWord(text, start, i, word, syntax);
                // A word that ClassifyWord cannot place is skipped without a span and keeps the
                // default colour.
                if (kind is { } wordKind)
                    spans.Add(new CodeSyntaxSpan(start, i - start, wordKind));
                continue;
            }

            i++;
        }

        return spans;
    }

    /// <summary>
    /// Checks in a fixed order: keyword, listed type, member after '.', call before '(', then
    /// capitalised name. Because the order matters, in Java "x.String" is a Type, not a Property.
    /// </summary>
    private static CodeSyntaxTokenKind? ClassifyWord(string text, int start, int end, string word, Syntax syntax)
    {
        if (syntax.Keywords.Contains(word))
            return CodeSyntaxTokenKind.Keyword;
        if (syntax.Types.Contains(word))
            return CodeSyntaxTokenKind.Type;
        // "list.Add (x)" gives Function because NextNonSpace steps over spaces and tabs;
        // "obj.Name" gives Property.
        if (start > 0 && text[start - 1] == '.')
            return NextNonSpace(text, end) == '(' ? CodeSyntaxTokenKind.Function : CodeSyntaxTokenKind.Property;
        if (NextNonSpace(text, end) == '(')
            return CodeSyntaxTokenKind.Function;
        // Applies only where CapitalizedTypes is set, so in C# an unknown "Widget" is a Type while
        // in Go it gets no span.
        if (syntax.CapitalizedTypes && char.IsUpper(word[0]))
            return CodeSyntaxTokenKind.Type;
        return null;
    }

    private static bool TryMatchComment(string text, int i, Syntax syntax, out int end)
    {
        foreach (var marker in syntax.LineComments)
        {
            // Every line comment runs to the end of its line; in PHP, "#" reaches this point as a
            // comment because PHP has no Preprocessor flag.
            if (string.CompareOrdinal(text, i, marker, 0, marker.Length) == 0)
            {
                end = LineEnd(text, i);
                return true;
            }
        }

        foreach (var (open, close) in syntax.BlockComments)
        {
            if (string.CompareOrdinal(text, i, open, 0, open.Length) == 0)
            {
                int closeAt = text.IndexOf(close, i + open.Length, StringComparison.Ordinal);
                // An unclosed block comment colours the rest of the text.
                end = closeAt < 0 ? text.Length : closeAt + close.Length;
                return true;
            }
        }

        end = i;
        return false;
    }

    /// <summary>The index after the closing quote; an unclosed string runs to the end of its line.</summary>
    private static int StringEnd(string text, int i, char quote)
    {
        int j = i + 1;
        while (j < text.Length)
        {
            char c = text[j];
            if (c == '\\')
            {
                // Skips the backslash and the character it escapes, so \" does not close the
                // string and a backslash before a newline carries the string onto the next line. j
                // may pass the end here, and the loop then exits to the clamp below.
                j += 2;
                continue;
            }

            if (c == quote)
                return j + 1;
            // Only backtick strings (JavaScript, TypeScript, Go, Markdown) continue across lines;
            // the returned index excludes the newline, so Highlight still sees it and sets
            // lineStart.
            if (c == '\n' && quote != '`')
                return j;
            j++;
        }

        // Also covers a trailing backslash that pushed j past the end, so a span never runs past
        // the text.
        return text.Length;
    }

    private static int LineEnd(string text, int i)
    {
        // The result is exclusive of the '\n', or the text length on the last line.
        int end = text.IndexOf('\n', i);
        return end < 0 ? text.Length : end;
    }

    /// <summary>
    /// Looks only across spaces and tabs on the same line, so a '(' on the next line does not make
    /// the word a call; '\0' means the end of the text.
    /// </summary>
    private static char NextNonSpace(string text, int i)
    {
        while (i < text.Length && (text[i] == ' ' || text[i] == '\t'))
            i++;
        return i < text.Length ? text[i] : '\0';
    }

    private static bool IsIdentifierStart(char c) => char.IsLetter(c) || c == '_' || c == '@';

    private static bool IsIdentifierPart(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Holds one language's rules: keyword and type sets, line and block comment markers, the
    /// characters that open a string, and flags for preprocessor lines, $variables, capitalised
    /// type names and dashed words.
    /// </summary>
    private sealed record Syntax(
        HashSet<string> Keywords,
        HashSet<string> Types,
        string[] LineComments,
        (string Open, string Close)[] BlockComments,
        string Quotes,
        bool Preprocessor = false,
        bool DollarVariables = false,
        bool CapitalizedTypes = false,
        bool DashedWords = false);

    /// <summary>
    /// Word lists are space-separated; they are case-sensitive unless ignoreCase is set, which SQL
    /// and PowerShell keywords use, so "SELECT" and "select" are both keywords.
    /// </summary>
    private static HashSet<string> Words(string words, bool ignoreCase = false) =>
        new(words.Split(' ', StringSplitOptions.RemoveEmptyEntries), ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>
    /// C-style block comment markers, shared by every entry below that uses them.
    /// </summary>
    private static readonly (string, string)[] CBlock = [("/*", "*/")];

    /// <summary>
    /// Keys must equal the canonical ids exactly, because the comparer is ordinal;
    /// NormalizeLanguage supplies the ids in the casing stored in Languages.
    /// </summary>
    private static readonly Dictionary<string, Syntax> Syntaxes = new(StringComparer.Ordinal)
    {
        ["csharp"] = new(Words("abstract as async await base break case catch checked class const continue default delegate do else enum event explicit extern false finally fixed for foreach goto if implicit in interface internal is lock namespace new null operator out override params private protected public readonly record ref return sealed sizeof stackalloc static struct switch this throw true try typeof unchecked unsafe using var virtual void volatile when where while yield get set init value"),
            Words("bool byte char decimal double float int long object sbyte short string uint ulong ushort nint nuint dynamic"),
            ["//"], CBlock, "\"'", Preprocessor: true, CapitalizedTypes: true),
        ["cpp"] = new(Words("alignas auto break case catch class const constexpr continue default delete do else enum explicit extern false for friend goto if inline mutable namespace new noexcept nullptr operator private protected public return sizeof static struct switch template this throw true try typedef typename union using virtual void volatile while override final"),
            Words("bool char double float int long short signed unsigned size_t wchar_t int8_t int16_t int32_t int64_t uint8_t uint16_t uint32_t uint64_t"),
            ["//"], CBlock, "\"'", Preprocessor: true, CapitalizedTypes: true),
        ["java"] = new(Words("abstract assert break case catch class const continue default do else enum extends final finally for goto if implements import instanceof interface native new null package private protected public return static super switch synchronized this throw throws transient true false try void volatile while var record"),
            Words("boolean byte char double float int long short String"),
            ["//"], CBlock, "\"'", CapitalizedTypes: true),
        ["kotlin"] = new(Words("as break class continue do else false for fun if in interface is null object package return super this throw true try typealias val var when while by catch constructor data enum finally import init internal open override private protected public sealed suspend companion"),
            Words("Int Long Short Byte Double Float Boolean Char String Unit Any"),
            ["//"], CBlock, "\"'", CapitalizedTypes: true),
        ["swift"] = new(Words("associatedtype class deinit enum extension fileprivate func import init inout internal let open operator private protocol public rethrows static struct subscript typealias var break case continue default defer do else fallthrough for guard if in repeat return switch where while as catch false is nil self Self super throw throws true try async await"),
            Words("Int Double Float Bool String Character Void Any"),
            ["//"], CBlock, "\"", CapitalizedTypes: true),
        ["javascript"] = new(Words("async await break case catch class const continue debugger default delete do else export extends false finally for from function if import in instanceof let new null of return static super switch this throw true try typeof undefined var void while with yield"),
            Words(""), ["//"], CBlock, "\"'`", CapitalizedTypes: true),
        ["typescript"] = new(Words("abstract as async await break case catch class const continue declare default delete do else enum export extends false finally for from function if implements import in instanceof interface keyof let namespace new null of private protected public readonly return static super switch this throw true try type typeof undefined var void while yield"),
            Words("any boolean never number object string symbol unknown bigint"), ["//"], CBlock, "\"'`", CapitalizedTypes: true),
        ["rust"] = new(Words("as async await break const continue crate dyn else enum extern false fn for if impl in let loop match mod move mut pub ref return self Self static struct super trait true type unsafe use where while"),
            Words("bool char f32 f64 i8 i16 i32 i64 i128 isize str u8 u16 u32 u64 u128 usize String Vec Option Result Box"),
            ["//"], CBlock, "\"", CapitalizedTypes: true),
        ["go"] = new(Words("break case chan const continue default defer else fallthrough for func go goto if import interface map package range return select struct switch type var true false nil"),
            Words("bool byte complex64 complex128 error float32 float64 int int8 int16 int32 int64 rune string uint uint8 uint16 uint32 uint64 uintptr"),
            ["//"], CBlock, "\"'`"),
        ["php"] = new(Words("abstract and array as break callable case catch class clone const continue declare default do echo else elseif empty enddeclare endfor endforeach endif endswitch endwhile extends final finally fn for foreach function global goto if implements include instanceof insteadof interface isset list match namespace new or print private protected public readonly require return static switch throw trait try unset use var while yield true false null"),
            Words("int float string bool void mixed"), ["//", "#"], CBlock, "\"'", DollarVariables: true),
        ["python"] = new(Words("and as assert async await break class continue def del elif else except False finally for from global if import in is lambda None nonlocal not or pass raise return True try while with yield self"),
            Words("int float str bool list dict set tuple bytes object"), ["#"], [("\"\"\"", "\"\"\"")], "\"'", CapitalizedTypes: true),
        ["gdscript"] = new(Words("and as assert await break class class_name const continue elif else enum export extends for func if in is match not onready or pass preload return self signal static super tool var void while yield true false null"),
            Words("int float bool String Vector2 Vector3 Node Array Dictionary"), ["#"], [], "\"'", CapitalizedTypes: true),
        ["ruby"] = new(Words("alias and begin break case class def defined? do else elsif end ensure false for if in module next nil not or redo rescue retry return self super then true undef unless until when while yield require puts attr_accessor"),
            Words(""), ["#"], [("=begin", "=end")], "\"'", CapitalizedTypes: true),
        ["bash"] = new(Words("if then else elif fi case esac for while until do done in function return break continue local export readonly declare echo exit source set unset shift"),
            Words(""), ["#"], [], "\"'", DollarVariables: true),
        ["powershell"] = new(Words("begin break catch class continue data do dynamicparam else elseif end exit filter finally for foreach function if in param process return switch throw trap try until while", ignoreCase: true),
            Words(""), ["#"], [("<#", "#>")], "\"'", DollarVariables: true, DashedWords: true),
        ["sql"] = new(Words("select from where insert into values update set delete create table alter drop index view join inner left right outer full on as and or not null is in between like group by order having limit offset union all distinct case when then else end primary key foreign references default exists", ignoreCase: true),
            Words("int integer bigint smallint decimal numeric float real double char varchar text date time timestamp boolean blob", ignoreCase: true),
            ["--"], CBlock, "'\""),
        ["css"] = new(Words("important"), Words(""), [], CBlock, "\"'", DashedWords: true),
        ["json"] = new(Words("true false null"), Words(""), [], [], "\""),
        ["yaml"] = new(Words("true false null yes no on off"), Words(""), ["#"], [], "\"'"),
        ["xml"] = new(Words(""), Words(""), [], [("<!--", "-->")], "\"'"),
        ["html"] = new(Words(""), Words(""), [], [("<!--", "-->")], "\"'"),
        ["markdown"] = new(Words(""), Words(""), [], [], "`"),
    };

    /// <summary>
    /// Null is the "no highlighting" signal that Highlight checks before scanning.
    /// </summary>
    private static Syntax? SyntaxFor(string language) =>
        Syntaxes.TryGetValue(language, out var syntax) ? syntax : null;
}
