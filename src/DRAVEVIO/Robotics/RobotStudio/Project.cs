using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using RobotStudio.API.Core;
using RobotStudio.API.Persistence;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>The kind of a project document.</summary>
    public enum ProjectType
    {
        Undefined,
        Station,
        ComponentLibrary,
    }

    /// <summary>The root of a project object tree, saved and loaded as one document.</summary>
    [Persistent("Project")]
    public class Project : ProjectObject
    {
        [Persistent("Documents")]
        private CmList<ProjectDocument> _documents;

        private ProjectDocumentCollection _documentCollection;
        private readonly DocumentInfo _documentInfo = new DocumentInfo();
        private readonly Dictionary<string, ProjectObject> _objectsByUniqueId = new Dictionary<string, ProjectObject>();

        /// <summary>Creates a new, empty project.</summary>
        public Project()
        {
        }

        /// <summary>The constructor used when loading a project from a file.</summary>
        protected Project(PimDocument doc)
            : base(doc)
        {
        }

        protected override void OnCreatingObject()
        {
            base.OnCreatingObject();
            _documents = new CmList<ProjectDocument>(this, true);
        }

        /// <summary>Gets the documents of the project; an added document gets the project as its parent.</summary>
        public ProjectDocumentCollection Documents
        {
            get { return _documentCollection ?? (_documentCollection = new ProjectDocumentCollection(_documents)); }
        }

        /// <summary>Gets the document information saved with the project.</summary>
        public DocumentInfo DocumentInfo
        {
            get { return _documentInfo; }
        }

        /// <summary>Keeps the project's document alive: PimDocumentManager holds open documents by weak reference.</summary>
        internal PimDocument OpenDocument;

        /// <summary>Gets the open document whose root object is this project, or null.</summary>
        public PimDocument PimDocument
        {
            get { return PimDocumentManager.EnumOpenDocuments().FirstOrDefault(d => d.RootObject == this); }
        }

        /// <summary>Gets or sets a value indicating whether the project has changed.</summary>
        public bool IsDirty { get; set; }

        /// <summary>Gets or sets a value indicating whether changes to the project's objects are refused.</summary>
        public bool ModelReadOnly { get; set; }

        internal void RegisterProjectObject(string uniqueId, ProjectObject obj)
        {
            _objectsByUniqueId[uniqueId] = obj;
        }

        internal void UnregisterProjectObject(string uniqueId)
        {
            _objectsByUniqueId.Remove(uniqueId);
        }

        /// <summary>Closes the project's document, if any, and deletes the project's objects.</summary>
        public void Close()
        {
            PimDocument doc = PimDocument;
            if (doc != null)
                doc.Close();
            OnDelete();
        }

        #region Load events

        /// <summary>
        /// Occurs when a referenced document cannot be found. A handler may set FileName to the
        /// file to use instead, or Cancel to stop loading.
        /// </summary>
        public static event EventHandler<ProjectFileEventArgs> ReferencedProjectFileNotFound;

        /// <summary>Occurs when a document was saved by another version; Cancel stops loading.</summary>
        public static event EventHandler<ProjectVersionEventArgs> ProjectFileDifferentVersion;

        /// <summary>Occurs when a referenced document is not the revision that was referenced; Cancel stops loading.</summary>
        public static event EventHandler<ProjectFileEventArgs> ReferencedProjectFileNotSame;

        /// <summary>Occurs before a document file is loaded; Cancel is not read.</summary>
        public static event EventHandler<ProjectFileEventArgs> BeforeLoadProjectFile;

        /// <summary>Occurs when a document file is locked by someone else. Cancel stops loading; otherwise the file is opened read-only.</summary>
        public static event EventHandler<ProjectFileEventArgs> ProjectFileLocked;

        /// <summary>
        /// Occurs when an auto-saved state is found for a document being opened. Repair restores it,
        /// otherwise it is discarded; Cancel stops loading.
        /// </summary>
        public static event EventHandler<AutoSaveAvailableEventArgs> AutoSaveAvailable;

        internal static bool ReferencedProjectFileNotFoundRegistered
        {
            get { return ReferencedProjectFileNotFound != null; }
        }

        /// <summary>Returns true to cancel; fileName may be replaced by the handler.</summary>
        internal static bool RaiseReferencedProjectFileNotFound(string docType, ref string fileName)
        {
            var handler = ReferencedProjectFileNotFound;
            if (handler == null)
                return false;
            ProjectType type;
            var e = new ProjectFileEventArgs(Enum.TryParse(docType, out type) ? type : ProjectType.Undefined, fileName);
            handler(null, e);
            fileName = e.FileName;
            return e.Cancel;
        }

        internal static void RaiseProjectFileDifferentVersion(ProjectVersionEventArgs e)
        {
            ProjectFileDifferentVersion?.Invoke(null, e);
        }

        /// <summary>Returns true to abort loading.</summary>
        internal static bool RaiseReferencedProjectFileNotSame(ProjectType type, string fileName)
        {
            var handler = ReferencedProjectFileNotSame;
            if (handler == null)
                return false;
            var e = new ProjectFileEventArgs(type, fileName);
            handler(null, e);
            return e.Cancel;
        }

        internal static void RaiseBeforeLoadProjectFile(string fileName)
        {
            BeforeLoadProjectFile?.Invoke(null, new ProjectFileEventArgs(ProjectType.Undefined, fileName));
        }

        /// <summary>Returns true when a handler answered; actionTaken is then true to cancel, false to open read-only.</summary>
        internal static bool RaiseProjectFileLocked(string fileName, out bool actionTaken)
        {
            actionTaken = false;
            var handler = ProjectFileLocked;
            if (handler == null)
                return false;
            var e = new ProjectFileEventArgs(ProjectType.Undefined, fileName);
            handler(null, e);
            actionTaken = e.Cancel;
            return true;
        }

        internal static void RaiseAutoSaveAvailable(PimDocument doc, out bool cancel, out bool repair)
        {
            var e = new AutoSaveAvailableEventArgs(doc);
            AutoSaveAvailable?.Invoke(null, e);
            cancel = e.Cancel;
            repair = e.Repair;
        }

        #endregion
    }

    /// <summary>A document of a project.</summary>
    [Persistent("ProjectDocument")]
    public class ProjectDocument : ProjectObject
    {
        public ProjectDocument()
        {
        }

        /// <summary>The constructor used when loading a document from a file.</summary>
        protected ProjectDocument(PimDocument doc)
            : base(doc)
        {
        }
    }

    /// <summary>Names a project file, and the kind of project where it is known.</summary>
    public class ProjectFileEventArgs : CancelEventArgs
    {
        public ProjectFileEventArgs(ProjectType projectType, string fileName)
        {
            ProjectType = projectType;
            FileName = fileName;
        }

        public ProjectType ProjectType { get; private set; }

        public string FileName { get; set; }
    }

    /// <summary>Tells that a document was saved by another version of the application or in another format.</summary>
    public class ProjectVersionEventArgs : CancelEventArgs
    {
        public ProjectVersionEventArgs(string fileName, string documentType, Version saveVersion, bool sameFormat)
        {
            FileName = fileName;
            DocumentType = documentType;
            SaveVersion = saveVersion;
            SameFormat = sameFormat;
        }

        public string FileName { get; private set; }

        public string DocumentType { get; private set; }

        /// <summary>Gets the version of the application that saved the document.</summary>
        public Version SaveVersion { get; private set; }

        /// <summary>Gets a value indicating whether the document format is the current one.</summary>
        public bool SameFormat { get; private set; }
    }

    /// <summary>Tells that an auto-saved state of a document being opened is available.</summary>
    public class AutoSaveAvailableEventArgs : CancelEventArgs
    {
        public AutoSaveAvailableEventArgs(PimDocument document)
        {
            Document = document;
        }

        /// <summary>Gets the document being opened; <see cref="PimDocument.CurrentlyLoadingDocument"/> names its file.</summary>
        public PimDocument Document { get; private set; }

        /// <summary>Gets or sets a value indicating whether the auto-saved state is restored rather than discarded.</summary>
        public bool Repair { get; set; }
    }
}
