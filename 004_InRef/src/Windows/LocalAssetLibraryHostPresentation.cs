/*
 * Asset library hosting: standalone, docked or floating.
 */
using System.Windows;
using InRef.Models.AssetLibrary;
using InRef.Systems.Shell.Application;
using InRef.UI;

namespace InRef.Windows;

internal enum LocalAssetLibraryHostPresentation
{
    Standalone,
    Docked,
    Floating
}
