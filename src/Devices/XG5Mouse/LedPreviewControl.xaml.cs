/*
 * Animates a six-strip LED preview. A 33 ms dispatcher timer advances the render clock and the
 * Flip and YoYo scanner state, and Compute then gives each strip a colour and level for the
 * selected effect. WriteStops turns these into the eleven gradient stops of the GlowBrush
 * resource. When live preview is off, the timer stops and RenderStaticFrame draws one frame at a
 * fixed time, overriding the scanner state and then restoring it. Loaded builds the stops and
 * subscribes to the view model, its LED colour collection and each colour item, and Unloaded stops
 * the timer and detaches all of these.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SyveTix.Infrastructure.Localization;
using SyveTix.Models;

namespace SyveTix.Devices.XG5Mouse
{
    /// <summary>
    /// Live LED effect preview: per-LED colour and level driven by time,
    /// effect mode, speed and brightness, drawn as a left-to-right gradient.
    ///
    /// The DPI color is the spotlight of the slide effect.
    ///
    /// When <see cref="XG5ViewModel.LivePreviewEnabled"/> is off the control
    /// stops the render timer and draws one deterministic reference frame
    /// instead.
    /// </summary>
    public partial class LedPreviewControl : UserControl
    {
        // Sensor-to-LED-strip mapping.
        private static readonly int[] LedMap = { 0, 1, 2, 4, 5, 6 };

        /// <summary>
        /// Indexed by LedEffectIndex and passed through Loc.T for the label. An index outside 0..10
        /// leaves the label empty.
        /// </summary>
        private static readonly string[] EffectKeys =
        {
            "Fx_Off", "Fx_Standard", "Fx_Twinkle", "Fx_Breathing", "Fx_Neon",
            "Fx_Wave", "Fx_Slide", "Fx_Finger", "Fx_Flip", "Fx_YoYo", "Fx_CrossFlash"
        };

        /// <summary>
        /// Background colour that the Flip dot is blended onto.
        /// </summary>
        private static readonly Color FlipBase = Color.FromRgb(60, 170, 255);
        /// <summary>
        /// One dot colour per Flip cycle, advanced by OnTick each time the phase wraps past 6.
        /// </summary>
        private static readonly Color[] FlipDots =
        {
            Color.FromRgb(255, 140, 0), Color.FromRgb(0, 235, 40), Color.FromRgb(255, 0, 0),
            Color.FromRgb(150, 0, 255), Color.FromRgb(255, 0, 150), Color.FromRgb(0, 25, 190)
        };
        /// <summary>
        /// Finger beam colours, chosen per beam from a hash of the beam's index.
        /// </summary>
        private static readonly Color[] FingerPalette =
        {
            Color.FromRgb(255, 0, 0), Color.FromRgb(0, 210, 40),
            Color.FromRgb(0, 70, 255), Color.FromRgb(150, 0, 255)
        };

        /// <summary>
        /// Measures real elapsed time between ticks for YoYo, separately from the fixed step added
        /// to _t.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly DispatcherTimer _timer;
        private GradientStopCollection _stops;
        private XG5ViewModel _vm;
        /// <summary>
        /// Advances by a fixed 0.033 per tick whatever time actually passed, so a slow dispatcher
        /// slows every time-based effect.
        /// </summary>
        private double _t;             // render clock, seconds
        /// <summary>
        /// Compute folds values above 5 back as 10 minus the phase, so phase 5.5 puts the dot at
        /// 4.5 before the wrap returns it to 0.
        /// </summary>
        private double _flipPhase;     // flip scanner, 0..6
        private int _flipColorIdx;
        private double _yoyoTime;      // YoYo scanner, seconds
        /// <summary>
        /// Strip j is lit at Clamp01(head - j). For example, head 2.4 lights strips 0 and 1 fully,
        /// strip 2 at 0.4, and leaves the rest dark.
        /// </summary>
        private double _yoyoHead;      // 0..6, fractional while mid-sweep
        private double _lastTickSec;   // clock value at the previous tick

        // Fixed render time used for the static reference frame.
        private const double StaticPhaseSeconds = 0.1125;

        public LedPreviewControl()
        {
            InitializeComponent();
            // 33 ms gives roughly 30 frames per second and matches the 0.033 s that OnTick adds to
            // _t.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _timer.Tick += OnTick;
            Loaded += (s, e) =>
            {
                // FindResource throws if the key is absent, and the cast requires the resource to
                // be a LinearGradientBrush.
                var brush = (LinearGradientBrush)FindResource("GlowBrush");
                // Stops are created only when the brush has none, so loading again reuses the
                // existing eleven stops instead of appending more.
                if (brush.GradientStops.Count == 0)
                {
                    // Even stops sit on the strips, odd stops between neighbouring strips.
                    foreach (double off in new[]
                    {
                        0.021, 0.061, 0.101, 0.225, 0.349,
                        0.5005, 0.652, 0.775, 0.898, 0.9375,
                        0.977
                    })
                    {
                        brush.GradientStops.Add(new GradientStop(Colors.Transparent, off));
                    }
                }
                // Both render paths write into this cached collection by index.
                _stops = brush.GradientStops;
                // The captured view model serves the static path and the subscriptions, while
                // OnTick reads DataContext afresh on every tick.
                _vm = DataContext as XG5ViewModel;
                if (_vm != null)
                {
                    _vm.PropertyChanged += OnVmPropertyChanged;
                    Subscribe(_vm);
                }
                // With no view model this stops the timer, and RenderStaticFrame then returns at
                // once.
                ApplyLiveState();
            };
            Unloaded += (s, e) =>
            {
                // Stop rendering and detach from the view model while unloaded.
                _timer.Stop();
                if (_vm != null)
                {
                    _vm.PropertyChanged -= OnVmPropertyChanged;
                    Unsubscribe(_vm);
                }
                _vm = null;
            };
        }

        private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Toggling live preview switches between the running timer and a single static frame.
            if (e.PropertyName == "LivePreviewEnabled")
            {
                ApplyLiveState();
                return;
            }
            // A static frame is otherwise only redrawn by the next ticked frame, and there is no next one.
            if (_vm != null && !_vm.LivePreviewEnabled)
            {
                RenderStaticFrame();
            }
        }

        // While animating, the next tick picks up swatch edits; a static frame
        // has to be redrawn.
        private void Subscribe(XG5ViewModel vm)
        {
            vm.LedColors.CollectionChanged += OnLedColorsChanged;
            foreach (LedColorItem item in vm.LedColors)
            {
                item.PropertyChanged += OnColorItemChanged;
            }
            // FixedColorItem feeds every strip when sync-all is on, so its edits must also redraw
            // the static frame.
            if (vm.FixedColorItem != null)
            {
                vm.FixedColorItem.PropertyChanged += OnColorItemChanged;
            }
        }

        /// <summary>
        /// Removes exactly the handlers Subscribe added, so the view model's events stop referring
        /// to this control after unload.
        /// </summary>
        private void Unsubscribe(XG5ViewModel vm)
        {
            vm.LedColors.CollectionChanged -= OnLedColorsChanged;
            foreach (LedColorItem item in vm.LedColors)
            {
                item.PropertyChanged -= OnColorItemChanged;
            }
            if (vm.FixedColorItem != null)
            {
                vm.FixedColorItem.PropertyChanged -= OnColorItemChanged;
            }
        }

        /// <summary>
        /// Moves item subscriptions along with items added to or removed from the collection, then
        /// redraws the static frame, since the strip colours may have changed.
        /// </summary>
        private void OnLedColorsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (LedColorItem item in e.OldItems)
                {
                    item.PropertyChanged -= OnColorItemChanged;
                }
            }
            if (e.NewItems != null)
            {
                foreach (LedColorItem item in e.NewItems)
                {
                    item.PropertyChanged += OnColorItemChanged;
                }
            }
            if (_vm != null && !_vm.LivePreviewEnabled)
            {
                RenderStaticFrame();
            }
        }

        private void OnColorItemChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_vm != null && !_vm.LivePreviewEnabled)
            {
                RenderStaticFrame();
            }
        }

        private void ApplyLiveState()
        {
            if (_vm != null && _vm.LivePreviewEnabled)
            {
                // Reset the tick reference so a resume does not count the paused time.
                _lastTickSec = _clock.Elapsed.TotalSeconds;
                _timer.Start();
            }
            else
            {
                _timer.Stop();
                RenderStaticFrame();
            }
        }

        /// <summary>
        /// Draws one frame at a fixed time and phase. Leaves every animation
        /// phase where it was, so resuming continues the pattern instead of
        /// restarting it.
        /// </summary>
        private void RenderStaticFrame()
        {
            // WriteStops writes stop indices 0 to 10, so all eleven stops must exist.
            if (_vm == null || _stops == null || _stops.Count < 11) return;
            int effect = _vm.LedEffectIndex;

            EffectLabel.Text = effect >= 0 && effect < EffectKeys.Length
                ? Loc.T(EffectKeys[effect]).ToUpper() : "";
            // Brightness 0..255 becomes 0..1. For example, 128 gives about 0.502.
            double b = Clamp01(_vm.LedBrightness / 255.0);
            int steps = Math.Max(2, _vm.SpeedSteps);
            // Speed is normalised to 0..1 over the available steps. With SpeedSteps 5 and LedSpeed
            // 3, sp = 2/4 = 0.5 and rate = 1.5 + 2.5 = 4.0. Forcing steps to at least 2 keeps the
            // divisor non-zero.
            double sp = Clamp01((_vm.LedSpeed - 1) / (double)(steps - 1));
            double rate = 1.5 + 5.0 * sp;

            Color[] c = new Color[6];
            for (int j = 0; j < 6; j++)
            {
                if (_vm.LedSyncAll)
                    c[j] = _vm.FixedColorItem.SelectedColor;
                else
                {
                    // Strip j reads LED index LedMap[j], so index 3 is never shown.
                    int i = LedMap[j];
                    // A strip whose mapped index is past the end of the colour list is drawn
                    // black.
                    c[j] = i < _vm.LedColors.Count ? _vm.LedColors[i].SelectedColor : Colors.Black;
                }
            }
            // The DPI colour is the first active stage's colour. If no stage is active, the first
            // stage's colour is used. With no stages it stays white.
            Color dpiColor = Colors.White;
            foreach (DpiStageItem st in _vm.DpiStages)
            {
                if (st.IsActive)
                {
                    dpiColor = st.SelectedColor;
                    break;
                }
            }
            // An active stage whose colour is white also reaches this branch, but the loop finds
            // it active and keeps white.
            if (_vm.DpiStages.Count > 0 && dpiColor == Colors.White)
            {
                bool any = false;
                foreach (DpiStageItem st in _vm.DpiStages)
                {
                    if (st.IsActive) { any = true; break; }
                }
                if (!any) dpiColor = _vm.DpiStages[0].SelectedColor;
            }

            // Saves the animation state so the fixed values below only affect this frame.
            double sT = _t, sFlipPhase = _flipPhase, sYoyoTime = _yoyoTime, sYoyoHead = _yoyoHead;
            _t = StaticPhaseSeconds;
            // Phase 3 puts the Flip dot on strip 3, and head 6 lights every YoYo strip fully.
            _flipPhase = 3.0;
            _yoyoTime = 0.0;
            _yoyoHead = 6.0;

            double[] lr = new double[6], lg = new double[6], lb = new double[6];
            // The finally block restores the saved state even if Compute throws.
            try
            {
                for (int j = 0; j < 6; j++)
                {
                    Compute(effect, j, rate, _vm.LedSpeed, b, c, dpiColor,
                            out Color color, out double level);
                    level = Clamp01(level);
                    // Each channel is scaled by the level. For example, red 255 at level 0.4 gives
                    // 102.
                    lr[j] = color.R * level;
                    lg[j] = color.G * level;
                    lb[j] = color.B * level;
                }
            }
            finally
            {
                _t = sT;
                _flipPhase = sFlipPhase;
                _yoyoTime = sYoyoTime;
                _yoyoHead = sYoyoHead;
            }
            WriteStops(lr, lg, lb);
        }

        // Stop 2j shows strip j directly; stop 2j + 1 sits between strips
        // j and j + 1 and shows their summed light.
        private void WriteStops(double[] lr, double[] lg, double[] lb)
        {
            // Even stops take a strip's own light.
            for (int j = 0; j < 6; j++)
                _stops[2 * j].Color = LightToColor(lr[j], lg[j], lb[j]);
            // Odd stops add the light of two neighbours, and LightToColor then normalises the sum.
            for (int i = 0; i < 5; i++)
                _stops[2 * i + 1].Color = LightToColor(
                    lr[i] + lr[i + 1], lg[i] + lg[i + 1], lb[i] + lb[i + 1]);
        }

        private void OnTick(object sender, EventArgs e)
        {
            _t += 0.033;
            var now = _clock.Elapsed.TotalSeconds;
            double dt = now - _lastTickSec;
            _lastTickSec = now;
            // A tick that ran long must not fling YoYo's head across the strips:
            // the scanner has to be continuous.
            if (dt <= 0 || dt > 0.1) dt = 0.033;

            // Rendering here needs only six stops, although WriteStops writes eleven.
            if (!(DataContext is XG5ViewModel vm) || _stops == null || _stops.Count < 6) return;

            int effect = vm.LedEffectIndex;
            double b = Clamp01(vm.LedBrightness / 255.0);
            int steps = Math.Max(2, vm.SpeedSteps);
            double sp = Clamp01((vm.LedSpeed - 1) / (double)(steps - 1));
            // Uses the same speed normalisation as the static frame.
            double rate = 1.5 + 5.0 * sp;

            bool sync = vm.LedSyncAll;
            Color[] c = new Color[6];
            for (int j = 0; j < 6; j++)
            {
                if (sync)
                {
                    c[j] = vm.FixedColorItem.SelectedColor;
                    continue;
                }
                int i = LedMap[j];
                c[j] = i < vm.LedColors.Count ? vm.LedColors[i].SelectedColor : Colors.Black;
            }

            EffectLabel.Text = effect >= 0 && effect < EffectKeys.Length
                ? Loc.T(EffectKeys[effect]).ToUpper() : "";
            Color dpiColor = Colors.White;
            foreach (DpiStageItem st in vm.DpiStages)
            {
                if (st.IsActive) { dpiColor = st.SelectedColor; break; }
            }
            if (vm.DpiStages.Count > 0 && dpiColor == Colors.White)
            {
                bool any = false;
                foreach (DpiStageItem st in vm.DpiStages) { if (st.IsActive) { any = true; break; } }
                if (!any) dpiColor = vm.DpiStages[0].SelectedColor;
            }

            if (effect == 8)
            {
                // Advances 6 to 12 phase units per second, so at about 30 ticks per second one
                // 0..6 cycle takes about 1 s at the lowest speed and 0.5 s at the highest.
                _flipPhase += 0.033 * (6.0 + 6.0 * sp);
                if (_flipPhase >= 6.0) // wrap and move on to the next dot colour
                {
                    _flipPhase -= 6.0;
                    _flipColorIdx = (_flipColorIdx + 1) % FlipDots.Length;
                }
            }
            if (effect == 9)
            {
                // full-range scanner: travel out, wait at the end, travel back
                double travel = 2.0 - 1.6 * sp;
                double wait = 0.7 + 0.2 * sp;
                double period = travel + wait + travel;
                _yoyoTime += dt;
                // Subtracts whole periods so the time stays in [0, period).
                while (_yoyoTime >= period)
                {
                    _yoyoTime -= period;
                }
                double y = _yoyoTime;
                // At sp 0.5, y = 0.6 lies in the outward travel, giving head 0.6 / 1.2 × 6 = 3.0.
                if (y < travel) _yoyoHead = y / travel * 6.0;
                else if (y < travel + wait) _yoyoHead = 6.0;
                else _yoyoHead = 6.0 - (y - travel - wait) / travel * 6.0;
            }

            var lr = new double[6];
            var lg = new double[6];
            var lb = new double[6];
            for (int j = 0; j < 6; j++)
            {
                Compute(effect, j, rate, vm.LedSpeed, b, c, dpiColor,
                        out Color color, out double level);
                level = Clamp01(level);
                lr[j] = color.R * level;
                lg[j] = color.G * level;
                lb[j] = color.B * level;
            }

            // Each frame overwrites all strip stops, so a previous frame's colour never lingers.
            WriteStops(lr, lg, lb);
        }

        /// <summary>
        /// The strongest channel becomes the alpha, capped at 255, and the channels are rescaled so
        /// the strongest reads 255. For example, (102, 51, 0) gives alpha 102 and colour (255, 127,
        /// 0). Light under 1 becomes transparent, which also avoids dividing by zero.
        /// </summary>
        private static Color LightToColor(double r, double g, double b)
        {
            double m = Math.Max(r, Math.Max(g, b));
            if (m < 1) return Colors.Transparent;
            return Color.FromArgb(
                (byte)Math.Min(255, m),
                (byte)Math.Min(255, r * 255 / m),
                (byte)Math.Min(255, g * 255 / m),
                (byte)Math.Min(255, b * 255 / m));
        }

        /// <summary>
        /// Per-strip colour and level for the given effect.
        /// </summary>
        private void Compute(int fx, int j, double rate, int speed, double b, Color[] cols, Color dpiColor,
                             out Color color, out double level)
        {
            double t = _t;
            double x6 = j; // strip coordinate 0..5
            // Effects that do not set a colour use the strip's own swatch.
            color = cols[j];
            level = 0;
            switch (fx)
            {
                case 0: // Off
                    level = 0;
                    return;
                case 1: // Standard
                    level = b;
                    return;
                case 2: // Twinkle
                    // Twinkle uses tanh of five times a sine to square the wave into near on/off
                    // flashes with a 0.45 s period, independent of speed.
                    double tw = (Math.Tanh(5 * Math.Sin(2 * Math.PI * t / 0.45)) + 1) / 2;
                    level = b * tw;
                    return;
                case 3: // Breathing
                    // Breathing uses rate as radians per second. At rate 4 one breath lasts about
                    // 1.57 s.
                    double br = 0.5 + 0.5 * Math.Sin(t * rate);
                    level = b * br;
                    return;
                case 4: // Neon -- full-ring spin (swatches not applied)
                    // Neon completes one hue revolution every 1 / (rate × 0.08) seconds, for
                    // example about 8.3 s at rate 1.5.
                    color = DpiStageItem.HsvToRgb(Frac(t * rate * 0.08) * 360.0, 1.0, 1.0);
                    level = b;
                    return;
                case 5: // Wave -- hue shifting along the strips
                    // Wave uses the raw LedSpeed rather than the normalised value. Each strip is
                    // shifted by 60° of hue from its neighbour.
                    double pr = 0.163 + 0.14 * speed;
                    color = DpiStageItem.HsvToRgb(Frac(t * pr + x6 / 6.0) * 360.0, 1.0, 1.0);
                    level = b;
                    return;
                case 6: // Slide -- scanner sweep, DPI-coloured spotlight (swatches not applied)
                    color = dpiColor;
                    // Tri gives a 0..1..0 triangle that is scaled to strip positions 0..5. The
                    // spotlight fades over 1.6 strips, so with the spot at 2, strip 3 gets 1 -
                    // 1/1.6 = 0.375.
                    double fp = Tri(t * (0.66 + 0.25 * (rate - 1.5))) * 5.0;
                    level = b * Math.Max(0, 1.0 - Math.Abs(x6 - fp) / 1.6);
                    return;
                case 7: // Finger -- beams in palette colours moving along the strips
                    // Beams repeat every 3 strip units and move 1.8 units per second. The squared
                    // cosine peaks at 1 at each beam centre.
                    double sx = x6 + t * 1.8;
                    double beam = Math.Pow(0.5 + 0.5 * Math.Cos(2 * Math.PI * sx / 3.0), 2);
                    // Rounding sx/3 to a whole number gives each beam a fixed index, so a beam
                    // keeps its colour while it moves.
                    int fc = (int)(Hash(Math.Round(sx / 3.0)) * FingerPalette.Length) % FingerPalette.Length;
                    if (fc < 0) fc += FingerPalette.Length;
                    color = Lerp(Colors.White, FingerPalette[fc], beam);
                    level = b;
                    return;
                case 8: // Flip -- a coloured dot sweeping over the blue base, colour changes each cycle
                    double fh = _flipPhase <= 5.0 ? _flipPhase : 10.0 - _flipPhase;
                    // The dot fades to the base colour within 0.9 strips of its centre.
                    double bright = Math.Max(0, 1.0 - Math.Abs(x6 - fh) / 0.9);
                    color = Lerp(FlipBase, FlipDots[_flipColorIdx], bright);
                    level = b;
                    return;
                case 9: // YoYo -- user colours filling and emptying the strips
                    color = cols[j];
                    level = b * Clamp01(_yoyoHead - x6);
                    return;
                case 10: // Cross Flash -- opposite-phase breath pairs (neighbours alternate)
                    double cf = 0.5 + 0.5 * Math.Sin(t * rate * 1.2);
                    // Even strips breathe with cf and odd strips with 1 - cf, so neighbours are
                    // always in opposite phase.
                    level = b * (j % 2 == 0 ? cf : 1.0 - cf);
                    return;
                default:
                    // Effect indices without a case render like Standard.
                    level = b;
                    return;
            }
        }

        private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
        private static double Frac(double x) => x - Math.Floor(x);
        /// <summary>
        /// Deterministic pseudo-random fraction in [0, 1), derived from the sine of the input.
        /// </summary>
        private static double Hash(double x) => Frac(Math.Sin(x * 12.9898) * 43758.5453);
        /// <summary>
        /// Triangle wave that is 0 at whole numbers and 1 at halves. For example, Tri(0.25) = 0.5.
        /// </summary>
        private static double Tri(double x) => 1 - 2 * Math.Abs(Frac(x) - 0.5);
        private static double LoopDist(double a, double b, int n)
        {
            double d = Math.Abs(a - b);
            return Math.Min(d, n - d);
        }
        /// <summary>
        /// The factor is clamped to 0..1, and each channel is truncated when cast to a byte.
        /// </summary>
        private static Color Lerp(Color a, Color b, double f)
        {
            f = Clamp01(f);
            return Color.FromRgb(
                (byte)(a.R + (b.R - a.R) * f),
                (byte)(a.G + (b.G - a.G) * f),
                (byte)(a.B + (b.B - a.B) * f));
        }
    }
}
