using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using RobotStudio.API.Core;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>A list or map owned by a <see cref="ProjectObject"/>.</summary>
    internal interface IOwnedCollection
    {
        ProjectObject Owner { get; }

        /// <summary>Returns the collection that a clone owned by newOwner gets in place of this one.</summary>
        object CloneFor(ProjectObject newOwner);
    }

    /// <summary>
    /// Backs up an owned list or map once per undo step, copying its contents, while the owner
    /// records undo.
    /// </summary>
    internal static class OwnedCollectionBackup
    {
        public static void Backup(IUndoableObject collection, ProjectObject owner, ref int curUndoDeltaState, Func<object> copy)
        {
            if (owner.IsNew || UndoManager.IsSuspended || curUndoDeltaState == UndoManager.DeltaStateNum)
                return;
            UndoManager.AddChange(new UndoableObjectBackup(collection, copy()));
            curUndoDeltaState = UndoManager.DeltaStateNum;
        }
    }

    /// <summary>
    /// The list of a <see cref="ProjectObject"/>. Changes notify the owner and take part in undo;
    /// a parenting list makes the owner the parent of the objects it holds.
    /// </summary>
    public class CmList<T> : ICollection<T>, IUndoableObject, IOwnedCollection
    {
        private readonly ProjectObject _owner;
        private readonly bool _parentItems;
        private int _curUndoDeltaState = -1;

        [Undoable]
        private List<T> _list = new List<T>();

        /// <param name="owner">The object that owns the list.</param>
        /// <param name="parentItems">True if adding an object sets its parent to the owner and removing it clears its parent.</param>
        internal CmList(ProjectObject owner, bool parentItems)
        {
            _owner = owner;
            _parentItems = parentItems;
        }

        /// <summary>Gets the raw list, for loading: no parenting, no notification, no undo.</summary>
        internal IList InternalList
        {
            get { return _list; }
        }

        /// <summary>Gets the owner, or its public parent when the owner is internal.</summary>
        public ProjectObject PublicParent
        {
            get { return _owner.IsInternal ? _owner.Parent : _owner; }
        }

        public T this[int index]
        {
            get { return _list[index]; }
        }

        public int Count
        {
            get { return _list.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(T item)
        {
            Insert(_list.Count, item);
        }

        public void Insert(int index, T item)
        {
            Backup();
            _list.Insert(index, item);
            if (_parentItems && item is ProjectObject obj)
                obj.InternalParent = _owner;
            _owner.NotifyChange();
        }

        public bool Remove(T item)
        {
            if (!_list.Contains(item))
                return false;
            Backup();
            _list.Remove(item);
            Unparent(item);
            _owner.NotifyChange();
            return true;
        }

        public void Clear()
        {
            Backup();
            T[] items = _list.ToArray();
            _list.Clear();
            foreach (T item in items)
                Unparent(item);
            _owner.NotifyChange();
        }

        public bool Contains(T item)
        {
            return _list.Contains(item);
        }

        public int IndexOf(T item)
        {
            return _list.IndexOf(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        void IUndoableObject.OnUndoRedo()
        {
            _owner.NotifyChange();
        }

        ProjectObject IOwnedCollection.Owner
        {
            get { return _owner; }
        }

        object IOwnedCollection.CloneFor(ProjectObject newOwner)
        {
            return new CmList<T>(newOwner, _parentItems);
        }

        private void Unparent(T item)
        {
            if (_parentItems && item is ProjectObject obj && obj.InternalParent == _owner)
                obj.InternalParent = null;
        }

        private void Backup()
        {
            OwnedCollectionBackup.Backup(this, _owner, ref _curUndoDeltaState, () =>
            {
                var copy = (CmList<T>)MemberwiseClone();
                copy._list = new List<T>(_list);
                return copy;
            });
        }
    }

    /// <summary>The map of a <see cref="ProjectObject"/>; changes notify the owner with the map's change type and take part in undo.</summary>
    public class CmMap<K, V> : IEnumerable<KeyValuePair<K, V>>, IUndoableObject, IOwnedCollection
    {
        private readonly ProjectObject _owner;
        private readonly ProjectObjectChangeType _changeType;
        private int _curUndoDeltaState = -1;

        [Undoable]
        private Dictionary<K, V> _dictionary = new Dictionary<K, V>();

        internal CmMap(ProjectObject owner, ProjectObjectChangeType changeType)
        {
            _owner = owner;
            _changeType = changeType;
        }

        /// <summary>Gets the raw dictionary, for loading: no notification, no undo.</summary>
        internal IDictionary InternalDictionary
        {
            get { return _dictionary; }
        }

        public V this[K key]
        {
            get { return _dictionary[key]; }
            set
            {
                OwnedCollectionBackup.Backup(this, _owner, ref _curUndoDeltaState, () =>
                {
                    var copy = (CmMap<K, V>)MemberwiseClone();
                    copy._dictionary = new Dictionary<K, V>(_dictionary);
                    return copy;
                });
                _dictionary[key] = value;
                _owner.NotifyChange(_changeType);
            }
        }

        public bool TryGetValue(K key, out V value)
        {
            return _dictionary.TryGetValue(key, out value);
        }

        /// <summary>Returns a copy of the map owned by newOwner.</summary>
        public CmMap<K, V> Clone(ProjectObject newOwner)
        {
            var clone = new CmMap<K, V>(newOwner, _changeType);
            clone._dictionary = new Dictionary<K, V>(_dictionary);
            return clone;
        }

        public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }

        /// <summary>Returns an <see cref="IDictionaryEnumerator"/>.</summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IDictionary)_dictionary).GetEnumerator();
        }

        void IUndoableObject.OnUndoRedo()
        {
            _owner.NotifyChange(_changeType);
        }

        ProjectObject IOwnedCollection.Owner
        {
            get { return _owner; }
        }

        object IOwnedCollection.CloneFor(ProjectObject newOwner)
        {
            return Clone(newOwner);
        }
    }

    /// <summary>The custom attributes of a <see cref="ProjectObject"/>, by name.</summary>
    public class AttributeCollection
    {
        private readonly CmMap<string, object> _map;

        internal AttributeCollection(CmMap<string, object> map)
        {
            _map = map;
        }

        /// <summary>Gets or sets an attribute; a missing attribute reads as null.</summary>
        public object this[string name]
        {
            get
            {
                object value;
                return _map.TryGetValue(name, out value) ? value : null;
            }
            set { _map[name] = value; }
        }
    }

    /// <summary>Completes a clone made by MemberwiseClone.</summary>
    internal static class CloneSupport
    {
        /// <summary>
        /// Gives the clone its own empty lists and copied maps in place of those it still shares
        /// with its source.
        /// </summary>
        public static void PostProcessClone(ProjectObject clone)
        {
            for (Type type = clone.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(clone) is IOwnedCollection collection && collection.Owner != clone)
                        field.SetValue(clone, collection.CloneFor(clone));
                }
            }
        }
    }
}
