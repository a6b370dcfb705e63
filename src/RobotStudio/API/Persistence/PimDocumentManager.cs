/*
 * Tracks open PimDocument instances through weak references and resolves the files one document
 * refers to, either to an already open document or to a path on disk. FindReferencedDocumentAsync
 * first asks FindLoadedDocument for an open match, then falls back to
 * FindReferencedDocumentInternal, which probes the file system in an order set by
 * LibraryLoadPolicy. Both lookups expand the mappings added through AddPathMapping before probing,
 * and ApplyPathMappings turns a full path back into its mapped form. _lock guards the document
 * list; the mappings, the policy and the cached search folder are plain statics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using System.IO;

namespace RobotStudio.API.Persistence
{
    public static class PimDocumentManager
    {
        /// <summary>
        /// Weak references let documents be collected without being removed here. Dead entries are
        /// pruned by the single-path FindLoadedDocument.
        /// </summary>
        static List<WeakReference> _pimDocuments;

        /// <summary>
        /// The folder of the last file the user located by hand after a failed search. Later
        /// searches try it by file name. It stays null until that first happens.
        /// </summary>
        static string _refDocSearchPath;

        /// <summary>
        /// Maps a key text to a full folder path. ExpandPathMappings replaces the key with the
        /// folder, and ApplyPathMappings does the reverse.
        /// </summary>
        static Dictionary<string, string> _pathMappings;

        static object _lock;

        /// <summary>
        /// AbsolutePathOnly tries the expanded absolute name first and never again after the
        /// relative try. Any other policy tries the relative name first and the absolute name
        /// second.
        /// </summary>
        public static LibraryLoadPolicy LibraryLoadPolicy = LibraryLoadPolicy.PreferRelativePath;

        static PimDocumentManager()
        {
            _pimDocuments = new List<WeakReference>();
            _pathMappings = new Dictionary<string, string>();
            _lock = new object();
        }

        public static void AddPathMapping(string mapping, string path)
        {
            // Dictionary.Add throws on a duplicate key. The folder is stored as a full path so
            // ApplyPathMappings can find it inside GetFullPath results.
            _pathMappings.Add(mapping, Path.GetFullPath(path));
        }

        internal static void AddDocument(PimDocument doc)
        {
            lock (_lock)
            {
                _pimDocuments.Add(new WeakReference(doc));
            }
        }

        internal static void RemoveDocument(PimDocument pimDocument)
        {
            lock (_lock)
            {
                // Matches on the document object itself; entries whose target was already
                // collected stay until the next prune.
                _pimDocuments.RemoveAll(wr => wr.Target == pimDocument);
            }
        }

        internal static IEnumerable<PimDocument> EnumOpenDocuments()
        {
            lock(_lock)
            {
                // ToArray copies the list inside the lock, so callers enumerate a snapshot rather
                // than the live list.
                return _pimDocuments.Where(wr => wr.Target is PimDocument).Select(wr => (PimDocument)wr.Target).ToArray();
            }
        }

        internal static Task<RefDocResult> FindReferencedDocumentAsync(PimDocument referencingDoc, String fileName, string relFileName, string docType)
        {
            // Relative names are resolved against the folder of the referencing document.
            var parentPath = Path.GetDirectoryName(referencingDoc.FileName);
            RefDocResult result = new RefDocResult();
            result.FileSize = 0;
            result.AlreadyLoadedDoc = null;

            // see if we already have a document loaded
            var pimDoc = FindLoadedDocument(parentPath, fileName, relFileName);

            // For an already open match, FileSize stays 0 and nothing is checked on disk.
            if (pimDoc != null)
            {
                result.ActualUri = pimDoc.FileName;
                result.AlreadyLoadedDoc = pimDoc;
                return Task.FromResult(result);
            }
                       
            result.ActualUri = FindReferencedDocumentInternal(parentPath, fileName, relFileName, docType);

            if (result.ActualUri != null)
                result.FileSize = new FileInfo(result.ActualUri).Length;

            // The task is already completed. When no file is found, its result is null rather than
            // a RefDocResult with a null ActualUri. A cancelled manual search surfaces as an
            // OperationCanceledException instead.
            return Task.FromResult(result.ActualUri != null ? result : null);
        }

        internal static string FindReferencedDocumentInternal(string parentPath, String fileName, string relFileName, string docType)
        { 
            // Expand any mappings
            fileName = ExpandPathMappings(fileName, out bool expanded);

            if (LibraryLoadPolicy == LibraryLoadPolicy.AbsolutePathOnly && File.Exists(fileName))
            {
                // if absolute path only mode, and file exists, then we're done
                return fileName;
            }

            // else iterative mode: try relative path first; without a folder or a relative path
            // the search goes on with the absolute path
            if (parentPath != null && relFileName != null)
            {
                // GetFullPath resolves segments such as "..". For example, parent "X:\docs" with
                // relative "..\lib\a" gives "X:\lib\a".
                relFileName = Path.GetFullPath(Path.Combine(parentPath, relFileName));

                if (File.Exists(relFileName))
                {
                    return relFileName;
                }
            }

            // no relative path - try absolute path if we're in preferRelative mode
            if (LibraryLoadPolicy != LibraryLoadPolicy.AbsolutePathOnly && File.Exists(fileName))
            {
                return fileName;
            }

            // still not found, try alternative search paths

            // first try to find a file matchings the cached search path from previous searches
            if (_refDocSearchPath != null)
            {
                // Only the file name part of the reference is kept and looked up in the cached
                // folder.
                var fileWithSearchPath = Path.Combine(_refDocSearchPath, Path.GetFileName(fileName));
                if (File.Exists(fileWithSearchPath))
                {
                    return fileWithSearchPath;
                }
            }

            // For component libraries, a file with the same name next to the referencing document
            // is accepted.
            if (docType == "ComponentLibrary" && parentPath != null)
            {
                var fileWithSameName = Path.Combine(parentPath, Path.GetFileName(fileName));
                if (File.Exists(fileWithSameName))
                {
                    return fileWithSameName;
                }
            }

            // could not find the referenced file in any location - 
            // check if user wants to re-try manually
            // if canceled, we'll throw OperationCanceledException, which upper layers need to handle
            var bufferFileName = fileName;
            // The name is passed by ref so the handler can supply another path. A false return
            // with an existing file returns that file and caches its folder. A false return with a
            // missing file falls through to null. A true return throws.
            if (!Project.RaiseReferencedProjectFileNotFound(docType, ref bufferFileName))
            {
                if (File.Exists(bufferFileName))
                {
                    _refDocSearchPath = Path.GetDirectoryName(bufferFileName);
                    return bufferFileName;
                }
            }
            else
            {
                throw new OperationCanceledException();
            }

            // if we didn't find it, return null
            return null;
        }

        internal static PimDocument FindLoadedDocument(String parentPath, String fileName, string relFileName)
        { 
            // expand any mappings
            fileName = ExpandPathMappings(fileName, out bool expanded);

            PimDocument pimDoc;

            // Mirrors the probing order of FindReferencedDocumentInternal, but only against
            // documents that are already open.
            if (LibraryLoadPolicy == LibraryLoadPolicy.AbsolutePathOnly)
            {
                // exploit knowledge here: fileName should be an absolute path
                pimDoc = FindLoadedDocument(fileName);
                if (pimDoc != null)
                    return pimDoc;
            }

            // else iterative mode: try relative path first
            if (!string.IsNullOrEmpty(parentPath) && !String.IsNullOrEmpty(relFileName))
            {
                // This path is not made absolute here; the single-path overload calls GetFullPath
                // before comparing.
                relFileName = Path.Combine(parentPath, relFileName);
                pimDoc = FindLoadedDocument(relFileName);
                if (pimDoc != null)
                    return pimDoc;
            }

            // no relative path - try absolute path if we're in preferRelative mode
            if (LibraryLoadPolicy != LibraryLoadPolicy.AbsolutePathOnly)
            {
                pimDoc = FindLoadedDocument(fileName);
                if (pimDoc != null)
                    return pimDoc;
            }

            // still nothing - can't find it
            return null;
        }

        static PimDocument FindLoadedDocument(String fileName)
        {
            lock(_lock)
            {
                // remove dead refs
                _pimDocuments.RemoveAll(wr => !wr.IsAlive);

                if (String.IsNullOrEmpty(fileName))
                    return null;

                try
                {
                    // Both sides are compared as lower-cased full paths, so case and relative
                    // segments do not matter. A path too long to resolve counts as not found.
                    fileName = Path.GetFullPath(fileName).ToLower();
                }
                catch (System.IO.PathTooLongException)
                {
                    return null;
                }

                foreach (var wr in _pimDocuments.ToArray())
                {
                    var doc = wr.Target as PimDocument;

                    // Documents without a file name never match.
                    if (doc == null || doc.FileName == "" || doc.FileName == null)
                        continue;

                    if (Path.GetFullPath(doc.FileName).ToLower() == fileName)
                        return doc;
                }

                return null;            
            }
        }

        private static string ExpandPathMappings(string fileName, out bool expanded)
        {
            expanded = false;
            foreach (var mapping in _pathMappings)
            {
                // String.Replace is ordinal and replaces every occurrence. Each mapping works on
                // the result of the previous one. expanded becomes true if any mapping changed the
                // name.
                String mappedPath = fileName.Replace(mapping.Key, mapping.Value);
                if (mappedPath != fileName)
                {
                    fileName = mappedPath;
                    expanded = true;
                }
            }

            return fileName;
        }

        public static string ApplyPathMappings(string fileName)
        {
            fileName = Path.GetFullPath(fileName);

            foreach (var mapping in _pathMappings)
            {
                // Replaces the first case-insensitive occurrence of each mapped folder with its
                // key. Example: key "K" mapped to "X:\Lib" turns "x:\lib\parts\a" into
                // "K\parts\a".
                var offset = fileName.IndexOf(mapping.Value, StringComparison.InvariantCultureIgnoreCase);
                if (offset >= 0)
                   fileName = fileName.Substring(0, offset) + mapping.Key + fileName.Substring(offset + mapping.Value.Length);
            }

            return fileName;
        }
    }
}
