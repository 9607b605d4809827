using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SyveTix.Models
{
    /// <summary>
    /// Wrapper for a single macro slot in the Macro editor.
    /// A MacroSlot combines:
    ///   - Index:        slot number
    ///   - Name:         user-editable display name
    ///   - Definition:   the MacroDefinition decoded from / encoded to the 128-byte block
    ///   - IsDirty:      true if the slot has unsaved changes
    ///   - IsReferenced: flag set by callers when a key is assigned to this slot
    /// </summary>
    public sealed class MacroSlot : INotifyPropertyChanged
    {
        // ── Identity ───────────────────────────────────────────────────────────

        /// <summary>Macro slot index.</summary>
        public int Index { get; }

        /// <summary>Label shown in the macro list (e.g. "G1", "G2").</summary>
        public string Label => $"G{Index}";

        // ── Display name ───────────────────────────────────────────────────────

        private string _name;

        /// <summary>
        /// A null, empty or whitespace-only name is stored as null, so the getter falls back to
        /// DefaultName. Other values are trimmed before being compared.
        /// </summary>
        public string Name
        {
            get => _name ?? DefaultName;
            set
            {
                string trimmed = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                if (_name == trimmed) return;
                _name = trimmed;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        /// <summary>Default fallback name when the user hasn't given this macro a custom label.</summary>
        public string DefaultName => $"Macro #{Index}";

        /// <summary>Composite display string for the macro list rows (name + count badge).</summary>
        public string DisplayName =>
            IsLoaded
                ? (IsEmpty ? $"{Name}  (empty)" : $"{Name}  ({Definition.ActionCount} actions)")
                : Name;

        // ── Parsed content ─────────────────────────────────────────────────────

        private MacroDefinition _definition;

        /// <summary>
        /// The parsed macro content. Null until LoadFromBytes has been called
        /// or a definition has been assigned.
        /// </summary>
        public MacroDefinition Definition
        {
            get => _definition;
            set
            {
                // Only a different instance raises change events. Changes inside the same
                // definition need RefreshDisplay.
                if (ReferenceEquals(_definition, value)) return;
                _definition = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsLoaded));
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        // ── Derived readiness flags ────────────────────────────────────────────

        public bool IsLoaded => _definition != null;
        /// <summary>
        /// An unloaded slot reports false, so it is not shown as empty.
        /// </summary>
        public bool IsEmpty  => _definition != null && _definition.IsEmpty;

        private bool _isDirty;

        /// <summary>
        /// True if this slot has changes not in sync with the loaded content.
        /// Cleared by LoadFromBytes, set by MarkDirty.
        /// </summary>
        public bool IsDirty
        {
            get => _isDirty;
            set { if (_isDirty == value) return; _isDirty = value; OnPropertyChanged(); }
        }

        private bool _isReferenced;

        /// <summary>
        /// True if at least one key currently routes to this slot.
        /// Set and cleared by callers.
        /// </summary>
        public bool IsReferenced
        {
            get => _isReferenced;
            set { if (_isReferenced == value) return; _isReferenced = value; OnPropertyChanged(); }
        }

        // ── Inline rename state ────────────────────────────────────────────────

        /// <summary>
        /// True while the user is editing this slot's Name inline.
        /// </summary>
        private bool _isEditing;

        public bool IsEditing
        {
            get => _isEditing;
            set { if (_isEditing == value) return; _isEditing = value; OnPropertyChanged(); }
        }

        private string _editBuffer;

        public string EditBuffer
        {
            get => _editBuffer;
            // Raises a change event on every assignment, even when the value has not changed.
            set { _editBuffer = value; OnPropertyChanged(); }
        }

        // ── Methods ────────────────────────────────────────────────────────────

        public void BeginEdit()  { EditBuffer = Name; IsEditing = true;  }
        /// <summary>
        /// A commit outside editing mode is ignored. A blank buffer resets the name to DefaultName.
        /// </summary>
        public void CommitEdit() { if (_isEditing) { Name = _editBuffer;   IsEditing = false; } }
        /// <summary>
        /// Resets the buffer to the current name, so a later BeginEdit starts fresh.
        /// </summary>
        public void CancelEdit() { IsEditing = false; EditBuffer = Name; }

        /// <summary>
        /// Copy of the raw block stored at LoadFromBytes time.
        /// </summary>
        internal byte[] OriginalBytes { get; set; }

        /// <summary>
        /// Loads a 128-byte block read from the device and decodes it into a MacroDefinition.
        /// Stores a copy of the original bytes and resets the IsDirty flag because the
        /// content is in sync with what the device holds.
        /// </summary>
        public void LoadFromBytes(byte[] data128)
        {
            var def = new MacroDefinition();
            // The new definition is fully decoded before anything is assigned, so the UI never
            // sees a half-loaded one. A null array or a bad length throws before any state
            // changes.
            def.LoadFromBytes(data128);
            // Stored as a copy, so later changes to the caller's array do not affect it.
            OriginalBytes = (byte[])data128.Clone();
            Definition = def;
            // Cleared only after a successful decode, because the slot now matches the device.
            IsDirty    = false;
            // Needed when the new definition produces the same text, or when IsDirty was already
            // false and raised no event.
            OnPropertyChanged(nameof(DisplayName));
        }

        /// <summary>
        /// Marks this slot dirty AND refreshes DisplayName so the list-row title
        /// reflects the edit.
        /// </summary>
        public void MarkDirty()
        {
            IsDirty = true;
            OnPropertyChanged(nameof(DisplayName));
        }

        public void RefreshDisplay()
        {
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(DisplayName));
            // Also refresh the Definition's own derived props
            _definition?.RaiseComputedProperties();
        }

        public MacroSlot(int index, string name = null)
        {
            Index = index;
            _name = name;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
