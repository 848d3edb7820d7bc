/*
 * Reads the build version as text from the embedded resource JamCast.Runtime.Logging.version.txt
 * in the running assembly and returns its full contents.
 */
using System.IO;
using System.Reflection;

namespace JamCast.Runtime.Logging;

public static class BuildVersion
{
    public static string GetBuildVersion()
    {
        using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("JamCast.Runtime.Logging.version.txt")!))
        {
            return reader.ReadToEnd();
        }
    }
}
