/*
 * Declares a record pairing a target board tab with the width used to decode previews.
 */
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Assets;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace InRef.ViewModels;
public sealed partial class MainViewModel
{
    private sealed record BrowserBridgeImportTargetSnapshot(BoardTabViewModel Target, int PreviewDecodeWidth);
}
