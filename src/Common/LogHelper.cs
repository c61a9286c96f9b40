using System.Diagnostics;

namespace Pmt.Common
{
    /// <summary>
    /// Writes the service's debug lines to the framework's trace listeners.
    /// </summary>
    public static class LogHelper
    {
        public static void WriteDebugLog(string message)
        {
            Trace.WriteLine(message);
        }
    }
}
