/*
 * Checks the per-device stores and the settings file through their public calls, each test using
 * device keys that no other test uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyveTix.Infrastructure;
using Xunit;

namespace SyveTix.Tests
{
    public class StoreTests
    {
        [Fact]
        public void ProfileNamesAreKeptPerDeviceAndReplacedPerProfile()
        {
            ProfileNameStore.Save("AAAA:0001", 1, "Aim");
            ProfileNameStore.Save("AAAA:0001", 2, "Work");
            ProfileNameStore.Save("AAAA:0002", 1, "Other mouse");
            // A second save for profile 1 replaces the first, and the pipe character is dropped,
            // as the expected "Sniper" shows.
            ProfileNameStore.Save("AAAA:0001", 1, "Sni|per");

            Assert.Equal(new Dictionary<int, string> { { 1, "Sniper" }, { 2, "Work" } }, ProfileNameStore.Load("AAAA:0001"));
            Assert.Equal("Other mouse", ProfileNameStore.Load("AAAA:0002")[1]);
        }

        [Fact]
        public void DisplayedDpiIsKeptPerStageUntilCleared()
        {
            DpiDisplayStore.Save("BBBB:0001", 1, 2, 14000);
            DpiDisplayStore.Save("BBBB:0001", 1, 3, 16000);
            DpiDisplayStore.Save("BBBB:0001", 2, 2, 13000);
            // Clear removes only stage 3 of profile 1; the stages saved for profile 2 are kept
            // separately.
            DpiDisplayStore.Clear("BBBB:0001", 1, 3);
            DpiDisplayStore.Save("BBBB:0001", 1, 2, 15000);

            Assert.Equal(new Dictionary<int, int> { { 2, 15000 } }, DpiDisplayStore.Load("BBBB:0001", 1));
            Assert.Equal(new Dictionary<int, int> { { 2, 13000 } }, DpiDisplayStore.Load("BBBB:0001", 2));
        }

        [Fact]
        public void SettingsAreSavedOneLineAKey()
        {
            AppSettingsStore.Set("testKey", "first");
            AppSettingsStore.Set("testKey", "second");

            Assert.Equal("second", AppSettingsStore.Get("testKey"));
            Assert.Equal("fallback", AppSettingsStore.Get("missingKey", "fallback"));
            // The file is read directly under LocalApplicationData, which on Unix-like systems
            // follows the XDG_DATA_HOME folder that TestSetup sets.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenriTia", "settings.txt");
            // Exactly one testKey line must remain, so a second Set rewrites the line rather than
            // appending another.
            Assert.Single(File.ReadAllLines(file), l => l.StartsWith("testKey="));
            Assert.Contains("testKey=second", File.ReadAllLines(file));
        }
    }
}
