/*
 * Identifies a PIM file's container format from its first two bytes and rewinds the stream so the
 * caller can read it from the start.
 */
using System;
using System.IO;

namespace RobotStudio.API.Persistence
{
    static class PimFileFormatChecker
    {
        static internal PimFileFormat GetFileFormat(Stream fs)
        {
            try
            {
                // If seeking is not supported, the stream cannot be rewound, so its bytes are
                // never inspected.
                fs.Seek(0, SeekOrigin.Begin);
            }
            catch (NotSupportedException) // stream is not seekable, must be a zip file
            {
                return PimFileFormat.Zip;
            }

            try
            {
                int byte0 = fs.ReadByte();
                int byte1 = fs.ReadByte();

                // ReadByte returns -1 at end of stream, so a stream shorter than two bytes matches
                // neither check and gives Unknown.
                if (byte0 == 'P' && byte1 == 'K')
                    return PimFileFormat.Zip;
                else if (byte0 == 0xD0 && byte1 == 0xCF) // this is the "magic number" for OLE files
                    return PimFileFormat.StructuredStorage;
                else
                    return PimFileFormat.Unknown;
            }
            catch 
            { 
                // Any read error yields Unknown rather than an exception.
                return PimFileFormat.Unknown;
            }
            finally
            {
                fs.Seek(0, SeekOrigin.Begin);
            }
        }
    }
}
