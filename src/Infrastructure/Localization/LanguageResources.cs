using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Windows.Data;

namespace SyveTix.Infrastructure.Localization
{
    /// <summary>
    /// Central, runtime-switchable localisation store.
    ///
    /// Every XAML-facing label binds to the indexer here:
    ///     {loc:Str Key}  expands to  {Binding [Key], Source={x:Static localization:Loc.Instance}}
    /// Each key is looked up in a ResourceManager over the two embedded resource sets
    /// (Strings_en / Strings_fr). Switching language swaps the underlying ResourceManager
    /// and raises PropertyChanged("Item[]"), which makes every {loc:Str ...} binding
    /// re-read, so the whole UI retranslates live with no app restart.
    /// </summary>
    public sealed class Loc : INotifyPropertyChanged
    {
        public const string English = "en";
        public const string French = "fr";

        private readonly ResourceManager _en;
        private readonly ResourceManager _fr;
        private ResourceManager _current;

        /// <summary>
        /// Private, so Instance is the only Loc. Every binding and every T() call share one current
        /// language.
        /// </summary>
        private Loc()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            _en = new ResourceManager("SyveTix.Infrastructure.Localization.Strings_en", asm);
            _fr = new ResourceManager("SyveTix.Infrastructure.Localization.Strings_fr", asm);
            // Always starts in French. Any saved choice applies only after a later SetLanguage
            // call.
            _current = _fr;
            LanguageCode = French;
        }

        public string LanguageCode { get; private set; }

        /// <summary>
        /// Indexer used by XAML `{Binding [Key], Source={Loc}}`. Falls back to the English
        /// entry, then the key itself, so a missing key can never throw in XAML.
        /// </summary>
        public string this[string key]
        {
            get
            {
                if (string.IsNullOrEmpty(key))
                {
                    return string.Empty;
                }
                try
                {
                    // The invariant culture makes each ResourceManager read its neutral resources.
                    // The language is chosen by which manager is current, not by CultureInfo.
                    return _current.GetString(key, CultureInfo.InvariantCulture)
                        ?? _en.GetString(key, CultureInfo.InvariantCulture)
                        ?? key;
                }
                catch (MissingManifestResourceException)
                {
                    // Raised when a resource set is not embedded. Showing the key keeps bindings
                    // from throwing.
                    return key;
                }
            }
        }

        /// <summary>Direct lookup used from C# (converters, ViewModels).</summary>
        public static string T(string key)
        {
            return Instance[key];
        }

        /// <summary>
        /// Like T, but returns <paramref name="fallback"/> when the key has no translation,
        /// instead of echoing the raw key. For data-driven labels whose key is derived from
        /// the label itself, where an untranslated label should show as-is rather than as a
        /// resource key.
        /// </summary>
        public static string TOr(string key, string fallback)
        {
            if (string.IsNullOrEmpty(key))
            {
                return fallback;
            }
            string value = Instance[key];
            // A translation that equals its key cannot be told apart from a miss, so it also
            // yields fallback.
            return value == key ? fallback : value;
        }

        /// <summary>Switch en/fr, persists nothing, raises change.</summary>
        public void SetLanguage(string code)
        {
            // Anything other than "fr" (case-insensitive), including null or "de", selects
            // English.
            string newCode = string.Equals(code, French, StringComparison.OrdinalIgnoreCase)
                ? French
                : English;

            if (newCode == LanguageCode)
            {
                return;
            }

            LanguageCode = newCode;
            _current = newCode == French ? _fr : _en;

            // "Item[]" is the WPF name for the indexer, so this one notification refreshes every
            // {loc:Str} binding.
            OnPropertyChanged("Item[]");
            OnPropertyChanged("LanguageCode");
            OnPropertyChanged("IsEnglish");
            OnPropertyChanged("IsFrench");
            // Raised last, so handlers read the new LanguageCode.
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool IsEnglish
        {
            get { return LanguageCode == English; }
        }

        public bool IsFrench
        {
            get { return LanguageCode == French; }
        }

        /// <summary>Raised after the language actually changed.</summary>
        public event EventHandler LanguageChanged;

        public static Loc Instance { get; } = new Loc();

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// XAML markup extension: {loc:Str ProfilesMenuRename}. Expands to a one-way binding
    /// into Loc.Instance's indexer so labels retranslate live when the language changes.
    /// </summary>
    public sealed class StrExtension : Binding
    {
        public StrExtension() : this(string.Empty) { }

        public StrExtension(string key)
        {
            // The key becomes an indexer path. A key containing ']' or ',' would not parse as a
            // single index.
            Path = new System.Windows.PropertyPath("[" + key + "]");
            Source = Loc.Instance;
            // OneWay, because the Loc indexer has no setter.
            Mode = BindingMode.OneWay;
        }
    }
}
