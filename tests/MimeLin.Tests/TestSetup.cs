using System;
using System.IO;
using Xunit;

// The game keeps static settings (PlayerPrefs, the aid flags, the frame loop): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MimeLin.Tests
{
    internal static class TestSetup
    {
        /// <summary>Points PlayerPrefs at a fresh folder of its own (the stand-in's setting for tests).</summary>
        public static string FreshDataPath()
        {
            // Each call gets a new folder, so no test reads prefs another test wrote; Reload must
            // follow setting the variable.
            string path = Path.Combine(Path.GetTempPath(), "mimelin-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", path);
            UnityEngine.PlayerPrefs.Reload();
            return path;
        }
    }
}
