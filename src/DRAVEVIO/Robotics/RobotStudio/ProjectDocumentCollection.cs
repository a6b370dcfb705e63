using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

using RobotStudio.API.Core;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>Representation of a collection of project documents.</summary>
    public class ProjectDocumentCollection : ICollection<ProjectDocument>
    {
        /// <summary>Constructor that need a <see cref="CmList">list</see> of 
        /// <see cref="T:DRAVEVIO.Robotics.RobotStudio.ProjectDocument">ProjectDocument</see> 
        /// as parameter.</summary>
        /// <param name="list">A list of <see cref="T:DRAVEVIO.Robotics.RobotStudio.ProjectDocument">ProjectDocument</see>.</param>
        internal ProjectDocumentCollection(CmList<ProjectDocument> list)
        {
            // The collection wraps the given list rather than copying it, so changes made through
            // either one are seen by the other.
            _list = list;
        }

        /// <summary>Gets the parent of this collection.</summary>
        /// <returns>The parent as a 
        /// <see cref="T:DRAVEVIO.Robotics.RobotStudio.ProjectObject">ProjectObject</see>.</returns>
        public ProjectObject Parent
        {
            get 
            {
                // The parent is the owner that the wrapped list reports, not a value kept by this
                // collection.
                return _list.PublicParent;
            }
        }

        /// <summary>Gets an item from the collection.</summary>
        /// <param name="index">The index that the item has.</param>
        /// <returns>The 
        /// <see cref="T:DRAVEVIO.Robotics.RobotStudio.ProjectDocument">ProjectDocument</see>.</returns>
        public ProjectDocument this[int index]
        {
            get { return _list[index]; }
        }

        /// <summary>Gets a project document by its name.</summary>
        /// <param name="name">The document name.</param>
        /// <returns>The <see cref="T:DRAVEVIO.Robotics.RobotStudio.ProjectDocument">ProjectDocument</see> 
        /// or null if none found.</returns>
        public ProjectDocument this[string name]
        {
            get
            {
                // A linear scan that returns the first match when several documents share a name;
                // null entries are skipped so the name comparison cannot throw.
                return (from d in _list where d != null && d.Name == name select d).FirstOrDefault();
            }
        }

        /// <summary>Add a project document to the collection.</summary>
        /// <param name="item">The document to add.</param>
        public void Add(ProjectDocument item)
        {
            // Add, Insert, Remove and Clear all go straight to the wrapped list, so any parenting
            // or change notification comes from that list.
            _list.Add(item);
        }

        /// <summary>Inserts a project document to the collection 
        /// at a specified index.</summary>
        /// <param name="index">The index where the item should be inserted.</param>
        /// <param name="item">The project document to add.</param>
        public void Insert(int index, ProjectDocument item)
        {
            _list.Insert(index, item);
        }

        /// <summary>Removes all project documents in the collection.</summary>
        public void Clear()
        {
            _list.Clear();
        }

        /// <summary>Checks if a project document resides in the collection.</summary>
        /// <param name="item">The project document to check for.</param>
        /// <returns>True if document resides in the collection.</returns>
        public bool Contains(ProjectDocument item)
        {
            return _list.Contains(item);
        }

        /// <summary>Copies all items in the collection to an array.</summary>
        /// <param name="array">The array to copy the items to.</param>
        /// <param name="arrayIndex">The start index in the array to copy to.</param>
        public void CopyTo(ProjectDocument[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        /// <summary>Gets the number of project documents in the collection.</summary>
        public int Count
        {
            get { return _list.Count; }
        }

        /// <summary>Checks if the collection is read-only.</summary>
        public bool IsReadOnly
        {
            // Read-only state comes from the wrapped list; this wrapper adds no guard of its own.
            get { return _list.IsReadOnly; }
        }

        /// <summary>Remove a project document from the collection.</summary>
        /// <param name="item">The project document to remove.</param>
        /// <returns>True if the item was removed otherwise false.</returns>
        public bool Remove(ProjectDocument item)
        {
            return _list.Remove(item);
        }

        /// <summary>Lookup the index of a project document in the collection.</summary>
        /// <param name="item">The project document.</param>
        /// <returns>The index of the project document or -1 if item not in collection.</returns>
        public int IndexOf(ProjectDocument item)
        {
            // Returns -1 when the item is not in the collection.
            return _list.IndexOf(item);
        }

        /// <summary>Method to get this collection as an enumerator.</summary>
        /// <returns>The 
        /// <see cref="T:DRAVEVIO.Robotics.RobotStudio.ProjectDocument">ProjectDocument</see> 
        /// enumerator.</returns>
        public IEnumerator<ProjectDocument> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        /// <summary>Method to get this collection as an enumerator.</summary>
        /// <returns>The enumerator.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }
        private CmList<ProjectDocument> _list;
    }
}
