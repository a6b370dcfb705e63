/*
 * Keeps an in-process list of LogMessage objects and tells subscribers when messages are added,
 * removed or activated. Every read and write of the list takes a lock on the list itself, and the
 * Added and Removed events are handed to RobotStudioAPI.RunOnMainThread after that lock is
 * released. Activation first raises the obsolete event, then the message's own handlers, then the
 * static MessageActivated event. It falls back to a read-only text dialog when no handler marks
 * the activation handled and the message is a plain LogMessage.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>Static class for handling all log messages.</summary>
    public static class Logger
    {
        /// <summary>
        /// Dictionary containing all category captions (the key is the category and the value the corresponding caption).
        /// </summary>
        public static Dictionary<string, string> CategoryCaptions { get; private set; }

        /// <summary>
        /// Occurs when an activated <see cref="LogMessage"/> is handled by any client.
        /// </summary>
        [Obsolete("Replaced by MessageActivated")]
        public static event EventHandler LogMessageActivated;

        /// <summary>Occurs when a <see cref="LogMessage"/> is removed from <see cref="Logger"/>.</summary>
        public static event LogMessageRemovedEventHandler LogMessageRemoved;

        /// <summary>Occurs when a <see cref="LogMessage"/> is added to the <see cref="Logger"/>.</summary>
        public static event LogMessageAddedEventHandler LogMessageAdded;

        /// <summary>
        /// Serves as its own lock object and every access below locks it, so replacing this
        /// instance would leave readers and writers on different locks.
        /// </summary>
        static private List<LogMessage> _messages = new List<LogMessage>();

        static Logger()
        {
            CategoryCaptions = new Dictionary<string, string>();
        }


        public static void AddMessage(LogMessage msg, bool bringToFront)
        {
            lock (_messages) _messages.Add(msg);

            // The closure captures msg and bringToFront, and the event is raised with a null
            // sender.
            RobotStudioAPI.RunOnMainThread(() => 
            {
                if (LogMessageAdded != null) LogMessageAdded(null, new LogMessageAddedEventArgs(msg, bringToFront));
            });
        }

        public static void AddMessage(LogMessage msg)
        {
            AddMessage(msg, false);
        }

        public static void AddMessage(string message)
        {
            AddMessage(new LogMessage(message), false);
        }

        public static void AddMessage(string message, bool bringToFront)
        {
            AddMessage(new LogMessage(message), bringToFront);
        }

        public static void RemoveMessage(LogMessage msg)
        {
            // List.Remove matches by LogMessage.Equals, which compares Text, Category and
            // Severity, so the first stored message with those three values is removed even if it
            // is a different instance; the Removed event is raised whether or not anything was
            // removed.
            lock (_messages) _messages.Remove(msg);

            RobotStudioAPI.RunOnMainThread(() =>
            {
                if (LogMessageRemoved != null) LogMessageRemoved(null, new LogMessageRemovedEventArgs(msg));
            });
        }

        public static void Clear(string category)
        {
            // Unlike RemoveMessage, both Clear overloads drop messages without raising
            // LogMessageRemoved.
            lock (_messages) _messages.RemoveAll(m => m.Category == category);
        }

        public static void Clear()
        {
            lock (_messages) _messages.Clear();
        }

        public static LogMessage[] GetMessages(string category)
        {
            lock (_messages) return _messages.FindAll(m => m.Category == category).ToArray();
        }

        public static LogMessage[] GetMessages()
        {
            // Returns a copy so callers can enumerate it without holding the lock.
            lock (_messages) return _messages.ToArray();            
        }

        [Obsolete("Replaced by ActivateMessage2")]
        public static void ActivateMessage(LogMessage msg)
        {
            if (LogMessageActivated != null) LogMessageActivated(msg, EventArgs.Empty);
        }

        public static event LogMessageActivatedEventHandler MessageActivated;

        public static void ActivateMessage(object sender, LogMessage message)
        {
            // Raises the obsolete LogMessageActivated first and outside the try below, so an
            // exception from its handlers reaches the caller.
            ActivateMessage(message);

            var args = new LogMessageActivatedEventArgs(message);

            try
            {
                // Handlers can set Handled on the shared args. An exception in OnActivated skips
                // MessageActivated, and it is logged instead of thrown.
                message.OnActivated(args);

                MessageActivated?.Invoke(sender, args);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }


            // This is an exact type check, so subclasses of LogMessage never get the default
            // dialog, even when unhandled.
            if (!args.Handled && message.GetType() == typeof(LogMessage))
                DefaultHandleActivatedMessage(message);
        }

        /// <summary>
        /// Default behaviour for activated messages (if no specific state is used)
        /// </summary>
        static void DefaultHandleActivatedMessage(LogMessage message)
        {
            // KeyPreview lets the form see the Escape key before the focused text box does.
            var dialog = new  Form()
            {
                TopMost = true,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterParent,
                Width = 640,
                Height = 400,
                ShowIcon = false,
                Text = "DRAVEVIO RobotStudio",
                KeyPreview = true
            };

            TextBox control = new TextBox
            {
                Multiline = true,
                Dock = DockStyle.Fill,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Text = message.TimeStamp + System.Environment.NewLine +
                       message.Category + System.Environment.NewLine +
                       message.Text + System.Environment.NewLine +
                       System.Environment.NewLine +
                       message.DetailedText
            };                       
           
            dialog.Controls.Add(control);

            dialog.KeyPress += (sender, e) =>
            {
                if (Control.ModifierKeys == Keys.None && e.KeyChar == (char)Keys.Escape)
                    dialog.Close();
            };

            // A modal form is not disposed when it closes; disposing it releases its window handle
            // and the text box with it.
            using (dialog)
                dialog.ShowDialog();

        }

    }
}
