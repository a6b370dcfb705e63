using System;
using System.Collections.Generic;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;

namespace DRAVEVIO.Robotics.RobotStudio
{
    internal enum SubscriptionScope
    {
        /// <summary>Changes of every object.</summary>
        All,
    }

    /// <summary>
    /// Queues changed objects and reports their changes later on the main thread, so that an
    /// object's change flags are complete when they are read.
    /// </summary>
    internal static class ChangeNotificationManager
    {
        private static readonly List<Action<ProjectObject, ProjectObjectChangeType>> _subscribers = new List<Action<ProjectObject, ProjectObjectChangeType>>();
        private static List<ProjectObject> _queue = new List<ProjectObject>();

        /// <summary>Subscribes to the changes of every object; the scope All takes no object.</summary>
        public static void Subscribe(SubscriptionScope scope, ProjectObject obj, Action<ProjectObject, ProjectObjectChangeType> callback)
        {
            lock (_subscribers)
                _subscribers.Add(callback);
        }

        /// <summary>Queues the object; its changes are delivered by a later call on the main thread.</summary>
        public static void NotifyChange(ProjectObject obj)
        {
            lock (_subscribers)
            {
                _queue.Add(obj);
                if (_queue.Count > 1)
                    return;
            }
            RobotStudioAPI.RunOnMainThread(Deliver);
        }

        /// <summary>Hands the removal of an object from a project on to the object.</summary>
        public static void ProjectObjectRemoved(Project project, ProjectObject obj)
        {
            obj.OnRemove(project);
        }

        private static void Deliver()
        {
            List<ProjectObject> queue;
            Action<ProjectObject, ProjectObjectChangeType>[] subscribers;
            lock (_subscribers)
            {
                queue = _queue;
                _queue = new List<ProjectObject>();
                subscribers = _subscribers.ToArray();
            }
            foreach (ProjectObject obj in queue)
            {
                uint flags = obj.ChangeFlags;
                // Cleared before reporting, so a change made by a subscriber queues the object again.
                obj.ChangeFlags = 0;
                for (int bit = 0; bit < 32; bit++)
                {
                    if ((flags & (1u << bit)) == 0)
                        continue;
                    foreach (var callback in subscribers)
                    {
                        // A throwing subscriber is logged, and the other changes are still delivered.
                        try
                        {
                            callback(obj, (ProjectObjectChangeType)bit);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLogger.LogException(ex);
                        }
                    }
                }
            }
        }
    }
}
