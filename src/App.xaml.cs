using System.Windows;
using SyveTix.Infrastructure;
using SyveTix.Infrastructure.Localization;

namespace SyveTix
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Loc keeps nothing between runs: the saved choice is applied before the first
            // window, and Loc's own default stands when nothing was saved.
            string language = AppSettingsStore.Get(AppSettingsStore.KeyLanguage);
            if (language != null) Loc.Instance.SetLanguage(language);
            base.OnStartup(e);
        }
    }
}
