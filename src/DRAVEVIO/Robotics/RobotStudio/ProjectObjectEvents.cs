using System;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>The kind of change made to a <see cref="ProjectObject"/>.</summary>
    public enum ProjectObjectChangeType
    {
        Name,
        Other,
        Parent,
        UIVisible,
        /// <summary>Any field may have changed, as after undo or redo.</summary>
        Any,
    }

    /// <summary>The kind of <see cref="ProjectObject.InternalEvent"/>.</summary>
    public enum InternalEventType
    {
        Deleted,
        Parent,
        Project,
        UndoRedo,
    }

    public delegate void ProjectObjectChangedEventHandler(object sender, ProjectObjectChangedEventArgs e);

    public delegate void ProjectObjectPropertyChangedEventHandler(object sender, EventArgs e);

    /// <summary>Reports progress as a value between the start and end that the caller gave.</summary>
    public delegate void ProgressNotification(double progress);

    /// <summary>Tells which object changed and how.</summary>
    public class ProjectObjectChangedEventArgs : EventArgs
    {
        public ProjectObjectChangedEventArgs(ProjectObject obj, ProjectObjectChangeType changeType)
        {
            ChangedObject = obj;
            ChangeType = changeType;
        }

        public ProjectObject ChangedObject { get; private set; }

        public ProjectObjectChangeType ChangeType { get; private set; }
    }
}
