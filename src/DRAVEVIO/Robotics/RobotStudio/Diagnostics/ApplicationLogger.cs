using System;
using System.Collections.Generic;
using RobotStudio.API.Internal;

namespace DRAVEVIO.Robotics.RobotStudio.Diagnostics
{
    /// <summary>Records errors and exceptions of the application in the usage log.</summary>
    public static class ApplicationLogger
    {
        private static readonly HashSet<string> _loggedOnce = new HashSet<string>();

        public static void LogError(string message)
        {
            UsageLogger.LogError(message);
        }

        /// <summary>Logs an exception that was not shown to the user.</summary>
        public static void LogException(Exception ex)
        {
            LogException(ex, false);
        }

        public static void LogException(Exception ex, bool userVisible)
        {
            UsageLogger.LogException(ex, userVisible);
        }

        /// <summary>Logs the message and the exception the first time this message text is logged; later calls do nothing.</summary>
        public static void LogExceptionOnce(string message, Exception ex, bool userVisible)
        {
            lock (_loggedOnce)
            {
                if (!_loggedOnce.Add(message))
                    return;
            }
            LogError(message);
            LogException(ex, userVisible);
        }
    }
}
