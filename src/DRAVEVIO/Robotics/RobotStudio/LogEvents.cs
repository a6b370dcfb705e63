using System;
using System.Collections;
using System.Text;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>The severity of a <see cref="LogMessage"/>.</summary>
    public enum LogMessageSeverity
    {
        Information,
        Warning,
        Error,
    }

    public delegate void LogMessageAddedEventHandler(object sender, LogMessageAddedEventArgs e);

    public delegate void LogMessageRemovedEventHandler(object sender, LogMessageRemovedEventArgs e);

    public delegate void LogMessageActivatedEventHandler(object sender, LogMessageActivatedEventArgs e);

    /// <summary>Tells that a message was added to the <see cref="Logger"/>.</summary>
    public class LogMessageAddedEventArgs : EventArgs
    {
        public LogMessageAddedEventArgs(LogMessage message, bool bringToFront)
        {
            Message = message;
            BringToFront = bringToFront;
        }

        public LogMessage Message { get; private set; }

        /// <summary>Gets a value indicating whether the log view should be brought to the front.</summary>
        public bool BringToFront { get; private set; }
    }

    /// <summary>Tells that a message was removed from the <see cref="Logger"/>.</summary>
    public class LogMessageRemovedEventArgs : EventArgs
    {
        public LogMessageRemovedEventArgs(LogMessage message)
        {
            Message = message;
        }

        public LogMessage Message { get; private set; }
    }

    /// <summary>Tells that a message was activated; a handler that deals with it sets <see cref="Handled"/>.</summary>
    public class LogMessageActivatedEventArgs : EventArgs
    {
        public LogMessageActivatedEventArgs(LogMessage message)
        {
            Message = message;
        }

        public LogMessage Message { get; private set; }

        public bool Handled { get; set; }
    }

    /// <summary>An error message that carries an exception in its detailed text.</summary>
    public class ExceptionLogMessage : LogMessage
    {
        public ExceptionLogMessage(string text, Exception exception)
            : base(text, string.Empty, DetailsOf(exception), LogMessageSeverity.Error)
        {
        }

        private static string DetailsOf(Exception exception)
        {
            if (exception == null)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(exception.ToString());
            AppendAdditionalExceptionData(sb, exception);
            return sb.ToString();
        }

        /// <summary>Writes the entries of the exception's Data, one "key=value" line each.</summary>
        public static void AppendAdditionalExceptionData(StringBuilder sb, Exception ex)
        {
            foreach (DictionaryEntry entry in ex.Data)
                sb.AppendLine(entry.Key + "=" + entry.Value);
        }
    }
}
