/*
 * Checks the English and French resource texts against the code that uses them. KeysInCode scans
 * the source tree for every key the program asks for, and each key must have non-blank text in
 * both resource sets. Formatted texts must carry exactly the placeholders their callers fill.
 * Switching Loc's language must change what Loc returns and raise LanguageChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using SyveTix.Infrastructure.Localization;
using Xunit;

namespace SyveTix.Tests
{
    public class LocalizationTests
    {
        /// <summary>
        /// These read each language's resources directly rather than through Loc, so a missing key
        /// comes back null here instead of as Loc's fallback of the key itself.
        /// </summary>
        private static readonly ResourceManager English =
            new ResourceManager("SyveTix.Infrastructure.Localization.Strings_en", typeof(Loc).Assembly);
        private static readonly ResourceManager French =
            new ResourceManager("SyveTix.Infrastructure.Localization.Strings_fr", typeof(Loc).Assembly);

        private static string SourceFolder()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder to the first folder holding src/SyveTix.csproj;
            // if no such folder is found, dir ends null and the assertion fails.
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "SyveTix.csproj")))
                dir = dir.Parent;
            Assert.NotNull(dir);
            return Path.Combine(dir.FullName, "src");
        }

        /// <summary>
        /// Every key the code asks Loc for: Loc.T("…") and {loc:Str …} literally, and the keys the
        /// code keeps in tables or variables (Msg_, Fx_, Pal_ and the like) as quoted names.
        /// </summary>
        private static IEnumerable<string> KeysInCode()
        {
            var inCode = new[]
            {
                new Regex(@"Loc\.T\(""(\w+)""\)"),
                new Regex(@"""((?:Msg|Fx|Pal|Update|Reset|Sync|Btn|Macro|Light)_\w+)"""),
            };
            var inXaml = new Regex(@"\{loc:Str (\w+)\}");
            // Files under obj are skipped. Files ending in .cs are searched with both code
            // patterns and .xaml files with the markup pattern, and Distinct keeps each key once.
            return Directory.EnumerateFiles(SourceFolder(), "*.*", SearchOption.AllDirectories)
                .Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar))
                .SelectMany(f => f.EndsWith(".cs") ? inCode.SelectMany(p => Matches(p, f))
                               : f.EndsWith(".xaml") ? Matches(inXaml, f)
                               : Enumerable.Empty<string>())
                .Distinct();
        }

        private static IEnumerable<string> Matches(Regex pattern, string file) =>
            pattern.Matches(File.ReadAllText(file)).Select(m => m.Groups[1].Value);

        [Fact]
        public void EveryKeyTheCodeUsesHasTextInBothLanguages()
        {
            var keys = KeysInCode().ToList();
            // These guard the scan itself: if the patterns stopped matching, the key list would be
            // empty and the check below would pass with nothing tested.
            Assert.Contains("Msg_LastLeftClick", keys);
            Assert.Contains("Fx_CrossFlash", keys);

            var missing = keys.Where(k => string.IsNullOrWhiteSpace(English.GetString(k, CultureInfo.InvariantCulture))
                                        || string.IsNullOrWhiteSpace(French.GetString(k, CultureInfo.InvariantCulture)));
            Assert.Empty(missing);
        }

        [Theory]
        [InlineData("Msg_DeleteMacroBody", 1)]
        [InlineData("Msg_MacroSaveFailed", 2)]
        [InlineData("Msg_MacroSaveUnexpected", 1)]
        [InlineData("Msg_SyncFailed", 2)]
        [InlineData("Msg_SyncUnexpected", 1)]
        [InlineData("Reset_Progress", 1)]
        [InlineData("Update_Available", 1)]
        public void FormattedTextsTakeTheArgumentsTheirCallerPasses(string key, int arguments)
        {
            var wanted = Enumerable.Range(0, arguments).Select(i => "{" + i + "}");
            foreach (var resources in new[] { English, French })
            {
                string text = resources.GetString(key, CultureInfo.InvariantCulture);
                // A text that repeats {0} still matches, but one that skips an index or adds an
                // extra one fails; for two arguments, wanted is {0}, {1}.
                var placeholders = Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Distinct().OrderBy(p => p);
                Assert.Equal(wanted, placeholders);
                // string.Format throws on a stray brace or an index beyond the arguments, which
                // catches faults the placeholder regex does not see.
                string.Format(text, Enumerable.Range(0, arguments).Select(i => (object)"x").ToArray());
            }
        }

        [Fact]
        public void SwitchingTheLanguageChangesWhatLocReturns()
        {
            int changes = 0;
            EventHandler counted = (s, e) => changes++;
            Loc.Instance.LanguageChanged += counted;
            try
            {
                Loc.Instance.SetLanguage(Loc.English);
                Assert.Equal("SAVED", Loc.T("Btn_Saved"));
                Loc.Instance.SetLanguage("FR");
                Assert.True(Loc.Instance.IsFrench);
                Assert.Equal("ENREGISTRÉ", Loc.T("Btn_Saved"));
                Assert.Equal("Unknown_Key", Loc.T("Unknown_Key"));
                Assert.Equal("fallback", Loc.TOr("Act_Nothing", "fallback"));
                // The test requires at least one event, not one for each SetLanguage call.
                Assert.True(changes >= 1);
            }
            finally
            {
                // Loc.Instance lives for the whole run, so the handler is removed even when an
                // assertion fails.
                Loc.Instance.LanguageChanged -= counted;
            }
        }
    }
}
