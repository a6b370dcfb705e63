/*
 * Opens a structured storage (OLE compound) file for reading through the Ole32 interop layer and
 * hands out its sub-streams as PimStream objects. Open must run first. It opens the root storage,
 * maps common failure codes to .NET exceptions, and walks the top-level elements once to sum
 * stream sizes and open the PimAutoSave sub-storage if present. OpenSubStream and RootStorage then
 * use that root, and Dispose releases the COM objects.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RobotStudio.API.Persistence
{
    internal class PimStorage : IDisposable
    {
        IStorage _storage;
        IStorage _autoSaveStorage;
        string _fileName;

        /// <summary>
        /// The sum of the sizes of numerically named streams plus PIM.xml, as found by Open.
        /// </summary>
        long _totalStreamSize;
        long _pimStreamSize;

        public void Open(string fileName)
        {
            _fileName = fileName;

            var flags = PI_STG_READ_ROOTSTG;
            // The riid is the GUID of the IStorage interop type, so the returned object can be
            // cast to IStorage below.
            var riid = Marshal.GenerateGuidForType(typeof(IStorage));

            object storage;
            int err = Ole32.StgOpenStorageEx(fileName, flags, STGFMT.STGFMT_DOCFILE, 0, IntPtr.Zero, IntPtr.Zero, ref riid, out storage);
            if (err != 0)
            {
                // Known storage errors become FileNotFound, DirectoryNotFound, UnauthorizedAccess
                // or IOException. Any other code goes to ThrowExceptionForHR.
                var uerr = (uint)err;
                if (uerr == Ole32.STG_E_FILENOTFOUND)
                    throw new FileNotFoundException();
                else if (uerr == Ole32.STG_E_PATHNOTFOUND)
                    throw new DirectoryNotFoundException();
                else if (uerr == Ole32.STG_E_ACCESSDENIED)
                    throw new UnauthorizedAccessException();
                else if (uerr == Ole32.STG_E_FILEALREADYEXISTS ||
                         uerr == 0x80030109) // STG_E_DOCFILECORRUPT
                    throw new IOException();

                Marshal.ThrowExceptionForHR(err);
            }

            _storage = (IStorage)storage;

            IEnumSTATSTG enumStorage;
            _storage.EnumElements(0, IntPtr.Zero, 0, out enumStorage);
            var statstgArr = new System.Runtime.InteropServices.ComTypes.STATSTG[1];
            uint fetched;
            try
            {
                // Fetches one element at a time into the one-element array; Next returns 0 while
                // it still delivers an element.
                while (enumStorage.Next(1, statstgArr, out fetched) == 0)
                {
                    var name = statstgArr[0].pwcsName;
                    int id = 0;
                    // A numeric name such as "17" counts as a data stream. Names other than the
                    // two checked below are ignored.
                    if (Int32.TryParse(statstgArr[0].pwcsName, out id))
                    {
                        var streamLen = statstgArr[0].cbSize;
                        _totalStreamSize += streamLen;
                    }
                    else if (name == "PIM.xml")
                    {
                        _pimStreamSize = statstgArr[0].cbSize;
                        _totalStreamSize += _pimStreamSize;
                    }
                    else if (name == "PimAutoSave")
                    {
                        var grfModeSubstg = PI_STG_READ_SUBSTG;
                        // The sub-storage is opened with exclusive sharing and stays open until
                        // Dispose.
                        _storage.OpenStorage("PimAutoSave", null, grfModeSubstg, IntPtr.Zero, 0, out _autoSaveStorage);
                    }
                }
            }
            finally
            {
                // The enumerator is released at once, even when a step above throws; the storages
                // are released in Dispose.
                Marshal.FinalReleaseComObject(enumStorage);
            }
        }

        public PimStream OpenSubStream(string streamName)
        {
            IComStream stream;
            // Relies on Open having set _storage.
            _storage.OpenStream(streamName, IntPtr.Zero, PI_STG_READ_SUBSTREAM, 0, out stream);
            return new PimStream(stream);
        }

        public IStorage RootStorage { get { return _storage; } }

        public void Dispose()
        {
            // FinalReleaseComObject drops all runtime references at once. The fields are then
            // nulled, so a second Dispose does nothing.
            if (_storage != null)
                Marshal.FinalReleaseComObject(_storage);
            if (_autoSaveStorage != null)
                Marshal.FinalReleaseComObject(_autoSaveStorage);

            _storage = null;
            _autoSaveStorage = null;
            _fileName = null;
        }

        /// <summary>
        /// The root is transacted and does not deny other openers; sub-elements are opened
        /// share-exclusive.
        /// </summary>
        static STGM PI_STG_READ_ROOTSTG = STGM.STG_TRANSACTED | STGM.STG_SHARE_DENY_NONE;
        static STGM PI_STG_READ_SUBSTREAM = STGM.STG_SHARE_EXCLUSIVE;
        static STGM PI_STG_READ_SUBSTG = STGM.STG_TRANSACTED | STGM.STG_SHARE_EXCLUSIVE;
    }
}
