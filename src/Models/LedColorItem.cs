/*
 * Holds one LED's colour as hue (0–360), saturation (0–1) and value (0–1), starting at hue 0 with
 * full saturation and value. RGB, a brush and a hex string are derived on each read through
 * DpiStageItem's converters. Setting a channel or Hex raises the channel notifications first and
 * then those for every derived property, so bound pickers and swatches stay in step.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace SyveTix.Models
{
    public sealed class LedColorItem : System.ComponentModel.INotifyPropertyChanged
    {
        public LedColorItem(int index, bool isConfigurable = true)
        {
            Index          = index;
            IsConfigurable = isConfigurable;
        }

        public int  Index          { get; }
        public bool IsConfigurable { get; }

        bool _isColorPickerOpen;
        public bool IsColorPickerOpen
        {
            get { return _isColorPickerOpen; }
            set { if (_isColorPickerOpen == value) return; _isColorPickerOpen = value; OnPropertyChanged(); }
        }

        double _h, _s = 1.0, _v = 1.0;

        public double Hue
        {
            get { return _h; }
            // Values are clamped before they are compared, and changes smaller than 0.0001 are
            // ignored, so writing back the same value raises no notifications.
            set { value = Clamp(value, 0.0, 360.0); if (Math.Abs(_h - value) < 0.0001) return; _h = value; OnPropertyChanged(); RaiseColor(); }
        }

        public double Sat
        {
            get { return _s; }
            set { value = Clamp(value, 0.0, 1.0); if (Math.Abs(_s - value) < 0.0001) return; _s = value; OnPropertyChanged(); RaiseColor(); }
        }

        public double Val
        {
            get { return _v; }
            set { value = Clamp(value, 0.0, 1.0); if (Math.Abs(_v - value) < 0.0001) return; _v = value; OnPropertyChanged(); RaiseColor(); }
        }

        public Color SelectedColor { get { return DpiStageItem.HsvToRgb(Hue, Sat, Val); } }

        /// <summary>
        /// A new, unfrozen brush is built on every read.
        /// </summary>
        public Brush SelectedColorBrush { get { return new SolidColorBrush(SelectedColor); } }

        public string Hex
        {
            get { var c = SelectedColor; return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B); }
            set
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                string t = value.Trim();
                if (!t.StartsWith("#")) t = "#" + t;
                // Three-digit shorthand is expanded by doubling each digit, so "#1AF" becomes
                // "#11AAFF"; after that, only seven-character strings go further.
                if (t.Length == 4) t = "#" + t[1].ToString() + t[1] + t[2] + t[2] + t[3] + t[3];
                if (t.Length != 7) return;
                // Text equal to the current hex, ignoring case, is dropped, so echoing the
                // displayed value back does not replace the HSV channels with values recomputed
                // from the rounded RGB.
                if (t.Equals(Hex, StringComparison.OrdinalIgnoreCase)) return;
                // Strings that the colour converter cannot parse, such as "#GGGGGG", are swallowed
                // and leave the colour unchanged.
                try
                {
                    double h, s, v;
                    DpiStageItem.RgbToHsv(
                        (Color)ColorConverter.ConvertFromString(t), out h, out s, out v);
                    if (Math.Abs(_h - h) < 0.0001 && Math.Abs(_s - s) < 0.0001 && Math.Abs(_v - v) < 0.0001) return;
                    // The fields are set directly, which bypasses clamping and the per-channel
                    // checks, and all notifications are raised afterwards.
                    _h = h; _s = s; _v = v;
                    OnPropertyChanged("Hue"); OnPropertyChanged("Sat"); OnPropertyChanged("Val");
                    RaiseColor();
                }
                catch { }
            }
        }

        void RaiseColor()
        {
            OnPropertyChanged("SelectedColor"); OnPropertyChanged("SelectedColorBrush"); OnPropertyChanged("Hex");
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged([CallerMemberName] string n = null)
        {
            if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(n));
        }
        static double Clamp(double v, double min, double max) { return v < min ? min : (v > max ? max : v); }
    }
}
