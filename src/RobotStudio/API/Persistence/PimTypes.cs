using System.IO;
using System.Xml.Linq;
using DRAVEVIO.Robotics.RobotStudio;

namespace RobotStudio.API.Persistence
{
    /// <summary>An object whose data is kept in a stream of its own inside the document.</summary>
    public interface IStreamedObject
    {
        /// <summary>Reads the object from a stream of the given length, reporting progress between progressStart and progressEnd.</summary>
        void Load(PimDocument doc, Stream stream, long length, ProgressNotification progress, double progressStart, double progressEnd);

        /// <summary>Writes the object to the stream; clearDirty marks it clean afterwards.</summary>
        void Save(Stream stream, bool clearDirty);

        /// <summary>Gets a value indicating whether the object changed since it was last saved.</summary>
        bool IsDirty { get; }

        /// <summary>Gets a value indicating whether the object can be written as late as when the archive is saved.</summary>
        bool CanDelaySave { get; }

        /// <summary>Gets a value indicating whether the object is disposed when the document no longer uses it.</summary>
        bool DisposeIfUnused { get; }
    }

    /// <summary>Creates the project object stored in an element of a document.</summary>
    public delegate ProjectObject PimObjectCreate(PimDocument doc, XElement elem, XNamespace ns);

    internal enum PimFileFormat
    {
        Unknown,
        Zip,
        StructuredStorage,
    }

    internal enum PimSaveMode
    {
        None,
        Save,
        SaveAs,
        AutoSave,
    }

    /// <summary>Where a referenced library is looked for first.</summary>
    public enum LibraryLoadPolicy
    {
        PreferRelativePath,
        AbsolutePathOnly,
    }
}
