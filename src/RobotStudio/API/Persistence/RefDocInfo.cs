/*
 * Holds bookkeeping for a referenced document (id, uri, size, guid, type, loaded document,
 * id-to-object table) and the result of locating one.
 */
using System;
using System.Collections.Generic;

namespace RobotStudio.API.Persistence
{
    class RefDocInfo
    {
        public int Id;
        public string Uri;
        public Int64 Size;
        public Guid Guid;
        public string DocType;
        public PimDocument PimDocument;
        public Dictionary<Int32, DRAVEVIO.Robotics.RobotStudio.ProjectObject> IdToObjectTable = null;
    };

    class RefDocResult
    {
        public PimDocument AlreadyLoadedDoc = null;
        public string ActualUri = null;
        /// <summary>
        /// Set from the file length on disk; stays 0 when an already open document was matched.
        /// </summary>
        public Int64 FileSize = 0;
    }
}
