/*
 * Shows themed modal message, choice and text-input dialogs from static entry points. Each entry
 * point builds a fresh window and fills its title, message, icon and buttons, then blocks in
 * ShowDialog. A button click stores its result in the instance field and closes the window, and
 * the entry point turns that field into its return value. Calls from a non-UI thread are re-run on
 * the application dispatcher. Button labels follow the current language code.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SyveTix.Infrastructure.Localization;

namespace SyveTix.Views
{
    /// <summary>
    /// Custom modal dialog with a draggable header and styled buttons. Static Show /
    /// Choose / Prompt stand in for MessageBox at every call site.
    /// </summary>
    public partial class AppDialog : Window
    {
        // Flat outline glyphs (stroke-only).
        private const string GlyphWarning = "M12,2 L23,21 L1,21 Z M12,8 L12,15 M12,17 L12,19";
        private const string GlyphError = "M12,2 A10,10 0 1 1 11.99,2 Z M8,8 L16,16 M16,8 L8,16";
        private const string GlyphInfo = "M12,2 A10,10 0 1 1 11.99,2 Z M12,7 L12,9 M12,11 L12,17";

        /// <summary>
        /// Stays None unless a button click sets it, so closing the window any other way reads as
        /// no choice. Choose then returns false and Prompt returns null.
        /// </summary>
        private MessageBoxResult _result = MessageBoxResult.None;

        private AppDialog() { InitializeComponent(); }

        /// <summary>
        /// Behaves like MessageBox.Show with the same parameters and returns the MessageBoxResult
        /// of the clicked button.
        /// </summary>
        public static MessageBoxResult Show(string message, string caption,
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            var app = Application.Current;
            // With no WPF Application, the built-in MessageBox is used instead of this window.
            if (app == null) return MessageBox.Show(message, caption, buttons, icon);
            // On a worker thread the call is re-run on the UI thread through a synchronous Invoke,
            // so the caller blocks until the dialog closes and still gets the result.
            if (!app.Dispatcher.CheckAccess())
                return app.Dispatcher.Invoke(() => Show(message, caption, buttons, icon));

            var dlg = new AppDialog();
            dlg.TitleText.Text = caption ?? string.Empty;
            dlg.MessageText.Text = message ?? string.Empty;
            dlg.ApplyIcon(icon);
            dlg.BuildButtons(buttons);

            var owner = app.MainWindow;
            // The main window becomes the owner only once it is loaded. Otherwise the dialog is
            // centred on the screen.
            if (owner != null && owner.IsLoaded && !ReferenceEquals(owner, dlg)) dlg.Owner = owner;
            else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            dlg.ShowDialog();
            return dlg._result;
        }

        /// <summary>
        /// Two-button question with caller-supplied labels. It returns true only when the primary
        /// button was clicked.
        /// </summary>
        public static bool Choose(string caption, string message, string primaryText, string secondaryText)
        {
            // With no Application this returns false without showing anything.
            if (Application.Current == null) return false;
            if (!Application.Current.Dispatcher.CheckAccess())
                return Application.Current.Dispatcher.Invoke(() => Choose(caption, message, primaryText, secondaryText));

            var dlg = new AppDialog();
            dlg.TitleText.Text = caption ?? string.Empty;
            dlg.MessageText.Text = message ?? string.Empty;
            dlg.ApplyIcon(MessageBoxImage.Question);
            // The primary button is the Enter default. The secondary button is the Escape cancel,
            // so Escape counts as the secondary choice.
            dlg.AddButton(primaryText, MessageBoxResult.Yes, primary: true, isDefault: true);
            dlg.AddButton(secondaryText, MessageBoxResult.No, primary: false, isDefault: false, isCancel: true);

            var owner = Application.Current.MainWindow;
            if (owner != null && owner.IsLoaded && !ReferenceEquals(owner, dlg)) dlg.Owner = owner;
            else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            dlg.ShowDialog();
            return dlg._result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Single-line text prompt with OK/Cancel.
        /// Returns the entered text, or null when cancelled.
        /// </summary>
        public static string Prompt(string caption, string message, string initialValue)
        {
            if (Application.Current == null) return null;
            if (!Application.Current.Dispatcher.CheckAccess())
                return Application.Current.Dispatcher.Invoke(() => Prompt(caption, message, initialValue));

            var dlg = new AppDialog();
            dlg.TitleText.Text = caption ?? string.Empty;
            dlg.MessageText.Text = message ?? string.Empty;
            // An empty message collapses its text block so the input box sits directly under the
            // title.
            dlg.MessageText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
            dlg.ApplyIcon(MessageBoxImage.None);
            dlg.InputBox.Visibility = Visibility.Visible;
            dlg.InputBox.Text = initialValue ?? string.Empty;
            dlg.AddButton("OK", MessageBoxResult.OK, primary: true, isDefault: true);
            dlg.AddButton(Cancel(), MessageBoxResult.Cancel, primary: false, isDefault: false, isCancel: true);

            // Focus the input and pre-select its contents.
            dlg.Loaded += (s, e) => { dlg.InputBox.Focus(); dlg.InputBox.SelectAll(); };

            var owner = Application.Current.MainWindow;
            if (owner != null && owner.IsLoaded) dlg.Owner = owner;
            else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            dlg.ShowDialog();
            // A blank input still returns an empty string. Only a result other than OK gives null.
            return dlg._result == MessageBoxResult.OK ? dlg.InputBox.Text : null;
        }

        private void ApplyIcon(MessageBoxImage icon)
        {
            string geom;
            Brush stroke;
            // Information shares the Asterisk value and goes down that branch. Stop and Hand take
            // the Error branch, and Exclamation takes Warning.
            switch (icon)
            {
                case MessageBoxImage.Error:
                    geom = GlyphError;
                    stroke = new SolidColorBrush(Color.FromRgb(0xED, 0x1C, 0x24));
                    break;
                case MessageBoxImage.Warning:
                    geom = GlyphWarning;
                    stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0xAA, 0x33));
                    break;
                case MessageBoxImage.Question:
                case MessageBoxImage.Asterisk:
                    geom = GlyphInfo;
                    stroke = new SolidColorBrush(Color.FromRgb(0x9F, 0xAA, 0xAA));
                    break;
                default:
                    // None and any other value hide the glyph and leave it unstyled.
                    Glyph.Visibility = Visibility.Collapsed;
                    return;
            }

            Glyph.Data = Geometry.Parse(geom);
            // The glyphs are open outlines, so fill is cleared and only the stroke draws them.
            Glyph.Fill = null;
            Glyph.Stroke = stroke;
            Glyph.StrokeThickness = 1.8;
        }

        private void BuildButtons(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                    AddButton("OK", MessageBoxResult.OK, primary: true, isDefault: true);
                    AddButton(Cancel(), MessageBoxResult.Cancel, primary: false, isDefault: false, isCancel: true);
                    break;
                case MessageBoxButton.YesNo:
                    AddButton(Yes(), MessageBoxResult.Yes, primary: true, isDefault: true);
                    AddButton(No(), MessageBoxResult.No, primary: false, isDefault: false, isCancel: true);
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton(Yes(), MessageBoxResult.Yes, primary: true, isDefault: true);
                    AddButton(No(), MessageBoxResult.No, primary: false, isDefault: false);
                    AddButton(Cancel(), MessageBoxResult.Cancel, primary: false, isDefault: false, isCancel: true);
                    break;
                // OK and any other value give a single OK button that is both default and cancel,
                // so Enter and Escape both return OK.
                default:
                    AddButton("OK", MessageBoxResult.OK, primary: true, isDefault: true, isCancel: true);
                    break;
            }
        }

        /// <summary>
        /// Only the exact code "fr" selects French. Any other code gives English labels, and "OK"
        /// stays the same in both languages.
        /// </summary>
        private static bool IsFrench() { return Loc.Instance.LanguageCode == "fr"; }
        private static string Yes() { return IsFrench() ? "Oui" : "Yes"; }
        private static string No() { return IsFrench() ? "Non" : "No"; }
        private static string Cancel() { return IsFrench() ? "Annuler" : "Cancel"; }

        private void AddButton(string text, MessageBoxResult result, bool primary, bool isDefault, bool isCancel = false)
        {
            var btn = new System.Windows.Controls.Button
            {
                Content = text,
                Style = (Style)FindResource(primary ? "PrimaryButton" : "GhostButton"),
                Margin = new Thickness(ButtonRow.Children.Count == 0 ? 0 : 10, 0, 0, 0),
                IsDefault = isDefault,
                IsCancel = isCancel
            };
            // Setting DialogResult ends ShowDialog, which returns control to the static entry
            // point that reads _result.
            btn.Click += (s, e) => { _result = result; DialogResult = true; };
            ButtonRow.Children.Add(btn);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a single click starts a drag, so a double click on the header does not call
            // DragMove.
            if (e.ClickCount == 1) DragMove();
        }
    }
}
