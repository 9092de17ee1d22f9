/*
 * Exposes the audio-path check as a static member of the main view model by delegating straight to
 * AudioFileSupport.IsSupportedPath.
 */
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
    /// <summary>
    /// Static, so callers can test a path without a view-model instance; the result is whatever
    /// AudioFileSupport reports.
    /// </summary>
    public static bool IsSupportedAudioPath(string path) => AudioFileSupport.IsSupportedPath(path);
}
