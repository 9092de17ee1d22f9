/*
 * Runs a modal dialog that shows a reference image and collects a text prompt, an API key, a
 * quality choice and whether to remember the key, returning them as an immutable record. The
 * static Prompt method builds the window, shows it modally and returns Result only when the dialog
 * closes with a true result. OnAcceptClick sets that result after checking again that the prompt
 * and the key are both non-blank. The change handlers keep the accept button and the key status
 * label in step, and the diagnostics members drive the same path without a user.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using InRef.Services;

namespace InRef.Windows
{
    internal sealed record AiImageVariationPrompt(string Prompt, string ApiKey, string Quality, bool RememberKey);

    public partial class AiImageVariationWindow : Window
    {
        /// <summary>
        /// True only when a key exists and it came from the environment; such a key is never
        /// offered for remembering.
        /// </summary>
        private readonly bool _usesEnvironmentKey;

        internal AiImageVariationWindow(
            BitmapSource referencePreview,
            string sourceName,
            OpenAiApiKeyResolution keyResolution)
        {
            InitializeComponent();

            ReferencePreview.Source = referencePreview ?? throw new ArgumentNullException(nameof(referencePreview));
            SourceNameText.Text = string.IsNullOrWhiteSpace(sourceName) ? "Selected image" : sourceName.Trim();
            // A resolution flagged as an environment key but holding no key falls through to the
            // "Required" branch below.
            _usesEnvironmentKey = keyResolution.IsEnvironmentKey && keyResolution.HasKey;

            if (keyResolution.HasKey)
            {
                ApiKeyBox.Password = keyResolution.ApiKey;
            }

            if (_usesEnvironmentKey)
            {
                KeyStatusText.Text = "From OPENAI_API_KEY";
                RememberKeyCheckBox.IsChecked = false;
                RememberKeyCheckBox.IsEnabled = false;
            }
            else if (keyResolution.HasKey)
            {
                KeyStatusText.Text = "Loaded from Windows vault";
            }
            else
            {
                KeyStatusText.Text = "Required";
            }

            // Focusing and the first accept-state check wait until the window has loaded.
            Loaded += (_, _) =>
            {
                PromptTextBox.Focus();
                UpdateAcceptState();
            };
        }

        internal AiImageVariationPrompt? Result { get; private set; }

        internal static AiImageVariationPrompt? Prompt(
            Window? owner,
            BitmapSource referencePreview,
            string sourceName,
            OpenAiApiKeyResolution keyResolution)
        {
            var window = new AiImageVariationWindow(referencePreview, sourceName, keyResolution)
            {
                Owner = owner
            };

            return window.ShowDialog() == true ? window.Result : null;
        }

        internal bool CanAcceptForDiagnostics => AcceptButton.IsEnabled;

        internal void SetInputsForDiagnostics(string prompt, string apiKey, int qualityIndex = 1)
        {
            PromptTextBox.Text = prompt ?? string.Empty;
            ApiKeyBox.Password = apiKey ?? string.Empty;
            // Out-of-range indexes are pinned to the ends, so 5 selects index 2 and -1 selects
            // index 0.
            QualityComboBox.SelectedIndex = Math.Clamp(qualityIndex, 0, 2);
            UpdateAcceptState();
        }

        private void OnInputChanged(object sender, RoutedEventArgs e)
        {
            if (!_usesEnvironmentKey && KeyStatusText is not null && ApiKeyBox is not null)
            {
                KeyStatusText.Text = string.IsNullOrWhiteSpace(ApiKeyBox.Password) ? "Required" : "Ready";
            }

            UpdateAcceptState();
        }

        private void UpdateAcceptState()
        {
            // Change events can fire while InitializeComponent is still assigning the named
            // controls, so a missing control means the state is not computed yet.
            if (AcceptButton is null || PromptTextBox is null || ApiKeyBox is null)
            {
                return;
            }

            AcceptButton.IsEnabled = !string.IsNullOrWhiteSpace(PromptTextBox.Text) &&
                                     !string.IsNullOrWhiteSpace(ApiKeyBox.Password);
        }

        private void OnAcceptClick(object sender, RoutedEventArgs e)
        {
            UpdateAcceptState();
            if (!AcceptButton.IsEnabled)
            {
                return;
            }

            // The quality value is read from the selected item's Tag, and falls back to "medium"
            // when nothing is selected or the item has no tag.
            var quality = (QualityComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "medium";
            Result = new AiImageVariationPrompt(
                PromptTextBox.Text.Trim(),
                ApiKeyBox.Password.Trim(),
                quality,
                RememberKeyCheckBox.IsChecked == true && !_usesEnvironmentKey);
            DialogResult = true;
            Close();
        }
    }
}
