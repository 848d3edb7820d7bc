using System;
using System.IO;

namespace JamCast.Runtime.Tests
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a new, empty folder. Tests that
    /// use it share the "Environment" collection, so they never run in parallel.
    /// </summary>
    internal static class FreshLocalApplicationData
    {
        public static string Create()
        {
            var folder = Directory.CreateTempSubdirectory("jamcast-tests-").FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            return folder;
        }
    }
}
