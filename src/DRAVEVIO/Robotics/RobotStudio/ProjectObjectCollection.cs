using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>
    /// A strongly typed collection of <see cref="DRAVEVIO.Robotics.RobotStudio.ProjectObject">ProjectObject</see>s.
    /// </summary>
    public abstract class ProjectObjectCollection : ICollection, IEnumerable<ProjectObject>
    {
        #region Abstract Methods
        /// <summary>
        /// Accesses <see cref="DRAVEVIO.Robotics.RobotStudio.ProjectObject">ProjectObject</see>s one by one
        /// via indexed access.
        /// </summary>
        /// <value>
        /// The zero-based index of the object to get.
        /// </value>
        public abstract ProjectObject this[int index]
        {
            get;
        }

        /// <summary>
        /// Gets the number of <see cref="DRAVEVIO.Robotics.RobotStudio.ProjectObject">ProjectObject</see>s
        /// currently residing the collection.
        /// </summary>
        /// <value>
        /// The number of <see cref="DRAVEVIO.Robotics.RobotStudio.ProjectObject">ProjectObject</see> in the 
        /// collection. If the collection is empty, zero will be returned.
        /// </value>
        public abstract int Count
        {
            get;
        }

        /// <summary>
        /// Adds a specified project object to the collection.
        /// </summary>
        /// <param name="projectObject">
        /// The <see cref="DRAVEVIO.Robotics.RobotStudio.ProjectObject">ProjectObject</see> to add to the collection.
        /// </param>
        public abstract void Add(ProjectObject projectObject);

        /// <summary>
        /// Removes a specified project object from the collection.
        /// </summary>
        /// <param name="projectObject">
        /// The <see cref="DRAVEVIO.Robotics.RobotStudio.ProjectObject">ProjectObject</see> to remove from the collection.
        /// </param>
        public abstract void Remove(ProjectObject projectObject);

        /// <summary>
        /// Returns a <see cref="System.Collections.IEnumerator">IEnumerator</see> 
        /// that can iterate through the collection.
        /// </summary>
        /// <returns>
        /// An <see cref="IEnumerator">IEnumerator</see>.
        /// </returns>
        public abstract IEnumerator GetEnumerator();

        /// <summary>Copies all items in the collection to an array.</summary>
        /// <returns>The array containing items in the collection.</returns>
        [Obsolete("Use Linq instead")]
        public abstract object[] ToArray();
        #endregion

        /// <summary>Creates an empty collection.</summary>
        public ProjectObjectCollection()
        {
        }

        #region Virtual methods
        /// <summary>
        /// Returns whether this collection can be accessed via multiple threads.
        /// </summary>
        /// <value>
        /// Currently <b>false</b>.
        /// </value>
        public virtual bool IsSynchronized
        {
            get
            {
                return false;
            }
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
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Determines whether a project object is in the collection or not.
        /// </summary>
        /// <param name="projectObject">
        /// A <see cref="DRAVEVIO.Robotics.RobotStudio.ProjectObject">ProjectObject</see> 
        /// to look for in the collection.
        /// </param>
        /// <returns>
        /// true if the project object is found; otherwise false.
        /// </returns>
        public virtual bool Contains(ProjectObject projectObject)
        {
            // A linear search through the enumerator; derived classes can override it with a
            // faster lookup.
            return Enumerable.Contains<ProjectObject>(this, projectObject);
        }

        /// <summary>Copies the elements of a collection to a specified array.</summary>
        /// <param name="targetArray">
        /// The one-dimensional  <see cref="System.Array">Array</see> that is the destination of the items copied from the collection.
        /// </param>
        /// <param name="index">
        /// The zero-based index in target where copying starts.
        /// </param>
        public virtual void CopyTo(Array targetArray, int index)
        {
            ((ICollection)this.ToList()).CopyTo(targetArray, index);
        }
        #endregion

        #region IEnumerable<ProjectObject> interface implementation

        IEnumerator<ProjectObject> IEnumerable<ProjectObject>.GetEnumerator()
        {
            // Bridges the non-generic enumerator of the derived class to
            // IEnumerable<ProjectObject>. It casts each item, so a non-ProjectObject item throws.
            foreach (ProjectObject obj in this)
            {
                yield return obj;
            }
        }
        #endregion
    }
}
