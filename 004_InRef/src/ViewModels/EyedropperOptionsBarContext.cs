/*
 * Exposes the Eyedropper tool's Options Bar values by reading and writing the owning
 * MainViewModel's pen colour, pen gradient and eyedropper settings, so this class keeps no colour
 * state of its own. Weak property-change subscriptions on five owner properties re-raise every
 * bound property here, whichever one changed. Whenever the pen gradient has at least two stops,
 * the display, brush and save logic switch from the single colour to the gradient: saving then
 * goes to the board's gradient palette, and a solid colour goes to the app-wide swatch store.
 * Picker and sample input always passes through ApplySelectedColor, which forces full opacity
 * before writing the pen colour.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using InRef.Foundation;
using InRef.Services;

namespace InRef.ViewModels
{
    /// <summary>
    /// Routes the Eyedropper tool's Options Bar to the active board. Its
    /// current values deliberately read the existing board/drawing-settings
    /// properties so colour selection, swatch saving and sampling continue to
    /// use every established code path.
    /// </summary>
    public sealed class EyedropperOptionsBarContext : ObservableObject, IToolOptionsBarContent
    {
        /// <summary>
        /// Shared by every instance: each option pairs a sampling mode with a display label and a
        /// key string.
        /// </summary>
        private static readonly IReadOnlyList<EyedropperModeOption> SamplingModes =
        [
            new EyedropperModeOption(
                EyedropperSamplingMode.Point,
                "Pixel",
                "ToolOptions.Eyedropper.Mode.Pixel"),
            new EyedropperModeOption(
                EyedropperSamplingMode.Average,
                "Average",
                "ToolOptions.Eyedropper.Mode.Average"),
            new EyedropperModeOption(
                EyedropperSamplingMode.Gradient,
                "Gradient",
                "ToolOptions.Eyedropper.Mode.Gradient"),
        ];

        private readonly MainViewModel _owner;

        public EyedropperOptionsBarContext(MainViewModel owner)
        {
            _owner = owner ?? throw new System.ArgumentNullException(nameof(owner));
            // PropertyChangedEventManager holds the handler weakly, so the owner's event does not
            // keep this context alive.
            PropertyChangedEventManager.AddHandler(_owner, OnOwnerPropertyChanged,
                nameof(MainViewModel.PenColorArgb));
            PropertyChangedEventManager.AddHandler(_owner, OnOwnerPropertyChanged,
                nameof(MainViewModel.PenGradientArgb));
            PropertyChangedEventManager.AddHandler(_owner, OnOwnerPropertyChanged,
                nameof(MainViewModel.EyedropperMode));
            PropertyChangedEventManager.AddHandler(_owner, OnOwnerPropertyChanged,
                nameof(MainViewModel.EyedropperAverageRadiusPx));
            PropertyChangedEventManager.AddHandler(_owner, OnOwnerPropertyChanged,
                nameof(MainViewModel.IsEyedropperScreenSampling));
        }

        /// <summary>
        /// Always reported fully opaque whatever alpha the pen holds: a pen value of 0x80336699
        /// reads as 0xFF336699.
        /// </summary>
        public uint SelectedArgb => 0xFF000000u | (_owner.PenColorArgb & 0x00FFFFFFu);

        public string SelectedHex
        {
            get
            {
                IReadOnlyList<uint>? gradient = _owner.PenGradientArgb;
                // With two or more gradient stops the text is a stop count such as "3 stops"
                // instead of a hex value.
                return gradient is { Count: >= 2 }
                    ? $"{gradient.Count} stops"
                    : ColorUtil.ToHex(SelectedColor, withHash: false);
            }
        }

        /// <summary>
        /// False while a screen sample is in progress.
        /// </summary>
        public bool CanSample => !_owner.IsEyedropperScreenSampling;

        public bool CanSaveSample
        {
            get
            {
                IReadOnlyList<uint>? gradient = _owner.PenGradientArgb;
                // A solid colour can be saved when the swatch store does not contain it yet; a
                // gradient can be saved when the board has no palette entry with an equal stop
                // sequence.
                return gradient is not { Count: >= 2 }
                    ? !UserColorSwatchStore.Contains(SelectedArgb)
                    : !_owner.Board.ColorGradientPaletteArgb
                        .Any(existing => ColorGradientPaint.SequenceEquals(existing, gradient));
            }
        }

        public string SaveSampleToolTip =>
            _owner.PenGradientArgb is { Count: >= 2 }
                ? "Save the sampled gradient to this board's Gradients"
                : "Save the sampled colour to your app-wide Custom Swatches";

        public IReadOnlyList<EyedropperModeOption> Modes => SamplingModes;

        public EyedropperSamplingMode SampleMode
        {
            get => _owner.EyedropperMode;
            set => _owner.EyedropperMode = value;
        }

        public double AverageRadiusPx
        {
            get => _owner.EyedropperAverageRadiusPx;
            // The owner stores a whole number of pixels, so the value is rounded with midpoints
            // away from zero: 2.5 becomes 3 and 3.49 becomes 3.
            set => _owner.EyedropperAverageRadiusPx = (int)System.Math.Round(
                value, System.MidpointRounding.AwayFromZero);
        }

        public bool ShowAverageRadius => SampleMode == EyedropperSamplingMode.Average;

        public Brush ColorBrush
        {
            get
            {
                IReadOnlyList<uint>? gradient = _owner.PenGradientArgb;
                if (gradient is { Count: >= 2 })
                {
                    // Gradient runs horizontally across the vertical middle of the target, from
                    // left edge to right edge.
                    return ColorGradientPaint.CreateBrush(
                        gradient, new Point(0, 0.5), new Point(1, 0.5));
                }
                var solid = new SolidColorBrush(SelectedColor);
                // Freezing makes the brush read-only, and a new brush is built on every read.
                solid.Freeze();
                return solid;
            }
        }

        private Color SelectedColor => FromArgb(SelectedArgb);

        public void PickColor(Window? owner, FrameworkElement? placementTarget)
        {
            // Status bar refreshes are held back for the whole picker session, including every
            // live preview.
            using (_owner.SuppressStatusBarRefresh())
            {
                // Each preview change in the picker is written to the pen straight away through
                // ApplySelectedColor.
                Color? chosen = ColorPickerService.PickColor(
                    owner,
                    SelectedColor,
                    title: "Edit Sampled Colour",
                    board: _owner.Board,
                    previewChanged: ApplySelectedColor,
                    placementTarget: placementTarget);
                // A cancelled picker returns without updating the status text.
                if (chosen is null)
                {
                    return;
                }

                ApplySelectedColor(chosen.Value);
                _owner.StatusText = $"Current colour {SelectedHex}.";
            }
        }

        public async System.Threading.Tasks.Task<bool> SampleFromScreenAsync(Window? owner = null)
            => await _owner.SampleEyedropperFromScreenAsync();

        /// <summary>
        /// Saves the gradient when the pen has at least two stops, otherwise the solid colour, and
        /// sets the status text only when the target store reports that it added the entry.
        /// </summary>
        public void SaveSample()
        {
            IReadOnlyList<uint>? gradient = _owner.PenGradientArgb;
            if (gradient is { Count: >= 2 })
            {
                if (_owner.Board.AddColorGradientToPalette(gradient))
                {
                    _owner.StatusText =
                        $"Saved sampled {gradient.Count}-stop gradient to this board's "
                        + "Gradients.";
                }
            }
            else if (UserColorSwatchStore.Add(SelectedArgb))
            {
                _owner.StatusText = $"Saved {SelectedHex} to Custom Swatches.";
            }

            // Raised even when nothing was added, so the save button and its tooltip re-read the
            // stores.
            Raise(nameof(CanSaveSample));
            Raise(nameof(SaveSampleToolTip));
        }

        internal void ApplySampledColor(Color color)
        {
            ApplySelectedColor(color);
            _owner.StatusText = $"Sampled {SelectedHex} · click again to resample.";
        }

        internal void ApplySelectedColor(Color color)
        {
            // Alpha is forced to 0xFF so sampled or picked colours are always stored opaque.
            color.A = 0xFF;
            uint argb = ToArgb(color);
            // When the value is unchanged the bindings are raised here directly instead of writing
            // the same value back to the owner.
            if (_owner.PenColorArgb == argb)
            {
                RaiseColorBindings();
                return;
            }

            // A new value reaches the UI through the PenColorArgb subscription set up in the
            // constructor.
            _owner.PenColorArgb = argb;
        }

        private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Any of the five subscribed owner properties re-raises every dependent binding,
            // because several getters read more than one owner value.
            RaiseColorBindings();
            Raise(nameof(SampleMode));
            Raise(nameof(AverageRadiusPx));
            Raise(nameof(ShowAverageRadius));
            Raise(nameof(CanSample));
            Raise(nameof(CanSaveSample));
            Raise(nameof(SaveSampleToolTip));
        }

        private void RaiseColorBindings()
        {
            Raise(nameof(SelectedArgb));
            Raise(nameof(SelectedHex));
            Raise(nameof(ColorBrush));
        }

        /// <summary>
        /// Packs the channels from high byte to low as A, R, G, B: A=FF, R=12, G=34, B=56 becomes
        /// 0xFF123456.
        /// </summary>
        private static uint ToArgb(Color color)
            => ((uint)color.A << 24)
               | ((uint)color.R << 16)
               | ((uint)color.G << 8)
               | color.B;

        private static Color FromArgb(uint argb)
            => Color.FromArgb(
                (byte)((argb >> 24) & 0xFF),
                (byte)((argb >> 16) & 0xFF),
                (byte)((argb >> 8) & 0xFF),
                (byte)(argb & 0xFF));
    }
}
