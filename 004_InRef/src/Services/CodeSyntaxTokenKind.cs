/*
 * Byte-sized syntax highlighting categories, from keywords through to preprocessor directives.
 */
using System;
using System.Collections.Concurrent;

namespace InRef.Services;

internal enum CodeSyntaxTokenKind : byte
{
    Keyword,
    Type,
    String,
    Number,
    Comment,
    Function,
    Property,
    Variable,
    Preprocessor
}
