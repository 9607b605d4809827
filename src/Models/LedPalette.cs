using System.ComponentModel;
using System.Windows.Media;
using SyveTix.Infrastructure.Localization;

namespace SyveTix.Models
{
    /// <summary>
    /// Preset swatch palette. The <see cref="Name"/> is a localization <b>key</b>
    /// (e.g. <c>LED_Palette_Neon</c>) resolved at render time, so the palette list
    /// re-labels in the active language. Call <see cref="RaiseLocalizedChanged"/>
    /// after a culture switch.
    /// </summary>
    public sealed class LedPalette : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the localization key, not text; Name resolves it on each read.
        /// </summary>
        private readonly string _nameKey;
        private bool _isActive;

        public Color[] Colors { get; }

        /// <summary>
        /// Every hex string must parse via ColorConverter; a bad entry throws from the constructor.
        /// Colors and Swatches share indices.
        /// </summary>
        public LedPalette(string nameKey, params string[] hex)
        {
            _nameKey = nameKey;
            Colors   = new Color[hex.Length];
            Swatches = new Brush[hex.Length];
            for (int i = 0; i < hex.Length; i++)
            {
                Colors[i] = (Color)ColorConverter.ConvertFromString(hex[i]);
                var b = new SolidColorBrush(Colors[i]);
                // Frozen because the swatches are shared, never edited, and frozen brushes can be
                // used across threads.
                b.Freeze();
                Swatches[i] = b;
            }
        }

        /// <summary>Localized preset label, calculated at runtime.</summary>
        public string Name { get { return Loc.T(_nameKey); } }
        public Brush[] Swatches { get; }

        public bool IsActive
        {
            get { return _isActive; }
            set { if (_isActive == value) return; _isActive = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsActive")); }
        }

        /// <summary>Re-broadcast Name after a culture switch (value is computed at runtime).</summary>
        public void RaiseLocalizedChanged() { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Name")); }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
