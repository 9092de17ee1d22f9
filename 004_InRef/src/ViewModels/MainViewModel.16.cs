using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows.Media.Media3D;
using InRef.Collaboration.Protocol;
using InRef.Foundation;
using InRef.Models;
using static InRef.Models.BoardDocument;
using InRef.Services;
using InRef.Services.Package;
using Microsoft.Win32;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using SkiaSharp;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    internal const int DefaultMaterialAssetCardSize = 360;
    /// <summary>
    /// When set, replaces the live YouTube title service, so tests can supply titles without
    /// network access.
    /// </summary>
    private Func<string, CancellationToken, Task<string>> _youtubeTitleResolverForDiagnostics;
    /// <summary>
    /// 0 while live and 1 once disposed; written with Interlocked and read with Volatile across
    /// threads.
    /// </summary>
    private int _videoTitleResolutionDisposed;
    private readonly VideoThumbnailService _videoThumbnailService = new();
    private readonly YouTubeVideoTitleService _youtubeVideoTitleService = new();
    private readonly ConcurrentDictionary<ImageItemViewModel, PendingVideoTitleResolution> _pendingVideoTitleResolutions = new();
    /// <summary>
    /// Falls back to the current thread's dispatcher when no WPF Application exists, as in tests.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _uiDispatcher = System.Windows.Application.Current?.Dispatcher
                                                                ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

    public static bool IsSupportedAudioPath(string path) => AudioFileSupport.IsSupportedPath(path);
    private readonly InRefVideoImportService _packedVideoImportService = new();

    public BoardViewModel Board { get; }
}
