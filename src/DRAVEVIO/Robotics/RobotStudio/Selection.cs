using System;
using System.Collections;
using System.Collections.Generic;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>Gives access to the selection.</summary>
    public static class Selection
    {
        private static readonly ProjectSelection _selectedObjects = new ProjectSelection();

        /// <summary>Gets the objects selected in the browser.</summary>
        public static ProjectSelection SelectedObjects
        {
            get { return _selectedObjects; }
        }
    }

    /// <summary>Why an object was selected.</summary>
    public enum SelectionReason
    {
        None,
    }

    public delegate void SelectionEventHandler(object sender, SelectionEventArgs e);

    /// <summary>Tells which object was added to or removed from the selection.</summary>
    public class SelectionEventArgs : EventArgs
    {
        public SelectionEventArgs(object obj, SelectionReason reason)
        {
            SelectedObject = obj;
            Reason = reason;
        }

        public object SelectedObject { get; private set; }

        public SelectionReason Reason { get; private set; }
    }

    /// <summary>A set that keeps its items in the order they were added.</summary>
    internal class ListSet : IEnumerable<object>
    {
        private readonly List<object> _items = new List<object>();

        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>Adds the item unless it is already in the set.</summary>
        public void Add(object item)
        {
            if (!_items.Contains(item))
                _items.Add(item);
        }

        public void Remove(object item)
        {
            _items.Remove(item);
        }

        public bool Contains(object item)
        {
            return _items.Contains(item);
        }

        public void Clear()
        {
            _items.Clear();
        }

        /// <summary>Returns the first item, or null when the set is empty.</summary>
        public object GetFirst()
        {
            return _items.Count > 0 ? _items[0] : null;
        }

        public object[] ToArray()
        {
            return _items.ToArray();
        }

        public IEnumerator<object> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
