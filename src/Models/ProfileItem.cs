/*
 * Holds a profile slot's number and name, with a separate edit buffer so a rename can be committed
 * or discarded. Blank or whitespace names are replaced by "PROFILE n", and Title mirrors Name.
 */
using System;
using System.Runtime.CompilerServices;

namespace SyveTix.Models
{
    /// <summary>Profile slot; user-editable name.</summary>
    public sealed class ProfileItem : System.ComponentModel.INotifyPropertyChanged
    {
        private string _name;
        private bool _isEditing;
        private string _editBuffer;

        public byte Index { get; }
        public string Name
        {
            get { return _name; }
            // The name is trimmed, and a change raises both Name and Title because Title reads the
            // same field.
            set { string v = string.IsNullOrWhiteSpace(value) ? DefaultName : value.Trim(); if (_name == v) return; _name = v; OnPropertyChanged("Name"); OnPropertyChanged("Title"); }
        }
        /// <summary>"PROFILE n", used when the name is left blank.</summary>
        public string DefaultName { get { return "PROFILE " + Index.ToString(); } }
        /// <summary>Language-neutral profile number, e.g. "1".</summary>
        public string Number { get { return Index.ToString(); } }
        /// <summary>Display title = profile name. Bind TextBlocks here.</summary>
        public string Title { get { return _name; } }

        public bool IsEditing { get { return _isEditing; } set { if (_isEditing == value) return; _isEditing = value; OnPropertyChanged("IsEditing"); } }
        public string EditBuffer { get { return _editBuffer; } set { _editBuffer = value; OnPropertyChanged("EditBuffer"); } }

        public void BeginEdit()    { EditBuffer = _name; IsEditing = true; }
        /// <summary>
        /// Commit acts only while editing, so a second commit, or one after a cancel, is ignored;
        /// committing a blank buffer stores the default name.
        /// </summary>
        public void CommitEdit()   { if (_isEditing) { Name = _editBuffer; IsEditing = false; } }
        /// <summary>
        /// Resets the buffer to the stored name, so discarded edits are not kept for the next edit.
        /// </summary>
        public void CancelEdit()   { IsEditing = false; EditBuffer = _name; }

        /// <summary>
        /// The constructor skips the setter, so a supplied name is neither trimmed nor checked for
        /// whitespace; only null gets the default.
        /// </summary>
        public ProfileItem(byte index, string name = null) { Index = index; _name = name ?? ("PROFILE " + index.ToString()); }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged([CallerMemberName] string n = null) { if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(n)); }
    }
}
