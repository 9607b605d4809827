/*
 * Hosts the update flow bound to an UpdateViewModel. On load it starts a user-initiated check only
 * when the model is still idle, so reopening during a check does not restart it. Skip runs the
 * model's skip command when allowed and then closes the window.
 */
using System.Windows;
using System.Windows.Input;
using SyveTix.ViewModels;

namespace SyveTix.Views
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateViewModel _vm;

        public UpdateWindow(UpdateViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_vm.Stage == UpdateStage.Idle)
                await _vm.CheckAsync(userInitiated: true);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws if the left button is no longer down, and that exception is
                // ignored here.
                try { DragMove(); } catch { }
            }
        }

        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            // The window closes even when the skip command cannot execute.
            if (_vm.SkipCommand.CanExecute(null)) _vm.SkipCommand.Execute(null);
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
