/*
 * A WPF view model that edits one XG5 mouse through its driver session. It reads three blocks into
 * a draft copy and a clean copy each: the selected profile's 128-byte attribute block, the block
 * of profile 0 that holds the LED colours, and the profile's key matrix. Bindings change the
 * drafts byte by byte, and a save writes back only the blocks whose draft differs from its clean
 * copy, each checked by reading it back. IsDirty combines that comparison with the macro slots'
 * own dirty flags, and every editable property writes its draft only while _loadingProfileUi is
 * false. Macros are read per slot or all at once, edited as MacroDefinition objects and serialized
 * on save. An 800 ms timer follows the device's active profile, DPI stage and report rate, and a
 * diagnostics part dumps, captures and restores whole blocks against a factory baseline.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SyveTix.Hardware;
using SyveTix.Infrastructure;
using SyveTix.Infrastructure.Localization;
using SyveTix.Infrastructure.Commands;
using SyveTix.Models;
using SyveTix.ViewModels;
using SyveTix.Views;

namespace SyveTix.Devices.XG5Mouse
{
    /// <summary>
    /// ViewModel for the complete XG5 Mouse UI. Manages DPI configuration (profiles
    /// and stages), polling rate, button assignments (via a popup editor), macro
    /// definitions, LED lighting, performance settings and diagnostics.
    /// </summary>
    public sealed class XG5ViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Both brushes colour the connection indicator: InitializeAsync sets OkGreen before its
        /// first read and puts BrandRed back when that start-up fails.
        /// </summary>
        private static readonly Brush BrandRed = (Brush)new BrushConverter().ConvertFromString("#ED1C24");
        private static readonly Brush OkGreen = (Brush)new BrushConverter().ConvertFromString("#19C37D");

        /// <summary>
        /// _session is taken from the driver once, in the constructor; every read, write and poll
        /// goes through it, and multi-block writes run inside one RunExclusiveAsync callback on the
        /// protocol object it hands out.
        /// </summary>
        private readonly XG5Driver _driver;
        private readonly MouseSession _session;
        private readonly AsyncRelayCommand _syncCmd;
        /// <summary>
        /// Ticks every 800 ms and runs PollDeviceStateAsync; only UpdatePerformancePolling starts
        /// or stops it.
        /// </summary>
        private readonly DispatcherTimer _perfPollTimer;
        /// <summary>
        /// One-shot timer: each tick stops it and hides the status line, so a message stays visible
        /// for 4 s after the last ShowStatus call.
        /// </summary>
        private readonly DispatcherTimer _statusTimer;

        // Snapshots of the 128-byte attribute blocks as read from hardware
        private byte[] _draftProfile;
        /// <summary>
        /// _draftProfile is the selected profile's block and _draftProfile0 the block of profile 0.
        /// Each has a clean twin holding the bytes last read from the device or last verified after
        /// a write, and every dirty check compares a draft with its clean twin.
        /// </summary>
        private byte[] _draftProfile0;
        private byte[] _cleanProfile;
        private byte[] _cleanProfile0;

        // Key matrix of the loaded profile (4 bytes per button slot)
        private byte[] _cleanKeyMatrix;
        /// <summary>
        /// A ButtonMapping with slot s owns bytes s*4 to s*4+3. Byte 0 is the action type that
        /// ACTION_PROFILE_SWITCH and 0x09 (macro) are tested against; for macros byte 1 is the play
        /// type and byte 2 the macro index.
        /// </summary>
        private byte[] _draftKeyMatrix;

        // KeyboardAction constants
        private const byte ACTION_PROFILE_SWITCH = 0x08;
        /// <summary>
        /// A mouse-button action has ACTION_MOUSE_BUTTON in B0 and the click code in B2; KeepsClick
        /// uses these to find which buttons still give a left or right click.
        /// </summary>
        private const byte ACTION_MOUSE_BUTTON = 0x01;
        private const byte MOUSE_LEFT_CLICK = 0xF0;
        private const byte MOUSE_RIGHT_CLICK = 0xF1;

        // Colour tables
        private static readonly bool[] LED_SLOT_CONFIGURABLE = { true, true, true, false, true, true, true, false };

        /// <summary>
        /// Colour i of the eight sits at RGB_LOOP_START + i*3 in block 0 as R, G, B, so colour 7
        /// uses bytes 45 to 47 and the whole table spans 24 to 47.
        /// </summary>
        private const int RGB_LOOP_START      = 24;  // profile0[24..47] = 8×3 RGB
        private const int RGB_LOOP_COLORS_COUNT = 8;
        private const int RGB_BYTES_PER_COLOR = 3;

        // Single-colour helpers
        private const int EFFECT_TYPE_OFFSET = 71;
        /// <summary>
        /// Type, intensity and speed are three consecutive bytes, 0x47, 0x48 and 0x49, of the
        /// selected profile's own block, not of block 0.
        /// </summary>
        private const int EFFECT_INTENSITY_OFFSET = 72;
        private const int EFFECT_SPEED_OFFSET = 73;
        private const byte LED_COLOR_MODE_STATIC = 0x02;
        private const byte LED_COLOR_MODE_ANIM = 0x04;

        /// <summary>
        /// Fast and Slow are the raw bytes at the two ends of the speed slider. Fast may be lower
        /// or higher than Slow, and UserSpeedToRaw and RawToUserSpeed interpolate between them in
        /// either direction.
        /// </summary>
        private struct SpeedRange { public int Fast; public int Slow; }

        /// <summary>
        /// Raw speed range per effect. Effects not listed here have no speed control.
        /// </summary>
        private static readonly Dictionary<int, SpeedRange> SpeedTable = new Dictionary<int, SpeedRange>
        {
            { 3, new SpeedRange { Fast = 1,  Slow = 10 } },
            { 4, new SpeedRange { Fast = 1,  Slow = 10 } },
            { 5, new SpeedRange { Fast = 10, Slow = 1 } },
            { 8, new SpeedRange { Fast = 10, Slow = 20 } },
            { 9, new SpeedRange { Fast = 5,  Slow = 15 } },
            { 10, new SpeedRange { Fast = 20, Slow = 30 } },
        };

        // Off(0), RGB(1), Twinkle(2), Breathing(3), Neon(4), Fixed(5), 
        // RGB Loop(6), Wave-left(7), Wave-right(8), Wave-center(9), Wave-edge(10)

        private static readonly (int Slot, string Name, string Label)[] XG5Buttons =
        {
            (0, "Left Click", "BTN 1"),
            (1, "Right Click", "BTN 2"),
            (2, "Middle Click", "BTN 3"),
            (3, "Side Forward", "BTN 4"),
            (4, "Side Back", "BTN 5"),
            (5, "DPI Button", "DPI"),
            (6, "Bottom Button", "BOTTOM"),
        };

        /// <summary>
        /// Set while LoadProfileAsync pushes device values into properties and collections. Every
        /// setter and item handler checks it, so these pushes neither write back into the drafts
        /// nor mark the page dirty.
        /// </summary>
        private bool _loadingProfileUi;
        /// <summary>
        /// Keeps a timer tick from starting a second PollDeviceStateAsync while the previous one is
        /// still awaiting the device.
        /// </summary>
        private bool _pollBusy;
        /// <summary>
        /// Set only after LoadAllMacrosAsync completes its pass; a factory reset clears it so the
        /// next visit reads every slot again.
        /// </summary>
        private bool _macrosLoaded;   // dedupes the lazy macro load

        /// <summary>
        /// An index outside the table counts as not configurable; with the table above, slots 3 and
        /// 7 are the two that take no user colour.
        /// </summary>
        private static bool IsLedSlotConfigurable(int slot) =>
            slot >= 0 && slot < LED_SLOT_CONFIGURABLE.Length && LED_SLOT_CONFIGURABLE[slot];

        /// <summary>
        /// True for effects where the effect-intensity byte
        /// (profile[EFFECT_INTENSITY_OFFSET]) carries "how bright" semantics.
        /// Breathing LED (3) and Neon LED (4) ignore the intensity byte on the
        /// device, so showing a brightness slider there is misleading.
        /// To re-enable, add the relevant id back to the list.
        /// </summary>
        private static bool EffectHasIntensity(int effectId)
        {
            // Off (0), Breathing (3), Neon (4) and RGB Loop (6) fall through to false, so the view
            // hides the Intensity slider for them.
            switch (effectId)
            {
                case 1: // RGB
                case 2: // Twinkle
                case 5: // Fixed
                case 7: // Wave-left
                case 8: // Wave-right
                case 9: // Wave-center
                case 10: // Wave-edge
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True for effects where profile[EFFECT_INTENSITY_OFFSET] is Brightness (the
        /// per-effect lighting strength).
        /// </summary>
        private static bool IsTwinkleEffect(int effectId) => effectId == 2;

        /// <summary>True for effects where profile[EFFECT_SPEED_OFFSET] is Speed.</summary>
        private static bool IsBreathingEffect(int effectId) => effectId == 3;
        /// <summary>
        /// Breathing and Neon both store a speed from UserSpeedToRaw; UpdateDraftLedEffect writes
        /// intensity 0 for Breathing and 0xFF for Neon.
        /// </summary>
        private static bool IsNeonEffect(int effectId) => effectId == 4;

        /// <summary>E2-code effects: db0[0x48]=Speed, db0[0x49]=0x04</summary>
        private static bool IsSpeedE2Effect(int effectId) => false; // No E2-code effects currently

        /// <summary>
        /// True for effects that actually expose a continuous speed control.
        /// Effects missing from SpeedTable have no speed on the device, so the
        /// slider has to be hidden for them.
        /// </summary>
        private static bool EffectHasSpeed(int effectId) =>
            SpeedTable.ContainsKey(effectId);

        /// <summary>
        /// Profiles holds indices 1 to 5 once InitializeAsync has run. DpiStages and LedColors are
        /// rebuilt on every profile load, while ButtonMappings and MacroSlots are created once in
        /// the constructor and afterwards only refilled.
        /// </summary>
        public ObservableCollection<ProfileItem> Profiles { get; } = new ObservableCollection<ProfileItem>();
        public ObservableCollection<DpiStageItem> DpiStages { get; } = new ObservableCollection<DpiStageItem>();
        public ObservableCollection<LedColorItem> LedColors { get; } = new ObservableCollection<LedColorItem>();
        public ObservableCollection<ButtonMapping> ButtonMappings { get; } = new ObservableCollection<ButtonMapping>();
        public ObservableCollection<MacroSlot> MacroSlots { get; } = new ObservableCollection<MacroSlot>();

        /// <summary>
        /// One of the four report rates the firmware understands. The combo box
        /// displays `Label` and binds SelectedValue to `Value`, which is the byte
        /// the firmware expects (bit masks, NOT ms).
        /// </summary>
        public ObservableCollection<PollingRateOption> PollingRateOptions { get; } =
            new ObservableCollection<PollingRateOption>
            {
                new PollingRateOption { Label = "1000 Hz", Value = 0x01 },
                new PollingRateOption { Label = "500 Hz",  Value = 0x02 },
                new PollingRateOption { Label = "250 Hz",  Value = 0x04 },
                new PollingRateOption { Label = "125 Hz",  Value = 0x08 }
            };

        /// <summary>
        /// The report rate the mouse is currently delivering, as reported by the
        /// device for the active profile.
        /// </summary>
        private byte _activeReportRate = 0x01;

        private string _statusMessage = "";
        private string _headerTitle = "NO DEVICE";
        private string _firmwareText = "—";
        private Brush _engineDotBrush = BrandRed;
        private Brush _engineTextBrush = BrandRed;

        private ProfileItem _activeProfile;   // last-known ACTUAL active profile, from the device
        private bool _switchingProfile;       // re-entrancy guard for the Active combo

        // Transient status line.
        private bool _isStatusVisible;
        /// <summary>
        /// _hasNonMacroDirty records whether any of the three draft blocks differs from its clean
        /// copy. IsDirty is that or any dirty macro slot, so saving macros alone clears IsDirty
        /// only when this flag is false.
        /// </summary>
        private bool _isDirty;
        private bool _hasNonMacroDirty;
        private bool _isSyncing;
        private string _syncStatusMessage = string.Empty;
        private bool _isFactoryResetting;
        private MainTab _selectedTab;
        private MacroSlot _selectedMacroSlot;
        private bool _isMacroSaving;
        private AsyncRelayCommand _saveMacrosCmd;
        // Macro library state. The view binds to the ICollectionView so
        // filter + reorder mutations refresh the display without re-binding.
        private ICollectionView _macroSlotsView;
        private bool _isMacrosLoading;
        private bool _isMacroRecording;

        // Minimum recorded delay in ms.
        private const int MacroRecordMinDelay = 10;

        /// <summary>
        /// Both save paths try a batch at most three times, wait 500 ms between attempts, and stop
        /// early once the session reports a disconnect.
        /// </summary>
        private const int SyncMaxRetries = 3;
        private const int SyncRetryDelayMs = 500;

        // Recording state: the stopwatch measures the gap since the last key event.
        private Stopwatch _recordStopwatch;
        private int _macroRecordActionCount;
        /// <summary>
        /// HID codes pressed during recording and not yet released. A second down for a held key is
        /// dropped, and StopMacroRecording releases whatever is still here.
        /// </summary>
        private readonly HashSet<byte> _recordHeldKeys = new HashSet<byte>();

        private ProfileItem _selectedProfile;
        /// <summary>
        /// The profile picked after answering Yes to the unsaved-changes prompt;
        /// SaveThenSwitchProfileAsync consumes it once the save has run.
        /// </summary>
        private ProfileItem _pendingProfileSwitch;
        private bool _angleSnappingEnabled;
        private bool _livePreviewEnabled;
        /// <summary>
        /// Colours of the eight items when single-colour mode was entered, restored when it is
        /// left; null outside that mode and after any profile load.
        /// </summary>
        private Color[] _paletteBeforeSingle;
        private int _lastEditedLedIndex;
        private int _dpiColumns = 3;
        /// <summary>
        /// Always one of 0x01, 0x02, 0x04 or 0x08 after a load; copied into draft byte 0x40 by
        /// UpdateDraftReportRate.
        /// </summary>
        private byte _pendingReportRate = 0x01;
        private int _sensitivityX = 100;
        private int _sensitivityY = 100;
        private bool _isSensitivitySynced = true;
        private int _debounceMs = 4;
        private bool _ledSyncAll;
        private int _ledEffectIndex = 1;    // Default: RGB
        private int _ledBrightness = 255;   // Default: 100%
        private int _ledSpeed = 5;          // Default: 5 (moderate speed)

        // Button editor popup state
        private ButtonMapping _editingButton;
        private string _popupCategory;
        private bool _isRecording;
        private string _recordedKeyDisplay;
        /// <summary>
        /// Play type for a macro assignment, 0 normal, 1 loop, 2 hold, matching the three radio
        /// properties; stored in B1 of the macro action.
        /// </summary>
        private byte _popupMacroType;
        private RelayCommand _assignMacroCommand;

        // Diagnostics state
        private bool _isDebugOpen;
        private bool _isDebugLoading;
        private string _debugDump = "";
        private RelayCommand _factoryResetCmd;
        private bool _isCaptureRunning;
        private bool _isMacroTestLoading;
        private string _macroTestDump = "";

        /// <summary>
        /// Each palette lists six colours, which ApplyLedPalette spreads in order over the six
        /// configurable LED slots.
        /// </summary>
        public ObservableCollection<LedPalette> LedPalettes { get; } = new ObservableCollection<LedPalette>
        {
            new LedPalette("Pal_ZenriTia", new[] { "#ED1C24", "#E58AC7", "#0654EF", "#0654EF", "#E58AC7", "#ED1C24" }),
            new LedPalette("Pal_Spectrum",  new[] { "#FF0000", "#FF8800", "#E5FF00", "#00FF33", "#0088FF", "#AA00FF" }),
            new LedPalette("Pal_Inferno",   new[] { "#B30000", "#FF2200", "#FF5500", "#FF8800", "#FFB300", "#FFD900" }),
            new LedPalette("Pal_Ocean",     new[] { "#001E8C", "#0033CC", "#0066FF", "#00A2FF", "#00D4FF", "#00FFE0" }),
            new LedPalette("Pal_Cyber",     new[] { "#00E5FF", "#2ABBFF", "#6E8CFF", "#B35CFF", "#E62EFF", "#FF00C8" }),
            new LedPalette("Pal_Toxic",     new[] { "#006622", "#009933", "#00CC44", "#4DE619", "#99FF00", "#CCFF00" }),
        };

        /// <summary>
        /// Index -1 keeps this item outside the 0 to 7 slot range. It backs the single picker shown
        /// in sync-all mode and is wired to FixedColorItemChanged, never to LedColorItemChanged.
        /// </summary>
        private readonly LedColorItem _fixedColorItem = new LedColorItem(-1, isConfigurable: true);

        public List<string> ActionCategories { get; } = ButtonActionCatalog.PopupCategories;

        /// <summary>
        /// Builds the commands and timers and fills the fixed collections, then starts
        /// InitializeAsync without awaiting it, so the constructor can return before any device
        /// data has been read.
        /// </summary>
        public XG5ViewModel(XG5Driver driver)
        {
            _driver = driver ?? throw new ArgumentNullException(nameof(driver));
            _session = driver.Session;

            // The save command is enabled only while connected, with a loaded draft, something
            // dirty and no write running; IsDirty and IsSyncing raise CanExecuteChanged whenever
            // they flip.
            _syncCmd = new AsyncRelayCommand(SyncToDeviceAsync,
                () => _session.IsConnected && SelectedProfile != null && _draftProfile != null && IsDirty && !IsSyncing);
            RenameProfileCommand = new RelayCommand(_ => BeginRenameSelectedProfile(), _ => SelectedProfile != null);
            ApplyLedPaletteCommand = new RelayCommand(p => ApplyLedPalette(p), null);
            // Reset stays enabled only while the 24 colour bytes of block 0 differ from their
            // clean copy.
            ResetLedColorsCommand = new RelayCommand(_ => ResetLedColors(), _ => LedColorsDifferFromSaved());
            OpenButtonEditorCommand = new RelayCommand(p => OpenButtonEditor(p), null);
            AssignActionCommand = new RelayCommand(p => AssignAction(p), null);
            CloseButtonPopupCommand = new RelayCommand(_ => CloseButtonPopup(), null);
            StartRecordingCommand = new RelayCommand(_ => IsRecording = true, null);

            // The async lambda is an async void event handler, so its exceptions are swallowed
            // here; a failed read on one tick does not escape, and the next tick simply tries
            // again.
            _perfPollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            _perfPollTimer.Tick += async (s, e) =>
            {
                try { await PollDeviceStateAsync(); }
                catch { }
            };

            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            // Stops itself on the first tick, which makes the status line a one-shot 4 s display.
            _statusTimer.Tick += (s, e) =>
            {
                _statusTimer.Stop();
                IsStatusVisible = false;
            };

            // The collections are filled before InitializeAsync runs, so bindings see the seven
            // buttons, placeholder LED colours and unread macro slots at once.
            InitButtonMappings();
            InitLedColors();
            InitMacroSlots();

            Loc.Instance.LanguageChanged += OnLanguageChanged;

            SelectedTab = MainTab.Controls;
            InitializeAsync();
        }

        /// <summary>
        /// Re-raises every property whose text comes from Loc, so bound labels pick up the new
        /// language without any device read.
        /// </summary>
        private void OnLanguageChanged(object sender, EventArgs e)
        {
            foreach (var bm in ButtonMappings) bm.RaiseLocalizedChanged();
            foreach (var p in LedPalettes) p.RaiseLocalizedChanged();
            OnPropertyChanged(nameof(ActionCategories));
            OnPropertyChanged(nameof(PopupFilteredActions));
            OnPropertyChanged(nameof(SyncButtonLabel));
            OnPropertyChanged(nameof(EffectColorHint));
        }

        public void Cleanup()
        {
            // Detaches from the app-wide language event and stops the device poll, either of
            // which would otherwise keep this instance reachable.
            Loc.Instance.LanguageChanged -= OnLanguageChanged;
            _perfPollTimer.Stop();
        }

        /// <summary>
        /// This is the profile the mouse is running, separate from SelectedProfile, the one being
        /// edited. A user change here asks the device to switch; values from the poll go through
        /// AdoptDeviceActiveProfile instead, which sends nothing.
        /// </summary>
        public ProfileItem ActiveProfile
        {
            get => _activeProfile;
            set
            {
                if (Equals(_activeProfile, value)) return;
                _activeProfile = value;
                OnPropertyChanged(nameof(ActiveProfile));
                OnPropertyChanged(nameof(PollingRateText));
                // Not awaited: the returned task runs on its own and ApplyActiveProfileAsync
                // swallows its own errors.
                if (!_loadingProfileUi && value != null)
                    ApplyActiveProfileAsync(value.Index);
            }
        }

        /// <summary>
        /// _switchingProfile stays set for the whole switch, so a poll tick landing in between
        /// cannot pull the combo back to the profile the device reported before the switch took
        /// effect.
        /// </summary>
        private async Task ApplyActiveProfileAsync(byte profile)
        {
            if (!_session.IsConnected) return;
            _switchingProfile = true;
            try
            {
                await _session.TrySwitchProfileAsync(profile, 5);
            }
            catch { }
            finally
            {
                _switchingProfile = false;
            }
        }

        /// <summary>
        /// An index with no matching ProfileItem, such as one outside 1 to 5, is ignored and leaves
        /// the current value shown.
        /// </summary>
        void AdoptDeviceActiveProfile(byte index)
        {
            if (_switchingProfile) return;                      // our own switch is mid-flight
            if (_activeProfile != null && _activeProfile.Index == index) return;
            var match = Profiles.FirstOrDefault(p => p.Index == index);
            if (match == null) return;
            _activeProfile = match;                             // backing field, NOT ApplyActiveProfileAsync
            OnPropertyChanged(nameof(ActiveProfile));
            OnPropertyChanged(nameof(PollingRateText));
        }
        /// <summary>
        /// Only the four single-bit rates are accepted; any other byte from the device keeps the
        /// previous rate on screen.
        /// </summary>
        void SetActiveReportRate(byte rate)
        {
            if (rate != 0x01 && rate != 0x02 && rate != 0x04 && rate != 0x08) return;
            if (rate == _activeReportRate) return;
            _activeReportRate = rate;
            OnPropertyChanged(nameof(PollingRateText));
        }

        /// <summary>
        /// The active report rate plus the active profile's own name.
        /// </summary>
        public string PollingRateText
        {
            get
            {
                string rate;
                // For example 0x04 with an active profile gives "250 Hz · " plus its title, while
                // an unknown rate byte returns only the dash, without the profile.
                switch (_activeReportRate)
                {
                    case 0x01: rate = "1000 Hz"; break;
                    case 0x02: rate = "500 Hz";  break;
                    case 0x04: rate = "250 Hz";  break;
                    case 0x08: rate = "125 Hz";  break;
                    default:   return "—";
                }

                var a = ActiveProfile;
                return (a == null) ? rate : rate + " · " + a.Title;
            }
        }

        void ShowStatus(string message)
        {
            StatusMessage = message;
            IsStatusVisible = true;
            _statusTimer.Stop(); _statusTimer.Start();          // restarts the 4s window
        }
        public string StatusMessage
        {
            get => _statusMessage;
            private set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }
        public bool IsStatusVisible
        {
            get => _isStatusVisible;
            private set { _isStatusVisible = value; OnPropertyChanged(nameof(IsStatusVisible)); }
        }

        public string DeviceName => _driver.Descriptor.ProductName;
        public string DeviceCategory => _driver.Descriptor.ProductCategory;
        public string SensorName => _driver.Descriptor.SensorName ?? "—";
        public bool IsDeviceConnected => _session != null && _session.IsConnected;

        public string HeaderTitle
        {
            get => _headerTitle;
            private set { _headerTitle = value; OnPropertyChanged(nameof(HeaderTitle)); }
        }
        public string FirmwareText
        {
            get => _firmwareText;
            private set { _firmwareText = value; OnPropertyChanged(nameof(FirmwareText)); }
        }
        public Brush EngineDotBrush
        {
            get => _engineDotBrush;
            private set { _engineDotBrush = value; OnPropertyChanged(nameof(EngineDotBrush)); }
        }
        public Brush EngineTextBrush
        {
            get => _engineTextBrush;
            private set { _engineTextBrush = value; OnPropertyChanged(nameof(EngineTextBrush)); }
        }

        /// <summary>
        /// True while the draft buffers or macros hold changes not yet written
        /// to the device; gates the save button.
        /// </summary>
        public bool IsDirty
        {
            get => _isDirty;
            // Clearing IsDirty also clears _hasNonMacroDirty, so after a successful save or load
            // both flags start from false; setting it to true leaves that flag as SetNonMacroDirty
            // computed it.
            private set
            {
                if (_isDirty == value) return;
                _isDirty = value;
                if (!value) _hasNonMacroDirty = false;
                OnPropertyChanged(nameof(IsDirty));
                OnPropertyChanged(nameof(SyncButtonLabel));
                _syncCmd?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// "SAVE TO MOUSE" until there is something to write, then "SAVED".
        /// </summary>
        public string SyncButtonLabel
        {
            get
            {
                // While disconnected the label always offers saving, whatever the dirty state.
                if (!_session.IsConnected) return Loc.T("Btn_SaveToMouse");
                return IsDirty ? Loc.T("Btn_SaveToMouse") : Loc.T("Btn_Saved");
            }
        }

        /// <summary>
        /// IsSyncing — the UI-facing lock that disables DPI / LED / button-map /
        /// polling / performance editing while a hardware push is in flight.
        /// </summary>
        public bool IsSyncing
        {
            get => _isSyncing;
            // Flipping IsSyncing re-evaluates polling, so the timer is stopped for the whole of a
            // sync or factory reset and restarted when it ends.
            private set
            {
                if (_isSyncing == value) return;
                _isSyncing = value;
                OnPropertyChanged(nameof(IsSyncing));
                _syncCmd?.RaiseCanExecuteChanged();
                UpdatePerformancePolling();
            }
        }

        /// <summary>True while the factory-reset sequence is in flight (drives the centered overlay spinner).</summary>
        public bool IsFactoryResetting
        {
            get => _isFactoryResetting;
            private set
            {
                if (_isFactoryResetting == value) return;
                _isFactoryResetting = value;
                OnPropertyChanged(nameof(IsFactoryResetting));
            }
        }

        /// <summary>Optional extra line under the sync spinner — progress during a factory reset or capture.</summary>
        public string SyncStatusMessage
        {
            get => _syncStatusMessage;
            private set
            {
                if (_syncStatusMessage == value) return;
                _syncStatusMessage = value;
                OnPropertyChanged(nameof(SyncStatusMessage));
            }
        }

        /// <summary>
        /// Raises all four tab flags on each change, so exactly the radio for the new tab shows as
        /// checked.
        /// </summary>
        public MainTab SelectedTab
        {
            get => _selectedTab;
            set
            {
                if (_selectedTab == value) return;
                _selectedTab = value;
                OnPropertyChanged(nameof(SelectedTab));
                OnPropertyChanged(nameof(IsControlsTab));
                OnPropertyChanged(nameof(IsPerformanceTab));
                OnPropertyChanged(nameof(IsLightingTab));
                OnPropertyChanged(nameof(IsMacrosTab));
                OnTabChanged();
            }
        }
        /// <summary>
        /// Each tab flag acts only on true: unchecking a radio sets false, which is ignored, and
        /// the newly checked one sets the tab.
        /// </summary>
        public bool IsControlsTab { get => SelectedTab == MainTab.Controls; set { if (value) SelectedTab = MainTab.Controls; } }
        public bool IsPerformanceTab { get => SelectedTab == MainTab.Performance; set { if (value) SelectedTab = MainTab.Performance; } }
        public bool IsLightingTab { get => SelectedTab == MainTab.Lighting; set { if (value) SelectedTab = MainTab.Lighting; } }
        public bool IsMacrosTab { get => SelectedTab == MainTab.Macros; set { if (value) SelectedTab = MainTab.Macros; } }

        /// <summary>
        /// Entering the Macros tab starts the full macro read only the first time and only while
        /// connected; later visits reuse the slots already read.
        /// </summary>
        private void OnTabChanged()
        {
            UpdatePerformancePolling();
            if (_selectedTab == MainTab.Macros && !_macrosLoaded && _session.IsConnected)
                LoadAllMacrosAsync();
        }

        public MacroSlot SelectedMacroSlot
        {
            get => _selectedMacroSlot;
            set
            {
                if (ReferenceEquals(_selectedMacroSlot, value)) return;

                // The old definition's handlers come off before the field changes, because both
                // the unsubscribe and the resubscribe act on whatever _selectedMacroSlot holds at
                // that moment. The filter refresh lets an empty new selection appear in the list
                // and drops the previous one if it is empty.
                UnsubscribeFromMacroActions();
                _selectedMacroSlot = value;
                OnPropertyChanged(nameof(SelectedMacroSlot));
                OnPropertyChanged(nameof(HasSelectedMacro));
                OnPropertyChanged(nameof(SelectedMacroDefinition));
                SelectedMacroAction = null;
                ResubscribeToMacroActions();
                RefreshMacroFilter();

                // Lazy-load the clicked slot only.
                if (value != null && !value.IsLoaded && _session.IsConnected)
                    LoadSingleMacroAsync(value);
            }
        }

        public bool HasSelectedMacro => _selectedMacroSlot != null;

        public MacroDefinition SelectedMacroDefinition => _selectedMacroSlot?.Definition;

        /// <summary>True when macro slots have unsaved changes.</summary>
        public bool HasDirtyMacros
        {
            get
            {
                // Scans every slot on each read; callers raise HasDirtyMacros explicitly after
                // changes, because the slots' own flags are not observed here.
                foreach (var m in MacroSlots)
                    if (m.IsDirty) return true;
                return false;
            }
        }

        public bool IsMacroSaving
        {
            get => _isMacroSaving;
            private set
            {
                if (_isMacroSaving == value) return;
                _isMacroSaving = value;
                OnPropertyChanged(nameof(IsMacroSaving));
                _saveMacrosCmd?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Created on first access; disabled while a macro save or a profile sync is running.
        /// </summary>
        public ICommand SaveMacrosCommand => _saveMacrosCmd ?? (_saveMacrosCmd =
            new AsyncRelayCommand(SaveMacrosAsync,
                () => _session.IsConnected && HasDirtyMacros && !_isMacroSaving && !IsSyncing));

        public bool IsMacrosLoading
        {
            get => _isMacrosLoading;
            private set
            {
                if (_isMacrosLoading == value) return;
                _isMacrosLoading = value;
                OnPropertyChanged(nameof(IsMacrosLoading));
            }
        }

        /// <summary>True while a macro recording is in progress.</summary>
        public bool IsMacroRecording
        {
            get => _isMacroRecording;
            set
            {
                if (_isMacroRecording == value) return;
                _isMacroRecording = value;
                OnPropertyChanged(nameof(IsMacroRecording));
                OnPropertyChanged(nameof(MacroRecordButtonText));
            }
        }

        public string MacroRecordButtonText => IsMacroRecording ? "■ STOP" : "● RECORD";

        // Delay mode: 0=Fixed, 1=Min, 2=Recorded
        private int _macroRecordDelayMode = 2;

        public int MacroRecordDelayMode
        {
            get => _macroRecordDelayMode;
            set
            {
                if (_macroRecordDelayMode == value) return;
                _macroRecordDelayMode = value;
                OnPropertyChanged(nameof(MacroRecordDelayMode));
                OnPropertyChanged(nameof(IsDelayModeFixed));
                OnPropertyChanged(nameof(IsDelayModeMin));
                OnPropertyChanged(nameof(IsDelayModeRecorded));
            }
        }

        public bool IsDelayModeFixed { get => _macroRecordDelayMode == 0; set { if (value) MacroRecordDelayMode = 0; } }
        public bool IsDelayModeMin { get => _macroRecordDelayMode == 1; set { if (value) MacroRecordDelayMode = 1; } }
        public bool IsDelayModeRecorded { get => _macroRecordDelayMode == 2; set { if (value) MacroRecordDelayMode = 2; } }

        // Fixed delay value in ms (used when mode = Fixed)
        private int _macroRecordFixedDelay = 10;

        public int MacroRecordFixedDelay
        {
            get => _macroRecordFixedDelay;
            set
            {
                // Values outside 0 to 9999 ms are clamped before the comparison, so typing 12000
                // stores 9999.
                int clamped = Math.Max(0, Math.Min(9999, value));
                if (_macroRecordFixedDelay == clamped) return;
                _macroRecordFixedDelay = clamped;
                OnPropertyChanged(nameof(MacroRecordFixedDelay));
            }
        }

        /// <summary>Live count of actions captured in the in-progress recording; surfaced in the UI.</summary>
        public int MacroRecordActionCount
        {
            get => _macroRecordActionCount;
            private set
            {
                if (_macroRecordActionCount == value) return;
                _macroRecordActionCount = value;
                OnPropertyChanged(nameof(MacroRecordActionCount));
            }
        }

        /// <summary>
        /// Editing always works on the selected profile's drafts; a change of selection reloads all
        /// three blocks for the new profile.
        /// </summary>
        public ProfileItem SelectedProfile
        {
            get => _selectedProfile;
            set
            {
                if (Equals(_selectedProfile, value)) return;

                // Editing happens on the selected profile's working buffers, so
                // switching with unsaved edits asks whether to save them first.
                if (_selectedProfile != null && IsDirty && value != null)
                {
                    // Yes defers the switch to SaveThenSwitchProfileAsync. No falls through to the
                    // plain switch, and LoadProfileAsync then replaces the drafts, discarding the
                    // edits. Cancel raises the property without changing the field, so the combo
                    // reads the old selection again.
                    MessageBoxResult r = AppDialog.Show(Loc.T("Msg_UnsavedBodySwitch"), Loc.T("Msg_UnsavedTitle"),
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

                    if (r == MessageBoxResult.Yes)
                    {
                        _pendingProfileSwitch = value;
                        SaveThenSwitchProfileAsync();
                        return;
                    }
                    if (r == MessageBoxResult.Cancel)
                    {
                        // Revert the combo back to the current profile.
                        OnPropertyChanged(nameof(SelectedProfile));
                        return;
                    }
                }

                // LoadProfileAsync is not awaited, so the field already names the new profile
                // while its blocks are still being read.
                _selectedProfile = value;
                OnPropertyChanged(nameof(SelectedProfile));

                if (value != null)
                    LoadProfileAsync(value.Index);
            }
        }
        public int DpiColumns { get => _dpiColumns; private set { if (_dpiColumns == value) return; _dpiColumns = value; OnPropertyChanged(nameof(DpiColumns)); } }
        public byte PendingReportRate
        {
            get => _pendingReportRate;
            set
            {
                if (_pendingReportRate == value) return;
                _pendingReportRate = value;
                OnPropertyChanged(nameof(PendingReportRate));

                // During a load only the field changes; afterwards the rate goes into draft byte
                // 0x40 and the dirty state is recomputed.
                if (!_loadingProfileUi && _draftProfile != null)
                {
                    UpdateDraftReportRate();
                    SetNonMacroDirty();
                }
            }
        }
        /// <summary>
        /// Any value outside the four masks is written as 0x01, the 1000 Hz rate.
        /// </summary>
        private void UpdateDraftReportRate()
        {
            if (_draftProfile == null || _draftProfile.Length != 128) return;

            // a bitmask, and 0x08 = 125 Hz
            byte rate;
            switch (_pendingReportRate)
            {
                case 0x01: rate = 0x01; break; // 1000 Hz
                case 0x02: rate = 0x02; break; // 500 Hz
                case 0x04: rate = 0x04; break; // 250 Hz
                case 0x08: rate = 0x08; break; // 125 Hz
                default: rate = 0x01; break;
            }
            _draftProfile[64] = rate;
        }

        public int SensitivityX
        {
            get => _sensitivityX;
            set
            {
                // Kept within 1 to 100 percent; with the axes synced, setting X to 150 stores 100
                // on both axes and raises all four properties.
                value = Math.Max(1, Math.Min(100, value));
                if (_sensitivityX == value) return;
                _sensitivityX = value;
                OnPropertyChanged(nameof(SensitivityX));
                OnPropertyChanged(nameof(SensitivityXText));

                // When synced, setting X also updates Y
                if (_isSensitivitySynced && _sensitivityY != value)
                {
                    _sensitivityY = value;
                    OnPropertyChanged(nameof(SensitivityY));
                    OnPropertyChanged(nameof(SensitivityYText));
                }

                if (!_loadingProfileUi && _draftProfile != null)
                {
                    UpdateDraftSensitivity();
                    SetNonMacroDirty();
                }
            }
        }
        public string SensitivityXText => $"{_sensitivityX}%";

        public int SensitivityY
        {
            get => _sensitivityY;
            set
            {
                value = Math.Max(1, Math.Min(100, value));
                if (_sensitivityY == value) return;
                _sensitivityY = value;
                OnPropertyChanged(nameof(SensitivityY));
                OnPropertyChanged(nameof(SensitivityYText));

                // When synced, setting Y also updates X
                if (_isSensitivitySynced && _sensitivityX != value)
                {
                    _sensitivityX = value;
                    OnPropertyChanged(nameof(SensitivityX));
                    OnPropertyChanged(nameof(SensitivityXText));
                }

                if (!_loadingProfileUi && _draftProfile != null)
                {
                    UpdateDraftSensitivity();
                    SetNonMacroDirty();
                }
            }
        }
        public string SensitivityYText => $"{_sensitivityY}%";

        public bool IsSensitivitySynced
        {
            get => _isSensitivitySynced;
            set
            {
                if (_isSensitivitySynced == value) return;
                _isSensitivitySynced = value;
                OnPropertyChanged(nameof(IsSensitivitySynced));

                // When syncing, make Y match X
                if (value && _sensitivityY != _sensitivityX)
                {
                    _sensitivityY = _sensitivityX;
                    OnPropertyChanged(nameof(SensitivityY));
                    OnPropertyChanged(nameof(SensitivityYText));

                    if (!_loadingProfileUi && _draftProfile != null)
                    {
                        UpdateDraftSensitivity();
                        SetNonMacroDirty();
                    }
                }
            }
        }

        /// <summary>
        /// X goes to byte 0x4A and Y to byte 0x4B; both are written each time, so a synced change
        /// lands on both bytes in one call.
        /// </summary>
        private void UpdateDraftSensitivity()
        {
            if (_draftProfile == null || _draftProfile.Length != 128) return;
            _draftProfile[74] = (byte)_sensitivityX;
            _draftProfile[75] = (byte)_sensitivityY;
        }

        public bool AngleSnappingEnabled
        {
            get => _angleSnappingEnabled;
            set
            {
                if (_angleSnappingEnabled == value) return;
                _angleSnappingEnabled = value;
                OnPropertyChanged(nameof(AngleSnappingEnabled));

                if (!_loadingProfileUi && _draftProfile != null)
                {
                    UpdateDraftAngleSnapping();
                    SetNonMacroDirty();
                }
            }
        }
        /// <summary>
        /// Only bit 1 of the flags byte changes; other bits read from the device are kept. For
        /// example 0x05 becomes 0x07 when enabled and 0x05 again when disabled.
        /// </summary>
        private void UpdateDraftAngleSnapping()
        {
            if (_draftProfile == null || _draftProfile.Length != 128) return;
            byte flags = _draftProfile[65]; // Flags0 at 0x41
            if (_angleSnappingEnabled)
                flags |= 0x02; // bit 1: Angle Snapping
            else
                flags = (byte)(flags & ~0x02);
            _draftProfile[65] = flags;
        }
        public int DebounceMs
        {
            get => _debounceMs;
            set
            {
                // Click response time is clamped to 4 to 16 ms before it reaches byte 0x42, so a
                // slider value of 2 is stored as 4.
                value = Math.Max(4, Math.Min(16, value));
                if (_debounceMs == value) return;
                _debounceMs = value;
                OnPropertyChanged(nameof(DebounceMs));
                OnPropertyChanged(nameof(DebounceMsText));

                if (!_loadingProfileUi && _draftProfile != null)
                {
                    UpdateDraftDebounce();
                    SetNonMacroDirty();
                }
            }
        }
        public string DebounceMsText => $"{_debounceMs}ms";

        private void UpdateDraftDebounce()
        {
            if (_draftProfile == null || _draftProfile.Length != 128) return;
            _draftProfile[66] = (byte)_debounceMs;
        }

        public int LedEffectIndex
        {
            get => _ledEffectIndex;
            set
            {
                if (_ledEffectIndex == value) return;
                _ledEffectIndex = value;
                OnPropertyChanged(nameof(LedEffectIndex));
                OnPropertyChanged(nameof(EffectColorHint));
                OnPropertyChanged(nameof(HasIntensity));
                OnPropertyChanged(nameof(HasSpeed));
                // Worked example: speed 11 on Wave-right (11 steps), then a switch to Breathing
                // (10 steps), pulls the speed back to 10 / 2 + 1 = 6.
                OnPropertyChanged(nameof(SpeedSteps));
                // Speed is an index within the effect's own range; a value
                // beyond the new range is pulled back to its middle.
                if (HasSpeed && _ledSpeed > SpeedSteps)
                    _ledSpeed = SpeedSteps / 2 + 1;
                // Brightness and speed are raised even when unchanged, because their meaning and
                // the slider's range depend on the effect that was just chosen.
                OnPropertyChanged(nameof(LedBrightness));
                OnPropertyChanged(nameof(BrightnessPercent));
                OnPropertyChanged(nameof(LedSpeed));

                if (!_loadingProfileUi && _draftProfile != null)
                {
                    UpdateDraftLedEffect();
                    SetNonMacroDirty();
                }
            }
        }

        /// <summary>
        /// One line under the Effect picker telling where the effect takes its
        /// colour from.
        /// </summary>
        public string EffectColorHint
        {
            get
            {
                // Effects not listed return an empty string, which leaves the hint line blank.
                switch (_ledEffectIndex)
                {
                    case 6:                                  // RGB Loop
                        return Loc.T("Light_ColorFromStage");
                    case 4: case 5: case 7: case 8:          // Neon LED, Fixed, Wave-left, Wave-right
                        return Loc.T("Light_ColorFixed");
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Tells the view whether to render the Intensity slider. Encapsulating
        /// the per-effect predicate here keeps the XAML trigger from hardcoding
        /// profile-property names.
        /// </summary>
        public bool HasIntensity => EffectHasIntensity(_ledEffectIndex);

        /// <summary>
        /// Tells the view whether to render the Speed slider: only effects listed
        /// in SpeedTable.
        /// </summary>
        public bool HasSpeed => EffectHasSpeed(_ledEffectIndex);

        public int LedBrightness
        {
            get => _ledBrightness;
            set
            {
                // The stored intensity is a raw byte, so the slider works in 0 to 255 and
                // BrightnessPercent converts for display.
                value = Math.Max(0, Math.Min(255, value));
                if (_ledBrightness == value) return;
                _ledBrightness = value;
                OnPropertyChanged(nameof(LedBrightness));
                OnPropertyChanged(nameof(BrightnessPercent));
                if (!_loadingProfileUi && _draftProfile != null)
                {
                    UpdateDraftLedEffect();
                    SetNonMacroDirty();
                }
            }
        }

        /// <summary>
        /// For example 128 gives round(50.2) = 50, and 255 gives 100.
        /// </summary>
        public int BrightnessPercent => (int)Math.Round(_ledBrightness * 100.0 / 255.0);

        public int LedSpeed
        {
            get => _ledSpeed;
            set
            {
                // User value is 1..SpeedSteps — derived from the fast/slow range
                // for the current effect
                int max = SpeedSteps;
                // The range follows the current effect: 1 to 10 for Breathing, 1 to 11 for the
                // wave effects, and 1 to 10 for effects with no table entry.
                value = Math.Max(1, Math.Min(max, value));
                if (_ledSpeed == value) return;
                _ledSpeed = value;
                OnPropertyChanged(nameof(LedSpeed));
                if (!_loadingProfileUi && _draftProfile != null)
                {
                    UpdateDraftLedEffect();
                    SetNonMacroDirty();
                }
            }
        }

        /// <summary>Number of discrete speed steps for the current effect (slider Maximum).</summary>
        public int SpeedSteps =>
            SpeedTable.TryGetValue(_ledEffectIndex, out var range) ? Math.Abs(range.Fast - range.Slow) + 1 : 10;

        /// <summary>
        /// Maps a user-selected speed (1..N) to the raw device byte for the current effect.
        /// </summary>
        private byte UserSpeedToRaw(int userSpeed)
        {
            // Effects without a table entry map to 0. Speed 1 gives Slow and the top speed gives
            // Fast: for Breathing (Fast 1, Slow 10, 9 steps), speed 1 gives 10, speed 4 gives 10 +
            // (3 × -9) / 9 = 7, and speed 10 gives 1.
            if (!SpeedTable.TryGetValue(_ledEffectIndex, out var range))
                return 0;

            int steps = Math.Abs(range.Fast - range.Slow);
            if (steps == 0) return (byte)range.Fast; // no range, single value

            // The integer division truncates toward zero, and the result is clamped to one byte.
            int raw = range.Slow + (((userSpeed - 1) * (range.Fast - range.Slow)) / steps);
            return (byte)Math.Max(0, Math.Min(255, raw));
        }

        /// <summary>
        /// Maps a raw device byte back to the user-facing speed (1..N) for the current effect.
        /// </summary>
        private int RawToUserSpeed(byte raw)
        {
            // Inverse of UserSpeedToRaw, clamped to 1 through steps + 1. For Breathing, raw 7
            // gives 1 + (-3 × 9) / -9 = 4, and raw 0 gives 1 + (-10 × 9) / -9 = 11, which is
            // clamped to 10. Unknown effects return 5.
            if (!SpeedTable.TryGetValue(_ledEffectIndex, out var range))
                return 5; // default middle

            int steps = Math.Abs(range.Fast - range.Slow);
            if (steps == 0) return 1;

            int user = 1 + ((raw - range.Slow) * steps) / (range.Fast - range.Slow);
            return Math.Max(1, Math.Min(steps + 1, user));
        }

        public bool LivePreviewEnabled
        {
            get => _livePreviewEnabled;
            set
            {
                if (_livePreviewEnabled == value) return;
                _livePreviewEnabled = value;
                OnPropertyChanged(nameof(LivePreviewEnabled));
            }
        }

        /// <summary>
        /// "Sync all to one colour" — not a device mode but a UI affordance:
        /// while on, one colour picker drives all eight slots. Entering it
        /// stashes the original palette and floods all slots with the active
        /// colour; leaving it restores the stash.
        /// </summary>
        public bool LedSyncAll
        {
            get => _ledSyncAll;
            set
            {
                if (_ledSyncAll == value) return;
                _ledSyncAll = value;
                OnPropertyChanged(nameof(LedSyncAll));

                // During a load only the flag changes; ApplyLedFromDraft sets the field itself
                // from whether all colours already match, without flooding or stashing anything.
                if (_loadingProfileUi || _draftProfile0 == null) return;

                if (value) EnterSingleColorMode();
                else LeaveSingleColorMode();

                SetNonMacroDirty();
            }
        }

        /// <summary>
        /// The handler is detached while the fixed item is seeded, so the three HSV assignments do
        /// not each rewrite the draft. The draft is then written once, with the same colour in all
        /// eight slots, including the two slots that are not configurable.
        /// </summary>
        private void EnterSingleColorMode()
        {
            _paletteBeforeSingle = LedColors.Select(c => c.SelectedColor).ToArray();

            // Adopt the colour of the last-edited slot — least surprising
            int src = _lastEditedLedIndex;
            if (src < 0 || src >= LedColors.Count) src = 0;

            if (LedColors.Count > 0)
            {
                var s = LedColors[src];
                // Falls back to slot 0 when the remembered index is out of range, for example
                // after the list was rebuilt with fewer items.
                _fixedColorItem.PropertyChanged -= FixedColorItemChanged; // silent seed
                _fixedColorItem.Hue = s.Hue;
                _fixedColorItem.Sat = s.Sat;
                _fixedColorItem.Val = s.Val;
                _fixedColorItem.PropertyChanged += FixedColorItemChanged;
            }
            WriteSingleColorToDraft(_fixedColorItem.SelectedColor);
        }

        /// <summary>
        /// The stashed colours are put back into the items without events, then
        /// UpdateDraftLedColors copies all eight items into block 0, replacing the flooded colour.
        /// </summary>
        private void LeaveSingleColorMode()
        {
            _fixedColorItem.IsColorPickerOpen = false; // release popup anchor

            if (_paletteBeforeSingle != null)
            {
                for (int i = 0; i < LedColors.Count && i < _paletteBeforeSingle.Length; i++)
                    SetItemColor(LedColors[i], _paletteBeforeSingle[i]);
                _paletteBeforeSingle = null;
            }
            UpdateDraftLedColors();
        }

        /// <summary>
        /// If the conversion throws, the item keeps its old colour; the handler is reattached
        /// either way.
        /// </summary>
        private void SetItemColor(LedColorItem item, Color c)
        {
            item.PropertyChanged -= LedColorItemChanged; // silent: this is a restore
            try
            {
                DpiStageItem.RgbToHsv(c, out var h, out var s, out var v);
                item.Hue = h; item.Sat = s; item.Val = v;
            }
            catch { }
            item.PropertyChanged += LedColorItemChanged;
        }

        private void WriteSingleColorToDraft(Color c)
        {
            if (_draftProfile0 == null || _draftProfile0.Length != 128) return;
            for (int i = 0; i < RGB_LOOP_COLORS_COUNT; i++)
            {
                int off = RGB_LOOP_START + i * RGB_BYTES_PER_COLOR;
                _draftProfile0[off] = c.R;
                _draftProfile0[off + 1] = c.G;
                _draftProfile0[off + 2] = c.B;
            }
        }

        /// <summary>
        /// Called from SetNonMacroDirty, so the palette highlight follows every draft change,
        /// including manual edits that happen to reproduce a palette.
        /// </summary>
        void RefreshActivePalette()
        {
            foreach (var p in LedPalettes) p.IsActive = MatchesPalette(p);
        }

        /// <summary>
        /// With six configurable slots and a six-colour palette, slots 0, 1, 2, 4, 5 and 6 are
        /// compared with colours 0 to 5 and k ends at 6. A palette with more colours than
        /// configurable slots never matches, because k stops short of its length.
        /// </summary>
        bool MatchesPalette(LedPalette palette)
        {
            if (_draftProfile0 == null || _draftProfile0.Length != 128) return false;
            int k = 0;
            for (int i = 0; i < LedColors.Count && k < palette.Colors.Length; i++)
            {
                // Entries the slot mask excludes take no palette colour, so
                // they must not advance the palette index.
                if (!LedColors[i].IsConfigurable) continue;

                Color c = palette.Colors[k++];
                int off = RGB_LOOP_START + i * RGB_BYTES_PER_COLOR;
                if (_draftProfile0[off] != c.R || _draftProfile0[off + 1] != c.G || _draftProfile0[off + 2] != c.B)
                    return false;
            }
            return k == palette.Colors.Length;
        }
        public ICommand ApplyLedPaletteCommand { get; }
        /// <summary>
        /// Items are updated without events and the bytes are written here directly, so
        /// LedColorItemChanged does not run once per slot; the two fixed slots keep their bytes.
        /// </summary>
        private void ApplyLedPalette(object parameter)
        {
            if (!(parameter is LedPalette p) || _draftProfile0 == null) return;

            int k = 0;
            for (int i = 0; i < LedColors.Count && k < p.Colors.Length; i++)
            {
                // See MatchesPalette: a disabled entry takes no colour, and
                // consuming one here would reassign every colour after it to
                // the wrong slot.
                if (!LedColors[i].IsConfigurable) continue;

                Color c = p.Colors[k++];
                SetItemColor(LedColors[i], c);
                int off = RGB_LOOP_START + i * RGB_BYTES_PER_COLOR;
                _draftProfile0[off] = c.R;
                _draftProfile0[off + 1] = c.G;
                _draftProfile0[off + 2] = c.B;
            }

            _lastEditedLedIndex = 0; // next single-color sync adopts palette[0]
            SetNonMacroDirty();
        }
        public ICommand ResetLedColorsCommand { get; }
        /// <summary>
        /// Copies the 24 colour bytes of block 0 from the clean copy and rebuilds the items from
        /// them. The single-colour stash is dropped, but LedSyncAll itself is left as it was.
        /// </summary>
        private void ResetLedColors()
        {
            if (_draftProfile0 == null || _draftProfile0.Length != 128) return;
            if (_cleanProfile0 == null || _cleanProfile0.Length != 128) return;

            Array.Copy(_cleanProfile0, RGB_LOOP_START, _draftProfile0, RGB_LOOP_START, RGB_LOOP_COLORS_COUNT * RGB_BYTES_PER_COLOR);
            for (int i = 0; i < RGB_LOOP_COLORS_COUNT && i < LedColors.Count; i++)
            {
                int off = RGB_LOOP_START + i * RGB_BYTES_PER_COLOR;
                SetItemColor(LedColors[i], Color.FromRgb(_cleanProfile0[off], _cleanProfile0[off + 1], _cleanProfile0[off + 2]));
            }
            _paletteBeforeSingle = null;
            _lastEditedLedIndex = 0;
            SetNonMacroDirty();
        }

        /// <summary>
        /// Compares only bytes 24 to 47 of block 0, so effect or profile edits do not enable the
        /// reset command.
        /// </summary>
        bool LedColorsDifferFromSaved()
        {
            if (_draftProfile0 == null || _draftProfile0.Length != 128) return false;
            if (_cleanProfile0 == null || _cleanProfile0.Length != 128) return false;

            for (int off = RGB_LOOP_START; off < RGB_LOOP_START + RGB_LOOP_COLORS_COUNT * RGB_BYTES_PER_COLOR; off++)
                if (_draftProfile0[off] != _cleanProfile0[off]) return true;

            return false;
        }

        /// <summary>
        /// A list of fewer than two items is not treated as uniform, so an empty LED list never
        /// turns sync-all mode on.
        /// </summary>
        bool AllLedColorsEqual()
        {
            if (LedColors.Count < 2) return false;
            Color first = LedColors[0].SelectedColor;
            for (int i = 1; i < LedColors.Count; i++)
                if (LedColors[i].SelectedColor != first) return false;
            return true;
        }

        /// <summary>
        /// Keeps at most one picker popup open; passing -1 closes every picker, since no index
        /// equals it.
        /// </summary>
        public void CloseOtherLedColorPickers(int exceptIndex)
        {
            for (int i = 0; i < LedColors.Count; i++)
            {
                if (i != exceptIndex && LedColors[i].IsColorPickerOpen)
                    LedColors[i].IsColorPickerOpen = false;
            }
        }

        public LedColorItem FixedColorItem => _fixedColorItem;

        /// <summary>
        /// Only colour properties write the draft; the picker-open flag and any other property
        /// names are ignored.
        /// </summary>
        void FixedColorItemChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_loadingProfileUi) return;
            if (!_ledSyncAll) return;               // hidden & unused outside single mode
            if (_draftProfile0 == null || _draftProfile0.Length != 128) return;

            if (e.PropertyName == nameof(LedColorItem.Hue) ||
                e.PropertyName == nameof(LedColorItem.Sat) ||
                e.PropertyName == nameof(LedColorItem.Val) ||
                e.PropertyName == nameof(LedColorItem.Hex) ||
                e.PropertyName == nameof(LedColorItem.SelectedColor))
            {
                WriteSingleColorToDraft(_fixedColorItem.SelectedColor);
                SetNonMacroDirty();
            }
        }

        /// <summary>
        /// Writes all three effect bytes from the UI values in a layout that depends on the effect.
        /// Twinkle and RGB ignore LedSpeed, Breathing writes intensity 0, Neon writes 0xFF, and
        /// every other effect writes both values; effects with no SpeedTable entry get speed 0 from
        /// UserSpeedToRaw.
        /// </summary>
        private void UpdateDraftLedEffect()
        {
            if (_draftProfile == null || _draftProfile.Length != 128) return;

            _draftProfile[EFFECT_TYPE_OFFSET] = (byte)_ledEffectIndex;

            // Map user-facing brightness/speed to raw device bytes
            if (IsTwinkleEffect(_ledEffectIndex))
            {
                // Twinkle LED: brightness @ db0[0x48], speed @ db0[0x49]
                _draftProfile[EFFECT_INTENSITY_OFFSET] = (byte)_ledBrightness;
                // This 0 is turned into 0x02 by the check at the end of the method, so Twinkle
                // always stores speed 2.
                _draftProfile[EFFECT_SPEED_OFFSET] = 0x00;
            }
            else if (IsBreathingEffect(_ledEffectIndex))
            {
                // Breathing LED: intensity @ db0[0x48], speed @ db0[0x49]
                _draftProfile[EFFECT_INTENSITY_OFFSET] = 0x00;
                _draftProfile[EFFECT_SPEED_OFFSET] = UserSpeedToRaw(_ledSpeed);
            }
            else if (IsNeonEffect(_ledEffectIndex))
            {
                // Neon LED: intensity @ db0[0x48] = 255, speed @ db0[0x49]
                _draftProfile[EFFECT_INTENSITY_OFFSET] = 0xFF;
                _draftProfile[EFFECT_SPEED_OFFSET] = UserSpeedToRaw(_ledSpeed);
            }
            else if (IsSpeedE2Effect(_ledEffectIndex))
            {
                // E2-code effects: speed @ db0[0x48], 0x04 @ db0[0x49]
                _draftProfile[EFFECT_INTENSITY_OFFSET] = UserSpeedToRaw(_ledSpeed);
                _draftProfile[EFFECT_SPEED_OFFSET] = 0x04;
            }
            else if (_ledEffectIndex == 1)
            {
                // RGB: brightness @ db0[0x48], speed @ db0[0x49]=0x02 fixed
                _draftProfile[EFFECT_INTENSITY_OFFSET] = (byte)_ledBrightness;
                _draftProfile[EFFECT_SPEED_OFFSET] = 0x02;
            }
            else
            {
                // For example Wave-right (8) at speed 6 writes raw 20 + (5 × -10) / 10 = 15, while
                // Off (0) and RGB Loop (6) get speed byte 0.
                _draftProfile[EFFECT_INTENSITY_OFFSET] = (byte)_ledBrightness;
                _draftProfile[EFFECT_SPEED_OFFSET] = UserSpeedToRaw(_ledSpeed);
            }

            // Speed = 0 on these animated effects is replaced by 2.
            byte effType = _draftProfile[EFFECT_TYPE_OFFSET];
            // Checks the stored type, after all branches have run, so only RGB and Twinkle are
            // affected.
            if (effType == 1 || effType == 2)  // RGB, Twinkle
            {
                if (_draftProfile[EFFECT_SPEED_OFFSET] == 0x00)
                    _draftProfile[EFFECT_SPEED_OFFSET] = 0x02;
            }
        }

        /// <summary>
        /// Writes all eight items, not only the one that changed, so the colour bytes of block 0
        /// always mirror the items after any colour edit.
        /// </summary>
        private void UpdateDraftLedColors()
        {
            if (_draftProfile0 == null || _draftProfile0.Length != 128) return;
            for (int i = 0; i < RGB_LOOP_COLORS_COUNT && i < LedColors.Count; i++)
            {
                int off = RGB_LOOP_START + i * RGB_BYTES_PER_COLOR;
                Color c = LedColors[i].SelectedColor;
                _draftProfile0[off] = c.R;
                _draftProfile0[off + 1] = c.G;
                _draftProfile0[off + 2] = c.B;
            }
        }

        public ICommand SyncToDeviceCommand => _syncCmd;
        public ICommand RenameProfileCommand { get; }

        /// <summary>
        /// For example a profile named "Work" with index 2 shows as "Work (M2)"; no selection shows
        /// "NO DEVICE".
        /// </summary>
        private string FormatHeaderTitle(ProfileItem p) =>
            p == null ? "NO DEVICE" : $"{p.Name} (M{p.Index})";

        /// <summary>
        /// Every name change is stored at once under the device key and profile index; the header
        /// and rate text update only when the renamed profile is the one they show.
        /// </summary>
        private void OnProfileItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ProfileItem.Name)) return;
            var p = sender as ProfileItem;
            if (p == null) return;

            ProfileNameStore.Save(_driver.Descriptor.Key, p.Index, p.Name);

            if (SelectedProfile != null && SelectedProfile.Index == p.Index)
                HeaderTitle = FormatHeaderTitle(p);

            if (_activeProfile != null && _activeProfile.Index == p.Index)
                OnPropertyChanged(nameof(PollingRateText));
        }

        private void BeginRenameSelectedProfile() => SelectedProfile?.BeginEdit();

        /// <summary>
        /// Key-matrix slot whose profile-switch assignment is copied to the other
        /// profiles on the next sync; -1 once accepted or dismissed.
        /// </summary>
        private int _replicateSwitchSlot = -1;

        // ─── Button editor popup ───

        public ButtonMapping EditingButton
        {
            // Each open or close of the popup cancels key recording and clears the captured name,
            // so a capture started for one button never carries over to the next.
            get => _editingButton;
            private set
            {
                _editingButton = value;
                _isRecording = false;
                _recordedKeyDisplay = null;
                OnPropertyChanged(nameof(EditingButton));
                OnPropertyChanged(nameof(IsButtonPopupOpen));
                OnPropertyChanged(nameof(PopupTitle));
                OnPropertyChanged(nameof(IsRecording));
                OnPropertyChanged(nameof(RecordedKeyDisplay));
                OnPropertyChanged(nameof(IsKeyboardCategory));
            }
        }

        public bool IsButtonPopupOpen => _editingButton != null;

        public string PopupTitle =>
            _editingButton == null ? "" : "ASSIGN — " + _editingButton.ButtonName.ToUpperInvariant();

        /// <summary>
        /// Switching tabs also cancels a pending key capture. Opening the Macro tab starts the full
        /// macro read if it has not happened yet, so the macro list can fill in while the popup is
        /// open.
        /// </summary>
        public string PopupCategory
        {
            get => _popupCategory;
            set
            {
                if (_popupCategory == value) return;
                _popupCategory = value;
                _isRecording = false;
                _recordedKeyDisplay = null;
                OnPropertyChanged(nameof(PopupCategory));
                OnPropertyChanged(nameof(PopupFilteredActions));
                OnPropertyChanged(nameof(IsKeyboardCategory));
                OnPropertyChanged(nameof(IsMacroCategory));
                OnPropertyChanged(nameof(PopupMacroSlots));
                OnPropertyChanged(nameof(HasPopupMacros));
                OnPropertyChanged(nameof(IsRecording));
                OnPropertyChanged(nameof(RecordedKeyDisplay));

                if (value == "Macro" && !_macrosLoaded && _session.IsConnected)
                    LoadAllMacrosAsync();
            }
        }

        public bool IsKeyboardCategory => _popupCategory == "Keyboard";
        public bool IsMacroCategory => _popupCategory == "Macro";

        /// <summary>
        /// Keyboard has no list, because its actions come from key capture through
        /// ApplyRecordedKey; a new list is built on every read.
        /// </summary>
        public List<ButtonAction> PopupFilteredActions
        {
            get
            {
                if (string.IsNullOrEmpty(_popupCategory) || _popupCategory == "Keyboard")
                    return new List<ButtonAction>();
                return ButtonActionCatalog.All.Where(a => a.Category == _popupCategory).ToList();
            }
        }

        public bool IsRecording
        {
            get => _isRecording;
            set
            {
                if (_isRecording == value) return;
                _isRecording = value;
                _recordedKeyDisplay = null;
                OnPropertyChanged(nameof(IsRecording));
                OnPropertyChanged(nameof(RecordedKeyDisplay));
            }
        }

        public string RecordedKeyDisplay
        {
            get => _recordedKeyDisplay;
            set { _recordedKeyDisplay = value; OnPropertyChanged(nameof(RecordedKeyDisplay)); }
        }

        public void ApplyRecordedKey(byte[] hidBytes, string displayName)
        {
            // The bytes array must hold at least four entries; the catalog action found for them
            // supplies the name shown.
            if (!_isRecording || _editingButton == null || hidBytes == null) return;

            var action = ButtonActionCatalog.FindByBytes(hidBytes[0], hidBytes[1], hidBytes[2], hidBytes[3]);
            RecordedKeyDisplay = action.DisplayName;
            // Recording ends at once, so further keys pressed during the 400 ms pause fail the
            // guard above and are ignored.
            _isRecording = false;
            OnPropertyChanged(nameof(IsRecording));

            // Show the captured key briefly before closing the popup.
            // A 400 ms pause lets the captured key show before the popup closes. The assignment is
            // applied only if the popup is still open when the timer fires and the button keeps a
            // left and right click on the mouse.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                if (_editingButton != null && KeepsMouseUsable(_editingButton, action))
                {
                    _editingButton.SelectedAction = action;
                    _editingButton.SelectedCategory = action.Category;
                    EditingButton = null;
                }
            };
            timer.Start();
        }

        public ICommand OpenButtonEditorCommand { get; }
        public ICommand AssignActionCommand { get; }
        public ICommand CloseButtonPopupCommand { get; }
        public ICommand StartRecordingCommand { get; }

        /// <summary>
        /// Opens on the category of the button's current action: Keyboard and Shortcut both open
        /// the Keyboard tab, a macro also preloads its play type from B1, and an unassigned button
        /// opens the first category. The category is set before EditingButton, whose setter resets
        /// recording and raises IsKeyboardCategory.
        /// </summary>
        private void OpenButtonEditor(object param)
        {
            var bm = param as ButtonMapping;
            if (bm == null) return;

            string category = bm.SelectedAction?.Category;
            if (category == "Keyboard" || category == "Shortcut")
            {
                PopupCategory = "Keyboard";
            }
            else if (category == "Macro")
            {
                if (bm.SelectedAction != null)
                {
                    _popupMacroType = bm.SelectedAction.B1;
                    OnPropertyChanged(nameof(PopupMacroType));
                }
                PopupCategory = "Macro";
            }
            else
            {
                PopupCategory = category ?? ActionCategories.FirstOrDefault();
            }
            EditingButton = bm;
        }

        /// <summary>
        /// A refused assignment leaves the popup open and the old action in place.
        /// </summary>
        private void AssignAction(object param)
        {
            var action = param as ButtonAction;
            if (action == null || _editingButton == null) return;
            if (!KeepsMouseUsable(_editingButton, action)) return;

            _editingButton.SelectedAction = action;
            _editingButton.SelectedCategory = action.Category;
            EditingButton = null;
        }

        private static bool IsMouseAction(ButtonAction a, byte code) =>
            a != null && a.B0 == ACTION_MOUSE_BUTTON && a.B2 == code;

        /// <summary>Refuses an assignment that would leave no button doing left or right click.</summary>
        private bool KeepsMouseUsable(ButtonMapping target, ButtonAction next) =>
            KeepsClick(target, next, MOUSE_LEFT_CLICK, "Msg_LastLeftClick") &&
            KeepsClick(target, next, MOUSE_RIGHT_CLICK, "Msg_LastRightClick");

        /// <summary>
        /// Refuses only when all three hold: the target currently gives this click, the new action
        /// does not, and no other button gives it. Moving the only left-click button to middle
        /// click shows the warning and returns false; if BTN 4 also gives left click, the change is
        /// allowed.
        /// </summary>
        private bool KeepsClick(ButtonMapping target, ButtonAction next, byte code, string messageKey)
        {
            if (!IsMouseAction(target.SelectedAction, code)) return true;
            if (IsMouseAction(next, code)) return true;

            foreach (var bm in ButtonMappings)
                if (!ReferenceEquals(bm, target) && IsMouseAction(bm.SelectedAction, code)) return true;

            AppDialog.Show(Loc.T(messageKey), Loc.T("Msg_LastClickTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        private void CloseButtonPopup() => EditingButton = null;

        public byte PopupMacroType
        {
            get => _popupMacroType;
            set
            {
                if (_popupMacroType == value) return;
                _popupMacroType = value;
                OnPropertyChanged(nameof(PopupMacroType));
                OnPropertyChanged(nameof(IsPopupMacroNormal));
                OnPropertyChanged(nameof(IsPopupMacroLoop));
                OnPropertyChanged(nameof(IsPopupMacroHold));
            }
        }

        public bool IsPopupMacroNormal { get => _popupMacroType == 0; set { if (value) PopupMacroType = 0; } }
        public bool IsPopupMacroLoop { get => _popupMacroType == 1; set { if (value) PopupMacroType = 1; } }
        public bool IsPopupMacroHold { get => _popupMacroType == 2; set { if (value) PopupMacroType = 2; } }

        /// <summary>
        /// Only slots already read and non-empty are offered; until the macro read finishes the
        /// list is empty and HasPopupMacros is false.
        /// </summary>
        public List<MacroSlot> PopupMacroSlots => MacroSlots.Where(s => s.IsLoaded && !s.IsEmpty).ToList();

        public bool HasPopupMacros => MacroSlots.Any(s => s.IsLoaded && !s.IsEmpty);

        public ICommand AssignMacroCommand => _assignMacroCommand ?? (_assignMacroCommand =
            new RelayCommand(p => AssignMacroToButton(p as MacroSlot), null));

        private void AssignMacroToButton(MacroSlot slot)
        {
            if (slot == null || _editingButton == null) return;

            string type = _popupMacroType == 1 ? Loc.T("Macro_TypeLoop")
                        : _popupMacroType == 2 ? Loc.T("Macro_TypeHold")
                        : Loc.T("Macro_TypeNormal");
            string label = string.Format("{0} ({1})", slot.Name, type);
            // Type 9 goes in B0, the play type in B1 and the slot index in B2, the same layout
            // ScanKeyMatrixForMacroRefs reads back from a key matrix.
            var action = new ButtonAction("Macro", label, 9, _popupMacroType, (byte)slot.Index, 0);
            if (!KeepsMouseUsable(_editingButton, action)) return;
            _editingButton.SelectedAction = action;
            _editingButton.SelectedCategory = "Macro";
            EditingButton = null;
        }

        /// <summary>
        /// Each mapping keeps its slot for the key-matrix offset (slot × 4) and is observed for
        /// SelectedAction changes.
        /// </summary>
        private void InitButtonMappings()
        {
            ButtonMappings.Clear();
            foreach (var (slot, name, label) in XG5Buttons)
            {
                var bm = new ButtonMapping(slot, name, label);
                bm.PropertyChanged += OnButtonMappingChanged;
                ButtonMappings.Add(bm);
            }
        }

        /// <summary>
        /// Writes the mapping's four bytes into the draft matrix at slot × 4, so the bottom button
        /// (slot 6) lands on bytes 24 to 27.
        /// </summary>
        private void OnButtonMappingChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ButtonMapping.SelectedAction)) return;
            if (_loadingProfileUi) return;
            if (_draftKeyMatrix == null) return;

            var bm = sender as ButtonMapping;
            if (bm == null) return;

            bm.WriteToBuffer(_draftKeyMatrix, bm.SlotIndex * 4);
            SetNonMacroDirty();

            // Assigning a profile-switch action may ask whether to copy it to the other profiles;
            // that call is not awaited.
            if (bm.SelectedAction != null && bm.SelectedAction.B0 == ACTION_PROFILE_SWITCH)
                OfferProfileSwitchReplicationAsync(bm.SlotIndex);
        }

        /// <summary>
        /// Reads each other profile's key matrix, and asks only if at least one has no
        /// profile-switch entry at all. Accepting only records the slot; the copying happens during
        /// the next sync. Any read error drops the question.
        /// </summary>
        private async Task OfferProfileSwitchReplicationAsync(int slotIndex)
        {
            // Once accepted for this slot, later changes to the same slot are not asked about
            // again until a sync or profile load sets _replicateSwitchSlot back to -1.
            if (_replicateSwitchSlot == slotIndex) return;
            if (!_session.IsConnected || SelectedProfile == null) return;

            try
            {
                // Only worth asking when at least one other profile has no
                // profile-switch button.
                bool anyStranded = false;
                foreach (var p in Profiles)
                {
                    if (p.Index == SelectedProfile.Index) continue;
                    var matrix = await _session.ReadKeyMatrixAsync(p.Index);
                    if (!HasProfileSwitchButton(matrix)) { anyStranded = true; break; }
                }

                // No question when every other profile already has some profile-switch entry.
                if (!anyStranded) return;

                if (AppDialog.Choose(Loc.T("Msg_SwitchSpreadTitle"), Loc.T("Msg_SwitchSpreadBody"),
                    Loc.T("Msg_SwitchSpreadAll"), Loc.T("Msg_SwitchSpreadOne")))
                {
                    _replicateSwitchSlot = slotIndex;
                    SetNonMacroDirty();
                }
            }
            catch { /* cosmetic only - the assignment itself already succeeded */ }
        }

        /// <summary>
        /// Checks byte 0 of every complete 4-byte entry in the matrix; a null matrix counts as
        /// having none.
        /// </summary>
        private static bool HasProfileSwitchButton(byte[] matrix)
        {
            if (matrix == null) return false;
            for (int s = 0; s + 3 < matrix.Length; s += 4)
                if (matrix[s] == ACTION_PROFILE_SWITCH) return true;
            return false;
        }

        /// <summary>
        /// Needs at least the first 64 bytes (16 entries); a shorter matrix leaves the mappings as
        /// they were. It runs while _loadingProfileUi is set, so OnButtonMappingChanged writes
        /// nothing back.
        /// </summary>
        private void ApplyButtonMappingsFromKeyMatrix(byte[] matrix)
        {
            if (matrix == null || matrix.Length < 64) return;
            foreach (var bm in ButtonMappings)
            {
                int slot = bm.SlotIndex * 4;
                bm.LoadFromBytes(matrix[slot], matrix[slot + 1], matrix[slot + 2], matrix[slot + 3]);
            }
        }

        /// <summary>
        /// Placeholder colours shown before the first profile load; ApplyLedFromDraft replaces all
        /// eight items with the device's colours.
        /// </summary>
        private void InitLedColors()
        {
            string[] presetColors = { "#ED1C24", "#00FF00", "#0066FF", "#FFFF00", "#00FFFF", "#FF00FF", "#FFFFFF", "#FF8800" };
            for (int i = 0; i < presetColors.Length; i++)
            {
                var color = new LedColorItem(i, IsLedSlotConfigurable(i));
                color.Hex = presetColors[i];
                LedColors.Add(color);
            }

            _fixedColorItem.Hex = presetColors[0];
            _fixedColorItem.PropertyChanged += FixedColorItemChanged;
        }

        /// <summary>
        /// Marks the indicator green before any read, and the catch turns it red with "NO DEVICE"
        /// if the firmware or current-profile read throws. Profiles 1 to 5 get their saved names,
        /// and the device's current profile is tracked and opened for editing.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                EngineDotBrush = OkGreen;
                EngineTextBrush = OkGreen;

                FirmwareText = await _session.GetFirmwareBcdAsync();
                byte current = await _session.GetCurrentProfileAsync();

                Profiles.Clear();
                var names = ProfileNameStore.Load(_driver.Descriptor.Key);
                for (byte i = 1; i <= 5; i++)
                {
                    names.TryGetValue(i, out var saved);                 // null if absent
                    var p = new ProfileItem(i, saved);                    // factory default when absent
                    p.PropertyChanged += OnProfileItemPropertyChanged;
                    Profiles.Add(p);
                }

                // Track the device's active profile and open it for editing.
                _activeProfile = Profiles.FirstOrDefault(p => p.Index == current);
                // The field was set directly above, so tracking the device's profile sends no
                // switch back to it.
                OnPropertyChanged(nameof(ActiveProfile));
                OnPropertyChanged(nameof(PollingRateText));

                // The setter sees no previous profile, so it skips the unsaved-changes prompt and
                // starts LoadProfileAsync; profile 1 is used if the reported index matches none.
                SelectedProfile = Profiles.FirstOrDefault(p => p.Index == current) ?? Profiles.FirstOrDefault();
                HeaderTitle = FormatHeaderTitle(SelectedProfile);

                UpdatePerformancePolling();
            }
            catch
            {
                EngineDotBrush = BrandRed;
                EngineTextBrush = BrandRed;
                FirmwareText = "—";
                HeaderTitle = "NO DEVICE";
            }
        }

        /// <summary>
        /// Reads the profile block, block 0, the report rate and the key matrix, in that order.
        /// Each block gets a separate draft and clean copy so edits can be compared with what the
        /// device holds; profile 0 is refused as an edit target.
        /// </summary>
        private async Task LoadProfileAsync(byte profile)
        {
            if (!_session.IsConnected) return;

            // Profile 0 is the shared LED / system-globals block, not a working
            // profile.
            if (profile == 0) return;

            try
            {
                _loadingProfileUi = true;

                var body = await _session.ReadProfileAsync(profile);
                _draftProfile = (byte[])body.Clone();
                _cleanProfile = (byte[])body.Clone();

                var body0 = await _session.ReadProfileAsync(0);
                _draftProfile0 = (byte[])body0.Clone();
                _cleanProfile0 = (byte[])body0.Clone();

                // Set while _loadingProfileUi is true, so only the field changes;
                // ApplyDpiFromDraft below sets it again from byte 0x40 of the block.
                PendingReportRate = await _session.GetReportRateAsync(profile);

                var matrix = await _session.ReadKeyMatrixAsync(profile);
                // The array returned by the session becomes the draft itself, and the clean copy
                // is a separate clone, so the two can be compared after edits.
                _draftKeyMatrix = matrix;
                _cleanKeyMatrix = (byte[])_draftKeyMatrix.Clone();

                // The replication question is per loaded profile.
                _replicateSwitchSlot = -1;

                HeaderTitle = FormatHeaderTitle(SelectedProfile);

                ApplyDpiFromDraft(_draftProfile);
                ApplyLedFromDraft(_draftProfile, _draftProfile0);
                ApplyButtonMappingsFromKeyMatrix(_draftKeyMatrix);

                // Marks references from this profile's matrix only; LoadAllMacrosAsync looks at
                // all five.
                UpdateMacroReferencesFromKeyMatrix(_draftKeyMatrix);

                IsDirty = false;

                UpdatePerformancePolling();

                // Keeps _loadingProfileUi set for a further 100 ms before the finally clears it,
                // so any handler firing in that window still writes nothing.
                await Task.Delay(100);
            }
            catch
            {
                // A failed read leaves stages and LED slots empty rather than showing another
                // profile's values, and drops the draft so blocks of two profiles are never saved
                // together.
                DpiStages.Clear();
                LedColors.Clear();
                _draftProfile = null;
                ShowStatus(Loc.T("Msg_LoadFailed"));
            }
            finally
            {
                _loadingProfileUi = false;
                // Cleared again here, so even a failed load ends with nothing marked dirty.
                IsDirty = false;
            }
        }

        private void ApplyDpiFromDraft(byte[] p)
        {
            DpiStages.Clear();
            if (p == null || p.Length != 128)
                return;

            // The stage count is byte 0x46, clamped to 1 to 8: a 0 shows one stage and a 12 shows
            // eight. Byte 0x64 is a mask of enabled stages, bit i for stage i + 1, so 0x05 enables
            // stages 1 and 3.
            byte stageCount = p[70];
            if (stageCount < 1) stageCount = 1;
            if (stageCount > 8) stageCount = 8;

            byte dpiActive = p[100];

            // Extract sensitivity X/Y
            int sensX = p[74];
            int sensY = p[75];

            // Apply sensitivity without triggering draft updates
            sensX = Math.Max(1, Math.Min(100, sensX == 0 ? 100 : sensX));
            sensY = Math.Max(1, Math.Min(100, sensY == 0 ? 100 : sensY));

            _sensitivityX = sensX;
            _sensitivityY = sensY;
            _isSensitivitySynced = (sensX == sensY);

            OnPropertyChanged(nameof(SensitivityX));
            OnPropertyChanged(nameof(SensitivityY));
            OnPropertyChanged(nameof(SensitivityXText));
            OnPropertyChanged(nameof(SensitivityYText));
            OnPropertyChanged(nameof(IsSensitivitySynced));

            var displayed = SelectedProfile != null
                ? DpiDisplayStore.Load(_driver.Descriptor.Key, SelectedProfile.Index)
                : new Dictionary<int, int>();

            for (int i = 0; i < stageCount; i++)
            {
                // Stage i reads its raw DPI byte at 0x54 + i.
                byte raw = p[84 + i];
                int dpi = MouseProtocol.RawToDpi(raw);

                int displayedDpi;
                // A raw 0xFF stage shows the DPI saved in DpiDisplayStore when that value lies
                // above the hardware maximum and at most DpiMax; otherwise the value from RawToDpi
                // is shown.
                if (raw == 0xFF && displayed.TryGetValue(i + 1, out displayedDpi) &&
                    displayedDpi > MouseProtocol.DpiHardwareMax && displayedDpi <= MouseProtocol.DpiMax)
                    dpi = displayedDpi;

                // Mirror the stage DPI into the parallel table at [92 + i].
                _draftProfile[92 + i] = raw;

                bool isActive = (dpiActive & (1 << i)) != 0;

                // Stage colours are three bytes each from 0x68, so stage 8 uses bytes 125 to 127,
                // the end of the block; a failed colour conversion leaves the stage's default
                // colour.
                int c = 104 + i * 3;
                byte r = c + 2 < p.Length ? p[c + 0] : (byte)255;
                byte g = c + 2 < p.Length ? p[c + 1] : (byte)0;
                byte b = c + 2 < p.Length ? p[c + 2] : (byte)0;

                var stage = new DpiStageItem(i + 1) { Dpi = dpi, IsEnabled = isActive };
                try
                {
                    var color = Color.FromRgb(r, g, b);
                    DpiStageItem.RgbToHsv(color, out var h, out var s, out var v);
                    stage.Hue = h;
                    stage.Sat = s;
                    stage.Val = v;
                }
                catch { }

                stage.PropertyChanged += DpiItemChanged;
                DpiStages.Add(stage);
            }

            // Parse reportRate and angleSnapping from the draft
            byte rateByte = p[64]; // reportRateHz at 0x40
            // The lowest set bit wins: a byte of 0x06 gives 0x02 (500 Hz), and 0 or a byte with
            // none of these bits gives 0x01.
            if ((rateByte & 0x01) != 0) _pendingReportRate = 0x01;
            else if ((rateByte & 0x02) != 0) _pendingReportRate = 0x02;
            else if ((rateByte & 0x04) != 0) _pendingReportRate = 0x04;
            else if ((rateByte & 0x08) != 0) _pendingReportRate = 0x08;
            else _pendingReportRate = 0x01;
            OnPropertyChanged(nameof(PendingReportRate));

            byte flags = p[65]; // Flags0 at 0x41
            // Bit 1 of byte 0x41 is the angle-snapping flag, matching UpdateDraftAngleSnapping.
            _angleSnappingEnabled = (flags & 0x02) != 0;
            OnPropertyChanged(nameof(AngleSnappingEnabled));

            // A stored 0 or 2 shows as 4 ms and anything above 16 as 16 ms; the byte itself is
            // rewritten only on a user change.
            _debounceMs = Math.Max(4, Math.Min(16, (int)p[66])); // ClickResponseTime at 0x42
            OnPropertyChanged(nameof(DebounceMs));
            OnPropertyChanged(nameof(DebounceMsText));
        }

        /// <summary>
        /// Handlers are removed from the old items before Clear, so discarded items no longer reach
        /// LedColorItemChanged. If either block is missing or not 128 bytes, the LED list stays
        /// empty.
        /// </summary>
        private void ApplyLedFromDraft(byte[] profile, byte[] profile0)
        {
            foreach (var c in LedColors) c.PropertyChanged -= LedColorItemChanged;
            LedColors.Clear();

            if (profile == null || profile.Length != 128)
                return;

            if (profile0 == null || profile0.Length != 128)
                return;

            // Effect data: profile[0x47..0x49] = type, intensity, speed.
            byte effIdx       = profile[EFFECT_TYPE_OFFSET];
            byte effIntensity = profile[EFFECT_INTENSITY_OFFSET];
            byte effSpeed     = profile[EFFECT_SPEED_OFFSET];

            // Ids above 10 are shown as 10. Each effect's bytes are then turned back into
            // brightness and speed with the inverse of UpdateDraftLedEffect's layout, with fixed
            // values standing in where an effect stores none.
            _ledEffectIndex = Math.Min(10, (int)effIdx);
            OnPropertyChanged(nameof(LedEffectIndex));
            OnPropertyChanged(nameof(HasIntensity));
            OnPropertyChanged(nameof(HasSpeed));
            OnPropertyChanged(nameof(SpeedSteps));

            // Map raw device bytes to user-facing brightness/speed
            if (IsTwinkleEffect(_ledEffectIndex))
            {
                // Twinkle LED: brightness @ db0[0x48], speed @ db0[0x49]
                _ledBrightness = effIntensity;
                _ledSpeed = 5; // Fixed slow speed for twinkle
            }
            else if (IsBreathingEffect(_ledEffectIndex))
            {
                // Breathing LED: intensity, speed @ db0[0x49]
                _ledBrightness = 255; // Not used, but keep for consistency
                _ledSpeed = RawToUserSpeed(effSpeed);
            }
            else if (IsNeonEffect(_ledEffectIndex))
            {
                _ledBrightness = 255;
                _ledSpeed = RawToUserSpeed(effSpeed);
            }
            else if (IsSpeedE2Effect(_ledEffectIndex))
            {
                // E2-code effects: speed @ db0[0x48], 0x04 @ db0[0x49]
                _ledBrightness = 255;
                _ledSpeed = RawToUserSpeed(effIntensity);
            }
            else if (_ledEffectIndex == 1)
            {
                // RGB: brightness @ db0[0x48], speed @ db0[0x49]=0x02 fixed
                _ledBrightness = effIntensity;
                _ledSpeed = 5;
            }
            else
            {
                _ledBrightness = effIntensity;
                _ledSpeed = RawToUserSpeed(effSpeed);
            }
            OnPropertyChanged(nameof(LedBrightness));
            OnPropertyChanged(nameof(BrightnessPercent));
            OnPropertyChanged(nameof(LedSpeed));

            for (int i = 0; i < RGB_LOOP_COLORS_COUNT; i++)
            {
                int off = RGB_LOOP_START + i * RGB_BYTES_PER_COLOR;
                byte r = profile0[off + 0];
                byte g = profile0[off + 1];
                byte b = profile0[off + 2];

                var color = new LedColorItem(i, IsLedSlotConfigurable(i));
                try
                {
                    DpiStageItem.RgbToHsv(Color.FromRgb(r, g, b), out var h, out var s, out var v);
                    color.Hue = h;
                    color.Sat = s;
                    color.Val = v;
                }
                catch { }

                color.PropertyChanged += LedColorItemChanged;
                LedColors.Add(color);
            }

            // Seed the fixed-color picker silently (must not mark dirty)
            if (LedColors.Count > 0)
            {
                _fixedColorItem.PropertyChanged -= FixedColorItemChanged;
                _fixedColorItem.Hue = LedColors[0].Hue;
                _fixedColorItem.Sat = LedColors[0].Sat;
                _fixedColorItem.Val = LedColors[0].Val;
                _fixedColorItem.PropertyChanged += FixedColorItemChanged;
            }

            _paletteBeforeSingle = null;
            _lastEditedLedIndex = 0;
            // Sync-all mode is inferred rather than stored: it starts on when every slot already
            // holds the same colour, as after a save made in that mode.
            _ledSyncAll = AllLedColorsEqual();
            OnPropertyChanged(nameof(LedSyncAll));

            RefreshActivePalette();

            OnPropertyChanged(nameof(FixedColorItem));
        }

        /// <summary>
        /// The cast assumes the sender is one of the slot items, which are the only objects this
        /// handler is attached to.
        /// </summary>
        void LedColorItemChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_loadingProfileUi) return;

            var item = (LedColorItem)sender;
            int idx = item.Index;
            if (idx < 0 || idx >= RGB_LOOP_COLORS_COUNT) return;

            // Opening one picker closes the others before any draft check, so this works even when
            // block 0 failed to load.
            if (e.PropertyName == nameof(LedColorItem.IsColorPickerOpen))
            {
                if (item.IsColorPickerOpen)
                    CloseOtherLedColorPickers(idx);

                return;
            }

            if (_draftProfile0 == null || _draftProfile0.Length != 128) return;

            if (e.PropertyName == nameof(LedColorItem.Hue) ||
                e.PropertyName == nameof(LedColorItem.Sat) ||
                e.PropertyName == nameof(LedColorItem.Val) ||
                e.PropertyName == nameof(LedColorItem.Hex) ||
                e.PropertyName == nameof(LedColorItem.SelectedColor))
            {
                _lastEditedLedIndex = idx;   // which slot to adopt from on sync-all
                UpdateDraftLedColors();
                SetNonMacroDirty();
            }
        }

        /// <summary>
        /// Creates one unread slot for each index from 1 to MacroSlotCount and sets the filter on
        /// the default collection view, so any binding to MacroSlots through that view sees the
        /// filtered list.
        /// </summary>
        private void InitMacroSlots()
        {
            MacroSlots.Clear();
            for (int i = 1; i <= XG5FactoryBaseline.MacroSlotCount; i++)
            {
                MacroSlots.Add(new MacroSlot(i, null));
            }

            // The filter is applied once here; RefreshMacroFilter only re-runs it after slot flags
            // change.
            _macroSlotsView = CollectionViewSource.GetDefaultView(MacroSlots);
            _macroSlotsView.Filter = MacroSlotFilter;
        }

        /// <summary>
        /// View-bound collection of macro slots, filtered to non-empty + the
        /// selected slot. Refresh after a slot's IsLoaded or IsEmpty changes so
        /// the list updates without a full rebind.
        /// </summary>
        public ICollectionView FilteredMacroSlots => _macroSlotsView;

        /// <summary>
        /// Count of loaded, non-empty slots, so the "N macros" label agrees with
        /// the list. Recomputed after every Refresh().
        /// </summary>
        public int VisibleMacroCount =>
            MacroSlots.Count(s => s.IsLoaded && !s.IsEmpty);

        private ICollectionView _macroKeyOptionsGrouped;
        /// <summary>
        /// Computed once on first read and, being static, shared by every instance.
        /// </summary>
        private static string[] _macroKeyGroups;

        /// <summary>
        /// Flat list of every key the macro editor can type.
        /// </summary>
        public ReadOnlyCollection<MacroKeyOption> MacroKeyOptions => MacroAction.AllKeyOptions;

        /// <summary>
        /// CollectionView wrapper around MacroKeyOptions, grouped on MacroKeyOption.Group.
        /// </summary>
        public ICollectionView MacroKeyOptionsGrouped
        {
            get
            {
                if (_macroKeyOptionsGrouped == null)
                {
                    // Built over a new List copy: WPF keeps one default view per source
                    // collection, so grouping this copy leaves other views of AllKeyOptions
                    // ungrouped.
                    _macroKeyOptionsGrouped = CollectionViewSource.GetDefaultView(
                        new List<MacroKeyOption>(MacroAction.AllKeyOptions));
                    _macroKeyOptionsGrouped.GroupDescriptions.Add(
                        new PropertyGroupDescription("Group"));
                }
                return _macroKeyOptionsGrouped;
            }
        }

        /// <summary>
        /// Distinct group names in catalog order. Drives the outer group selector.
        /// </summary>
        public string[] MacroKeyGroups =>
            _macroKeyGroups ?? (_macroKeyGroups = MacroAction.AllKeyOptions
                .Select(k => k.Group)
                .Distinct()
                .ToArray());

        private string _selectedMacroKeyGroup = "Letters";

        public string SelectedMacroKeyGroup
        {
            get => _selectedMacroKeyGroup;
            set
            {
                if (_selectedMacroKeyGroup == value) return;
                _selectedMacroKeyGroup = value;
                OnPropertyChanged(nameof(SelectedMacroKeyGroup));
                OnPropertyChanged(nameof(FilteredMacroKeysByGroup));
            }
        }

        /// <summary>
        /// Keys of the selected group.
        /// </summary>
        public List<MacroKeyOption> FilteredMacroKeysByGroup =>
            string.IsNullOrEmpty(_selectedMacroKeyGroup)
                ? new List<MacroKeyOption>()
                : MacroAction.AllKeyOptions.Where(k => k.Group == _selectedMacroKeyGroup).ToList();

        /// <summary>
        /// The selected slot stays visible even when it is empty or still unread, so a freshly
        /// chosen slot does not vanish from the list.
        /// </summary>
        private bool MacroSlotFilter(object obj)
        {
            var slot = obj as MacroSlot;
            if (slot == null) return false;
            return (slot.IsLoaded && !slot.IsEmpty) || ReferenceEquals(slot, _selectedMacroSlot);
        }

        /// <summary>
        /// VisibleMacroCount is raised after each refresh, because it is computed from the same
        /// slot flags as the filter.
        /// </summary>
        private void RefreshMacroFilter()
        {
            _macroSlotsView?.Refresh();
            OnPropertyChanged(nameof(VisibleMacroCount));
        }

        private MacroAction _selectedMacroAction;
        public MacroAction SelectedMacroAction
        {
            get => _selectedMacroAction;
            set
            {
                if (ReferenceEquals(_selectedMacroAction, value)) return;
                _selectedMacroAction = value;
                OnPropertyChanged(nameof(SelectedMacroAction));
            }
        }

        private RelayCommand _addNewMacroCommand;
        private RelayCommand _deleteMacroCommand;
        private RelayCommand _renameMacroCommand;
        private RelayCommand _commitMacroRenameCommand;
        private RelayCommand _cancelMacroRenameCommand;
        private RelayCommand _addKeyPairCommand;
        private RelayCommand _addMacroDelayCommand;
        private RelayCommand _removeMacroActionCommand;
        private RelayCommand _moveMacroActionUpCommand;
        private RelayCommand _moveMacroActionDownCommand;
        private RelayCommand _clearMacroActionsCommand;
        private RelayCommand _toggleMacroRecordCommand;

        public ICommand AddNewMacroCommand => _addNewMacroCommand ?? (_addNewMacroCommand =
            new RelayCommand(_ => AddNewMacro()));

        /// <summary>
        /// Delete and clear need a non-empty selection, adding keys or delays needs room left in
        /// the definition, and recording needs a slot already read.
        /// </summary>
        public ICommand DeleteMacroCommand => _deleteMacroCommand ?? (_deleteMacroCommand =
            new RelayCommand(_ => DeleteSelectedMacro(), _ => _selectedMacroSlot != null && _selectedMacroSlot.IsLoaded && !_selectedMacroSlot.IsEmpty));

        public ICommand RenameMacroCommand => _renameMacroCommand ?? (_renameMacroCommand =
            new RelayCommand(_ => { if (_selectedMacroSlot != null) _selectedMacroSlot.BeginEdit(); }));

        public ICommand CommitMacroRenameCommand => _commitMacroRenameCommand ?? (_commitMacroRenameCommand =
            new RelayCommand(p => { var slot = (p as MacroSlot) ?? _selectedMacroSlot; if (slot != null) slot.CommitEdit(); }));

        public ICommand CancelMacroRenameCommand => _cancelMacroRenameCommand ?? (_cancelMacroRenameCommand =
            new RelayCommand(p => { var slot = (p as MacroSlot) ?? _selectedMacroSlot; if (slot != null) slot.CancelEdit(); }));

        public ICommand AddKeyPairCommand => _addKeyPairCommand ?? (_addKeyPairCommand =
            new RelayCommand(_ => AddKeyPairToMacro(), _ => _selectedMacroSlot?.Definition != null && _selectedMacroSlot.Definition.IsWithinCapacity));

        public ICommand AddMacroDelayCommand => _addMacroDelayCommand ?? (_addMacroDelayCommand =
            new RelayCommand(_ => AddDelayToMacro(), _ => _selectedMacroSlot?.Definition != null && _selectedMacroSlot.Definition.IsWithinCapacity));

        public ICommand RemoveMacroActionCommand => _removeMacroActionCommand ?? (_removeMacroActionCommand =
            new RelayCommand(p => RemoveMacroAction(p)));

        public ICommand MoveMacroActionUpCommand => _moveMacroActionUpCommand ?? (_moveMacroActionUpCommand =
            new RelayCommand(p => MoveMacroAction(p, -1)));

        public ICommand MoveMacroActionDownCommand => _moveMacroActionDownCommand ?? (_moveMacroActionDownCommand =
            new RelayCommand(p => MoveMacroAction(p, 1)));

        public ICommand ClearMacroActionsCommand => _clearMacroActionsCommand ?? (_clearMacroActionsCommand =
            new RelayCommand(_ => ClearMacroActions(), _ => _selectedMacroSlot?.Definition != null && !_selectedMacroSlot.IsEmpty));

        public ICommand ToggleMacroRecordCommand => _toggleMacroRecordCommand ?? (_toggleMacroRecordCommand =
            new RelayCommand(_ => ToggleMacroRecording(), _ => _selectedMacroSlot != null && _selectedMacroSlot.IsLoaded));

        // ─── CRUD bodies ───
        //
        // Each verb mutates the in-memory MacroDefinition, refreshes the live
        // Actions collection, and marks the slot dirty so the save button lights up.

        private void AddNewMacro()
        {
            // Takes the first slot read from the device as empty; a slot not yet read may already
            // hold a macro there.
            var empty = MacroSlots.FirstOrDefault(s => s.IsEmpty);
            if (empty == null)
            {
                AppDialog.Show(Loc.T("Msg_MacroLimitBody"), Loc.T("Msg_MacroLimitTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // An unread slot gets a blank block with byte 1 set to 1, the repeat count, so it has
            // a Definition to add to.
            if (!empty.IsLoaded)
            {
                byte[] blank = new byte[MacroDefinition.BlockSize];
                blank[0] = 0x00;
                blank[1] = 1;
                empty.LoadFromBytes(blank);
            }
            // Seeds the new macro with one key tap (key code 4, 10 ms delays), so it is not empty
            // and shows in the filtered list.
            empty.Definition.AddKeyTap(4, MacroRecordMinDelay, MacroRecordMinDelay);
            empty.MarkDirty();
            SelectedMacroSlot = empty;
            RefreshMacroFilter();
            IsDirty = true;
            OnPropertyChanged(nameof(HasDirtyMacros));
        }

        /// <summary>
        /// Deleting only clears the definition and marks the slot dirty; nothing is sent until a
        /// save writes the emptied block. Selection then moves to the first remaining non-empty
        /// slot, or to null.
        /// </summary>
        private void DeleteSelectedMacro()
        {
            if (_selectedMacroSlot == null) return;
            if (AppDialog.Show(string.Format(Loc.T("Msg_DeleteMacroBody"), _selectedMacroSlot.Name),
                    Loc.T("Msg_DeleteMacroTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Handlers come off before Clear, because Clear removes the actions they are attached
            // to.
            UnsubscribeFromMacroActions();
            _selectedMacroSlot.Definition.Clear();
            _selectedMacroSlot.MarkDirty();
            _selectedMacroSlot.RefreshDisplay();
            IsDirty = true;
            OnPropertyChanged(nameof(HasDirtyMacros));
            RefreshMacroFilter();
            SelectedMacroSlot = MacroSlots.FirstOrDefault(s => s.IsLoaded && !s.IsEmpty);
        }

        /// <summary>
        /// AddKeyTap may add more than one action, so every action from the old count onwards is
        /// subscribed.
        /// </summary>
        private void AddKeyPairToMacro()
        {
            var def = _selectedMacroSlot?.Definition;
            if (def == null) return;
            int oldCount = def.Actions.Count;
            def.AddKeyTap(4, MacroRecordMinDelay, MacroRecordMinDelay);
            for (int i = oldCount; i < def.Actions.Count; i++)
                SubscribeToActionChanges(def.Actions[i]);
            OnMacroActionsChanged();
        }

        /// <summary>
        /// The new 100 ms delay is taken to be the last action of the list.
        /// </summary>
        private void AddDelayToMacro()
        {
            var def = _selectedMacroSlot?.Definition;
            if (def == null) return;
            def.AddDelay(100);
            SubscribeToActionChanges(def.Actions[def.Actions.Count - 1]);
            OnMacroActionsChanged();
        }

        private void RemoveMacroAction(object parameter)
        {
            var action = parameter as MacroAction;
            var def = _selectedMacroSlot?.Definition;
            if (action == null || def == null) return;
            int idx = def.Actions.IndexOf(action);
            if (idx >= 0)
            {
                UnsubscribeFromActionChanges(action);
                def.Actions.RemoveAt(idx);
                OnMacroActionsChanged();
            }
        }

        /// <summary>
        /// direction=-1 for MoveUp, 1 for MoveDown. ObservableCollection.Move keeps the
        /// CollectionView binding intact across reorders.
        /// </summary>
        private void MoveMacroAction(object parameter, int direction)
        {
            var action = parameter as MacroAction;
            var def = _selectedMacroSlot?.Definition;
            if (action == null || def == null) return;
            int idx = def.Actions.IndexOf(action);
            int newIdx = idx + direction;
            // Moving the first action up or the last one down does nothing.
            if (newIdx < 0 || newIdx >= def.Actions.Count) return;
            def.Actions.Move(idx, newIdx);
            OnMacroActionsChanged();
        }

        private void ClearMacroActions()
        {
            var def = _selectedMacroSlot?.Definition;
            if (def == null) return;
            UnsubscribeFromMacroActions();
            def.Clear();
            OnMacroActionsChanged();
        }

        /// <summary>
        /// Centralised post-mutation refresh - call after any action that changes the
        /// Actions collection. Marks dirty, refreshes the slot display, raises the
        /// definition's computed properties and re-evaluates SaveMacrosCommand.
        /// </summary>
        private void OnMacroActionsChanged()
        {
            // Guards against a call with no selection, for example after the last macro was
            // deleted.
            if (_selectedMacroSlot == null) return;
            NotifyMacroDirty(_selectedMacroSlot);    // marks Dirty + SaveMacrosCommand
            _selectedMacroSlot.RefreshDisplay();
            _selectedMacroSlot.Definition?.RaiseComputedProperties();
            // Force SelectedMacroDefinition binding refresh.
            OnPropertyChanged(nameof(SelectedMacroDefinition));
            // Also covers actions added without a subscription, since it detaches before attaching
            // and so never attaches twice.
            ResubscribeToMacroActions();
        }

        // ─── PropertyChanged wiring ───
        //
        // Per-action and per-definition property changes mark the selected slot
        // dirty when the user edits an action in the macro grid.

        private void SubscribeToActionChanges(MacroAction action)
        {
            if (action != null)
                action.PropertyChanged += OnMacroActionPropertyChanged;
        }

        private void UnsubscribeFromActionChanges(MacroAction action)
        {
            if (action != null)
                action.PropertyChanged -= OnMacroActionPropertyChanged;
        }

        /// <summary>
        /// Replaces every per-action subscription with a fresh one over the
        /// selected definition's Actions.
        /// </summary>
        private void ResubscribeToMacroActions()
        {
            var def = _selectedMacroSlot?.Definition;
            if (def == null) return;
            // Removing before adding keeps repeated calls from stacking handlers, which would
            // otherwise mark the slot dirty several times per edit.
            def.PropertyChanged -= OnMacroDefinitionPropertyChanged;
            def.PropertyChanged += OnMacroDefinitionPropertyChanged;
            foreach (var a in def.Actions)
            {
                a.PropertyChanged -= OnMacroActionPropertyChanged;
                a.PropertyChanged += OnMacroActionPropertyChanged;
            }
        }

        private void UnsubscribeFromMacroActions()
        {
            var def = _selectedMacroSlot?.Definition;
            if (def == null) return;
            def.PropertyChanged -= OnMacroDefinitionPropertyChanged;
            foreach (var a in def.Actions)
                a.PropertyChanged -= OnMacroActionPropertyChanged;
        }

        private void OnMacroDefinitionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // RepeatCount change marks the owning slot dirty.
            if (e.PropertyName == "RepeatCount" && _selectedMacroSlot != null)
                NotifyMacroDirty(_selectedMacroSlot);
        }

        private void OnMacroActionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only DelayMs and HidKeyCode changes mark the slot; other property names are ignored.
            if (e.PropertyName == "DelayMs" || e.PropertyName == "HidKeyCode")
            {
                if (_selectedMacroSlot != null)
                {
                    NotifyMacroDirty(_selectedMacroSlot);
                    _selectedMacroSlot.Definition?.RaiseComputedProperties();
                }
            }
        }

        // ─── Recording ───
        //
        // OnMacroRecordKeyDown / OnMacroRecordKeyUp are the view-side entry points
        // once a key event has been resolved to a HID code.

        /// <summary>
        /// Flips between Start and Stop.
        /// </summary>
        private void ToggleMacroRecording()
        {
            if (_isMacroRecording)
                StopMacroRecording();
            else
                StartMacroRecording();
        }

        /// <summary>
        /// Recording appends to the existing actions instead of replacing them; a slot with no
        /// definition gets a blank one with repeat count 1.
        /// </summary>
        private void StartMacroRecording()
        {
            if (_selectedMacroSlot == null || !_selectedMacroSlot.IsLoaded) return;
            if (_selectedMacroSlot.Definition == null)
            {
                byte[] blank = new byte[MacroDefinition.BlockSize];
                blank[1] = 1; // default repeat count
                _selectedMacroSlot.LoadFromBytes(blank);
            }
            _recordHeldKeys.Clear();
            // With the stopwatch null, GetRecordDelay returns 0, so the first key press is
            // recorded with no leading delay.
            _recordStopwatch = null; // armed by the first keypress, not here
            MacroRecordActionCount = 0;
            IsMacroRecording = true;
        }

        /// <summary>
        /// Each added action is subscribed so later grid edits mark the slot dirty. Example in
        /// Recorded mode: stopping while A has been held 300 ms appends a 300 ms hold and a release
        /// of A.
        /// </summary>
        public void StopMacroRecording()
        {
            if (!_isMacroRecording) return;

            var def = _selectedMacroSlot?.Definition;
            if (def != null && _recordHeldKeys.Count > 0)
            {
                // Keep the hold time of keys still down, then release them so the
                // macro never leaves a key pressed.
                int sealDelay = GetRecordDelay();
                // The hold and each release are added only while the definition has room, so a
                // full macro may end with fewer releases.
                if (sealDelay > 0 && def.IsWithinCapacity)
                {
                    var hold = MacroAction.HoldDelay(sealDelay);
                    SubscribeToActionChanges(hold);
                    def.Actions.Add(hold);
                }
                foreach (byte key in _recordHeldKeys)
                {
                    if (def.IsWithinCapacity)
                    {
                        var release = MacroAction.KeyAction(MacroActionKind.KeyRelease, key, 0);
                        SubscribeToActionChanges(release);
                        def.Actions.Add(release);
                    }
                }
            }
            _recordHeldKeys.Clear();
            _recordStopwatch?.Stop();
            _recordStopwatch = null;
            IsMacroRecording = false;
            if (def != null) OnMacroActionsChanged();
        }

        /// <summary>
        /// Entry point for a recorded key press.
        /// </summary>
        public void OnMacroRecordKeyDown(byte hidKeyCode)
        {
            if (!_isMacroRecording) return;
            var def = _selectedMacroSlot?.Definition;
            if (def == null) return;
            if (_recordHeldKeys.Contains(hidKeyCode)) return; // OS auto-repeat

            if (!def.IsWithinCapacity) { StopMacroRecording(); return; }

            // The delay is read before the stopwatch restarts, so it is the gap since the previous
            // key event.
            int keyDelay = GetRecordDelay();

            // The first key arms the stopwatch; later keys restart it.
            if (_recordStopwatch == null)
                _recordStopwatch = Stopwatch.StartNew();
            else
                _recordStopwatch.Restart();

            // A pause before a new gesture (nothing held) becomes its own delay.
            if (_recordHeldKeys.Count == 0 && keyDelay > 0 && def.IsWithinCapacity)
            {
                // Trace in Recorded mode: A down (no delay, stopwatch null) adds Press A; A up 80
                // ms later adds Hold 80 and Release A; B down 200 ms after that adds Delay 200 and
                // Press B.
                var pause = MacroAction.PureDelay(keyDelay);
                SubscribeToActionChanges(pause);
                def.Actions.Add(pause);
                MacroRecordActionCount++;
            }
            // Capacity is checked again after the pause, so a definition that just filled stops
            // recording before the press is added.
            if (!def.IsWithinCapacity) { StopMacroRecording(); return; }

            var pressed = MacroAction.KeyAction(MacroActionKind.KeyPress, hidKeyCode, 0);
            SubscribeToActionChanges(pressed);
            def.Actions.Add(pressed);
            _recordHeldKeys.Add(hidKeyCode);
            MacroRecordActionCount++;
            def.RaiseComputedProperties();
            _selectedMacroSlot.RefreshDisplay();
        }

        /// <summary>
        /// Entry point for a recorded key release.
        /// </summary>
        public void OnMacroRecordKeyUp(byte hidKeyCode)
        {
            if (!_isMacroRecording) return;
            var def = _selectedMacroSlot?.Definition;
            if (def == null) return;
            if (!_recordHeldKeys.Remove(hidKeyCode)) return; // never saw the matching down

            if (!def.IsWithinCapacity) { StopMacroRecording(); return; }

            int keyDelay = GetRecordDelay();

            if (_recordStopwatch == null)
                _recordStopwatch = Stopwatch.StartNew();
            else
                _recordStopwatch.Restart();

            // The hold time goes before the release, unless the previous action
            // was itself a release.
            if (def.Actions.Count > 0 && def.Actions[def.Actions.Count - 1].Kind != MacroActionKind.KeyRelease
                && keyDelay > 0 && def.IsWithinCapacity)
            {
                // When keys overlap, a key released right after another release gets no hold delay
                // of its own.
                var hold = MacroAction.HoldDelay(keyDelay);
                SubscribeToActionChanges(hold);
                def.Actions.Add(hold);
                MacroRecordActionCount++;
            }
            if (!def.IsWithinCapacity) { StopMacroRecording(); return; }

            var releasedKey = MacroAction.KeyAction(MacroActionKind.KeyRelease, hidKeyCode, 0);
            SubscribeToActionChanges(releasedKey);
            def.Actions.Add(releasedKey);
            MacroRecordActionCount++;
            def.RaiseComputedProperties();
            _selectedMacroSlot.RefreshDisplay();
        }

        /// <summary>
        /// Pick the delay value to emit: per the radio button selection, the fixed
        /// value, the measured value with a 10 ms floor, or the raw measured value.
        /// </summary>
        private int GetRecordDelay()
        {
            // Returns 0 before the first key press. With 4 ms elapsed, Fixed returns the fixed
            // delay, Min returns 10 and Recorded returns 4.
            if (_recordStopwatch == null) return 0;
            int elapsed = (int)_recordStopwatch.ElapsedMilliseconds;
            switch (_macroRecordDelayMode)
            {
                case 0: return _macroRecordFixedDelay;
                case 1: return Math.Max(elapsed, MacroRecordMinDelay);
                default: return elapsed;
            }
        }

        /// <summary>
        /// Lazy load for the Macros tab. Reads all 100 macros from the mouse,
        /// the ones referenced by a profile button first, and marks those as
        /// IsReferenced.
        /// </summary>
        private async Task LoadAllMacrosAsync()
        {
            // Referenced slots are read first in ascending order, then the rest: references {7, 3}
            // give 3, 7, 1, 2, 4, 5, 6, 8 and so on. Each slot is read separately, and a failed
            // read leaves that slot as it was.
            if (_macrosLoaded) return;
            if (!_session.IsConnected) return;
            IsMacrosLoading = true;
            try
            {
                var referenced = new HashSet<int>();
                for (byte profile = 1; profile <= 5; profile++)
                {
                    try
                    {
                        var matrix = await _session.ReadKeyMatrixAsync(profile);
                        ScanKeyMatrixForMacroRefs(matrix, referenced);
                    }
                    catch
                    {
                        // Ignore per-profile read errors and scan whatever we got.
                    }
                }

                // A per-profile read error just leaves that profile's references out of the set.
                var order = new List<int>(referenced.OrderBy(x => x));
                for (int idx = 1; idx <= XG5FactoryBaseline.MacroSlotCount; idx++)
                {
                    if (!referenced.Contains(idx)) order.Add(idx);
                }

                foreach (int idx in order)
                {
                    if (idx < 1 || idx > MacroSlots.Count) continue;
                    var slot = MacroSlots[idx - 1];  // index 0..99 → slot 1..100
                    try
                    {
                        var image = await _session.ReadMacroAsync((byte)idx);
                        // A slot edited meanwhile keeps its unsaved edits.
                        if (!slot.IsDirty) slot.LoadFromBytes(image);
                        slot.IsReferenced = referenced.Contains(idx);
                    }
                    catch
                    {
                        // Read errors on a single slot are tolerable; leave the slot empty.
                    }
                }

                // Set even when some slot reads failed, so tab visits do not retry; such slots
                // stay unread and are read again only when clicked.
                _macrosLoaded = true;

                // Default-select the first non-empty slot so HasSelectedMacro
                // flips true on tab open and the editor panel appears.
                if (_selectedMacroSlot == null)
                {
                    // Prefers a referenced non-empty slot, then any non-empty slot, then slot 1,
                    // so the editor panel has something to show.
                    var firstNonEmpty =
                        MacroSlots.FirstOrDefault(s => s.IsReferenced && !s.IsEmpty)
                        ?? MacroSlots.FirstOrDefault(s => !s.IsEmpty)
                        ?? MacroSlots.FirstOrDefault();
                    SelectedMacroSlot = firstNonEmpty;
                }

                RefreshMacroFilter();
                ResubscribeToMacroActions();
                OnPropertyChanged(nameof(PopupMacroSlots));
                OnPropertyChanged(nameof(HasPopupMacros));
            }
            catch
            {
                // IsMacrosLoading still hides itself in the finally.
            }
            finally
            {
                IsMacrosLoading = false;
            }
        }

        /// <summary>
        /// Single-slot lazy reload: called when the user clicks a macro
        /// slot that isn't loaded yet.
        /// </summary>
        private async Task LoadSingleMacroAsync(MacroSlot slot)
        {
            // Not awaited by the SelectedMacroSlot setter; the editor fills in when the read
            // returns.
            if (slot == null || !_session.IsConnected) return;
            try
            {
                var image = await _session.ReadMacroAsync((byte)slot.Index);
                // The full load may have read the slot first, and the user edited it meanwhile.
                if (!slot.IsDirty) slot.LoadFromBytes(image);
                OnPropertyChanged(nameof(SelectedMacroDefinition));
                ResubscribeToMacroActions();
                RefreshMacroFilter();
            }
            catch
            {
                // Read failures leave the slot blank.
            }
        }

        /// <summary>
        /// Marks every macro slot referenced by the given key matrix.
        /// </summary>
        private void UpdateMacroReferencesFromKeyMatrix(byte[] matrix)
        {
            // After a profile load, IsReferenced reflects that profile's buttons alone, and a slot
            // it does not use is marked unreferenced.
            if (matrix == null || matrix.Length < 64) return;

            var referenced = new HashSet<int>();
            ScanKeyMatrixForMacroRefs(matrix, referenced);

            foreach (var slot in MacroSlots)
                slot.IsReferenced = referenced.Contains(slot.Index);
        }

        /// <summary>
        /// Walk every 4-byte entry in a key matrix image and collect macro
        /// indices from entries with ActionType == 0x09.
        /// </summary>
        private static void ScanKeyMatrixForMacroRefs(byte[] km, HashSet<int> result)
        {
            // For example an entry 09 01 0C 00 marks macro 12 as referenced; an index of 0 or
            // above MacroSlotCount is skipped.
            if (km == null) return;
            for (int slot = 0; slot < 16; slot++)
            {
                int off = slot * 4;
                if (off + 3 >= km.Length) break;

                byte action = km[off];          // keyActionType, offset 0
                byte macroIdx = km[off + 2];    // eventParam,    offset 2

                if (action == 0x09 && macroIdx >= 1 && macroIdx <= XG5FactoryBaseline.MacroSlotCount)
                    result.Add(macroIdx);
            }
        }

        /// <summary>
        /// Centralised dirty-mark for a single macro slot. Refreshes the
        /// HasDirtyMacros computed property and sets the global IsDirty.
        /// </summary>
        public void NotifyMacroDirty(MacroSlot slot)
        {
            // Raises CanExecuteChanged itself, because the save-macros predicate reads
            // HasDirtyMacros, which nothing else observes.
            if (slot == null) return;
            slot.MarkDirty();
            IsDirty = true;
            OnPropertyChanged(nameof(HasDirtyMacros));
            _saveMacrosCmd?.RaiseCanExecuteChanged();
        }

        // ─── Macro save ───
        //
        // Writes every dirty macro slot whose image differs from the last one read,
        // verifies each by reading it back, and retries the whole batch up to
        // SyncMaxRetries times.
        private async Task SaveMacrosAsync()
        {
            // All dirty images go into one RunExclusiveAsync call, each write followed by a
            // read-back; a mismatch throws, and the next attempt rewrites the whole batch.
            if (!_session.IsConnected) return;
            if (!HasDirtyMacros) return;
            IsMacroSaving = true;
            try
            {
                var dirtyMacros = new Dictionary<int, byte[]>();
                foreach (var slot in MacroSlots)
                {
                    if (!slot.IsDirty || !slot.IsLoaded || slot.Definition == null) continue;
                    byte[] image = slot.Definition.ToBytesOrNull();
                    // A slot whose image equals OriginalBytes, for example an edit undone by hand,
                    // is left out, as is one for which ToBytesOrNull gives null; both keep their
                    // dirty flag.
                    if (image != null && !BlockMatchesClean(image, slot.OriginalBytes))
                        dirtyMacros[slot.Index] = image;
                }

                if (dirtyMacros.Count == 0) return;

                Exception lastEx = null;
                for (int attempt = 1; attempt <= SyncMaxRetries; attempt++)
                {
                    if (!_session.IsConnected)
                    {
                        lastEx = new InvalidOperationException("Mouse disconnected. Reconnect and try again.");
                        break;
                    }
                    try
                    {
                        await _session.RunExclusiveAsync(async proto =>
                        {
                            foreach (var kv in dirtyMacros)
                            {
                                byte index = (byte)kv.Key;
                                proto.WriteMacro128(index, kv.Value);
                                if (!ByteArrayEqual(proto.ReadMacro128(index), kv.Value))
                                    throw new InvalidOperationException(string.Format("Macro #{0} write verification failed (readback mismatch).", index));
                            }
                            await Task.CompletedTask;
                        });
                        lastEx = null;
                        break;
                    }
                    catch (Exception ex)
                    {
                        lastEx = ex;
                        if (!_session.IsConnected) break;
                        // The wait comes only between attempts, so the third failure is reported
                        // at once.
                        if (attempt < SyncMaxRetries) await Task.Delay(SyncRetryDelayMs);
                    }
                }

                if (lastEx != null)
                {
                    string msg = !_session.IsConnected
                        ? Loc.T("Msg_MacroSaveDisconnected")
                        : string.Format(Loc.T("Msg_MacroSaveFailed"), SyncMaxRetries, lastEx.Message);
                    AppDialog.Show(msg, Loc.T("Msg_SaveMacrosTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only written slots lose their dirty flag, and their image becomes the new
                // OriginalBytes for the next comparison.
                foreach (var slot in MacroSlots)
                {
                    if (slot.IsDirty && dirtyMacros.ContainsKey(slot.Index))
                    {
                        slot.IsDirty = false;
                        slot.OriginalBytes = dirtyMacros[slot.Index];
                    }
                }

                // IsDirty clears only when no macro and no draft block remain dirty.
                if (!HasDirtyMacros && !HasNonMacroDirtyState())
                    IsDirty = false;
                OnPropertyChanged(nameof(HasDirtyMacros));
                _saveMacrosCmd?.RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                AppDialog.Show(string.Format(Loc.T("Msg_MacroSaveUnexpected"), ex.Message), Loc.T("Msg_SaveMacrosTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsMacroSaving = false;
            }
        }

        private bool HasNonMacroDirtyState()
        {
            if (_draftProfile == null) return false;
            return _hasNonMacroDirty;
        }

        /// <summary>
        /// Recomputes whether the profile, LED or key-matrix drafts differ from
        /// what was last read from the mouse.
        /// </summary>
        private void SetNonMacroDirty()
        {
            // A null draft or clean block counts as matching, so before any profile has loaded
            // this flag is false.
            _hasNonMacroDirty = !BlockMatchesClean(_draftProfile, _cleanProfile)
                             || !BlockMatchesClean(_draftProfile0, _cleanProfile0)
                             || !BlockMatchesClean(_draftKeyMatrix, _cleanKeyMatrix);
            RefreshActivePalette();
            IsDirty = _hasNonMacroDirty || HasDirtyMacros;
        }

        private static bool BlockMatchesClean(byte[] draft, byte[] clean)
        {
            if (draft == null || clean == null) return true;
            return ByteArrayEqual(draft, clean);
        }

        private async Task SyncToDeviceAsync()
        {
            if (!_session.IsConnected) return;
            if (SelectedProfile == null || _draftProfile == null || _draftProfile.Length != 128) return;
            if (!IsDirty) return;

            IsSyncing = true;
            try
            {
                // Every changed block, the report rate, the dirty macros and any replication are
                // copied before writing, so UI edits made during the await do not change what is
                // sent.
                byte p = SelectedProfile.Index;

                byte[] payload = null;
                if (!BlockMatchesClean(_draftProfile, _cleanProfile))
                    payload = (byte[])_draftProfile.Clone();

                byte[] payload0 = null;
                if (!BlockMatchesClean(_draftProfile0, _cleanProfile0))
                    payload0 = (byte[])_draftProfile0.Clone();

                byte[] payloadKm = null;
                if (!BlockMatchesClean(_draftKeyMatrix, _cleanKeyMatrix))
                    payloadKm = (byte[])_draftKeyMatrix.Clone();

                byte rate = PendingReportRate;

                var dirtyMacros = new Dictionary<int, byte[]>();
                foreach (var slot in MacroSlots)
                {
                    if (!slot.IsDirty || !slot.IsLoaded || slot.Definition == null) continue;
                    byte[] image = slot.Definition.ToBytesOrNull();
                    if (image != null && !BlockMatchesClean(image, slot.OriginalBytes))
                        dirtyMacros[slot.Index] = image;
                }

                // A profile-switch button the user chose to copy to every profile.
                int replicateSlot = _replicateSwitchSlot;
                byte[] replicateBytes = null;
                // Replication needs the slot to still hold a profile-switch action in the draft;
                // if it was reassigned after the user accepted, nothing is copied.
                if (replicateSlot >= 0 && _draftKeyMatrix != null && replicateSlot * 4 + 3 < _draftKeyMatrix.Length
                    && _draftKeyMatrix[replicateSlot * 4] == ACTION_PROFILE_SWITCH)
                {
                    replicateBytes = new byte[4];
                    Array.Copy(_draftKeyMatrix, replicateSlot * 4, replicateBytes, 0, 4);
                }

                Exception lastEx = null;
                // The written flags live outside the retry loop: a block already written and
                // verified is skipped on the next attempt, while the remaining blocks and all
                // macros are sent again.
                bool profileWritten = false;
                bool profile0Written = false;
                bool keyMatrixWritten = false;
                bool replicated = false;

                for (int attempt = 1; attempt <= SyncMaxRetries; attempt++)
                {
                    if (!_session.IsConnected)
                    {
                        lastEx = new InvalidOperationException("Mouse disconnected. Reconnect and try again.");
                        break;
                    }
                    try
                    {
                        await _session.RunExclusiveAsync(async proto =>
                        {
                            if (payload != null && !profileWritten)
                            {
                                proto.WriteProfileAttribute128(p, payload);
                                if (!ByteArrayEqual(proto.ReadProfileAttribute128(p), payload))
                                    throw new InvalidOperationException("Profile write verification failed (readback mismatch).");
                                profileWritten = true;
                                // The clean copy is updated as soon as the block verifies, so if a
                                // later step fails this block no longer counts as changed.
                                _cleanProfile = (byte[])payload.Clone();
                            }

                            if (payload0 != null && !profile0Written)
                            {
                                proto.WriteProfileAttribute128(0, payload0);
                                if (!ByteArrayEqual(proto.ReadProfileAttribute128(0), payload0))
                                    throw new InvalidOperationException("LED color write verification failed (readback mismatch).");
                                profile0Written = true;
                                _cleanProfile0 = (byte[])payload0.Clone();
                            }

                            if (payloadKm != null && !keyMatrixWritten)
                            {
                                proto.WriteKeyMatrix128(p, payloadKm);
                                if (!ByteArrayEqual(proto.ReadKeyMatrix128(p), payloadKm))
                                    throw new InvalidOperationException("Key matrix write verification failed (readback mismatch).");
                                keyMatrixWritten = true;
                                _cleanKeyMatrix = (byte[])payloadKm.Clone();
                            }

                            if (replicateBytes != null && !replicated)
                            {
                                // Each other profile's matrix is read fresh and only the four
                                // bytes at the same slot are replaced, so the rest of its
                                // assignments stay as they were.
                                foreach (var other in Profiles)
                                {
                                    if (other.Index == p) continue;
                                    byte[] km = proto.ReadKeyMatrix128(other.Index);
                                    int off = replicateSlot * 4;
                                    if (off + 3 >= km.Length) continue;
                                    // A profile whose entry already matches is not rewritten.
                                    if (km[off] == replicateBytes[0] && km[off + 1] == replicateBytes[1]
                                        && km[off + 2] == replicateBytes[2] && km[off + 3] == replicateBytes[3]) continue;

                                    Array.Copy(replicateBytes, 0, km, off, 4);
                                    proto.WriteKeyMatrix128(other.Index, km);
                                    if (!ByteArrayEqual(proto.ReadKeyMatrix128(other.Index), km))
                                        throw new InvalidOperationException("Key matrix write verification failed on profile " + other.Index.ToString() + " (readback mismatch).");
                                }
                                replicated = true;
                            }

                            foreach (var kv in dirtyMacros)
                            {
                                byte index = (byte)kv.Key;
                                proto.WriteMacro128(index, kv.Value);
                                if (!ByteArrayEqual(proto.ReadMacro128(index), kv.Value))
                                    throw new InvalidOperationException(string.Format("Macro #{0} write verification failed (readback mismatch).", index));
                            }

                            // Report-rate errors are swallowed, so a failed rate command neither
                            // fails nor retries the sync; the rate byte also travels in the
                            // profile block at 0x40.
                            try { proto.SetReportRate(p, rate); }
                            catch { }

                            await Task.CompletedTask;
                        });
                        lastEx = null;
                        break;
                    }
                    catch (Exception ex)
                    {
                        lastEx = ex;
                        if (!_session.IsConnected) break;
                        if (attempt < SyncMaxRetries) await Task.Delay(SyncRetryDelayMs);
                    }
                }

                if (lastEx != null)
                {
                    string msg;
                    if (!_session.IsConnected)
                    {
                        msg = Loc.T("Msg_SyncDisconnected");
                        // The disconnect message adds whether the profile block itself was written
                        // before the link dropped.
                        msg += profileWritten ? Loc.T("Msg_SyncDisconnectedWritten") : Loc.T("Msg_SyncDisconnectedNotWritten");
                    }
                    else
                    {
                        msg = string.Format(Loc.T("Msg_SyncFailed"), SyncMaxRetries, lastEx.Message);
                    }
                    AppDialog.Show(msg, Loc.T("Msg_SyncTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                IsDirty = false;
                // The replication choice applies once; a successful sync resets it.
                _replicateSwitchSlot = -1;
                foreach (var slot in MacroSlots)
                {
                    if (slot.IsDirty && dirtyMacros.ContainsKey(slot.Index))
                    {
                        slot.IsDirty = false;
                        slot.OriginalBytes = dirtyMacros[slot.Index];
                    }
                }
                OnPropertyChanged(nameof(HasDirtyMacros));

                // Reading the profile back replaces the drafts with the device's state and clears
                // the dirty flags.
                await LoadProfileAsync(p);
                ShowStatus(Loc.T("Msg_SyncOk"));
            }
            catch (Exception ex)
            {
                AppDialog.Show(string.Format(Loc.T("Msg_SyncUnexpected"), ex.Message), Loc.T("Msg_SyncTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsSyncing = false;
            }
        }

        /// <summary>
        /// Two nulls count as equal, one null as not.
        /// </summary>
        private static bool ByteArrayEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        private async Task SaveThenSwitchProfileAsync()
        {
            // SyncToDeviceAsync returns without saving when nothing is dirty, so IsDirty
            // afterwards is the only test of success here.
            await SyncToDeviceAsync();
            if (_pendingProfileSwitch == null) return;

            var next = _pendingProfileSwitch;
            _pendingProfileSwitch = null;
            // A failed save leaves IsDirty set: the edits stay, and the combo goes back to their
            // profile.
            if (IsDirty)
            {
                OnPropertyChanged(nameof(SelectedProfile));
                return;
            }
            // The field is set directly so the setter's unsaved-changes prompt is not asked a
            // second time.
            _selectedProfile = next;
            OnPropertyChanged(nameof(SelectedProfile));
            await LoadProfileAsync(next.Index);
        }

        /// <summary>Runs the device poll only while connected, a profile is loaded and no write is in flight.</summary>
        private void UpdatePerformancePolling()
        {
            if (_session.IsConnected && SelectedProfile != null && !IsSyncing)
            {
                if (!_perfPollTimer.IsEnabled) _perfPollTimer.Start();
            }
            else if (_perfPollTimer.IsEnabled)
            {
                _perfPollTimer.Stop();
            }
        }

        /// <summary>
        /// After the device accepts, only the clicked stage is marked active; a failed call leaves
        /// the old marks until the next poll on the Performance tab.
        /// </summary>
        public async Task ActivateStageAsync(DpiStageItem stage)
        {
            if (stage == null || !stage.IsEnabled) return;
            if (SelectedProfile == null || !_session.IsConnected) return;
            if (IsSyncing || stage.IsActive) return;

            try
            {
                await _session.SetActiveStageAsync(SelectedProfile.Index, (byte)stage.Stage);
                foreach (var s in DpiStages)
                {
                    bool active = ReferenceEquals(s, stage);
                    if (s.IsActive != active) s.IsActive = active;
                }
            }
            catch { }
        }

        /// <summary>
        /// Each tick follows the device's active profile, mirrors its active DPI stage on the
        /// Performance tab, adopts a report rate changed on the mouse, and shows the active
        /// profile's rate in PollingRateText.
        /// </summary>
        private async Task PollDeviceStateAsync()
        {
            if (_pollBusy) return;
            _pollBusy = true;
            try
            {
                if (!_session.IsConnected) return;
                if (SelectedProfile == null) return;
                if (IsSyncing) return;

                AdoptDeviceActiveProfile(await _session.GetCurrentProfileAsync());

                if (SelectedTab == MainTab.Performance)
                {
                    byte activeStage = await _session.GetActiveStageAsync(SelectedProfile.Index);
                    // Stage numbers outside 1 to 8 are ignored, so a bad reply does not clear
                    // every stage's mark.
                    if (activeStage >= 1 && activeStage <= 8)
                    {
                        foreach (var s in DpiStages)
                        {
                            bool isActive = s.Stage == activeStage;
                            if (s.IsActive != isActive) s.IsActive = isActive;
                        }
                    }
                }

                byte rate = await _session.GetReportRateAsync(SelectedProfile.Index);
                AdoptDeviceReportRate(rate);

                // When the running profile is not the one being edited, its rate is read
                // separately for the header text.
                var active = ActiveProfile;
                if (active == null || active.Index == SelectedProfile.Index)
                {
                    SetActiveReportRate(rate);
                    return;
                }
                SetActiveReportRate(await _session.GetReportRateAsync(active.Index));
            }
            finally
            {
                _pollBusy = false;
            }
        }

        /// <summary>
        /// Takes over a report rate changed on the device itself, unless the user
        /// has an unsaved rate edit of their own.
        /// </summary>
        private void AdoptDeviceReportRate(byte rate)
        {
            // Draft and clean byte 0x40 are set together, so a change made on the mouse is adopted
            // without marking the page dirty. If the user has an unsaved rate edit, the draft byte
            // differs from the clean one and the device value is ignored.
            if (rate != 0x01 && rate != 0x02 && rate != 0x04 && rate != 0x08) return;
            if (rate == _pendingReportRate) return;
            if (_draftProfile == null || _draftProfile.Length != 128) return;
            if (_cleanProfile == null || _cleanProfile.Length != 128) return;
            if (_draftProfile[64] != _cleanProfile[64]) return;

            _pendingReportRate = rate;
            UpdateDraftReportRate();
            _cleanProfile[64] = _draftProfile[64];
            OnPropertyChanged(nameof(PendingReportRate));
        }

        private void DpiItemChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_loadingProfileUi) return;
            if (_draftProfile == null || _draftProfile.Length != 128) return;

            var stage = (DpiStageItem)sender;
            int i = stage.Stage - 1;
            if (i < 0 || i >= 8) return;

            if (e.PropertyName == nameof(DpiStageItem.IsEnabled))
            {
                // Stage s maps to bit s - 1 of byte 0x64; disabling stage 2 turns 0x07 into 0x05.
                byte mask = _draftProfile[100];
                if (stage.IsEnabled)
                    mask = (byte)(mask | (1 << i));
                else
                    mask = (byte)(mask & ~(1 << i));
                _draftProfile[100] = mask;
                SetNonMacroDirty();
                return;
            }

            if (e.PropertyName == nameof(DpiStageItem.Dpi))
            {
                // DpiToRaw snaps the value, the raw byte goes to both 0x54 + i and the mirror
                // table at 0x5C + i, and the snapped DPI is pushed back into the item.
                byte raw = MouseProtocol.DpiToRaw(stage.Dpi, out int snapped);
                _draftProfile[84 + i] = raw;
                _draftProfile[92 + i] = raw;
                stage.Dpi = snapped;

                // DPI values above the raw range are remembered for display only.
                if (SelectedProfile != null)
                {
                    string key = _driver.Descriptor.Key;
                    // DPI above the hardware maximum is remembered per device, profile and stage,
                    // so ApplyDpiFromDraft can show it again when the raw byte is 0xFF.
                    if (snapped > MouseProtocol.DpiHardwareMax)
                        DpiDisplayStore.Save(key, SelectedProfile.Index, stage.Stage, snapped);
                    else
                        DpiDisplayStore.Clear(key, SelectedProfile.Index, stage.Stage);
                }
                SetNonMacroDirty();
                return;
            }

            if (e.PropertyName == nameof(DpiStageItem.Hue) ||
                e.PropertyName == nameof(DpiStageItem.Sat) ||
                e.PropertyName == nameof(DpiStageItem.Val) ||
                e.PropertyName == nameof(DpiStageItem.Hex) ||
                e.PropertyName == nameof(DpiStageItem.SelectedColor))
            {
                // Stage colours are three bytes from 0x68 + i*3, matching what ApplyDpiFromDraft
                // reads.
                int off = 104 + i * 3;
                if (off + 2 >= _draftProfile.Length) return;
                Color c = stage.SelectedColor;
                _draftProfile[off] = c.R;
                _draftProfile[off + 1] = c.G;
                _draftProfile[off + 2] = c.B;
                SetNonMacroDirty();
            }
        }

        // ─── Diagnostics ───

        public bool IsDebugOpen
        {
            get => _isDebugOpen;
            set
            {
                _isDebugOpen = value;
                OnPropertyChanged(nameof(IsDebugOpen));
                // Each opening starts a fresh dump without awaiting it; closing does nothing else.
                if (value) RefreshDebugDumpAsync();
            }
        }

        public string DebugDump
        {
            get => _debugDump;
            set { _debugDump = value; OnPropertyChanged(nameof(DebugDump)); }
        }

        public bool IsDebugLoading
        {
            get => _isDebugLoading;
            set { _isDebugLoading = value; OnPropertyChanged(nameof(IsDebugLoading)); }
        }

        /// <summary>
        /// A new command object is built on each read of this property.
        /// </summary>
        public ICommand RefreshDebugCommand => new RelayCommand(_ => RefreshDebugDumpAsync(), null);

        public ICommand CopyDebugCommand => new RelayCommand(_ => CopyDebugToClipboard(), null);

        public ICommand FactoryResetCommand => _factoryResetCmd ?? (_factoryResetCmd =
            new RelayCommand(_ => FactoryResetAsync(), null));

        /// <summary>
        /// Appends one timestamped line with the exception text to a file beside the debug dump;
        /// logging errors are swallowed so they cannot block the failure dialog.
        /// </summary>
        private static void LogResetError(Exception ex)
        {
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(DumpFilePath), "factory-reset-error.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, string.Format("{0}  {1}{2}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ex, Environment.NewLine));
            }
            catch { }
        }

        /// <summary>
        /// Integer percent of blocks done: 56 of 112 gives 50, and a total of 0 gives 0.
        /// </summary>
        private void ReportResetProgress(int done, int total)
        {
            int percent = total > 0 ? done * 100 / total : 0;
            if (percent > 100) percent = 100;
            SyncStatusMessage = string.Format(Loc.T("Reset_Progress"), percent);
        }

        /// <summary>Lists every block that differs from the factory baseline.</summary>
        private async Task<List<string>> ScanFactoryDeviationsAsync()
        {
            var differing = new List<string>();
            int scanned = 0;
            // 112 counts the attribute block and key matrix of profiles 0 to 5 plus one hundred
            // macro slots, in the order they are read below.
            int total = 112;

            await _session.RunExclusiveAsync(async proto =>
            {
                for (byte p = 0; p <= 5; p++)
                {
                    ReportResetProgress(++scanned, total);
                    if (!ByteArrayEqual(proto.ReadProfileAttribute128(p), XG5FactoryBaseline.ProfileAttr(p)))
                        differing.Add("profile " + p.ToString());

                    ReportResetProgress(++scanned, total);
                    if (!ByteArrayEqual(proto.ReadKeyMatrix128(p), XG5FactoryBaseline.KeyMatrix(p)))
                        differing.Add("key matrix " + p.ToString());
                }
                for (int i = 1; i <= XG5FactoryBaseline.MacroSlotCount; i++)
                {
                    byte slot = (byte)i;
                    ReportResetProgress(++scanned, total);
                    if (!ByteArrayEqual(proto.ReadMacro128(slot), XG5FactoryBaseline.Macro(slot)))
                        differing.Add("macro " + slot.ToString());
                }
                await Task.CompletedTask;
            });

            return differing;
        }

        /// <summary>
        /// Runs in two phases: a read-only scan that lists blocks differing from the baseline,
        /// then, after confirmation, a restore that rewrites only differing blocks. IsSyncing is
        /// held during each phase so polling stops and the save command stays off; the confirmation
        /// dialog runs with both flags off.
        /// </summary>
        private async Task FactoryResetAsync()
        {
            if (!_session.IsConnected)
            {
                AppDialog.Show(Loc.T("Msg_NotConnected"), Loc.T("Msg_FactoryResetTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Validate returns null for a usable baseline; any message blocks the reset before
            // anything is read.
            string baselineError = XG5FactoryBaseline.Validate();
            if (baselineError != null)
            {
                AppDialog.Show(baselineError + "\n\nFactory reset is disabled until the capture is rebuilt.",
                    Loc.T("Msg_FactoryResetTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The scan alone sets the overlay and stops polling, because it reads 112 blocks.
            IsSyncing = true;
            IsFactoryResetting = true;
            List<string> differing;
            try
            {
                differing = await ScanFactoryDeviationsAsync();
            }
            catch (Exception ex)
            {
                IsSyncing = false;
                IsFactoryResetting = false;
                SyncStatusMessage = string.Empty;
                LogResetError(ex);
                AppDialog.Show(Loc.T("Msg_ResetFailed"), Loc.T("Msg_FactoryResetTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Both flags are dropped before the dialogs, so none of them is shown over the
            // spinner.
            IsSyncing = false;
            IsFactoryResetting = false;
            SyncStatusMessage = string.Empty;

            if (differing.Count == 0)
            {
                AppDialog.Show(Loc.T("Msg_ResetDone"), Loc.T("Msg_FactoryResetTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (AppDialog.Show(Loc.T("Msg_ResetConfirm"), Loc.T("Msg_FactoryResetTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            IsSyncing = true;
            IsFactoryResetting = true;
            SyncStatusMessage = Loc.T("Sync_WritingProfiles");
            try
            {
                int done = 0;
                int total = 112;

                // Writes one block back to its baseline only when it differs, and verifies it.
                async Task RestoreBlockAsync(string label, byte[] want, Func<byte[]> read, Action<byte[]> write)
                {
                    // Each block is read again here, so one that changed between scan and restore
                    // is still handled; a matching block costs one read and no write. A write
                    // sends a clone of the baseline bytes, and each verified write is followed by
                    // a 30 ms pause.
                    ReportResetProgress(++done, total);
                    if (ByteArrayEqual(read(), want)) return;
                    write((byte[])want.Clone());
                    if (!ByteArrayEqual(read(), want))
                        throw new InvalidOperationException(string.Format("{0}: write verification failed (readback mismatch).", label));
                    await Task.Delay(30);
                }

                await _session.RunExclusiveAsync(async proto =>
                {
                    for (byte pi = 0; pi <= 5; pi++)
                    {
                        byte profile = pi;
                        await RestoreBlockAsync(string.Format("profile {0}", profile), XG5FactoryBaseline.ProfileAttr(profile),
                            () => proto.ReadProfileAttribute128(profile), b => proto.WriteProfileAttribute128(profile, b));
                        await RestoreBlockAsync(string.Format("key matrix {0}", profile), XG5FactoryBaseline.KeyMatrix(profile),
                            () => proto.ReadKeyMatrix128(profile), b => proto.WriteKeyMatrix128(profile, b));
                    }
                    for (int i = 1; i <= XG5FactoryBaseline.MacroSlotCount; i++)
                    {
                        byte slot = (byte)i;
                        await RestoreBlockAsync(string.Format("macro {0}", slot), XG5FactoryBaseline.Macro(slot),
                            () => proto.ReadMacro128(slot), b => proto.WriteMacro128(slot, b));
                    }
                    // Profile 1 is made current on the device after all blocks are restored.
                    proto.TrySetCurrentProfileIndex(1, 5);
                    await Task.Delay(50);
                });

                // Macro slots are emptied in memory and _macrosLoaded is cleared, so the next
                // Macros tab visit reads them all from the device.
                _macrosLoaded = false;
                foreach (var slot in MacroSlots)
                {
                    slot.Definition = null;
                    slot.IsDirty = false;
                    slot.OriginalBytes = null;
                    slot.RefreshDisplay();
                }
                OnPropertyChanged(nameof(HasDirtyMacros));

                // LoadProfileAsync also clears IsDirty; the selection change below then finds
                // nothing dirty and asks no question.
                await LoadProfileAsync(1);
                foreach (var p in Profiles)
                {
                    if (p.Index == 1)
                    {
                        SelectedProfile = p;
                        break;
                    }
                }

                IsDirty = false;
                _hasNonMacroDirty = false;
                AppDialog.Show(Loc.T("Msg_ResetDone"), Loc.T("Msg_FactoryResetTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LogResetError(ex);
                AppDialog.Show(Loc.T("Msg_ResetFailed"), Loc.T("Msg_FactoryResetTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsSyncing = false;
                IsFactoryResetting = false;
                SyncStatusMessage = string.Empty;
            }
        }

        /// <summary>
        /// Builds the dump in stages and publishes an interim copy after the live state, so the
        /// view shows something while the slower key-matrix and macro reads run; the finished text
        /// is also written to DumpFilePath.
        /// </summary>
        private async Task RefreshDebugDumpAsync()
        {
            if (!_session.IsConnected)
            {
                DebugDump = "Device not connected.";
                return;
            }

            IsDebugLoading = true;
            DebugDump = "Reading all profiles from hardware...";
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine(string.Format("CYRITRA — Full Profile Dump — {0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                sb.AppendLine(string.Format("Firmware: {0}", FirmwareText));
                sb.AppendLine(new string('═', 72));

                var attrs = new byte[6][];
                var attrErrors = new string[6];
                for (byte p = 0; p <= 5; p++)
                {
                    try { attrs[p] = await _session.ReadProfileAsync(p); }
                    catch (Exception ex) { attrErrors[p] = ex.Message; }
                }

                await AppendLiveDeviceStateAsync(sb, attrs);
                // The interim copy holds the header and live state only; the block dumps are added
                // after it.
                DebugDump = sb.ToString();

                for (byte p = 0; p <= 5; p++)
                {
                    sb.AppendLine();
                    string title = p == 0 ? "PROFILE 0 (LED/Global)" : string.Format("PROFILE {0}", p);
                    sb.AppendLine(string.Format("══════════ {0} — Attribute ══════════", title));
                    if (attrs[p] != null)
                        FormatHexDump(sb, attrs[p]);
                    else
                        sb.AppendLine(string.Format("  ERROR reading: {0}", attrErrors[p]));

                    if (p >= 1)
                    {
                        sb.AppendLine();
                        sb.AppendLine(string.Format("══════════ PROFILE {0} — Key Matrix ══════════", p));
                        try
                        {
                            byte[] km = await _session.ReadKeyMatrixAsync(p);
                            FormatHexDump(sb, km);
                        }
                        catch (Exception ex)
                        {
                            sb.AppendLine(string.Format("  ERROR reading: {0}", ex.Message));
                        }
                    }
                }

                sb.AppendLine();
                sb.AppendLine(new string('═', 72));
                sb.AppendLine("MACRO INFO BLOCKS (0x8E) — read-only");
                sb.AppendLine(new string('═', 72));
                for (byte i = 1; i <= 4; i++)
                {
                    sb.AppendLine();
                    sb.AppendLine(string.Format("══════════ Macro Info Block #{0} ══════════", i));
                    try
                    {
                        byte[] info = await _session.ReadMacroInfoAsync(i);
                        FormatHexDump(sb, info);
                        sb.AppendLine(string.Format("  → {0}", DescribeBlock(info)));
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine(string.Format("  ERROR reading: {0}", ex.Message));
                    }
                }

                sb.AppendLine();
                sb.AppendLine(new string('═', 72));
                sb.AppendLine("MACRO SLOTS (0x8F) — read-only summary, slots 1..100");
                sb.AppendLine(new string('═', 72));
                // Counts slots whose bytes are not all zero; the final line reports it out of the
                // fixed 100.
                int nonEmpty = 0;
                for (byte i = 1; i <= XG5FactoryBaseline.MacroSlotCount; i++)
                {
                    try
                    {
                        byte[] macro = await _session.ReadMacroAsync(i);
                        string desc = DescribeBlock(macro);
                        // Empty slots are left out of the list and show only in the total.
                        if (desc != "all zeros")
                        {
                            nonEmpty++;
                            sb.AppendLine(string.Format("  Slot {0,3}: {1}", i, desc));
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine(string.Format("  Slot {0,3}: ERROR {1}", i, ex.Message));
                    }
                }
                sb.AppendLine(string.Format("  → {0} of 100 slots hold non-zero bytes.", nonEmpty));

                sb.AppendLine();
                sb.AppendLine(new string('═', 72));
                sb.AppendLine("IN-MEMORY DRAFTS (unsaved changes)");
                sb.AppendLine(new string('═', 72));
                byte selected = SelectedProfile != null ? SelectedProfile.Index : (byte)0;
                sb.AppendLine();
                sb.AppendLine("══════════ Draft Profile 0 (LED) ══════════");
                FormatHexDump(sb, _draftProfile0);
                sb.AppendLine();
                sb.AppendLine(string.Format("══════════ Draft Profile {0} (Active) ══════════", selected));
                FormatHexDump(sb, _draftProfile);
                sb.AppendLine();
                sb.AppendLine(string.Format("══════════ Draft Key Matrix (Profile {0}) ══════════", selected));
                FormatHexDump(sb, _draftKeyMatrix);
                sb.AppendLine();
                sb.AppendLine(string.Format("IsDirty: {0}", IsDirty));

                DebugDump = sb.ToString();
                TryWriteDumpToDisk(DebugDump);
            }
            catch (Exception ex)
            {
                DebugDump = string.Format("Error: {0}", ex.Message);
            }
            finally
            {
                IsDebugLoading = false;
            }
        }

        /// <summary>
        /// All reads run in one exclusive session call, and per-profile errors go into the table
        /// while the loop continues.
        /// </summary>
        private async Task AppendLiveDeviceStateAsync(StringBuilder sb, byte[][] attrs)
        {
            sb.AppendLine();
            sb.AppendLine("══════════ LIVE DEVICE STATE — asked of the firmware ══════════");
            try
            {
                await _session.RunExclusiveAsync(proto =>
                {
                    sb.AppendLine(string.Format("  Active profile (0x82): {0}", proto.GetCurrentProfile()));
                    sb.AppendLine();
                    sb.AppendLine("  Profile   report rate (0x83)      profile byte 0x40        stage (0x84)");
                    for (byte p = 1; p <= 5; p++)
                    {
                        try
                        {
                            byte rate = proto.GetReportRate(p, out byte[] rawRate);
                            byte stage = proto.GetCurrentDpiStageRaw(p, out byte[] rawStage);
                            byte[] attr = attrs != null && p < attrs.Length ? attrs[p] : null;
                            // Compares byte 0x40 of the attribute block read earlier with the live
                            // rate and marks a difference.
                            string stored = attr != null && attr.Length == 128
                                ? DescribeReportRate(attr[64]) + (attr[64] == rate ? "" : "  <-- DIFFERS")
                                : "not read";
                            sb.AppendLine(string.Format("  {0,-9} {1,-22} {2,-24} {3}", p, DescribeReportRate(rate), stored, stage));
                            sb.AppendLine(string.Format("            raw 0x83: {0}    raw 0x84: {1}",
                                BitConverter.ToString(rawRate), BitConverter.ToString(rawStage)));
                        }
                        catch (Exception ex)
                        {
                            sb.AppendLine(string.Format("  {0,-9} ERROR: {1}", p, ex.Message));
                        }
                    }
                    return Task.CompletedTask;
                });
            }
            catch (Exception ex)
            {
                sb.AppendLine(string.Format("  ERROR reading live state: {0}", ex.Message));
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Unknown bytes are printed in hex, so 0x03 gives "0x03 = unknown".
        /// </summary>
        private static string DescribeReportRate(byte rate)
        {
            switch (rate)
            {
                case 0x01: return "0x01 = 1000 Hz";
                case 0x02: return "0x02 = 500 Hz";
                case 0x04: return "0x04 = 250 Hz";
                case 0x08: return "0x08 = 125 Hz";
                default:   return string.Format("0x{0:X2} = unknown", rate);
            }
        }

        /// <summary>
        /// Clipboard errors are swallowed; WPF's SetText can throw when another process holds the
        /// clipboard.
        /// </summary>
        private void CopyDebugToClipboard()
        {
            if (string.IsNullOrEmpty(_debugDump)) return;
            try { Clipboard.SetText(_debugDump); }
            catch { }
        }

        /// <summary>
        /// Prints sixteen bytes per row with the row offset in hex, then an ASCII column in which
        /// bytes outside 32 to 126 show as '.'. A 128-byte block gives rows 0x00 to 0x70, and a
        /// short last row is padded so the ASCII column lines up.
        /// </summary>
        private static void FormatHexDump(StringBuilder sb, byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                sb.AppendLine("  (null / empty)");
                return;
            }

            sb.Append("ADDR  ");
            for (int col = 0; col < 16; col++)
                sb.AppendFormat(" {0:X2}", col);
            sb.AppendLine("   ASCII");
            sb.AppendLine("────────────────────────────────────────────────────────────────");

            for (int row = 0; row < data.Length; row += 16)
            {
                sb.AppendFormat("0x{0:X2}  ", row);
                for (int col = 0; col < 16; col++)
                {
                    int i = row + col;
                    if (i < data.Length)
                        sb.AppendFormat(" {0:X2}", data[i]);
                    else
                        sb.Append("   ");
                }
                sb.Append("   ");
                for (int col = 0; col < 16; col++)
                {
                    int i = row + col;
                    if (i >= data.Length) continue;
                    byte b = data[i];
                    sb.Append(b < 32 || b >= 127 ? '.' : (char)b);
                }
                sb.AppendLine();
            }
        }

        public bool IsCaptureRunning
        {
            get => _isCaptureRunning;
            set { _isCaptureRunning = value; OnPropertyChanged(nameof(IsCaptureRunning)); }
        }

        public ICommand ExportCaptureCommand => new RelayCommand(_ => ExportBaselineCaptureAsync(), null);

        /// <summary>
        /// Reads every block twice and writes them to a text file that can serve
        /// as a factory baseline.
        /// </summary>
        private async Task ExportBaselineCaptureAsync()
        {
            // 116 blocks in total: six attribute blocks, six key matrices, four macro info blocks
            // and one hundred macro slots. Each section holds the first read as rows of hex bytes;
            // blocks whose two reads differ still count as captured and are listed as unstable.
            if (!_session.IsConnected)
            {
                AppDialog.Show(Loc.T("Msg_NotConnected"), "Capture", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            IsCaptureRunning = true;
            var sb = new StringBuilder();
            var unstable = new List<string>();
            int captured = 0;
            try
            {
                sb.AppendLine(string.Format("# XG5 baseline capture — {0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                sb.AppendLine(string.Format("# Firmware: {0}", FirmwareText));
                sb.AppendLine("# Every block read twice; mismatches listed at the end of this file.");
                sb.AppendLine();

                for (byte i = 0; i <= 5; i++)
                {
                    byte p = i;
                    if (await AppendCaptureBlockAsync(sb, "profile." + p.ToString(), () => _session.ReadProfileAsync(p), unstable))
                        captured++;
                    if (await AppendCaptureBlockAsync(sb, "keymatrix." + p.ToString(), () => _session.ReadKeyMatrixAsync(p), unstable))
                        captured++;
                }

                for (byte i = 1; i <= 4; i++)
                {
                    byte idx = i;
                    if (await AppendCaptureBlockAsync(sb, "macroinfo." + idx.ToString(), () => _session.ReadMacroInfoAsync(idx), unstable))
                        captured++;
                }

                for (byte i = 1; i <= XG5FactoryBaseline.MacroSlotCount; i++)
                {
                    byte idx = i;
                    SyncStatusMessage = string.Format("Capturing macro {0}/100", idx);
                    if (await AppendCaptureBlockAsync(sb, "macro." + idx.ToString(), () => _session.ReadMacroAsync(idx), unstable))
                        captured++;
                }

                // The fixed 116 is the total the loops above try to read.
                sb.AppendLine(string.Format("# Blocks captured: {0} of 116", captured));
                if (unstable.Count > 0)
                {
                    sb.AppendLine("# UNSTABLE OR FAILED — do not use this capture until resolved:");
                    foreach (string line in unstable)
                        sb.AppendLine("#   " + line);
                }

                string path = Path.Combine(Path.GetDirectoryName(DumpFilePath),
                    string.Format("xg5-capture-{0}.txt", DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, sb.ToString());

                string summary = unstable.Count == 0
                    ? "All blocks read identically twice."
                    : string.Format("{0} block(s) unstable or unreadable — see the file.", unstable.Count);
                AppDialog.Show(string.Format("Captured {0} of 116 blocks.\n{1}\n\n{2}", captured, path, summary), "Capture",
                    MessageBoxButton.OK,
                    captured == 116 && unstable.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppDialog.Show("Capture failed: " + ex.Message, "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsCaptureRunning = false;
                SyncStatusMessage = "";
            }
        }

        /// <summary>
        /// Returns false only when a read throws, and then writes no section, so a failed block is
        /// absent from the file and listed only at the end.
        /// </summary>
        private static async Task<bool> AppendCaptureBlockAsync(StringBuilder sb, string section, Func<Task<byte[]>> read, List<string> unstable)
        {
            byte[] first;
            byte[] second;
            try
            {
                first = await read();
                second = await read();
            }
            catch (Exception ex)
            {
                unstable.Add(string.Format("{0}: read failed — {1}", section, ex.Message));
                return false;
            }

            // Two differing reads are recorded but the first is still written out.
            if (!ByteArrayEqual(first, second))
                unstable.Add(string.Format("{0}: two reads differed", section));

            sb.AppendLine("[" + section + "]");
            for (int row = 0; row < first.Length; row += 16)
            {
                var line = new StringBuilder();
                for (int col = 0; col < 16 && row + col < first.Length; col++)
                {
                    if (col > 0) line.Append(' ');
                    line.Append(first[row + col].ToString("X2"));
                }
                sb.AppendLine(line.ToString());
            }
            sb.AppendLine();
            return true;
        }

        /// <summary>
        /// Fixed path under the user's local application-data folder; the reset log and capture
        /// files go into the same directory.
        /// </summary>
        internal static string DumpFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyriTra", "xg5-debug-dump.txt");

        /// <summary>
        /// Failures are ignored; the dump remains in the view either way.
        /// </summary>
        private static void TryWriteDumpToDisk(string text)
        {
            try
            {
                string path = DumpFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
            }
            catch { }
        }

        /// <summary>
        /// Tests whether a 128-byte block equals the active draft profile under some rotation. For
        /// shift s it compares data[i] with profile[(i + s) % 128] and reports (128 - s) % 128: a
        /// block equal to the profile moved three bytes later (data[3] = profile[0]) matches at s =
        /// 125 and is reported as rotated by 3.
        /// </summary>
        private string DescribeBlock(byte[] data)
        {
            if (data == null || data.Length == 0) return "null / empty";

            int zeros = 0;
            for (int i = 0; i < data.Length; i++)
                if (data[i] == 0) zeros++;
            if (zeros == data.Length) return "all zeros";

            // Detect a copy of the active profile, possibly rotated.
            byte[] profile = _draftProfile;
            // Only 128-byte blocks are compared, and only while a draft profile is loaded.
            if (profile != null && profile.Length == 128 && data.Length == 128)
            {
                for (int shift = 0; shift < 128; shift++)
                {
                    bool match = true;
                    for (int i = 0; i < 128 && match; i++)
                        if (data[i] != profile[(i + shift) % 128]) match = false;
                    if (match)
                        return string.Format("PROFILE ATTRIBUTE DATA — matches the active profile rotated by {0} bytes", (128 - shift) % 128);
                }
            }

            // Otherwise the count of non-zero bytes is reported, for example "17 non-zero bytes of
            // 128".
            return string.Format("{0} non-zero bytes of {1}", data.Length - zeros, data.Length);
        }

        public string MacroTestDump
        {
            get => _macroTestDump;
            set { _macroTestDump = value; OnPropertyChanged(nameof(MacroTestDump)); }
        }

        public bool IsMacroTestLoading
        {
            get => _isMacroTestLoading;
            set { _isMacroTestLoading = value; OnPropertyChanged(nameof(IsMacroTestLoading)); }
        }

        public ICommand TestMacroCommand => new RelayCommand(_ => TestMacroDumpAsync(), null);

        public ICommand CopyMacroTestCommand => new RelayCommand(_ =>
        {
            if (string.IsNullOrEmpty(_macroTestDump)) return;
            try { Clipboard.SetText(_macroTestDump); }
            catch { }
        }, null);

        /// <summary>
        /// Four steps: dump the macro info blocks, list macro assignments in profiles 1 to 5, parse
        /// and re-serialize slots 1 to 3 plus every assigned slot, and round-trip a test macro
        /// through slot 100. Only step 4 writes to the mouse.
        /// </summary>
        private async Task TestMacroDumpAsync()
        {
            if (!_session.IsConnected)
            {
                MacroTestDump = "Device not connected.";
                return;
            }

            IsMacroTestLoading = true;
            MacroTestDump = "Reading macro data from hardware...";
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine(string.Format("CYRITRA — Macro Protocol Test — {0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                sb.AppendLine(string.Format("Firmware: {0}", FirmwareText));
                sb.AppendLine(new string('═', 72));

                // Step 1: macro memory information blocks
                sb.AppendLine();
                sb.AppendLine("STEP 1: MACRO MEMORY INFORMATION (0x8E)");
                sb.AppendLine(new string('─', 72));
                for (byte i = 1; i <= 4; i++)
                {
                    sb.AppendLine();
                    sb.AppendLine(string.Format("══════════ Macro Info Block #{0} ══════════", i));
                    try
                    {
                        byte[] info = await _session.ReadMacroInfoAsync(i);
                        FormatHexDump(sb, info);
                        bool empty = true;
                        for (int k = 0; k < info.Length; k++)
                        {
                            if (info[k] != 0) { empty = false; break; }
                        }
                        sb.AppendLine(empty ? "  → Block is empty (all zeros)" : "  → Block contains data ✓");
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine(string.Format("  ✗ ERROR: {0}", ex.Message));
                    }
                }

                // Step 2: macro assignments in the key matrices
                sb.AppendLine();
                sb.AppendLine(new string('═', 72));
                sb.AppendLine("STEP 2: SCANNING KEY MATRICES FOR MACRO ASSIGNMENTS (0x09)");
                sb.AppendLine(new string('─', 72));
                var macroIndicesFound = new HashSet<byte>();
                for (byte profile = 1; profile <= 5; profile++)
                {
                    try
                    {
                        byte[] km = await _session.ReadKeyMatrixAsync(profile);
                        for (int slot = 0; slot < 16; slot++)
                        {
                            int off = slot * 4;
                            if (off + 3 >= km.Length) break;
                            byte action = km[off];
                            byte type = km[off + 1];
                            byte macroIdx = km[off + 2];
                            if (action == 0x09 && macroIdx >= 1 && macroIdx <= XG5FactoryBaseline.MacroSlotCount)
                            {
                                macroIndicesFound.Add(macroIdx);
                                string typeName = "Normal";
                                if (type == 1) typeName = "Loop";
                                else if (type == 2) typeName = "Hold";
                                sb.AppendLine(string.Format("  Profile {0}, Slot {1}: Macro #{2} (Type: {3})", profile, slot, macroIdx, typeName));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine(string.Format("  Profile {0}: ERROR reading key matrix — {1}", profile, ex.Message));
                    }
                }
                if (macroIndicesFound.Count == 0)
                    sb.AppendLine("  No macro assignments found in any profile.");
                else
                    sb.AppendLine(string.Format("  → Found {0} unique macro(s) referenced: {1}", macroIndicesFound.Count,
                        string.Join(", ", macroIndicesFound.OrderBy(x => x).Select(x => "#" + x.ToString()))));

                // Step 3: read macros and round-trip them through the model
                sb.AppendLine();
                sb.AppendLine(new string('═', 72));
                sb.AppendLine("STEP 3: READING MACRO DATA (0x8F) + MODEL PARSE TEST");
                sb.AppendLine(new string('─', 72));
                // Slots 1 to 3 are always read as a baseline, plus every assigned index; the set
                // removes overlaps.
                var toRead = new HashSet<byte> { 1, 2, 3 };
                foreach (byte idx in macroIndicesFound) toRead.Add(idx);
                foreach (byte idx in toRead.OrderBy(x => x))
                {
                    sb.AppendLine();
                    bool assigned = macroIndicesFound.Contains(idx);
                    sb.AppendLine(string.Format("══════════ Macro #{0} {1} ══════════", idx, assigned ? "(ASSIGNED)" : "(baseline test)"));
                    try
                    {
                        byte[] raw = await _session.ReadMacroAsync(idx);
                        FormatHexDump(sb, raw);
                        var model = MacroDefinition.FromBytes(raw);
                        FormatMacroFromModel(sb, model);
                        byte[] back = model.ToBytesOrNull();
                        // The first BlockSize bytes of the raw block are compared with the model's
                        // re-serialization; a null from ToBytesOrNull is reported as skipped.
                        if (back != null)
                        {
                            bool same = true;
                            for (int k = 0; k < MacroDefinition.BlockSize; k++)
                            {
                                if (raw[k] != back[k]) { same = false; break; }
                            }
                            sb.AppendLine(same ? "  Model round-trip: PASS ✓" : "  Model round-trip: MISMATCH (timing quantization expected)");
                        }
                        else
                        {
                            sb.AppendLine("  Model round-trip: SKIP (over capacity)");
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine(string.Format("  ✗ ERROR: {0}", ex.Message));
                    }
                }

                // Step 4: write a test macro to slot 100, read it back, then restore
                sb.AppendLine();
                sb.AppendLine(new string('═', 72));
                sb.AppendLine("STEP 4: MODEL-BASED WRITE/READ VERIFICATION (Macro #100)");
                sb.AppendLine(new string('─', 72));
                byte[] original = null;
                bool restorePending = false;
                try
                {
                    // Slot 100 is overwritten with a test macro and then written back from this
                    // copy. If a step in between throws, the catch below writes it back.
                    original = await _session.ReadMacroAsync(100);
                    sb.AppendLine("  Read original slot 100: OK ✓");

                    var testMacro = new MacroDefinition();
                    testMacro.RepeatCount = 2;
                    // The test macro presses two keys in nested order and releases them in
                    // reverse, with delays in between, and repeats twice.
                    testMacro.Actions.Add(MacroAction.KeyAction(MacroActionKind.KeyPress, 225, 10));
                    testMacro.Actions.Add(MacroAction.KeyAction(MacroActionKind.KeyPress, 26, 10));
                    testMacro.Actions.Add(MacroAction.PureDelay(150));
                    testMacro.Actions.Add(MacroAction.KeyAction(MacroActionKind.KeyRelease, 26, 10));
                    testMacro.Actions.Add(MacroAction.PureDelay(100));
                    testMacro.Actions.Add(MacroAction.KeyAction(MacroActionKind.KeyRelease, 225, 10));
                    sb.AppendLine(string.Format("  Built test macro: {0} actions, repeat={1}, capacity={2}/{3}",
                        testMacro.ActionCount, testMacro.RepeatCount, testMacro.SerializedPairCount, MacroDefinition.MaxActionPairs));

                    byte[] testData = testMacro.ToBytes();
                    sb.AppendLine("  Model.ToBytes(): OK ✓");
                    sb.AppendLine("  Serialized content:");
                    FormatMacroFromModel(sb, testMacro);

                    // Set just before the first write: a failure while reading the original leaves
                    // it false, so the catch never writes back a block that was never read.
                    restorePending = true;
                    await _session.WriteMacroAsync(100, testData);
                    sb.AppendLine("  Write to slot 100: OK ✓");

                    byte[] readBack = await _session.ReadMacroAsync(100);
                    sb.AppendLine("  Read back slot 100: OK ✓");

                    bool bytesMatch = true;
                    for (int k = 0; k < MacroDefinition.BlockSize; k++)
                    {
                        if (testData[k] != readBack[k]) { bytesMatch = false; break; }
                    }
                    if (bytesMatch)
                    {
                        sb.AppendLine("  ══ BYTE VERIFICATION PASSED ✓ ══");
                    }
                    else
                    {
                        sb.AppendLine("  ✗ BYTE VERIFICATION FAILED — Readback mismatch!");
                        sb.AppendLine("  Expected:");
                        FormatHexDump(sb, testData);
                        sb.AppendLine("  Got:");
                        FormatHexDump(sb, readBack);
                    }

                    var parsed = MacroDefinition.FromBytes(readBack);
                    // The model check compares repeat count, action count, and each action's kind
                    // and key code; delays are not compared.
                    bool modelMatch = parsed.RepeatCount == testMacro.RepeatCount && parsed.ActionCount == testMacro.ActionCount;
                    for (int k = 0; modelMatch && k < testMacro.ActionCount; k++)
                    {
                        var want = testMacro.Actions[k];
                        var got = parsed.Actions[k];
                        if (want.Kind != got.Kind || want.HidKeyCode != got.HidKeyCode) modelMatch = false;
                    }
                    sb.AppendLine(modelMatch
                        ? "  ══ MODEL VERIFICATION PASSED ✓ — Parse(readback) matches original ══"
                        : "  ✗ MODEL VERIFICATION FAILED — Parsed structure differs!");

                    // Normal path restore; the flag is cleared straight after, so a failure in the
                    // following read-back does not write slot 100 a second time.
                    await _session.WriteMacroAsync(100, original);
                    restorePending = false;
                    sb.AppendLine("  Restored original slot 100: OK ✓");

                    byte[] restored = await _session.ReadMacroAsync(100);
                    bool restoreOk = true;
                    for (int k = 0; k < MacroDefinition.BlockSize; k++)
                    {
                        if (original[k] != restored[k]) { restoreOk = false; break; }
                    }
                    sb.AppendLine(restoreOk ? "  Restore verified: OK ✓" : "  ✗ Restore verification failed!");
                }
                catch (Exception ex)
                {
                    sb.AppendLine(string.Format("  ✗ WRITE/READ TEST FAILED: {0}", ex.Message));
                    if (restorePending)
                    {
                        try
                        {
                            await _session.WriteMacroAsync(100, original);
                            sb.AppendLine("  Restored original slot 100: OK ✓");
                        }
                        catch (Exception restoreEx)
                        {
                            sb.AppendLine(string.Format("  ✗ Restore of slot 100 failed: {0}", restoreEx.Message));
                        }
                    }
                }

                sb.AppendLine();
                sb.AppendLine(new string('═', 72));
                sb.AppendLine("TEST COMPLETE");
                MacroTestDump = sb.ToString();
            }
            catch (Exception ex)
            {
                MacroTestDump = string.Format("Error: {0}", ex.Message);
            }
            finally
            {
                IsMacroTestLoading = false;
            }
        }

        /// <summary>
        /// Prints one row per action with a 1-based number; press, release and delay rows differ
        /// only in label and key column.
        /// </summary>
        private static void FormatMacroFromModel(StringBuilder sb, MacroDefinition macro)
        {
            if (macro == null)
            {
                sb.AppendLine("  (null macro)");
                return;
            }

            sb.AppendLine(string.Format("  Repeat count: {0}", macro.RepeatCount));
            if (macro.IsEmpty)
            {
                sb.AppendLine("  → Macro is empty (no actions)");
                return;
            }

            sb.AppendLine(string.Format("  Actions: {0}  |  Pairs used: {1}/{2}  |  Duration: {3}ms",
                macro.ActionCount, macro.SerializedPairCount, MacroDefinition.MaxActionPairs, macro.TotalDurationMs));
            sb.AppendLine("  ───────────────────────────────────────────────");
            sb.AppendLine("  #   Type      Delay      Key");
            sb.AppendLine("  ───────────────────────────────────────────────");
            for (int i = 0; i < macro.Actions.Count; i++)
            {
                var a = macro.Actions[i];
                switch (a.Kind)
                {
                    case MacroActionKind.KeyPress:
                        sb.AppendLine(string.Format("  {0,2}  ▼ MAKE    {1,5}ms    {2}", i + 1, a.DelayMs, MacroAction.HidKeyCodeToName(a.HidKeyCode)));
                        break;
                    case MacroActionKind.KeyRelease:
                        sb.AppendLine(string.Format("  {0,2}  ▲ BREAK   {1,5}ms    {2}", i + 1, a.DelayMs, MacroAction.HidKeyCodeToName(a.HidKeyCode)));
                        break;
                    case MacroActionKind.Delay:
                        sb.AppendLine(string.Format("  {0,2}  ⏱ DELAY   {1,5}ms", i + 1, a.DelayMs));
                        break;
                }
            }
            sb.AppendLine("  ───────────────────────────────────────────────");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the caller's name when no argument is given; calls here pass
        /// the name explicitly so one setter can raise several properties.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
