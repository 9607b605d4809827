using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The device stand-in, Loc and the stores are process-wide: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyveTix.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Points LocalApplicationData at a fresh folder before any store reads it, so the tests
        /// never touch the user's own settings.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTemporaryAppData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "syvetix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        }
    }
}
