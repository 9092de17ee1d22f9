/*
 * Renders a PNG poster for a video file. TryCreatePosterPngBytes first tries to capture a real
 * frame. The capture needs an STA thread, so it runs inline for an STA caller and otherwise on a
 * new background STA thread, waited on for up to five seconds. The capture opens the file in a
 * MediaPlayer, seeks once the media has opened, and draws the player through a VideoDrawing into a
 * bitmap on a timer tick. Meanwhile a nested dispatcher frame pumps until capture, failure or a
 * three-second timeout ends it. When no frame comes back, a drawn placeholder is returned, or null
 * if drawing that fails too.
 */
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.UI;

namespace InRef.Services.Package
{
    /// <summary>
    /// Produces a managed PNG poster for a local video file.
    ///   1. Attempt to render the real first frame via MediaPlayer + VideoDrawing.
    ///   2. Fallback: generate a basic poster (dark background, title, play icon).
    /// </summary>
    internal sealed class InRefVideoPosterService
    {
        /// <summary>
        /// Tries to render a real first frame.  On any failure the fallback
        /// poster is returned; that may be null if drawing it fails too.
        /// </summary>
        public byte[] TryCreatePosterPngBytes(
            string sourcePath,
            int targetWidth,
            int targetHeight,
            out int width,
            out int height)
        {
            // Example: a target of 0 gives 560 by 315; a width of 200 is raised to 320; 1280 is
            // kept.
            width  = Math.Max(320, targetWidth  <= 0 ? 560 : targetWidth);
            height = Math.Max(180, targetHeight <= 0 ? 315 : targetHeight);

            try
            {
                if (!string.IsNullOrWhiteSpace(sourcePath) &&
                    File.Exists(sourcePath) &&
                    TryCreatePosterFromVideoFramePngBytes(sourcePath, width, height, out var framePng,
                        out int frameWidth, out int frameHeight) &&
                    framePng != null && framePng.Length > 0)
                {
                    // The captured size is fitted to the video's aspect ratio, so it can differ
                    // from the clamped request.
                    width  = frameWidth;
                    height = frameHeight;
                    return framePng;
                }
            }
            catch
            {
                // Swallow — fallback poster will be returned
            }

            // The already-clamped size is passed as the target, so the placeholder keeps the same
            // dimensions.
            return CreateFallbackPosterPngBytes(sourcePath, width, height, out width, out height);
        }

        // --------------------------------------------------------------------------
        // MediaPlayer first-frame capture
        // --------------------------------------------------------------------------

        private static bool TryCreatePosterFromVideoFramePngBytes(
            string sourcePath,
            int targetWidth,
            int targetHeight,
            out byte[] pngBytes,
            out int width,
            out int height)
        {
            // pngBytes is null on every false return.
            pngBytes = null;
            width  = Math.Max(320, targetWidth  <= 0 ? 560 : targetWidth);
            height = Math.Max(180, targetHeight <= 0 ? 315 : targetHeight);

            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                return false;

            // MediaPlayer and its dispatcher events need an STA thread, so an STA caller captures
            // inline instead of starting a thread.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                pngBytes = TryCreatePosterFromVideoFramePngBytesCore(sourcePath, targetWidth, targetHeight,
                    out width, out height);
                return pngBytes != null && pngBytes.Length > 0;
            }

            // The lambda writes these; they are read only after Join returns.
            byte[] threadedBytes  = null;
            int    threadedWidth  = width;
            int    threadedHeight = height;

            var thread = new Thread(() =>
            {
                threadedBytes = TryCreatePosterFromVideoFramePngBytesCore(
                    sourcePath, targetWidth, targetHeight, out threadedWidth, out threadedHeight);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // A capture that is still running after five seconds is left to finish in the
            // background. It is a background thread, so it does not keep the process alive, and
            // false sends the caller to the placeholder.
            thread.Join(TimeSpan.FromSeconds(5));

            if (thread.IsAlive) return false;

            pngBytes = threadedBytes;
            width    = threadedWidth;
            height   = threadedHeight;
            return pngBytes != null && pngBytes.Length > 0;
        }

        private static byte[] TryCreatePosterFromVideoFramePngBytesCore(
            string sourcePath,
            int    targetWidth,
            int    targetHeight,
            out int width,
            out int height)
        {
            width  = Math.Max(320, targetWidth  <= 0 ? 560 : targetWidth);
            height = Math.Max(180, targetHeight <= 0 ? 315 : targetHeight);

            MediaPlayer?           player       = null;
            DispatcherTimer?       captureTimer = null;
            DispatcherTimer?       timeoutTimer = null;
            // Dispatcher.PushFrame below pumps this frame until StopCapture sets Continue to
            // false, which is what lets the method return.
            var                    frame        = new DispatcherFrame();
            byte[]?                result       = null;
            // These start at the default size and are replaced with the aspect-fitted size once
            // the media opens.
            int                    resolvedWidth  = width;
            int                    resolvedHeight = height;

            void StopCapture()
            {
                captureTimer?.Stop();
                timeoutTimer?.Stop();
                frame.Continue = false;
            }

            try
            {
                // The timers are bound to this thread's dispatcher, so their ticks run inside the
                // pushed frame.
                var dispatcher = Dispatcher.CurrentDispatcher;
                player = new MediaPlayer();

                player.MediaOpened += (_, _) =>
                {
                    try
                    {
                        // A zero natural size, for example from media without a video stream, is
                        // raised to 1 to keep the scaling division in ComputePosterSize defined.
                        int nativeW = Math.Max(1, player!.NaturalVideoWidth);
                        int nativeH = Math.Max(1, player!.NaturalVideoHeight);

                        ComputePosterSize(nativeW, nativeH, targetWidth, targetHeight,
                            out resolvedWidth, out resolvedHeight);

                        // Seek to 10% of the duration, clamped to between 250 and 2000 ms.
                        // Examples: 10 s gives 1000 ms, 1 s gives 250 ms and 60 s gives 2000 ms.
                        // With no known duration, the seek is 300 ms.
                        TimeSpan seekTo = TimeSpan.FromMilliseconds(300);
                        if (player!.NaturalDuration.HasTimeSpan)
                        {
                            double total = player!.NaturalDuration.TimeSpan.TotalMilliseconds;
                            if (total > 0)
                                seekTo = TimeSpan.FromMilliseconds(Math.Clamp(total * 0.10, 250, 2000));
                        }

                        // Scrubbing must be on for a seek while paused to show a frame.
                        player!.ScrubbingEnabled = true;
                        player!.Pause();
                        player!.Position = seekTo;

                        // The 250 ms delay gives the seek time to render; the tick always calls
                        // StopCapture, so only one frame is captured.
                        captureTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
                        {
                            Interval = TimeSpan.FromMilliseconds(250)
                        };

                        captureTimer.Tick += (_, _) =>
                        {
                            try
                            {
                                result = RenderPlayerFrame(
                                    player!, resolvedWidth, resolvedHeight);
                            }
                            catch
                            {
                                result = null;
                            }
                            finally
                            {
                                StopCapture();
                            }
                        };

                        captureTimer.Start();
                    }
                    catch
                    {
                        StopCapture();
                    }
                };

                // A media failure ends the pump with result still null.
                player.MediaFailed += (_, _) =>
                {
                    StopCapture();
                };

                // Safety net: never block indefinitely
                timeoutTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
                // The timeout ends the pump whatever state the capture is in, so a file that never
                // opens yields null.
                timeoutTimer.Tick += (_, _) =>
                {
                    StopCapture();
                };
                timeoutTimer.Start();

                // All handlers and the timeout timer are in place before Open, so the events
                // raised during the pumped frame are not missed.
                player.Open(new Uri(Path.GetFullPath(sourcePath), UriKind.Absolute));
                Dispatcher.PushFrame(frame);

                // The resolved size is reported even when result is null.
                width  = resolvedWidth;
                height = resolvedHeight;

                return result;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Each cleanup step is guarded on its own, so a failing Stop cannot prevent Close
                // from releasing the file.
                try { captureTimer?.Stop(); } catch { }
                try { timeoutTimer?.Stop(); } catch { }
                try { player?.Close();       } catch { }
            }
        }

        private static byte[] RenderPlayerFrame(MediaPlayer player, int width, int height)
        {
            var drawingVisual = new DrawingVisual();

            using (var dc = drawingVisual.RenderOpen())
            {
                // The black fill covers any part of the bitmap where the video does not draw.
                dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));

                var videoDrawing = new VideoDrawing
                {
                    Player = player,
                    Rect   = new Rect(0, 0, width, height)
                };

                dc.DrawDrawing(videoDrawing);
            }

            // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly
            // width by height pixels.
            var bitmap = new RenderTargetBitmap(
                width, height,
                96, 96,
                PixelFormats.Pbgra32);

            bitmap.Render(drawingVisual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }

        // --------------------------------------------------------------------------
        // Size / geometry helpers
        // --------------------------------------------------------------------------

        private static void ComputePosterSize(
            int naturalWidth,  int naturalHeight,
            int targetWidth,   int targetHeight,
            out int width,     out int height)
        {
            // A non-positive target falls back to the natural size before the minimums are
            // applied. The natural size is then fitted inside that box.
            width  = Math.Max(320, targetWidth  <= 0 ? naturalWidth  : targetWidth);
            height = Math.Max(180, targetHeight <= 0 ? naturalHeight : targetHeight);

            if (naturalWidth <= 0 || naturalHeight <= 0)
                return;

            // Example: a 1920x1080 video in a 560x315 box scales by about 0.2917 to 560x315. A
            // 1080x1920 video scales by Min(0.5185, 0.1641) to 177x315, so the result can be
            // smaller than the 320 minimum.
            double scaleX = (double)width  / naturalWidth;
            double scaleY = (double)height / naturalHeight;
            double scale  = Math.Min(scaleX, scaleY);

            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
                scale = 1;

            width  = Math.Max(1, (int)Math.Round(naturalWidth  * scale));
            height = Math.Max(1, (int)Math.Round(naturalHeight * scale));
        }

        // --------------------------------------------------------------------------
        // Fallback poster (no FFmpeg, no player required)
        // --------------------------------------------------------------------------

        private static byte[] CreateFallbackPosterPngBytes(
            string  sourcePath,
            int     targetWidth,
            int     targetHeight,
            out int width,
            out int height)
        {
            // These use the same defaults and minimums as the capture path, so the placeholder
            // matches the requested poster size.
            width  = Math.Max(320, targetWidth  <= 0 ? 560 : targetWidth);
            height = Math.Max(180, targetHeight <= 0 ? 315 : targetHeight);

            try
            {
                string title = string.IsNullOrWhiteSpace(sourcePath)
                    ? "Video"
                    : Path.GetFileNameWithoutExtension(sourcePath);

                var dv = new DrawingVisual();

                using (var dc = dv.RenderOpen())
                {
                    var rect = new Rect(0, 0, width, height);

                    dc.DrawRectangle(
                        new SolidColorBrush(Color.FromRgb(20, 22, 28)),
                        null,
                        rect);

                    var gradient = new LinearGradientBrush(
                        Color.FromRgb(38, 43, 55),
                        Color.FromRgb(12, 14, 18),
                        new Point(0, 0), new Point(1, 1));

                    dc.DrawRectangle(gradient, null, rect);

                    var borderPen = new Pen(
                        new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)), 2);

                    // The rounded border is inset 10 pixels on each side.
                    dc.DrawRoundedRectangle(
                        null, borderPen,
                        new Rect(10, 10, width - 20, height - 20),
                        14, 14);

                    var titleBrush  = Brushes.White;
                    var subtitleBrush = new SolidColorBrush(Color.FromArgb(190, 255, 255, 255));

                    int    titleSize = 96;
                    var    culture   = System.Globalization.CultureInfo.CurrentUICulture;
                    var    typeface  = new Typeface(new FontFamily("Segoe UI"),
                        FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
                    var    subtypeface = new Typeface(new FontFamily("Segoe UI"),
                        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

                    // The font size scales with width, for example 560 * 0.045 = 25.2. Long titles
                    // wrap to at most two lines and are then trimmed with an ellipsis.
                    var formattedTitle = new FormattedText(
                        string.IsNullOrWhiteSpace(title) ? "Video" : title,
                        culture,
                        FlowDirection.LeftToRight,
                        typeface,
                        Math.Max(18, width * 0.045),
                        titleBrush,
                        titleSize)
                    {
                        MaxTextWidth  = Math.Max(120, width - 64),
                        MaxLineCount  = 2,
                        Trimming      = TextTrimming.CharacterEllipsis,
                        TextAlignment = TextAlignment.Left
                    };

                    var formattedSmall = new FormattedText(
                        "Packed local video",
                        culture,
                        FlowDirection.LeftToRight,
                        subtypeface,
                        Math.Max(12, width * 0.022),
                        subtitleBrush,
                        titleSize);

                    // The title sits 76 pixels above the bottom edge and the subtitle 30 pixels
                    // above it, both 22 pixels in from the left.
                    int titleY = height - 76;
                    dc.DrawText(formattedTitle, new Point(22, titleY));
                    dc.DrawText(formattedSmall, new Point(22, height - 30));

                    // The icon circle sits just above the vertical middle, with a radius of 12% of
                    // the shorter side; a 560x315 poster gives 37.8.
                    var centre = new Point(width * 0.5, height * 0.46);
                    double iconScale = Math.Min(width, height) * 0.12;
                    var circleBrush  = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0));
                    var circlePen    = new Pen(new SolidColorBrush(Color.FromArgb(96, 255, 255, 255)), 2);

                    dc.DrawEllipse(circleBrush, circlePen, centre,
                        iconScale, iconScale);

                    // The icon image is used as an opacity mask over a white rectangle, so the
                    // icon appears in white whatever its own colours are.
                    var playIconBrush = new ImageBrush(Icons.ToolbarPlay)
                    {
                        Stretch = Stretch.Uniform
                    };
                    playIconBrush.Freeze();
                    dc.PushOpacityMask(playIconBrush);
                    dc.DrawRectangle(
                        Brushes.White,
                        null,
                        new Rect(centre.X - iconScale * 0.55,
                                 centre.Y - iconScale * 0.55,
                                 iconScale * 1.10,
                                 iconScale * 1.10));
                    // Pop closes the opacity mask opened by PushOpacityMask above.
                    dc.Pop();
                }

                var bitmap = new RenderTargetBitmap(
                    width, height, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(dv);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));

                using var ms = new MemoryStream();
                encoder.Save(ms);
                return ms.ToArray();
            }
            catch
            {
                // The out size is still set when this returns null.
                return null;
            }
        }
    }
}
