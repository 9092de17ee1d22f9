/*
 * Decides at startup whether a plain launch should be handed to the launcher executable, looked
 * for first above a parent "versions" folder and then beside the runtime. Any "--" argument keeps
 * the runtime in charge. Otherwise the arguments are forwarded unchanged, and true tells the
 * caller the launcher took over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace InRef;

/// <summary>
/// Keeps normal desktop launches on the InRef launcher while leaving every explicit runtime action
/// and every console command-line behavior available when Windows starts InRef.exe directly.
/// </summary>
internal static class LauncherHandoff
{
    private const string LauncherMarker = "--launched-by-launcher";

    internal static bool TryDelegateNormalStartup(IReadOnlyList<string> args)
    {
        // Any argument starting with "--", the marker included, means the runtime handles this
        // start itself.
        if (args.Any(argument => string.Equals(argument, LauncherMarker, StringComparison.OrdinalIgnoreCase)) ||
            args.Any(argument => argument.StartsWith("--", StringComparison.Ordinal)))
        {
            return false;
        }

        string launcherPath = ResolveLauncherPath();
        // Without a launcher on disk, startup continues in-process instead of failing.
        if (!File.Exists(launcherPath)) return false;

        ProcessStartInfo startInfo = new(launcherPath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(launcherPath) ?? AppContext.BaseDirectory
        };
        foreach (string argument in args) startInfo.ArgumentList.Add(argument);

        // A null process throws rather than returning false.
        if (Process.Start(startInfo) is null)
            throw new InvalidOperationException("Windows did not start the InRef launcher.");
        return true;
    }

    private static string ResolveLauncherPath()
    {
        // Example: a runtime in root\versions\v1\ yields root\InRef.Launcher.exe if that file
        // exists, else root\versions\v1\InRef.Launcher.exe.
        DirectoryInfo runtimeDirectory = new(Path.GetFullPath(AppContext.BaseDirectory));
        DirectoryInfo? versionsDirectory = runtimeDirectory.Parent;
        if (versionsDirectory is not null &&
            string.Equals(versionsDirectory.Name, "versions", StringComparison.OrdinalIgnoreCase) &&
            versionsDirectory.Parent is not null)
        {
            string installedLauncher = Path.Combine(versionsDirectory.Parent.FullName, "InRef.Launcher.exe");
            if (File.Exists(installedLauncher)) return installedLauncher;
        }

        return Path.Combine(runtimeDirectory.FullName, "InRef.Launcher.exe");
    }
}
