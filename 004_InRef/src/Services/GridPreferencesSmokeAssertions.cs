/*
 * Exercises the Board tab of a PreferencesWindow against its MainViewModel. It selects the tab,
 * checks that the grid-style combo box lists exactly Lines then Dots and carries the expected
 * automation id, then turns the grid on, picks the second entry and requires GridStyle to become
 * Dots. Failures throw InvalidOperationException, and the original ShowGrid and GridStyle are
 * written back in a finally block.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace InRef.Services;

/// <summary>Verifies the visible Preferences surface introduced for Board.GridStyle.</summary>
internal static class GridPreferencesSmokeAssertions {
    internal static void Validate(Windows.PreferencesWindow window, ViewModels.MainViewModel viewModel) {
        var tabs = window.FindName("Tabs") as TabControl
            ?? throw new InvalidOperationException("Preferences does not expose its category tabs.");
        var board = window.FindName("BoardPreferencesTab") as TabItem
            ?? throw new InvalidOperationException("Preferences does not expose its Board category.");
        // Selecting the tab and flushing lets its content lay out and its bindings settle before
        // the combo box is inspected.
        tabs.SelectedItem = board;
        FlushRender(window);

        var combo = window.FindName("GridStyleCombo") as ComboBox
            ?? throw new InvalidOperationException("Preferences does not expose its grid-style selector.");
        // A null Content becomes an empty label, so it shows up in the mismatch message instead of
        // throwing.
        var labels = combo.Items.OfType<ComboBoxItem>()
            .Select(item => item.Content?.ToString() ?? "")
            .ToArray();
        Require(labels.SequenceEqual(["Lines", "Dots"], StringComparer.Ordinal),
            $"Board grid styles were [{string.Join(", ", labels)}] instead of [Lines, Dots].");
        Require(string.Equals(AutomationProperties.GetAutomationId(combo),
            "Preferences.Board.GridStyle", StringComparison.Ordinal),
            "The board grid-style selector lost its automation identity.");

        var originalShowGrid = viewModel.ShowGrid;
        var originalStyle = viewModel.GridStyle;
        try {
            viewModel.ShowGrid = true;
            FlushRender(window);
            Require(combo.IsEnabled, "The board grid-style selector stayed disabled while the grid was visible.");
            // Index 1 is Dots, as the ordinal label check above has already confirmed.
            combo.SelectedIndex = 1;
            FlushRender(window);
            Require(viewModel.GridStyle == ViewModels.BoardGridStyle.Dots,
                "Selecting Dots did not update the active board grid style.");
        } finally {
            // GridStyle is restored before ShowGrid, the reverse of the order the test changed
            // them.
            viewModel.GridStyle = originalStyle;
            viewModel.ShowGrid = originalShowGrid;
        }
    }

    /// <summary>
    /// Invoking an empty action at Render priority blocks until the dispatcher has worked down to
    /// that priority. The layout passes before and after it settle any changes that processing
    /// causes.
    /// </summary>
    private static void FlushRender(FrameworkElement element) {
        element.UpdateLayout();
        element.Dispatcher.Invoke(
            System.Windows.Threading.DispatcherPriority.Render,
            () => { });
        element.UpdateLayout();
    }

    private static void Require(bool condition, string message) {
        if (!condition) throw new InvalidOperationException(message);
    }
}
