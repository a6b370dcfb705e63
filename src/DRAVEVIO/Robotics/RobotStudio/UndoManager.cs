using System;
using System.Collections.Generic;
using System.Reflection;
using RobotStudio.API.Core;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>An object whose [Undoable] fields are restored by undo and redo.</summary>
    public interface IUndoableObject
    {
        /// <summary>Called after undo or redo has restored the object's fields.</summary>
        void OnUndoRedo();
    }

    /// <summary>A snapshot of an object's [Undoable] fields, taken before a change.</summary>
    public class UndoableObjectBackup
    {
        private readonly IUndoableObject _obj;
        private readonly object _backup;

        /// <param name="obj">The object about to change.</param>
        /// <param name="backupClone">A copy of the object that keeps the values before the change.</param>
        public UndoableObjectBackup(IUndoableObject obj, object backupClone)
        {
            _obj = obj;
            _backup = backupClone;
        }

        internal IUndoableObject Object
        {
            get { return _obj; }
        }

        /// <summary>
        /// Swaps the [Undoable] fields of the object and the backup, so the same call undoes and
        /// then redoes the change.
        /// </summary>
        internal void Swap()
        {
            for (Type type = _obj.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsDefined(typeof(UndoableAttribute), false))
                        continue;
                    object current = field.GetValue(_obj);
                    field.SetValue(_obj, field.GetValue(_backup));
                    field.SetValue(_backup, current);
                }
            }
        }
    }

    /// <summary>
    /// Collects the backups of the changes made in one step and undoes and redoes whole steps.
    /// </summary>
    public static class UndoManager
    {
        private static List<UndoableObjectBackup> _currentStep = new List<UndoableObjectBackup>();
        private static readonly Stack<List<UndoableObjectBackup>> _undoSteps = new Stack<List<UndoableObjectBackup>>();
        private static readonly Stack<List<UndoableObjectBackup>> _redoSteps = new Stack<List<UndoableObjectBackup>>();
        private static int _suspendCount;

        /// <summary>Gets the number of the current step; an object is backed up at most once per step.</summary>
        public static int DeltaStateNum { get; private set; }

        /// <summary>Gets a value indicating whether changes are not being recorded.</summary>
        public static bool IsSuspended
        {
            get { return _suspendCount > 0; }
        }

        /// <summary>Records a backup in the current step. A new change makes the undone steps unavailable for redo.</summary>
        public static void AddChange(UndoableObjectBackup change)
        {
            if (IsSuspended)
                return;
            _currentStep.Add(change);
            _redoSteps.Clear();
        }

        /// <summary>Stops recording changes until <see cref="ResumeDeltaState"/>; calls may nest.</summary>
        public static void SuspendDeltaState()
        {
            _suspendCount++;
        }

        public static void ResumeDeltaState()
        {
            _suspendCount--;
        }

        /// <summary>Ends the current step, so it can be undone as one.</summary>
        public static void EndStep()
        {
            if (_currentStep.Count == 0)
                return;
            _undoSteps.Push(_currentStep);
            _currentStep = new List<UndoableObjectBackup>();
            DeltaStateNum++;
        }

        /// <summary>Undoes the last step, ending the current one first.</summary>
        public static void Undo()
        {
            EndStep();
            if (_undoSteps.Count > 0)
                Restore(_undoSteps.Pop(), _redoSteps);
        }

        /// <summary>Redoes the last undone step.</summary>
        public static void Redo()
        {
            EndStep();
            if (_redoSteps.Count > 0)
                Restore(_redoSteps.Pop(), _undoSteps);
        }

        /// <summary>Forgets every recorded step.</summary>
        public static void Clear()
        {
            _currentStep.Clear();
            _undoSteps.Clear();
            _redoSteps.Clear();
            DeltaStateNum++;
        }

        private static void Restore(List<UndoableObjectBackup> step, Stack<List<UndoableObjectBackup>> target)
        {
            foreach (UndoableObjectBackup backup in step)
                backup.Swap();
            target.Push(step);
            // Objects restored here are backed up again by their next change.
            DeltaStateNum++;
            foreach (UndoableObjectBackup backup in step)
                backup.Object.OnUndoRedo();
        }
    }
}
