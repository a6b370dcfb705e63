using System;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>
    /// Representation of a log message.
    /// </summary>
    public class LogMessage
    {
        /// <summary>
        /// The counter is per process and is not synchronized, so messages created at the same time
        /// on different threads can get the same number.
        /// </summary>
        private static int _sequenceNumber = 0;

        /// <summary>Initializes a new instance of the <see cref="LogMessage"/> class.</summary>
        /// <param name="text">The text of the message.</param>
        /// <param name="detailedText">A detailed description of the message.</param>
        /// <param name="category">The category of the message.</param>
        /// <param name="severity">The message severity.</param>
        /// <param name="helpTopic">A help topic string.</param>
        public LogMessage(string text, string detailedText, string category, LogMessageSeverity severity, string helpTopic)
        {
            Text = text;
            DetailedText = detailedText;
            Category = category;
            Severity = severity;
            HelpTopic = helpTopic;
            // Numbers start at 0 in each process, so they only order messages within one run.
            SequenceNumber = _sequenceNumber++;
            TimeStamp = DateTime.Now;
        }

        /// <summary>Initializes a new instance of the <see cref="LogMessage"/> class.</summary>
        /// <param name="text">The text of the message.</param>
        /// <param name="category">The category of the message.</param>
        /// <param name="severity">The message severity.</param>
        /// <param name="helpTopic">A help topic string.</param>
        public LogMessage(string text, string category, LogMessageSeverity severity, string helpTopic)
            : this(text, string.Empty, category, severity, helpTopic)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="LogMessage"/> class.</summary>
        /// <param name="text">The text of the message.</param>
        /// <param name="category">The category of the message.</param>
        /// <param name="detailedText">A detailed description of the message.</param>
        /// <param name="severity">The message severity.</param>
        public LogMessage(string text, string category, string detailedText, LogMessageSeverity severity)
            : this(text, detailedText, category, severity, string.Empty)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="LogMessage"/> class.</summary>
        /// <param name="text">The text of the message.</param>
        /// <param name="category">The category of the message.</param>
        /// <param name="severity">The message severity.</param>
        public LogMessage(string text, string category, LogMessageSeverity severity)
            : this(text, string.Empty, category, severity, string.Empty)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="LogMessage"/> class.</summary>
        /// <param name="text">The text of the message.</param>
        /// <param name="severity">The message severity.</param>
        public LogMessage(string text, LogMessageSeverity severity)
            : this(text, string.Empty, string.Empty, severity, string.Empty)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="LogMessage"/> class.</summary>
        /// <param name="text">The text of the message.</param>
        /// <param name="category">The category of the message.</param>
        public LogMessage(string text, string category)
            : this(text, string.Empty, category, LogMessageSeverity.Information, string.Empty)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="LogMessage"/> class.</summary>
        /// <param name="text">The text of the message.</param>
        public LogMessage(string text)
            : this(text, string.Empty, string.Empty, LogMessageSeverity.Information, string.Empty)
        {
        }

        /// <summary>Gets the text of the message.</summary>
        public string Text { get; private set; }

        /// <summary>Gets the detailed description for the message.</summary>
        public string DetailedText { get; private set; }

        /// <summary>Gets the category of the message.</summary>
        public string Category { get; private set; }

        /// <summary>Gets the time when the message was recorder.</summary>
        public DateTime TimeStamp { get; private set; }

        /// <summary>Gets the severity of the message.</summary>
        public LogMessageSeverity Severity { get; private set; }

        /// <summary>Gets the sequence number of the message.</summary>
        /// <remarks>
        /// <para>Each message is assigned a sequence number when created. This sequence number can be used
        /// for sorting messages in a chronological order.</para>
        /// <para>Note that the ordering can only be used within one application instance. The sequence numbers are
        /// restarted each time the application starts.</para>
        /// </remarks>
        public int SequenceNumber { get; private set; }

        /// <summary>Gets the help topic assigned to the message.</summary>
        public string HelpTopic { get; private set; }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/>, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns>
        /// <c>true</c> if the specified <see cref="System.Object"/> is equal to this instance;
        /// otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            LogMessage msg = obj as LogMessage;
            if (msg == null)
                return false;

            // Equality ignores detailed text, help topic, time and sequence, so repeated messages
            // count as equal. A null Text throws here, while GetHashCode treats a null Text as 0.
            return Text.Equals(msg.Text) && Category.Equals(msg.Category) && Severity.Equals(msg.Severity);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            return Text == null ? 0 : Text.GetHashCode();
        }

        public virtual bool CanActivate
        {
            // Only subclasses can be activated. The base type falls back to the logger's default
            // dialog.
            get { return GetType() != typeof(LogMessage); }
        }

        public event LogMessageActivatedEventHandler MessageActivated;
        internal void OnActivated(LogMessageActivatedEventArgs args)
        {
            // Called by Logger.ActivateMessage before the logger-wide MessageActivated event is
            // raised.
            MessageActivated?.Invoke(this, args);
        }
    }
}
