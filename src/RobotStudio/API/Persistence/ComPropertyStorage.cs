namespace RobotStudio.API.Persistence
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Helper class for reading a COM property storage to an easy to use framework format.
    /// </summary>
    internal class ComPropertyStorage
    {
        //// PROPSPEC structure tags
        private const uint PRSPEC_PROPID = 0x00000001;

        // Variant type of a clipboard data property
        private const ushort VT_CF = 71;

        // FMTID for standard SummaryInformation properties
        static Guid FMTID_SummaryInformation = new Guid("{F29F85E0-4FF9-1068-AB91-08002B27B3D9}");

        [DllImport("gdi32.dll")]
        static extern IntPtr SetWinMetaFileBits(uint cbBuffer, IntPtr lpbBuffer, IntPtr hdcRef, [In] ref METAFILEPICT lpmfp);

        public ComPropertyStorage()
        {
        }

        /// <summary>
        /// Creates a ComPropertyStorage instance that reads from a file by its path name.
        /// </summary>
        public static ComPropertyStorage FromFile(string fileName)
        {
            try
            {
                object storage;
                Guid iid = Marshal.GenerateGuidForType(typeof(IPropertySetStorage));
                // The storage is opened to deny other writers while the summary is read; a failing
                // HRESULT gives null rather than an exception.
                int hr = Ole32.StgOpenStorageEx(fileName, STGM.STG_SHARE_DENY_WRITE, STGFMT.STGFMT_DOCFILE,
                    0, IntPtr.Zero, IntPtr.Zero, ref iid, out storage);
                if (hr < 0)
                    return null;
                ComPropertyStorage cps = FromStorage(storage);
                // The storage is released right after reading, because all values are copied into
                // managed properties by FromStorage.
                Marshal.FinalReleaseComObject(storage);
                return cps;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a ComPropertyStorage instance that reads from an OLE storage object (e.g. a DRAVEVIO.Robotics.RobotStudio.Stations.RobotStudioStation object).
        /// </summary>
        public static ComPropertyStorage FromStorage(object storage)
        {
            try
            {
                IPropertyStorage psi;
                // The summary set is opened for exclusive access, so reading fails if another
                // reader holds it open.
                int hr = ((IPropertySetStorage)storage).Open(ref FMTID_SummaryInformation, STGM.STG_SHARE_EXCLUSIVE, out psi);
                if(hr < 0)
                    return null;
                ComPropertyStorage cps = new ComPropertyStorage();
                cps.Populate(psi);
                // The property storage is released once Populate has copied every value out.
                Marshal.FinalReleaseComObject(psi);
                return cps;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Retrieves the value of the title property.
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// Retrieves the value of the author property.
        /// </summary>
        public string Author { get; private set; }

        /// <summary>
        /// Retrieves the value of the revision property.
        /// </summary>
        public string Revision { get; private set; }

        /// <summary>
        /// Retrieves the value of the comments property.
        /// </summary>
        public string Comments { get; private set; }
        
        /// <summary>
        /// Retrieves the value of the preview property as an Image object.
        /// </summary>
        public Image Preview { get; private set; }
/// <summary>
        /// Retrieves the value of the type property.
        /// </summary>
        public string Type { get; private set; }

        void Populate(IPropertyStorage summaryInfo)
        {
            // The order of this array fixes the indexes read below: the thumbnail is at index 4
            // and the build info at index 5.
            PROPSPEC[] psa = {
                new PROPSPEC(PRSPEC_PROPID, SummaryPropId.Title),
                new PROPSPEC(PRSPEC_PROPID, SummaryPropId.Author),
                new PROPSPEC(PRSPEC_PROPID, SummaryPropId.RevisionNumber),
                new PROPSPEC(PRSPEC_PROPID, SummaryPropId.Comments),
                new PROPSPEC(PRSPEC_PROPID, SummaryPropId.Thumbnail),
                            new PROPSPEC(PRSPEC_PROPID, SummaryPropId.BuildInfo),
            };
            PROPVARIANT[]    pva = new PROPVARIANT[psa.Length];
            // Properties that are not present come back with a variant type the readers below do
            // not accept, so they give an empty string or a null image.
            summaryInfo.ReadMultiple((uint)psa.Length, psa, pva);

            try
            {
                Title = ReadStringProperty(pva[0]);
                Author = ReadStringProperty(pva[1]);
                Revision = ReadStringProperty(pva[2]);
                Comments = ReadStringProperty(pva[3]);
                // The Type property is read from the BuildInfo entry.
                Type = ReadStringProperty(pva[5]);
                Preview = ReadImageProperty(pva[4]);
            }
            finally
            {
                // The values are copied out above; the memory that ReadMultiple allocated for
                // them is freed here.
                Ole32.FreePropVariantArray((uint)pva.Length, pva);
            }
        }

        private Image ReadImageProperty(PROPVARIANT pv)
        {
            // Only clipboard-format values can hold a thumbnail; any other type gives no preview.
            if (pv.vt != VT_CF)
                return null;
            CLIPDATA cd = (CLIPDATA)Marshal.PtrToStructure(pv.pointerValue, typeof(CLIPDATA));
            const int CLIPFMT_WINDOWS = -1;
            // Only the Windows clipboard format, marked by -1, is handled here.
            if (cd.ulClipFmt != CLIPFMT_WINDOWS)
                return null;
            if (cd.pClipData == IntPtr.Zero)
                return null;
            const int sizeComputer = 4;
            const int sizeMmm = 4;
            const int sizeMeta = 8;
            // The data must hold at least the 4-byte platform tag, 4 bytes of mapping mode and 8
            // bytes of metafile header, 16 bytes in all.
            if (cd.cbSize < sizeComputer + sizeMmm + sizeMeta)
                return null;
            uint PLATFORM_WIN32 = 3;
            if ((uint)Marshal.PtrToStructure(cd.pClipData, typeof(uint)) != PLATFORM_WIN32)
                return null;
            // The packed header follows the 4-byte platform tag.
            PACKEDMETA pm = (PACKEDMETA)Marshal.PtrToStructure(cd.pClipData + 4, typeof(PACKEDMETA));
            IntPtr pBits = cd.pClipData + sizeComputer + sizeMeta;
            METAFILEPICT mf = new METAFILEPICT();
            mf.mm = pm.mm;
            mf.xExt = pm.xExt;
            mf.yExt = pm.yExt;
            // The bit count leaves out the 16 header bytes, so a 1016-byte clip passes 1000 bytes
            // of metafile data.
            IntPtr hdc = API.Internal.Win32.GetDC(IntPtr.Zero);
            IntPtr hEmf = SetWinMetaFileBits(cd.cbSize - sizeComputer - sizeMmm - sizeMeta,
                pBits, hdc, ref mf);
            API.Internal.Win32.ReleaseDC(IntPtr.Zero, hdc);
            // The Metafile takes ownership of the handle and deletes it when the image is
            // disposed.
            return new Metafile(hEmf, true);
        }

        private string ReadStringProperty(PROPVARIANT pv)
        {
            switch (pv.vt)
            {
                // Unsupported or missing variant types give an empty string, never null.
                default:
                    return "";
                case (ushort)VariantType.LPSTR:
                    return Marshal.PtrToStringAnsi(pv.pointerValue);
                case (ushort)VariantType.LPWSTR:
                    return Marshal.PtrToStringUni(pv.pointerValue);
                case (ushort)VariantType.BSTR:
                    return Marshal.PtrToStringBSTR(pv.pointerValue);
            }
        }
    }

    /// <summary>
    /// Structure representing a property identifier and naming.
    /// </summary>
    struct PROPSPEC
    {
        public uint ulKind;
        public PROPSPECDATA data;

        public PROPSPEC(uint kind, SummaryPropId pid)
        {
            ulKind = kind;
            // The name pointer is cleared because the property is chosen by numeric id, not by
            // name.
            data.propName = IntPtr.Zero;
            data.propId = (uint)pid;
        }
    }
}
