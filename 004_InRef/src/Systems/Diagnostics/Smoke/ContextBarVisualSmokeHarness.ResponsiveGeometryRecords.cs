/*
 * Three immutable records, each holding one layout measurement taken at a given UI scale and
 * window size, pairing width figures with primary and expanded row counts.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Runtime.Loader;
using InRef.Controls;
using InRef.UI;
using InRef.ViewModels;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class ContextBarVisualSmokeHarness
{
  /// <summary>
  /// Same fields as ShapeResponsiveGeometry, but record equality also checks the type, so group and
  /// shape values never compare equal.
  /// </summary>
  private sealed record GroupResponsiveGeometry(
    double UiScale,
    string WindowSize,
    double WindowWidth,
    double ViewportWidth,
    double AvailableWidth,
    double ChromeWidth,
    double IntrinsicWidth,
    int PrimaryRows,
    int ExpandedRows);

  /// <summary>
  /// Holds CentreDelta where the other two records hold IntrinsicWidth.
  /// </summary>
  private sealed record NoteResponsiveGeometry(
    double UiScale,
    string WindowSize,
    double WindowWidth,
    double ViewportWidth,
    double AvailableWidth,
    double ChromeWidth,
    double CentreDelta,
    int PrimaryRows,
    int ExpandedRows);

  private sealed record ShapeResponsiveGeometry(
    double UiScale,
    string WindowSize,
    double WindowWidth,
    double ViewportWidth,
    double AvailableWidth,
    double ChromeWidth,
    double IntrinsicWidth,
    int PrimaryRows,
    int ExpandedRows);
}
