/*
 * Defines the launcher's update-check states and the startup choices it can end with: exit,
 * online, a local account server, or offline.
 */
using System.Windows;
using System.Windows.Interop;
using InRef.Collaboration.Protocol;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Auth;
using InRef.Services;
using InRef.Services.Auth;

namespace InRef.Launcher;

internal enum LauncherCheckState
{
    Checking,
    Latest,
    UpdateAvailable,
    Unavailable,
    Offline
}

internal enum LauncherDecision { Exit, Online, LocalAccountServer, Offline }
