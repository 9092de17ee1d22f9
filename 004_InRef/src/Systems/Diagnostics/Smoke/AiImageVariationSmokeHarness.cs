using System.Windows;
using InRef.Services;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Opens the AI image variation dialog off screen and checks its gate: it accepts only with a
/// prompt and a key, a key from the environment is never offered for storage, and the key never
/// appears in the resolution's text. Captures the dialog in both key states.
/// </summary>
public static class AiImageVariationSmokeHarness
{
    public const string CommandLineSwitch = "--ai-image-variation-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, Run, out exitCode);

    private static object? Run(string outputDirectory)
    {
        // Closing the test dialogs must not end the application.
        if (Application.Current is { } application) application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var reference = DiagnosticSmokeRun.WriteFixturePng(Path.Combine(outputDirectory, "reference.png"), 256, 160);
        // A fixed fake key, searched for in text output to show it never leaks.
        const string secret = "sk-diagnostic-secret-0000";
        Require(!new OpenAiApiKeyResolution(secret, false).ToString().Contains(secret, StringComparison.Ordinal),
            "The API key appeared in the key resolution's text.");

        // No key and not from the environment, so acceptance depends on a key typed into the
        // dialog.
        var stored = Open(reference, new OpenAiApiKeyResolution(null, false));
        try
        {
            Require(!stored.CanAcceptForDiagnostics, "The dialog accepted without a prompt or a key.");
            stored.SetInputsForDiagnostics("Make it a watercolour", string.Empty);
            Require(!stored.CanAcceptForDiagnostics, "The dialog accepted without a key.");
            stored.SetInputsForDiagnostics("   ", secret);
            Require(!stored.CanAcceptForDiagnostics, "The dialog accepted a blank prompt.");
            // Quality index 7 is out of range and must be clamped to index 2.
            stored.SetInputsForDiagnostics("Make it a watercolour", secret, qualityIndex: 7);
            Require(stored.CanAcceptForDiagnostics && stored.QualityComboBox.SelectedIndex == 2 && stored.RememberKeyCheckBox.IsEnabled,
                "The dialog did not accept a prompt with a key, clamp the quality, or offer to remember the key.");
            DiagnosticSmokeRun.Capture(stored, Path.Combine(outputDirectory, "ai-image-variation.png"));
        }
        finally { stored.Close(); }

        var environment = Open(reference, new OpenAiApiKeyResolution(secret, true));
        try
        {
            // An environment key must be prefilled into the password box, with remembering it
            // disabled and unchecked.
            Require(environment.RememberKeyCheckBox is { IsEnabled: false, IsChecked: false } && environment.ApiKeyBox.Password == secret,
                "A key from the environment was offered for storage or not used.");
            environment.SetInputsForDiagnostics("Night scene", secret);
            Require(environment.CanAcceptForDiagnostics, "The dialog did not accept with the environment key.");
            DiagnosticSmokeRun.Capture(environment, Path.Combine(outputDirectory, "ai-image-variation-environment-key.png"));
        }
        finally { environment.Close(); }
        return null;
    }

    private static AiImageVariationWindow Open(System.Windows.Media.Imaging.BitmapSource reference, OpenAiApiKeyResolution key)
    {
        // Placed far off screen, not activated and out of the taskbar, so the check runs without
        // showing or focusing a window.
        var window = new AiImageVariationWindow(reference, "reference.png", key)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -10000,
            Top = -10000,
            ShowInTaskbar = false,
            ShowActivated = false
        };
        window.Show();
        // Pending layout and rendering are flushed so the checks and captures see the shown state.
        DiagnosticSmokeRun.FlushRender();
        return window;
    }

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
