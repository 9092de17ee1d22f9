/*
 * Gathers startup problems as readable lines while counting missing types and missing resources
 * separately. Each of the two internal Add methods increments its own counter and appends one
 * prefixed message.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using InRef.Controls;

namespace InRef.Services;

public sealed class StartupDiagnosticReport
{
    private readonly List<string> _issues = [];

    public int MissingTypeCount { get; private set; }
    public int MissingResourceCount { get; private set; }
    public IReadOnlyList<string> Issues => _issues;
    /// <summary>
    /// Issues can change only through the two Add methods, so this sum always equals the number of
    /// entries in Issues.
    /// </summary>
    public int IssueCount => MissingTypeCount + MissingResourceCount;
    public string Summary =>
        $"Startup diagnostics · issues {IssueCount} · missing types {MissingTypeCount} · missing resources {MissingResourceCount}";

    internal void AddMissingType(string fullName)
    {
        MissingTypeCount++;
        _issues.Add("Missing type: " + fullName);
    }

    internal void AddMissingResource(string key)
    {
        MissingResourceCount++;
        _issues.Add("Missing resource: " + key);
    }
}
