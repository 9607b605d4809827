using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SyveTix.Infrastructure.Localization;

namespace SyveTix.Models
{
    /// <summary>One physical mouse button configured via a two-column selector.</summary>
    public sealed class ButtonMapping : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly string _buttonNameRaw;
        private string _selectedCategory;
        private ButtonAction _selectedAction;

        public int SlotIndex { get; }
        /// <summary>Localised display name (resolved at render time, re-broadcast on switch).</summary>
        public string ButtonName { get { return Loc.TOr("Btn_" + ButtonAction.Slug(_buttonNameRaw), _buttonNameRaw); } }

        // Physical label for the visual mouse model (e.g. "4"). Independent from the
        // function name above so mid-model buttons carry their own position label.
        public string ButtonLabel { get; }

        /// <summary>
        /// Distinct categories in first-seen catalog order; "Macro" is not among them because All
        /// holds no macro entries.
        /// </summary>
        public List<string> Categories { get; }
        public string SelectedCategory
        {
            get { return _selectedCategory; }
            set
            {
                if (_selectedCategory == value) return;
                _selectedCategory = value;
                OnPropertyChanged();
                OnPropertyChanged("FilteredActions");
                // When the category changes away from the current action's, select the first action of the new category.
                if (_selectedAction != null && _selectedAction.Category != value && !_suppressCategoryAutoSelect)
                {
                    var first = FilteredActions.FirstOrDefault();
                    if (first != null) SelectedAction = first;
                }
            }
        }

        public List<ButtonAction> FilteredActions
        {
            get
            {
                if (string.IsNullOrEmpty(_selectedCategory))
                    return ButtonActionCatalog.All;
                // Builds a new list on each read, so binding views get a fresh filter after the
                // FilteredActions notification.
                return ButtonActionCatalog.All.Where(a => a.Category == _selectedCategory).ToList();
            }
        }

        /// <summary>When true, a category change must not auto-select the first action of that category.</summary>
        private bool _suppressCategoryAutoSelect;

        public ButtonAction SelectedAction
        {
            get { return _selectedAction; }
            set
            {
                // Compared by reference, not Equals, so an ad-hoc action with catalog bytes still
                // replaces the catalog instance.
                if (ReferenceEquals(_selectedAction, value)) return;
                _selectedAction = value;
                OnPropertyChanged();
                OnPropertyChanged("ActionLabel");
            }
        }

        /// <summary>Localized action name shown by the card's value text.</summary>
        public string ActionLabel { get { return _selectedAction != null ? _selectedAction.NameDisplay : "—"; } }

        /// <summary>Re-broadcast localized labels after a culture switch.</summary>
        public void RaiseLocalizedChanged() { OnPropertyChanged("ButtonName"); OnPropertyChanged("ActionLabel"); }

        public ButtonMapping(int slotIndex, string buttonName, string buttonLabel)
        {
            SlotIndex   = slotIndex;
            _buttonNameRaw = buttonName;
            ButtonLabel = buttonLabel;
            Categories  = ButtonActionCatalog.All.Select(a => a.Category).Distinct().ToList();
        }

        /// <summary>Loads a 4-byte command and matches the UI selection state to it.</summary>
        public void LoadFromBytes(byte b0, byte b1, byte b2, byte b3)
        {
            var match = ButtonActionCatalog.FindByBytes(b0, b1, b2, b3);
            // Fields are set directly, with auto-select suppressed, so loading an action from
            // another category does not replace it with the first entry of the new category.
            _suppressCategoryAutoSelect = true;
            _selectedAction   = match;
            _selectedCategory = match.Category;
            OnPropertyChanged("SelectedAction");
            OnPropertyChanged("ActionLabel");
            OnPropertyChanged("SelectedCategory");
            OnPropertyChanged("FilteredActions");
            _suppressCategoryAutoSelect = false;
        }

        /// <summary>Writes the selected action's 4 bytes into the buffer at the given offset.</summary>
        public void WriteToBuffer(byte[] matrix, int offset)
        {
            if (_selectedAction == null) return;
            matrix[offset + 0] = _selectedAction.B0;
            matrix[offset + 1] = _selectedAction.B1;
            matrix[offset + 2] = _selectedAction.B2;
            matrix[offset + 3] = _selectedAction.B3;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged([CallerMemberName] string n = null)
        {
            if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(n));
        }
    }
}
