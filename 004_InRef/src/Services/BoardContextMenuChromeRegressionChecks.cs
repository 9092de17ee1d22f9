/*
 * Builds a context menu through the shared presenter with one no-op action, then checks the
 * template's "ContextMenuChrome" border. The border needs a margin of at least 12 on every side
 * for the shadow, the popup corner-radius resource, and a quality drop shadow with blur of at
 * least 20 and opacity of at least 0.40. Any mismatch throws InvalidOperationException.
 */
#nullable enable
using System.Windows;
using System.Windows.Controls;
using InRef.UI;

namespace InRef.Services
{
    internal static class BoardContextMenuChromeRegressionChecks
    {
        internal static void Run()
        {
            ContextMenu popup = EditorContextMenuPresenter.Create(
                new EditorContextMenuBuilder("visual-contract")
                    .AddAction("visual-contract.action", "Action", () => { })
                    .Build(),
                new Border());
            // Applying the template creates the named parts, so FindName works without opening the
            // popup.
            popup.ApplyTemplate();
            if (popup.Template.FindName("ContextMenuChrome", popup) is not Border chrome)
                throw new InvalidOperationException("The shared context-menu chrome was not created by the template.");
            if (chrome.Margin.Left < 12 || chrome.Margin.Top < 12 || chrome.Margin.Right < 12 || chrome.Margin.Bottom < 12)
                throw new InvalidOperationException("The context-menu shadow does not have enough transparent layout margin to avoid clipping.");

            // FindResource throws if the token is missing, and this line requires a running
            // Application.
            var cornerRadius = (System.Windows.CornerRadius)Application.Current!.FindResource("Token.CornerRadius.Popup");
            if (!chrome.CornerRadius.Equals(cornerRadius))
                throw new InvalidOperationException("The context-menu chrome does not use the shared popup corner radius.");
            if (chrome.Effect is not System.Windows.Media.Effects.DropShadowEffect shadow
                || shadow.BlurRadius < 20
                || shadow.Opacity < .40
                || shadow.RenderingBias != System.Windows.Media.Effects.RenderingBias.Quality)
                throw new InvalidOperationException("The context-menu chrome does not use the quality popup shadow contract.");
        }
    }
}
