using System;
using System.Windows;

namespace SyveTix.Infrastructure
{
    /// <summary>
    /// Build flavour of the app, decided once at startup.
    ///
    /// Launching with `-dev`, `-debug` or `-devtools` (or the `/` forms) turns the
    /// developer tools on; a plain launch leaves them off. Keeping this a single static
    /// read lets any ViewModel/XAML binding turn developer UI on or off.
    /// </summary>
    public static class AppMode
    {
        public static bool DevTools { get; private set; }

        /// <summary>
        /// Runs once, on first access to any member, so the flag is fixed for the life of the
        /// process.
        /// </summary>
        static AppMode()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Starts at 1 because index 0 is the executable path.
            for (int i = 1; i < args.Length; i++)
            {
                // TrimStart strips any run of leading dashes and slashes, so "--dev" and "/-debug"
                // also match.
                string a = args[i].TrimStart('-', '/');
                if (a.Equals("dev", StringComparison.OrdinalIgnoreCase) ||
                    a.Equals("debug", StringComparison.OrdinalIgnoreCase) ||
                    a.Equals("devtools", StringComparison.OrdinalIgnoreCase))
                {
                    DevTools = true;
                    return;
                }
            }
        }

        /// <summary>Visibility form, for `{Binding DevToolsVisibility}` on section borders.</summary>
        public static Visibility DevToolsVisibility => DevTools ? Visibility.Visible : Visibility.Collapsed;
    }
}
