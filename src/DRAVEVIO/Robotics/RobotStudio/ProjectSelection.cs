using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using DRAVEVIO.Robotics.RobotStudio.Diagnostics;

using RobotStudio.API.Internal;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>
    /// Represents all currently selected objects in the RobotStudio Browser View. 
    /// Singleton accessed through <see cref="P:DRAVEVIO.Robotics.RobotStudio.Selection.SelectedObjects">Selection.SelectedObjects</see>.
    /// </summary>
    /// <remarks>
    /// Objects may be added or removed from the selection, but existing selected objects
    /// can not be modified in-place (coordinates, targets).
    /// </remarks>
    public class ProjectSelection : ICollection, IEnumerable<object>
    {
		#region Construct and reset

		internal ProjectSelection() { }

        internal void Shutdown()
        {
            // The selection is cleared directly, without Remove, so no ObjectRemoved events are
            // raised at shutdown.
            _selection.Clear();

            // Be sure to remove all subscribers since client code might hold refs
            ObjectAdded = null;
            ObjectRemoved = null;
        }

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the number of selected items.
		/// </summary>
		/// <value>
		/// The number of selected items.
		/// </value>
		public virtual int Count
        {
            get { return _selection.Count; }
        }

        /// <summary>
        /// Gets the selected object if the count is one.
        /// </summary>
        /// <value>If count equals one, this will return the
        /// only selected object; else this returns null.</value>
        public object SingleSelectedObject
        {
            get
            {
                if (Count != 1)
                {
                    return null;
                }

                // Reached only when exactly one object is selected.
                return _selection.GetFirst();
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not this collection can be accessed
        /// via multiple threads concurrently.
        /// </summary>
        /// <value>
        /// This is always false.
        /// </value>
        public virtual bool IsSynchronized
        {
            get { return false; }
        }

        /// <summary>
        /// <see cref="System.Collections.ICollection">ICollection</see> 
        /// Sync Root object.
        /// </summary>
        /// <value>
        /// The collection object itself.
        /// </value>
        public virtual object SyncRoot
        {
            get { return this; }
        }
        #endregion

        #region Events
        /// <summary>Occurs when an object is removed from the selection.</summary>
        public event SelectionEventHandler ObjectRemoved;

        /// <summary>Occurs when an object is added to the selection.</summary>
        public event SelectionEventHandler ObjectAdded;
        #endregion

        #region Event dispatch

        #endregion

        #region Public Methods

		/// <summary>
		/// Adds an object to the selection. 
		/// </summary>
		/// <param name="obj">The object to be added to the selection.</param>
        /// <param name="reason">The reason for the selection.</param>
		/// <remarks>
		/// The object will not be added more than once.
		/// </remarks>
		public void Add(object obj, SelectionReason reason)
        {
            // Null and duplicates are ignored silently and raise no event.
            if (obj == null || _selection.Contains(obj))
            {
                return;
            }

            _selection.Add(obj);

            if (ObjectAdded != null)
            {
                // A throwing handler is logged and does not undo the add or propagate to the
                // caller. Handlers after the one that threw in the invocation list are not called.
                try
                {
                    ObjectAdded(this, new SelectionEventArgs(obj, reason));
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex);
                }
            }
        }

        /// <summary>Adds an object to the selection.</summary>
        /// <param name="obj">The object to be added to the selection.</param>
        /// <remarks>
        /// The object will not be added more than once.
        /// </remarks>
        public void Add(object obj)
        {
            Add(obj, SelectionReason.None);
        }

		/// <summary>
		/// Adds an enumeration of objects to the selection. 
		/// </summary>
		/// <param name="selections">The objects to add to the selection.</param>
		/// <remarks>
		/// Objects will not be added more than once.
		/// </remarks>
		public void AddRange(IEnumerable<object> selections)
        {
            foreach (object obj in selections)
            {
                Add(obj);
            }
        }

        /// <summary>Removes an object from the selection.</summary>
        /// <param name="obj">The object to be removed from the selection.</param>
        public void Remove(object obj)
        {
            if (obj == null || !_selection.Contains(obj))
            {
                return;
            }

            // The item is removed before the event is raised, so handlers already see the
            // selection without it.
            _selection.Remove(obj);

            
            if (ObjectRemoved != null)
            {
                try
                {
                    ObjectRemoved(this, new SelectionEventArgs(obj, SelectionReason.None));
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Clears the selection, i.e. unselects all objects.
        /// </summary>
        public void Clear()
        {
            object obj = null;
            // Removes one item at a time through Remove, so ObjectRemoved fires for each item.
            // This relies on GetFirst returning null when the set is empty, and Add never stores
            // null.
            while ((obj = _selection.GetFirst()) != null)
            {
                Remove(obj);
            }
        }

        /// <summary>
        /// Returns true if the selection contains <tt>obj</tt>.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns>True if <tt>obj</tt> is selected; otherwise false.</returns>
        public bool Contains(object obj)
        {
            return _selection.Contains(obj);
        }

        /// <summary>
        /// Returns an one-dimensional array containing the selected objects.
        /// </summary>
        /// <returns>An array of selected objects.</returns>
        public object[] ToArray()
        {
            return _selection.ToArray();
        }

        /// <summary>
        /// Returns an array of the distinct types (i.e. C# classes) of the selected objects. 
        /// </summary>
        /// <returns>An array containing the types, or an empty array if there are no
        /// selected objects.</returns>
        public Type[] GetTypes()
        {
            // Distinct types in first-seen order; an empty selection gives an empty array.
            return (from obj in _selection select obj.GetType()).Distinct().ToArray();
        }

        /// <summary>
        /// Gets an enumerator for iterating over the selected objects.
        /// </summary>
        /// <returns>An enumerator.</returns>
        public virtual IEnumerator GetEnumerator()
        {
            return _selection.GetEnumerator();
        }

        /// <summary>
        /// Copies the selected objects to an array.
        /// </summary>
        /// <param name="targetArray">Target array.</param>
        /// <param name="index">Index in target array to copy to.</param>
        public void CopyTo(object[] targetArray, int index)
        {
            ((ICollection)this).CopyTo(targetArray, index);
        }

        /// <summary>
        /// Copies the selected objects to an array.
        /// </summary>
        /// <param name="targetArray">Target array.</param>
        /// <param name="index">Index in target array to copy to.</param>
        public virtual void CopyTo(Array targetArray, int index)
        {
            // A snapshot array is copied, so the target array's bounds and element type are
            // checked by Array.CopyTo.
            this.ToArray().CopyTo(targetArray, index);
        }
        #endregion

        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            return _selection.GetEnumerator();
        }

        #region Private fields
        private ListSet _selection = new ListSet();
        #endregion
    }
}
