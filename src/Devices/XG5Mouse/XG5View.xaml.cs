using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyveTix.Infrastructure;
using SyveTix.Models;

namespace SyveTix.Devices.XG5Mouse
{
    /// <summary>
    /// The XG5's screen. Everything binds to XG5ViewModel; the code here only turns key events
    /// into HID codes and forwards the clicks that have no command.
    /// </summary>
    public partial class XG5View : UserControl
    {
        /// <summary>The eight modifier keys in the order of their HID usages, 0xE0 to 0xE7.</summary>
        private static readonly Key[] ModifierKeysByUsage =
        {
            Key.LeftCtrl, Key.LeftShift, Key.LeftAlt, Key.LWin,
            Key.RightCtrl, Key.RightShift, Key.RightAlt, Key.RWin
        };

        public XG5View()
        {
            InitializeComponent();
        }

        private XG5ViewModel Vm => DataContext as XG5ViewModel;

        private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            XG5ViewModel vm = Vm;
            if (vm == null) return;
            // Alt turns every key into Key.System; the key itself is in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (vm.IsRecording)
            {
                // A modifier on its own gives null and waits for the key it modifies.
                byte[] hid = WpfKeyToHid.Convert(key, Keyboard.Modifiers, out string name);
                if (hid == null) return;
                vm.ApplyRecordedKey(hid, name);
                e.Handled = true;
            }
            else if (vm.IsMacroRecording)
            {
                byte? code = MacroKeyCode(key);
                if (code != null) vm.OnMacroRecordKeyDown(code.Value);
                e.Handled = true;
            }
        }

        private void Root_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            XG5ViewModel vm = Vm;
            if (vm == null || !vm.IsMacroRecording) return;
            byte? code = MacroKeyCode(e.Key == Key.System ? e.SystemKey : e.Key);
            if (code != null) vm.OnMacroRecordKeyUp(code.Value);
            e.Handled = true;
        }

        /// <summary>A macro records modifiers as keys of their own, so they get their usages here.</summary>
        private static byte? MacroKeyCode(Key key)
        {
            int modifier = Array.IndexOf(ModifierKeysByUsage, key);
            if (modifier >= 0) return (byte)(0xE0 + modifier);
            byte[] hid = WpfKeyToHid.Convert(key, ModifierKeys.None, out _);
            return hid?[2];
        }

        /// <summary>Leaving the tab or the macro stops a recording before the selection moves.</summary>
        private void StopsMacroRecording(object sender, MouseButtonEventArgs e)
        {
            XG5ViewModel vm = Vm;
            if (vm != null && vm.IsMacroRecording) vm.StopMacroRecording();
        }

        private async void Stage_Click(object sender, RoutedEventArgs e)
        {
            XG5ViewModel vm = Vm;
            if (vm != null) await vm.ActivateStageAsync(((FrameworkElement)sender).DataContext as DpiStageItem);
        }

        private void ProfileNameBox_KeyDown(object sender, KeyEventArgs e)
        {
            var profile = ((FrameworkElement)sender).DataContext as ProfileItem;
            if (profile == null) return;
            if (e.Key == Key.Enter) profile.CommitEdit();
            else if (e.Key == Key.Escape) profile.CancelEdit();
        }

        private void FocusWhenShown(object sender, DependencyPropertyChangedEventArgs e)
        {
            var box = (TextBox)sender;
            if (!box.IsVisible) return;
            box.Focus();
            box.SelectAll();
        }
    }
}
