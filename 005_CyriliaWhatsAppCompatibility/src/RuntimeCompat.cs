/*
 * Reads the current process id, disposing the Process object fetched to read it.
 */
using System.Diagnostics;

namespace Cyrilia.WhatsApp.Compatibility
{
    public static class RuntimeCompat
    {
        public static int CurrentProcessId
        {
            get
            {
                using(var process=Process.GetCurrentProcess())return process.Id;
            }
        }
    }
}
