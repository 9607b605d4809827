/*
 * Code-behind for a color picker control that keeps the HSV, RGB and hex forms of one color in
 * step through two-way-bindable dependency properties. A saturation/value square is redrawn as a
 * bitmap for the current hue, and a vertical hue strip is built once and shared by all instances.
 * Mouse drags on either image set Hue, Sat or Val and then push the result to R/G/B, Hex and the
 * brush through SyncFromHsv; changes to Hex or R/G/B flow the other way through SyncFromHex and
 * SyncFromRgb. A shared _syncing flag stops these paths from re-entering each other while one
 * writes the others. Done or Escape releases mouse capture and clears IsColorPickerOpen on the
 * bound DpiStageItem or LedColorItem.
 */
using SyveTix.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SyveTix.Views.Controls
{
    public partial class HsvColorPicker : UserControl
    {
        /// <summary>
        /// Pixel sizes of the generated bitmaps. SetHue and SetSv convert mouse positions using
        /// these same values, treating one layout unit as one pixel.
        /// </summary>
        private const int SvW = 312;
        private const int SvH = 168;
        private const int HueW = 26;
        private const int HueH = 168;

        /// <summary>
        /// Static and built in the first constructor that finds it null, so every instance shares
        /// one hue strip.
        /// </summary>
        private static WriteableBitmap _hueBitmap;
        /// <summary>
        /// Set while a Sync method writes the other properties, so the change callbacks it triggers
        /// return early instead of recursing.
        /// </summary>
        private bool _syncing = false;

        /// <summary>
        /// A Hue change also redraws the saturation/value square through OnHueChanged; Sat and Val
        /// register no callback.
        /// </summary>
        public static readonly DependencyProperty HueProperty = DependencyProperty.Register(
            nameof(Hue), typeof(double), typeof(HsvColorPicker),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnHueChanged));

        public static readonly DependencyProperty SatProperty = DependencyProperty.Register(
            nameof(Sat), typeof(double), typeof(HsvColorPicker),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ValProperty = DependencyProperty.Register(
            nameof(Val), typeof(double), typeof(HsvColorPicker),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Every change to Hex, from a binding or from SyncFromRgb or SyncFromHsv, reaches
        /// SyncFromHex through OnHexChanged.
        /// </summary>
        public static readonly DependencyProperty HexProperty = DependencyProperty.Register(
            nameof(Hex), typeof(string), typeof(HsvColorPicker),
            new FrameworkPropertyMetadata("#FFFFFF", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnHexChanged));

        public static readonly DependencyProperty SelectedColorBrushProperty = DependencyProperty.Register(
            nameof(SelectedColorBrush), typeof(Brush), typeof(HsvColorPicker),
            new PropertyMetadata(Brushes.White));

        /// <summary>
        /// All three channels share OnRgbChanged, so changing any one of them re-derives Hex, the
        /// brush and HSV.
        /// </summary>
        public static readonly DependencyProperty RProperty = DependencyProperty.Register(
            nameof(R), typeof(int), typeof(HsvColorPicker),
            new FrameworkPropertyMetadata(255, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRgbChanged));

        public static readonly DependencyProperty GProperty = DependencyProperty.Register(
            nameof(G), typeof(int), typeof(HsvColorPicker),
            new FrameworkPropertyMetadata(255, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRgbChanged));

        public static readonly DependencyProperty BProperty = DependencyProperty.Register(
            nameof(B), typeof(int), typeof(HsvColorPicker),
            new FrameworkPropertyMetadata(255, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRgbChanged));

        public static readonly DependencyProperty ShowFooterProperty = DependencyProperty.Register(
            nameof(ShowFooter), typeof(bool), typeof(HsvColorPicker),
            new PropertyMetadata(true, OnShowFooterChanged));

        public HsvColorPicker()
        {
            InitializeComponent();

            if(_hueBitmap == null)
            {
                _hueBitmap = BuildHueBitmap(HueW, HueH);
            }

            // ShowFooter is applied on load because a property-changed callback does not run for a
            // default value; the current HSV is then pushed to R/G/B, Hex and the brush.
            Loaded += (s, e) => {
                if(FooterGrid != null) FooterGrid.Visibility = ShowFooter ? Visibility.Visible : Visibility.Collapsed;
                SyncFromHsv();
            };
            
            // On becoming visible, the hue strip is reattached if its image has no source, the
            // square is rebuilt for the current hue, and the derived values are synced again.
            IsVisibleChanged += (s, e) => {
                if((bool)e.NewValue)
                {
                    if(HueImage != null && HueImage.Source == null)
                        HueImage.Source = _hueBitmap;
                    RefreshSv();
                    SyncFromHsv();
                }
            };
        }

        public bool ShowFooter
        {
            get { return (bool)GetValue(ShowFooterProperty); }
            set { SetValue(ShowFooterProperty, value); }
        }
        private static void OnShowFooterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (HsvColorPicker)d;
            if(ctrl.FooterGrid != null)
                ctrl.FooterGrid.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }

        public int R
        {
            get { return (int)GetValue(RProperty); }
            // The wrapper clamps to 0–255, but values set through a binding reach the dependency
            // property without passing through it.
            set { SetValue(RProperty, ClampInt(value)); }
        }

        public int G
        {
            get { return (int)GetValue(GProperty); }
            set { SetValue(GProperty, ClampInt(value)); }
        }

        public int B
        {
            get { return (int)GetValue(BProperty); }
            set { SetValue(BProperty, ClampInt(value)); }
        }

        public double Hue
        {
            get { return (double)GetValue(HueProperty); }
            // Hue is clamped to 0–360 here, and HsvToRgb wraps 360 to 0, so both ends of the strip
            // are red.
            set { SetValue(HueProperty, Clamp(value, 0, 360)); }
        }

        public double Sat
        {
            get { return (double)GetValue(SatProperty); }
            set { SetValue(SatProperty, Clamp(value, 0, 1)); }
        }

        public double Val
        {
            get { return (double)GetValue(ValProperty); }
            set { SetValue(ValProperty, Clamp(value, 0, 1)); }
        }

        public string Hex
        {
            get { return (string)GetValue(HexProperty); }
            set { SetValue(HexProperty, value); }
        }

        public Brush SelectedColorBrush
        {
            get { return (Brush)GetValue(SelectedColorBrushProperty); }
            set { SetValue(SelectedColorBrushProperty, value); }
        }

        private static void OnHueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((HsvColorPicker)d).RefreshSv();
        }

        private static void OnHexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((HsvColorPicker)d).SyncFromHex();
        }

        private void SyncFromHex()
        {
            // Skipped while another sync is writing Hex, and for text that does not parse. On
            // success, R/G/B, the brush and HSV are all rewritten under the guard.
            if(_syncing) return;
            int r, g, b;
            if(!TryParseHex(Hex, out r, out g, out b)) return;

            _syncing = true;
            // These setters trigger OnRgbChanged, which returns at once because _syncing is set.
            R = r; G = g; B = b;
            SelectedColorBrush = new SolidColorBrush(Color.FromRgb((byte)R, (byte)G, (byte)B));
            double h, s, v;
            RgbToHsv((byte)R, (byte)G, (byte)B, out h, out s, out v);
            // These go through the clamping wrappers; a changed Hue also triggers the redraw in
            // OnHueChanged.
            Hue = h; Sat = s; Val = v;
            RefreshSv();
            _syncing = false;
        }

        private static void OnRgbChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((HsvColorPicker)d).SyncFromRgb();
        }

        private void SyncFromRgb()
        {
            if(_syncing) return;
            _syncing = true;
            // Clamped again because bound values skip the wrapper: an R of 300 from a binding is
            // treated as 255 for Hex, the brush and HSV, while R itself keeps 300.
            int r = ClampInt(R), g = ClampInt(G), b = ClampInt(B);
            Hex = RgbToHex(r, g, b);
            SelectedColorBrush = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
            double h, s, v;
            RgbToHsv((byte)r, (byte)g, (byte)b, out h, out s, out v);
            Hue = h; Sat = s; Val = v;
            RefreshSv();
            _syncing = false;
        }

        private static int ClampInt(int v) { return v < 0 ? 0 : (v > 255 ? 255 : v); }
        private static string RgbToHex(int r, int g, int b) { return string.Format("#{0:X2}{1:X2}{2:X2}", r, g, b); }

        /// <summary>
        /// The outputs default to 255 and are not meaningful when false is returned. The '#' is
        /// optional and a three-digit form is doubled, e.g. "#0f8" becomes "00ff88", which gives
        /// (0,255,136); non-hex digits make Convert.ToInt32 throw, which is caught as false.
        /// </summary>
        private static bool TryParseHex(string hex, out int r, out int g, out int b)
        {
            r = g = b = 255;
            if(string.IsNullOrWhiteSpace(hex)) return false;
            hex = hex.Trim();
            if(hex.StartsWith("#")) hex = hex.Substring(1);
            if(hex.Length == 3) hex = new string(new char[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
            if(hex.Length != 6) return false;
            try
            {
                r = Convert.ToInt32(hex.Substring(0, 2), 16);
                g = Convert.ToInt32(hex.Substring(2, 2), 16);
                b = Convert.ToInt32(hex.Substring(4, 2), 16);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The shared strip is assigned when its image loads; IsVisibleChanged assigns it again if
        /// the source is still empty.
        /// </summary>
        private void HueImage_Loaded(object sender, RoutedEventArgs e)
        {
            HueImage.Source = _hueBitmap;
        }

        private void SvImage_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshSv();
        }

        /// <summary>
        /// Rebuilds the whole square for the current Hue; the null check covers calls made before
        /// the named image exists.
        /// </summary>
        private void RefreshSv()
        {
            if(SvImage == null) return;
            SvImage.Source = BuildSvBitmap(SvW, SvH, Hue);
        }

        /// <summary>
        /// Capturing the mouse keeps MouseMove events coming while a drag leaves the strip, and
        /// SetHue clamps the position back into it.
        /// </summary>
        private void Hue_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if(e.LeftButton != MouseButtonState.Pressed) return;
            HueImage.CaptureMouse();
            SetHue(e.GetPosition(HueImage));
        }

        private void Hue_MouseMove(object sender, MouseEventArgs e)
        {
            // Only captured moves count, so hovering without a press changes nothing.
            if(!HueImage.IsMouseCaptured) return;
            SetHue(e.GetPosition(HueImage));
        }

        private void Hue_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ReleaseAnyMouseCapture();
        }

        private void Hue_LostMouseCapture(object sender, MouseEventArgs e)
        {
        }

        private void Sv_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if(e.LeftButton != MouseButtonState.Pressed) return;
            SvImage.CaptureMouse();
            SetSv(e.GetPosition(SvImage));
        }

        private void Sv_MouseMove(object sender, MouseEventArgs e)
        {
            if(!SvImage.IsMouseCaptured) return;
            SetSv(e.GetPosition(SvImage));
        }

        private void Sv_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ReleaseAnyMouseCapture();
        }

        private void Sv_LostMouseCapture(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Maps the vertical position linearly onto 0–360: row 0 gives hue 0, row 167 gives 360,
        /// and y=83.5 gives 180. SyncFromHsv then pushes the new hue to R/G/B, Hex and the brush.
        /// </summary>
        private void SetHue(Point p)
        {
            double y = Math.Max(0, Math.Min(HueH - 1, p.Y));
            Hue = (y / (HueH - 1)) * 360.0;
            SyncFromHsv();
        }

        /// <summary>
        /// x maps to saturation from left to right and y to value from top to bottom, inverted,
        /// matching BuildSvBitmap. For example, x=311 and y=0 give Sat 1 and Val 1, the pure hue,
        /// and any point on the bottom row gives Val 0, which is black.
        /// </summary>
        private void SetSv(Point p)
        {
            double x = Math.Max(0, Math.Min(SvW - 1, p.X));
            double y = Math.Max(0, Math.Min(SvH - 1, p.Y));
            Sat = x / (SvW - 1);
            Val = 1.0 - (y / (SvH - 1));
            SyncFromHsv();
        }

        /// <summary>
        /// Derives R/G/B from HSV, then Hex and the brush. Under _syncing the Hex and RGB callbacks
        /// return early, so HSV is not recomputed from the rounded RGB values.
        /// </summary>
        private void SyncFromHsv()
        {
            if(_syncing) return;
            _syncing = true;
            var c = HsvToRgb(Hue, Sat, Val);
            R = c.R; G = c.G; B = c.B;
            Hex = RgbToHex(R, G, B);
            SelectedColorBrush = new SolidColorBrush(Color.FromRgb((byte)R, (byte)G, (byte)B));
            _syncing = false;
        }

        private void Done_Click(object sender, RoutedEventArgs e) {
            ReleaseAnyMouseCapture();
            ClosePopup();
        }

        /// <summary>
        /// A press anywhere inside the control while one of the images still holds capture ends
        /// that capture first.
        /// </summary>
        private void Root_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if((SvImage?.IsMouseCaptured ?? false) || (HueImage?.IsMouseCaptured ?? false))
                ReleaseAnyMouseCapture();
        }

        private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape releases capture and closes the picker, and is marked handled so it goes no
            // further.
            if(e.Key == Key.Escape)
            {
                ReleaseAnyMouseCapture();
                ClosePopup();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Closes the picker by clearing IsColorPickerOpen on the DataContext, trying DpiStageItem
        /// first and then LedColorItem; for any other DataContext this method does nothing.
        /// </summary>
        private void ClosePopup()
        {
            var item = this.DataContext as DpiStageItem;
            if(item != null) { item.IsColorPickerOpen = false; return; }
            var led = this.DataContext as LedColorItem;
            if(led != null) { led.IsColorPickerOpen = false; return; }
        }

        /// <summary>
        /// Releases both images' capture, then any capture still held, because Mouse.Capture(null)
        /// clears whichever element owns the mouse.
        /// </summary>
        private void ReleaseAnyMouseCapture()
        {
            if(SvImage != null && SvImage.IsMouseCaptured) SvImage.ReleaseMouseCapture();
            if(HueImage != null && HueImage.IsMouseCaptured) HueImage.ReleaseMouseCapture();
            if(Mouse.Captured != null) Mouse.Capture(null);
        }

        /// <summary>
        /// Each row is one solid hue, from 0 at the top to 360 at the bottom, so with h=168 rows 0
        /// and 167 are both red. Pixels are Bgra32, so the bytes are written blue, green, red,
        /// alpha, with a stride of 4 bytes per pixel.
        /// </summary>
        private static WriteableBitmap BuildHueBitmap(int w, int h)
        {
            var bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            int stride = w * 4;
            byte[] px = new byte[h * stride];

            for(int y = 0; y < h; y++)
            {
                var c = HsvToRgb((y / (double)(h - 1)) * 360.0, 1.0, 1.0);
                for(int x = 0; x < w; x++)
                {
                    int idx = y * stride + x * 4;
                    px[idx + 0] = c.B;
                    px[idx + 1] = c.G;
                    px[idx + 2] = c.R;
                    px[idx + 3] = 255;
                }
            }
            bmp.WritePixels(new Int32Rect(0, 0, w, h), px, stride, 0);
            return bmp;
        }

        /// <summary>
        /// Saturation rises from left to right and value falls from top to bottom, with one
        /// HsvToRgb call per pixel (312 × 168 = 52,416 calls per redraw). SetSv reads a click back
        /// with the same mapping.
        /// </summary>
        private static WriteableBitmap BuildSvBitmap(int w, int h, double hue)
        {
            var bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            int stride = w * 4;
            byte[] px = new byte[h * stride];

            for(int y = 0; y < h; y++)
            {
                double v = 1.0 - (y / (double)(h - 1));
                for(int x = 0; x < w; x++)
                {
                    double s = x / (double)(w - 1);
                    var c = HsvToRgb(hue, s, v);
                    int idx = y * stride + x * 4;
                    px[idx + 0] = c.B;
                    px[idx + 1] = c.G;
                    px[idx + 2] = c.R;
                    px[idx + 3] = 255;
                }
            }
            bmp.WritePixels(new Int32Rect(0, 0, w, h), px, stride, 0);
            return bmp;
        }

        /// <summary>
        /// Same conversion as DpiStageItem.HsvToRgb. For example, h=-90 wraps to 270, and the
        /// 240–300 branch with s=v=1 gives (128,0,255).
        /// </summary>
        private static Color HsvToRgb(double h, double s, double v)
        {
            h = ((h % 360) + 360) % 360;
            s = Clamp(s, 0, 1);
            v = Clamp(v, 0, 1);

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

            byte r = (byte)Math.Round((rp + m) * 255.0);
            byte g = (byte)Math.Round((gp + m) * 255.0);
            byte b = (byte)Math.Round((bp + m) * 255.0);
            return Color.FromRgb(r, g, b);
        }

        /// <summary>
        /// Takes bytes directly; grays return hue 0 and black returns saturation 0. For example,
        /// (0,255,136) has green as its largest channel, so h = 60 × (0.533 + 2) ≈ 152.
        /// </summary>
        private static void RgbToHsv(byte r, byte g, byte b, out double h, out double s, out double v)
        {
            double rn = r / 255.0, gn = g / 255.0, bn = b / 255.0;
            double max = Math.Max(rn, Math.Max(gn, bn));
            double min = Math.Min(rn, Math.Min(gn, bn));
            double delta = max - min;
            v = max;
            s = max <= 0 ? 0 : delta / max;
            if(delta <= 0.0000001) { h = 0; return; }
            if(max == rn) h = 60.0 * (((gn - bn) / delta) % 6.0);
            else if(max == gn) h = 60.0 * (((bn - rn) / delta) + 2.0);
            else h = 60.0 * (((rn - gn) / delta) + 4.0);
            // Only the red branch can go negative, when blue exceeds green; adding 360 brings it
            // back into range.
            if(h < 0) h += 360.0;
        }

        private static double Clamp(double v, double min, double max)
        {
            return v < min ? min : (v > max ? max : v);
        }
    }
}
