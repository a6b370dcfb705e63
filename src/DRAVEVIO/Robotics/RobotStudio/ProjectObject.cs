using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;

using RobotStudio.API;
using RobotStudio.API.Core;
using RobotStudio.API.Internal;
using RobotStudio.API.Persistence;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>
    /// A collection of ProjectObjects; this class is
    /// the base of:
    /// <para>
    /// <see cref="P:DRAVEVIO.Robotics.RobotStudio.Project.PartsLibrary">PartsLibrary</see> 
    /// <see cref="P:DRAVEVIO.Robotics.RobotStudio.Project.Systems">Systems</see>
    /// <see cref="P:DRAVEVIO.Robotics.RobotStudio.Project.Stations">Stations</see>
    /// <see cref="P:DRAVEVIO.Robotics.RobotStudio.Project.Controllers">Controllers</see> 
    /// <see cref="P:DRAVEVIO.Robotics.RobotStudio.Project.Documents">Documents</see>. 
    /// </para>
    /// </summary>
    [DebuggerDisplay("Name = {Name}")]
    public abstract class ProjectObject 
        : IUndoableObject
    {
        #region Static constructors & event dispatch

        static ProjectObject()
        {
            // A single subscription for the whole type, made once when the type is first used,
            // routes every object change to the static ProjectObjectChanged event.
            ChangeNotificationManager.Subscribe(SubscriptionScope.All, null, RaiseProjectObjectChanged);
        }

        internal static void Shutdown()
        {
            // Drops all subscribers so that handlers held by client code are not kept alive after
            // shutdown.
            ProjectObjectChanged = null;
        }

        #endregion

        #region Persistible parameters

        private AttributeCollection _attributesCollection;

        [Persistent("Name")]
        [Undoable]
        private string _name;

        [Persistent("Attributes")]
        private CmMap<string, object> _attributes;

        [Undoable]
        [Persistent("Parent")]
        private ProjectObject _internalParent;

        [Persistent("UniqueId")]
        [Undoable]
        private string _uniqueId;

        [Persistent("UIVisible")]
        [Undoable]
        private bool _uiVisible = true;

        private CmList<ProjectObject> _internalChildren;

        /// <summary>
        /// Holds the undo delta state in which this object was last backed up, so Backup records at
        /// most one snapshot per undo step. -1 means no backup has been made yet.
        /// </summary>
        [CLSCompliant(false)]
        protected int _curUndoDeltaState = -1;

        /// <summary>
        /// A bit set of pending change types. Bit n is set for change type n, and a value of zero
        /// means this object is not yet queued with the notification manager.
        /// </summary>
        private uint _changeFlags;

        [Undoable]
        private int _pimId = -1;

        [Undoable]
        private Project _project;

        private bool _isNew = true;
        private bool _isDead;
        #endregion

        #region Constructor & initialization

        /// <summary>The constructor to create an initialized <see cref="ProjectObject"/> object.</summary>
        protected ProjectObject()
        {
            APIAssert.Initialized();
            _uiVisible = true;
            _name = string.Empty;
            OnCreatingObject();
        }

        /// <summary>The constructor used when loading data from a file.</summary>
        /// <param name="doc">Reference to a pim object.</param>
        protected ProjectObject(PimDocument doc)
        {
            // Objects loaded from a file are not new, so edits to them are backed up for undo and
            // raise change notifications.
            OnCreatingObject();
            IsNew = false;
        }

        /// <summary>
        /// Performs actions after construction.
        /// <para>
        /// New constructors should call this besides chaining the call to this class constructors.
        /// </para>
        /// </summary>
        protected virtual void OnCreatingObject()
        {
            // Derived constructors rely on this hook to create the attribute map and child list;
            // without it, InternalChildren and Attributes would be null.
            _attributes = new CmMap<string, object>(this, ProjectObjectChangeType.Other);
            _internalChildren = new CmList<ProjectObject>(this, false);

            // A project is its own containing project.
            if (this is Project)
            {
                _project = (Project) this;
            }
        }

        /// <summary>Is called to delete an object.</summary>
        protected internal virtual void OnDelete()
        {
            // The object is marked dead first, so any Backup call made during the teardown below
            // throws instead of recording an undo snapshot.
            _isDead = true;
            Selection.SelectedObjects.Remove(this);

            RaiseInternalEvent(InternalEventType.Deleted);

            // Deletion cascades to all internal children before the references below are cleared,
            // since the loop still needs the child list.
            foreach (ProjectObject child in InternalChildren)
            {
                child.OnDelete();
            }

            _attributes = null;
            _internalChildren = null;
            _internalParent = null;
            _project = null;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the project object's unique name or label.
        /// </summary>
        /// <value>
        /// A String that represents the name.
        /// </value>
        public virtual string Name
        {
            get { return _name; }
            set
            {
                APIAssert.IsNotNull(value);
                // Setting the same name does nothing: no backup and no notification.
                if (_name != value)
                {
                    // Backup must run before the field is written so the undo snapshot holds the
                    // old value.
                    Backup();
                    _name = value;
                    NotifyChange(ProjectObjectChangeType.Name);
                    NotifyChange(ProjectObjectChangeType.Other);
                }
            }
        }
        
        /// <summary>Gets the display name.</summary>
        /// <value>
        /// The name that should be shown in the BrowserView.
        /// </value>
        public virtual string DisplayName
        {
            get { return Name; }
        }
       
        /// <summary>
        /// Gets the parent object.
        /// </summary>
        /// <value>
        /// The parent object.
        /// </value>
        public virtual ProjectObject Parent
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "By Design")]
            get
            {
                ProjectObject parent = InternalParent;
                // Internal objects are skipped, so the public parent is the nearest ancestor that
                // is not internal. The result is null if every ancestor is internal.
                while (parent != null && parent.IsInternal)
                {
                    parent = parent.InternalParent;
                }
                return parent;
            }
        }
        
        /// <summary>
        /// Gets the project object's containing project.
        /// </summary>
        /// <value>
        /// An object that represents the containing project.
        /// </value>
        public Project ContainingProject
        {
            get
            {
                if (this is Project)
                {
                    return (Project) this;
                }

                return _project;
            }
      }
        
        /// <summary>
        /// Gets the object's attribute collection.
        /// </summary>
        /// <value>
        /// The object's attribute collection.
        /// </value>
        /// <remarks>
        /// This collection is a map of custom-tailored attributes. If the attribute doesn't exist in the
        /// collection, a null will be returned.
        /// </remarks>
        public AttributeCollection Attributes
        {
            get 
            {
                if (_attributesCollection == null)
                {
                    // Created lazily. InternalClone resets this field to null so that a clone does
                    // not share the wrapper of its source.
                    _attributesCollection = new AttributeCollection(_attributes);
                }
                return _attributesCollection;
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether this object is visible in the browser.
        /// </summary>
        /// <value>
        /// <c>true</c> if visible in browser; otherwise, <c>false</c>.
        /// </value>
        public bool UIVisible
        {
            get { return _uiVisible; }
            set
            {
                if (_uiVisible != value)
                {
                    Backup();
                    _uiVisible = value;
                    NotifyChange(ProjectObjectChangeType.Other);
                    NotifyChange(ProjectObjectChangeType.UIVisible);
                }
            }
        }
        
        /// <summary>
        /// Gets the object type display name.
        /// </summary>
        /// <value>
        /// The object's type display name.
        /// </value>
        public string TypeDisplayName
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "By Design")]
            get { return global::RobotStudio.API.Internal.APIHelper.GetTypeDisplayName(this); }
        }
        
        /// <summary>
        /// Gets the object's unique ID. Used to determine if two objects are the same object.
        /// </summary>
        /// <value>
        /// A String that represents the object's unique ID.
        /// </value>
        public string UniqueId
        {
            get
            {
                // The id is assigned lazily on first read, in braced format such as
                // "{xxxxxxxx-...}". The read registers the object with its project and marks the
                // project dirty, so a getter call can change project state.
                if (string.IsNullOrEmpty(_uniqueId))
                {
                    Guid uid = Guid.NewGuid();

                    _uniqueId = uid.ToString("B");
                    if (_project != null)
                    {
                        _project.RegisterProjectObject(_uniqueId, this);
                        _project.IsDirty = true;
                    }
                }
                return _uniqueId;
            }
        }

        /// <summary>Gets the corresponding native object, if any.
        /// <para>Not supported.</para></summary>
        [Obsolete("No longer supported")]
        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1303:DoNotPassLiteralsAsLocalizedParameters")]
        [SuppressMessage("Microsoft.MSInternal", "CA903:InternalNamespaceShouldNotContainPublicTypes", Justification = "Required for RS Add-In compatibility")]
        
        public object NativeObject
        {
            get { throw new NotSupportedException(); }
        }

        #endregion

        #region Internal Properties

        internal int PimId
        {
            get { return _pimId; }
            set { _pimId = value; }
        }

        /// <summary>Flag indicating if this object is considered new.</summary>
        internal bool IsNew
        {
            get
            {
                return _isNew;
            }
            set
            {
                // The flag can only be cleared, never set back to true. Clearing it also clears it
                // on every descendant.
                if(value)
                    throw new ArgumentException();
                _isNew = false;
                foreach (ProjectObject child in InternalChildren)
                {
                    child.IsNew = false;
                }
            }
        }

        /// <summary>Flag indicating of object has been deleted.</summary>
        internal bool IsDead
        {
            get
            {
                return _isDead;
            }
        }

        internal uint ChangeFlags
        {
            get { return _changeFlags; }
            set { _changeFlags = value; }
        }

        internal virtual bool IsInternal
        {
            get { return false; }
        }

        #endregion

        #region Protected Properties

        /// <summary>
        /// Gets the object's immediate internal children.
        /// </summary>
        /// <value>
        /// The object's immediate internal children.
        /// </value>
        protected internal CmList<ProjectObject> InternalChildren
        {
            get { return _internalChildren; }
        }

        protected internal ProjectObject InternalParent
        {
            get
            {
                return _internalParent;
            }
            set
            {
                // Reparenting order: back up, detach from the old parent's children, attach to the
                // new parent's children, then update the project and raise events. Events
                // therefore see a consistent tree.
                if (_internalParent != value)
                {
                    Backup();
                    ProjectObject oldParent = _internalParent;
                    if (_internalParent != null)
                    {
                        _internalParent.InternalChildren.Remove(this);
                    }

                    _internalParent = value;

                    if (_internalParent != null)
                    {
                        _internalParent.InternalChildren.Add(this);
                       
                        // An object attached under a parent that is not new stops being new, and
                        // so starts recording undo and notifications.
                        if (!_internalParent.IsNew)
                           IsNew = false;
                    }

                    // If the project has changed, update project in this and 
                    // (uniquely, recursively) all contained objects.
                    Project newProject = _internalParent == null ? null : _internalParent._project;
                    if (newProject != _project)
                    {
                        if (_project != null)
                        {
                            // The old project is told about the removal before SetProject
                            // unregisters the unique id from it.
                            ChangeNotificationManager.ProjectObjectRemoved(_project, this);
                        }
                        SetProject(newProject);
                    }

                    RaiseInternalEvent(InternalEventType.Parent, oldParent);
                    NotifyChange(ProjectObjectChangeType.Parent);
                }
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the collection of immediate external children.
        /// </summary>
        /// <value>
        /// The collection of immediate external children.
        /// </value>
        public IEnumerable<ProjectObject> Children
        {
            get
            {
                foreach (ProjectObject obj in InternalChildren)
                {
                    if (obj.IsInternal)
                    {
                        // Internal children are flattened away: their own external children are
                        // returned in their place, recursively.
                        foreach (ProjectObject child in obj.Children)
                        {
                            yield return child;
                        }
                    }
                    else
                    {
                        yield return obj;
                    }
                }
            }
        }

        public IEnumerable<ProjectObject> FindObjects(
            Predicate<ProjectObject> filter,
            Predicate<ProjectObject> recurse)
        {
            // A breadth-first walk that includes this object itself. filter decides what is
            // returned, and recurse decides whether an object's children are visited. The walk is
            // lazy, so it runs as the result is enumerated.
            var q = new Queue<ProjectObject>();
            q.Enqueue(this);

            while (q.Count > 0)
            {
                ProjectObject obj = q.Dequeue();
                if (filter(obj))
                {
                    yield return obj;
                }

                if (recurse(obj))
                {
                    // Only external children are queued, because Children skips internal objects.
                    foreach (ProjectObject child in obj.Children)
                    {
                        q.Enqueue(child);
                    }
                }
            }
        }
        #endregion

        #region Events

        /// <summary>Occurs when the DisplayName property changes.</summary>
        /// <remarks>
        /// This event will not work anymore, use <see cref="E:DRAVEVIO.Robotics.RobotStudio.ProjectObject.ProjectObjectChanged">ProjectObjectChanged</see> instead
        /// </remarks>
        [Obsolete("Not supported")]
        public static event ProjectObjectPropertyChangedEventHandler DisplayNameChanged;

        /// <summary>Occurs when the ProjectObject has changed.</summary>
        public static event ProjectObjectChangedEventHandler ProjectObjectChanged;

        #endregion

        #region Protected Methods



        #endregion

        #region Event dispatch

        private static void RaiseProjectObjectChanged(ProjectObject obj, ProjectObjectChangeType chType)
        {
            if (ProjectObjectChanged != null)
            {
                ProjectObjectChanged(null, new ProjectObjectChangedEventArgs(obj, chType));
            }
        }

        #endregion

        #region Methods

        /// <summary>Obtain the string representation of the object.</summary>
        /// <returns>The display name, or in case of it being empty a string 
        /// built from object type and the nearest ancestors display name.</returns>
        public override string ToString()
        {
            string str = DisplayName;
            if (string.IsNullOrEmpty(str))
            {
                str = "(" + TypeDisplayName + ")";
                // Example: an unnamed object under an unnamed parent inside a station named "Cell"
                // gives "(Type) - Cell"; only the nearest named ancestor is appended.
                for (ProjectObject p = Parent; p != null; p = p.Parent)
                {
                    if (!string.IsNullOrEmpty(p.DisplayName))
                    {
                        str += " - " + p.DisplayName;
                        break;
                    }
                }
            }

            return str;
        }

        private void SetProject(Project newProj)
        {
            Backup();
            Project oldProject = _project;

            // The unique id is moved from the old project's registry to the new one. An object
            // whose id was never read stays unregistered.
            if (_project != null && _uniqueId != null)
            {
                _project.UnregisterProjectObject(_uniqueId);
            }
            _project = newProj;
            // The pim id is reset whenever the object changes project.
            _pimId = -1;
            if (_project != null && _uniqueId != null)
            {
                _project.RegisterProjectObject(_uniqueId, this);
            }
            RaiseInternalEvent(InternalEventType.Project, oldProject);

            // The new project is pushed down to every internal child.
            foreach (ProjectObject child in InternalChildren)
            {
                child.SetProject(newProj);
            }
        }

        /// <summary>
        /// Backup the current object data to enable undo;
        /// should be called before any changes are done to an object.
        /// </summary>
        protected void Backup()
        {
            APIAssert.Initialized();
            // Checks run in order: dead objects throw, a read-only project throws
            // UnauthorizedAccessException, and otherwise the project is marked dirty before any
            // undo work.
            if(this._isDead)
                throw new InvalidOperationException("Object is dead");
			if (this._project != null)
			{
				if (this._project.ModelReadOnly)
					throw new System.UnauthorizedAccessException("Access Denied. Project is read-only.");
				this._project.IsDirty = true;
			}


			// New objects, repeat calls within the same undo delta state, and a suspended undo
			// manager all skip the snapshot. A shallow MemberwiseClone is enough to restore the
			// fields.
			if (!IsNew && _curUndoDeltaState != UndoManager.DeltaStateNum && !UndoManager.IsSuspended)
            {
                object backupObj = MemberwiseClone();
                UndoManager.AddChange(new UndoableObjectBackup(this, backupObj));
                _curUndoDeltaState = UndoManager.DeltaStateNum;
            }
        }
        
        /// <summary>
        /// Notifies the symbol service and Browser View that a this object has changed.
        /// </summary>
        protected internal void NotifyChange()
        {
            NotifyChange(ProjectObjectChangeType.Other);
        }

        /// <summary>A general method for derived classes to notify about changes.</summary>
        /// <param name="chType">Type of change.</param>
        /// <remarks>RaiseChanged() would be a more approriate name of this method,
        /// but it is kept as-is due to compatibility reasons.</remarks>
        protected internal void NotifyChange(ProjectObjectChangeType chType)
        {
            if (!IsNew && RobotStudioAPI.EnableProjectObjectChangedEvents)
            {
                // Example: a change type with value 3 sets bit 8. Only the first change since the
                // flags were last zero queues the object, and later changes just add bits.
                uint chFlags = 1u << (int)chType;
                if (_changeFlags == 0)
                {
                    ChangeNotificationManager.NotifyChange(this);
                }
                _changeFlags |= chFlags;
            }
        }

        /// <summary>A callback method that will be called before saving the Project.</summary>
        /// <param name="doc">The document object used when saving the project.</param>
		protected internal virtual void BeforeSave(PimDocument doc)
        {

        }

        /// <summary>Method used internally to call protected methods from derived classes.</summary>
        /// <param name="doc">A Pim document.</param>
        internal void AfterLoadInternal(PimDocument doc)
        {
            if (_internalParent != null)
            {
                // After loading, only the parent link is present, so the child is re-added to its
                // parent's list here. The project is taken from the root ancestor and is null if
                // that root is not a Project.
                _internalParent.InternalChildren.InternalList.Add(this);
                ProjectObject pj = _internalParent;
                while(pj._internalParent != null)                     
                    pj = pj._internalParent;
                _project = pj as Project;

            }
            // An empty persisted id is normalized to null so that UniqueId generates a fresh one
            // when it is read.
            if (_uniqueId == "")
            {
                _uniqueId = null;
            }
            if (_project != null && !string.IsNullOrEmpty(_uniqueId))
            {
                _project.RegisterProjectObject(_uniqueId, this);
            }
        }

        /// <summary>A callback method that will be called after loading the project.</summary>
        /// <param name="doc">The document object used when loading the project.</param>
		protected internal virtual void AfterLoad(PimDocument doc)
        {

        }

        internal virtual ProjectObject InternalClone()
        {
            // A shallow copy whose tree links, ids, undo state and change flags are reset, so the
            // clone is detached and unregistered. It counts as new unless it is itself a project.
            ProjectObject pj = (ProjectObject) MemberwiseClone();
            pj._internalParent = null;
            // The attribute map gets its own copy, owned by the clone, so edits to the clone do
            // not reach the source.
            pj._attributes = _attributes.Clone(pj);
            pj._attributesCollection = null;
            pj._curUndoDeltaState = -1;
            pj._changeFlags = 0;
            pj._internalChildren = new CmList<ProjectObject>(pj, false); 
            pj._internalParent = null;
            pj._pimId = -1;
            pj._project = pj is Project ? (Project) pj : null;
            pj._uniqueId = null;
            pj._isNew = pj._project == null;
            CloneSupport.PostProcessClone(pj);
            return pj;
        }

        /// <summary>Callback method that will be called after this object is removed from the project.</summary>
        /// <param name="project">The project removed from.</param>
        protected internal virtual void OnRemove(Project project)
        {

        }

        void IUndoableObject.OnUndoRedo()
        {
            // After undo or redo the whole object is reported as changed, because any restored
            // field may differ.
            NotifyChange(ProjectObjectChangeType.Any);
            RaiseInternalEvent(InternalEventType.UndoRedo);

            OnUndoRedo();
        }

        /// <summary>A method that should be overriden when undo / redo should be handled.</summary>
        protected virtual void OnUndoRedo()
        {

        }

        #endregion

        #region Internal Events
        public static event Action<ProjectObject, InternalEventType, object> InternalEvent;
        
        internal void RaiseInternalEvent(InternalEventType type, object data = null)
        {
            if (InternalEvent != null)
            {
                InternalEvent(this, type, data);
            }
        }
        #endregion
    }
}
