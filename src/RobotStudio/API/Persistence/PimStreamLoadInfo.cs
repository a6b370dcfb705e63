/*
 * An immutable record tying a stream's full name to its IStreamedObject, its priority and its
 * compressed size, all set once in the constructor.
 */
namespace RobotStudio.API.Persistence
{
    internal class PimStreamLoadInfo 
    {
        public PimStreamLoadInfo(string name, IStreamedObject obj, int prio, long comprSize)
        {
            FullName = name;
            StreamedObject = obj;
            StreamPriority = prio;
            CompressedSize = comprSize;
        }

        public string FullName { get; private set; }

        public IStreamedObject StreamedObject { get; private set; }

        public int StreamPriority { get; private set; }

        public long CompressedSize { get; private set; }
    }
}
