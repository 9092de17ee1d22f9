/*
 * Runs a modal dialog that takes an online video link, parses it into a descriptor and allows
 * acceptance only when the provider registry reports board playback for the detected provider. On
 * load it focuses the URL box and prefills it from clipboard text that parses as a non-local
 * video. Each text change parses again and updates the stored descriptor, provider label, status
 * text and accept button together. Accepting repeats that parse before closing, so the returned
 * Descriptor matches the final text.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using InRef.Services;

namespace InRef.Windows
{
    public partial class OnlineVideoWindow : Window
    {
        /// <summary>
        /// Set only by OnUrlTextChanged and reset to null whenever the current text is blank or
        /// unsupported.
        /// </summary>
        private VideoSourceDescriptor? _descriptor;

        public OnlineVideoWindow()
        {
            InitializeComponent();
            SupportText.Text = BuildSupportedProvidersText();
            Loaded += (_, _) =>
            {
                UrlTextBox.Focus();
                TrySeedFromClipboard();
            };
        }

        public VideoSourceDescriptor? Descriptor => _descriptor;
        internal string DetectedProviderForDiagnostics => ProviderText.Text ?? string.Empty;
        internal bool CanAcceptForDiagnostics => AcceptButton.IsEnabled;

        internal void SetUrlForDiagnostics(string value)
        {
            UrlTextBox.Text = value ?? string.Empty;
            // Calls the handler directly so the descriptor and button state are recomputed from
            // the new text, as they are when a user types.
            OnUrlTextChanged(UrlTextBox, new TextChangedEventArgs(TextBox.TextChangedEvent, UndoAction.None));
        }

        public static VideoSourceDescriptor? Prompt(Window? owner)
        {
            var window = new OnlineVideoWindow
            {
                Owner = owner
            };

            return window.ShowDialog() == true ? window.Descriptor : null;
        }

        private static string BuildSupportedProvidersText()
        {
            // Only providers that support board playback are listed, and display names differing
            // only in case appear once.
            var displayNames = VideoProviderRegistry.RegisteredCapabilities
                .Where(capability => capability.SupportsBoardPlayback)
                .Select(capability => capability.DisplayName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            return displayNames.Length == 0
                ? "No online video providers are registered."
                : $"Currently supported: {string.Join(", ", displayNames)}. More services can be added through the provider registry.";
        }

        private void TrySeedFromClipboard()
        {
            try
            {
                // Any exception from clipboard access is swallowed below, so a clipboard failure
                // just leaves the box empty.
                if (!Clipboard.ContainsText())
                {
                    return;
                }

                var text = Clipboard.GetText()?.Trim();
                // Local-file results are rejected here, matching the rule in OnUrlTextChanged.
                if (VideoUrlParser.TryParse(text, out var descriptor) &&
                    descriptor.SourceKind != VideoSourceKind.LocalFile)
                {
                    UrlTextBox.Text = text;
                    // Selecting the prefilled text lets the first keystroke replace it.
                    UrlTextBox.SelectAll();
                }
            }
            catch
            {
            }
        }

        private void OnUrlTextChanged(object sender, TextChangedEventArgs e)
        {
            if (ProviderText is null || StatusText is null || AcceptButton is null)
            {
                return;
            }

            var text = UrlTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                _descriptor = null;
                ProviderText.Text = "Waiting for link";
                StatusText.Text = "Supported services are detected automatically.";
                AcceptButton.IsEnabled = false;
                return;
            }

            // A link that parses as a local file counts as unsupported, so only online sources can
            // be accepted.
            if (!VideoUrlParser.TryParse(text, out var descriptor) ||
                descriptor.SourceKind == VideoSourceKind.LocalFile)
            {
                _descriptor = null;
                ProviderText.Text = "Unsupported link";
                StatusText.Text = "Use a supported service page or a direct public video URL ending in a recognised video extension.";
                AcceptButton.IsEnabled = false;
                return;
            }

            _descriptor = descriptor;
            var capabilities = VideoProviderRegistry.GetCapabilities(descriptor.Provider, descriptor.PlaybackHostKind);
            ProviderText.Text = capabilities.DisplayName;
            StatusText.Text = descriptor.SourceKind == VideoSourceKind.WebEmbed
                ? "Ready to add as an embedded video card."
                : "Ready to add as a directly streamed video card.";
            // The descriptor is kept even when the provider lacks board playback, but the button
            // stays disabled; OnAcceptClick checks both before closing.
            AcceptButton.IsEnabled = capabilities.SupportsBoardPlayback;
        }

        private void OnAcceptClick(object sender, RoutedEventArgs e)
        {
            // Reparsing before accepting makes sure the descriptor reflects the text as it is at
            // the moment of the click.
            OnUrlTextChanged(UrlTextBox, new TextChangedEventArgs(TextBox.TextChangedEvent, UndoAction.None));
            if (_descriptor is null || !AcceptButton.IsEnabled)
            {
                return;
            }

            DialogResult = true;
            Close();
        }
    }
}
