/*
 * Writes a JSON text to a uniquely named temp file, points PBX_CONFIG at it and resets the
 * phone-system root so Root reloads from it. TempFolder makes a fresh, empty directory. The
 * assembly attribute runs tests one at a time because this configuration is process-wide.
 */
using System;
using System.IO;
using TCX.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>Loads the phone-system stand-in from a PBX_CONFIG JSON text, as the program does at start.</summary>
    static class Pbx
    {
        public static PhoneSystem Load(string json)
        {
            var path = Path.Combine(Path.GetTempPath(), $"pbx-{Guid.NewGuid():N}.json");
            File.WriteAllText(path, json);
            Environment.SetEnvironmentVariable("PBX_CONFIG", path);
            // Without the reset, Root would keep the previously loaded configuration.
            PhoneSystem.ResetRoot();
            return PhoneSystem.Root;
        }

        public static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), $"backend-{Guid.NewGuid():N}");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
