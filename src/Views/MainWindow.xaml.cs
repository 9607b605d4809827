using System;
using System.Windows;
using SyveTix.Devices.XG5Mouse;
using SyveTix.Infrastructure;
using SyveTix.Infrastructure.Localization;
using SyveTix.ViewModels;

namespace SyveTix.Views
{
    public partial class MainWindow : Window
    {
        private readonly XG5Driver _driver;
        private readonly XG5ViewModel _device;
        private readonly UpdateViewModel _update = new UpdateViewModel();

        public MainWindow()
        {
            InitializeComponent();
            _driver = new XG5Driver();
            _device = new XG5ViewModel(_driver);
            // The XG5 view takes the window's DataContext; the update bar has its own.
            DataContext = _device;
            UpdateBar.DataContext = _update;

            // The startup check is silent: it only lights the "update available" note.
            Loaded += async (s, e) => await _update.CheckOnStartupAsync();
            Closed += OnClosed;
        }

        private void OnClosed(object sender, EventArgs e)
        {
            _device.Cleanup();
            _driver.Dispose();
        }

        private void Language_Click(object sender, RoutedEventArgs e)
        {
            Loc.Instance.SetLanguage((string)((FrameworkElement)sender).Tag);
            AppSettingsStore.Set(AppSettingsStore.KeyLanguage, Loc.Instance.LanguageCode);
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            new UpdateWindow(_update) { Owner = this }.ShowDialog();
        }
    }
}
