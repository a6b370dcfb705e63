/*
 * Small data holders for persistence: a history record of user, time, guid and highest id; a
 * failed object reference naming object, property and document path; and an exception type
 * carrying no data.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using DRAVEVIO.Robotics.RobotStudio;

namespace RobotStudio.API.Persistence
{
    internal class HistoryEntry
    {
        public string UserName;
        public DateTime Time;
        public Guid Guid;
        public int HighestId;
    };

    class FailedObjectRef { public ProjectObject Object; public string Property; public string DocPath; }

    class InvalidGuidException : Exception { }
}
