/*
 * Writes debug messages to the trace listeners under the "Debug" category.
 */
namespace Ellemex.Framework.MediaLibrary.Utils
{
    public static class Logger
    {
        public static void Debug(string message)
        {
            System.Diagnostics.Trace.WriteLine(message, "Debug");
        }
    }
}
