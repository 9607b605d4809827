/*
 * Bindable state for one numbered stage: a DPI value, enabled and active flags, whether a color
 * picker is open, and a color stored as hue, saturation and value. Every setter raises change
 * notifications only when the value actually changes, and any color change also raises the derived
 * SelectedColor, brush, Hex and percentage properties through RaiseColor. Hex accepts typed text,
 * converts it to RGB and then to HSV, so the stored color is always HSV and the RGB forms are
 * recomputed on each read. The two static conversions are public and need no instance.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace SyveTix.Models
{
    public sealed class DpiStageItem : INotifyPropertyChanged
    {
        public int Stage { get; private set; }
        public string StageLabel { get { return "DPI #" + Stage; } }
        public string DpiText { get { return Dpi + " DPI"; } }

        private int _dpi;
        /// <summary>
        /// Also raises DpiText, because that text is derived from Dpi and has no setter of its own
        /// to announce a change.
        /// </summary>
        public int Dpi { get { return _dpi; } set { if(_dpi != value) { _dpi = value; OnPropertyChanged(); OnPropertyChanged(nameof(DpiText)); } } }

        private bool _isEnabled;
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { if(_isEnabled != value) { _isEnabled = value; OnPropertyChanged(); } }
        }

        private bool _isActive;
        public bool IsActive
        {
            get { return _isActive; }
            set { if(_isActive != value) { _isActive = value; OnPropertyChanged(); } }
        }

        private bool _isColorPickerOpen;
        public bool IsColorPickerOpen
        {
            get { return _isColorPickerOpen; }
            set { if(_isColorPickerOpen != value) { _isColorPickerOpen = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// The default color is hue 0 at full saturation and value, which HsvToRgb renders as
        /// #FF0000.
        /// </summary>
        private double _h = 0;
        private double _s = 1;
        private double _v = 1;

        /// <summary>
        /// Input is clamped first and then compared with a 0.0001 tolerance, so smaller differences
        /// raise no notifications; the same pattern applies to Sat and Val with a 0–1 range.
        /// </summary>
        public double Hue { get { return _h; } set { value = Clamp(value, 0, 360); if(Math.Abs(_h - value) < 0.0001) return; _h = value; OnPropertyChanged(); RaiseColor(); } }
        public double Sat { get { return _s; } set { value = Clamp(value, 0, 1); if(Math.Abs(_s - value) < 0.0001) return; _s = value; OnPropertyChanged(); RaiseColor(); } }
        public double Val { get { return _v; } set { value = Clamp(value, 0, 1); if(Math.Abs(_v - value) < 0.0001) return; _v = value; OnPropertyChanged(); RaiseColor(); } }

        public Color SelectedColor { get { return HsvToRgb(Hue, Sat, Val); } }
        /// <summary>
        /// A new brush is created on every read, so each color notification hands bindings a fresh
        /// instance.
        /// </summary>
        public Brush SelectedColorBrush { get { return new SolidColorBrush(SelectedColor); } }
        public double SatPercent { get { return Sat * 100.0; } }
        public double ValPercent { get { return Val * 100.0; } }

        public string Hex
        {
            get
            {
                var c = SelectedColor;
                return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
            }
            set
            {
                // Input is normalized before parsing: it is trimmed, a missing '#' is added, and a
                // three-digit form is doubled, e.g. "f0a" becomes "#f0a" and then "#ff00aa";
                // anything that is not seven characters after this is ignored.
                if(string.IsNullOrWhiteSpace(value)) return;
                var s = value.Trim();
                if(!s.StartsWith("#")) s = "#" + s;
                if(s.Length == 4) s = "#" + new string(new char[] { s[1], s[1], s[2], s[2], s[3], s[3] });
                if(s.Length != 7) return;

                // Text equal to the current color, in any case, is skipped so the HSV values are
                // not rebuilt from rounded RGB.
                if(s.Equals(Hex, StringComparison.OrdinalIgnoreCase)) return;
                try
                {
                    // Invalid hex digits make ConvertFromString throw, and the empty catch leaves
                    // the color unchanged.
                    var rgb = (Color)ColorConverter.ConvertFromString(s);
                    double h, ss, vv;
                    RgbToHsv(rgb, out h, out ss, out vv);
                    // The fields are written directly rather than through the setters, which
                    // avoids three separate RaiseColor calls; notifications are raised once
                    // afterwards.
                    if(Math.Abs(_h - h) < 0.0001 && Math.Abs(_s - ss) < 0.0001 && Math.Abs(_v - vv) < 0.0001) return;
                    _h = h; _s = ss; _v = vv;
                    OnPropertyChanged(nameof(Hue));
                    OnPropertyChanged(nameof(Sat));
                    OnPropertyChanged(nameof(Val));
                    RaiseColor();
                }
                catch { }
            }
        }

        private void RaiseColor()
        {
            OnPropertyChanged(nameof(SelectedColor));
            OnPropertyChanged(nameof(SelectedColorBrush));
            OnPropertyChanged(nameof(Hex));
            OnPropertyChanged(nameof(SatPercent));
            OnPropertyChanged(nameof(ValPercent));
        }

        public DpiStageItem(int stage) { Stage = stage; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name when no name is passed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string n = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }

        private static double Clamp(double v, double min, double max) { return v < min ? min : (v > max ? max : v); }

        /// <summary>
        /// Hue is wrapped into [0,360), so negative values and values of 360 or more still work.
        /// For example, h=120, s=1 and v=0.5 give chroma 0.5, x 0 and m 0, and fall into the
        /// 120–180 branch; 127.5 rounds to 128, giving (0,128,0).
        /// </summary>
        public static Color HsvToRgb(double h, double s, double v)
        {
            h = ((h % 360) + 360) % 360;
            s = Clamp(s, 0, 1); v = Clamp(v, 0, 1);
            double chroma = v * s;
            double x = chroma * (1.0 - Math.Abs(((h / 60.0) % 2.0) - 1.0));
            double m = v - chroma;
            double rp, gp, bp;
            if(h < 60) { rp = chroma; gp = x; bp = 0; }
            else if(h < 120) { rp = x; gp = chroma; bp = 0; }
            else if(h < 180) { rp = 0; gp = chroma; bp = x; }
            else if(h < 240) { rp = 0; gp = x; bp = chroma; }
            else if(h < 300) { rp = x; gp = 0; bp = chroma; }
            else { rp = chroma; gp = 0; bp = x; }
            byte r = (byte)Math.Round((rp + m) * 255.0); byte g = (byte)Math.Round((gp + m) * 255.0); byte b = (byte)Math.Round((bp + m) * 255.0);
            return Color.FromRgb(r, g, b);
        }

        /// <summary>
        /// Inverse of HsvToRgb: v is the largest channel, s is the spread relative to it, and the
        /// hue formula depends on which channel is largest; grays get hue 0. For example, #FF8000
        /// has max 1 and delta 1, and the red branch gives 60 × 0.502 ≈ 30.1.
        /// </summary>
        public static void RgbToHsv(Color c, out double h, out double s, out double v)
        {
            double rn = c.R / 255.0, gn = c.G / 255.0, bn = c.B / 255.0;
            double max = Math.Max(rn, Math.Max(gn, bn)), min = Math.Min(rn, Math.Min(gn, bn));
            double delta = max - min; v = max;
            s = max == 0 ? 0 : delta / max;
            if(delta == 0) { h = 0; return; }
            if(max == rn) h = 60.0 * (((gn - bn) / delta) % 6.0);
            else if(max == gn) h = 60.0 * (((bn - rn) / delta) + 2.0);
            else h = 60.0 * (((rn - gn) / delta) + 4.0);
            // Only the red branch can go negative, when blue exceeds green: #FF00FF gives -60,
            // which becomes 300.
            if(h < 0) h += 360.0;
        }
    }
}
