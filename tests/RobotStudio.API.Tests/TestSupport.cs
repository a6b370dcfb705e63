/*
 * Supplies the shared test base and the persistent types the tests save and load. ApiTest gives
 * each test a new temporary folder, initializes the API while a QueueContext is current, and
 * registers this assembly's types; Dispose runs whatever was posted to that context, clears undo
 * state and deletes the folder. Test parallelization is disabled for the assembly, since tests
 * touch static members such as UndoManager and Project.ProjectFileDifferentVersion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.API.Core;
using RobotStudio.API.Persistence;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RobotStudio.API.Tests
{
    /// <summary>A main-thread context that keeps what is posted until the test runs it.</summary>
    public sealed class QueueContext : SynchronizationContext
    {
        /// <summary>
        /// The queue also serves as the lock, since Post and Drain may run on different threads.
        /// </summary>
        private readonly Queue<Action> _posted = new Queue<Action>();

        public int Pending
        {
            get { lock (_posted) return _posted.Count; }
        }

        /// <summary>
        /// Post only queues; nothing runs until Drain, so a test decides when main-thread work
        /// happens.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            lock (_posted) _posted.Enqueue(() => d(state));
        }

        public void Drain()
        {
            while (true)
            {
                Action action;
                lock (_posted)
                {
                    if (_posted.Count == 0) return;
                    action = _posted.Dequeue();
                }
                // The action runs outside the lock, so it may post more work, which the loop then
                // picks up; Drain returns only once the queue is empty.
                action();
            }
        }
    }

    /// <summary>Starts the API on a queued main-thread context with a data folder of its own.</summary>
    public abstract class ApiTest : IDisposable
    {
        protected readonly QueueContext MainThread = new QueueContext();
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "rsapi-" + Guid.NewGuid().ToString("N"));

        protected ApiTest()
        {
            Directory.CreateDirectory(Folder);
            // Initialize runs while MainThread is SynchronizationContext.Current, and the previous
            // context is restored afterwards.
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(MainThread);
            RobotStudioAPI.Initialize(Folder);
            SynchronizationContext.SetSynchronizationContext(previous);
            PimTypeManager.RegisterAssembly(typeof(ApiTest).Assembly);
        }

        public virtual void Dispose()
        {
            // Queued work runs before undo state is cleared and the folder deleted.
            MainThread.Drain();
            UndoManager.Clear();
            // A file still held open makes Delete throw IOException, which is ignored so cleanup
            // does not fail the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        protected string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>Saves a new project named Cell with two documents and an attribute.</summary>
        protected Project SaveCell(string fileName, string docType = "Station")
        {
            var project = new Project { Name = "Cell" };
            project.Documents.Add(new ProjectDocument { Name = "Layout" });
            project.Documents.Add(new ProjectDocument { Name = "Program" });
            project.Attributes["Customer"] = "ACME";
            new PimDocument(project, docType).SaveAs(fileName, false);
            return project;
        }

        protected static PimDocument Load(string fileName, string docType = "Station", bool readOnly = false, bool allowExisting = false)
        {
            // GetResult blocks and rethrows the task's own exception rather than an
            // AggregateException, so tests can assert IOException or OperationCanceledException
            // directly.
            return PimDocument.LoadAsync(fileName, docType, readOnly, allowExisting, null, CancellationToken.None, null, 0, 1).GetAwaiter().GetResult();
        }

        protected static string ReadEntry(string archive, string entry)
        {
            using (var zip = ZipFile.OpenRead(archive))
            using (var reader = new StreamReader(zip.GetEntry(entry).Open()))
                return reader.ReadToEnd();
        }

        /// <summary>Rewrites one entry of an archive through the given edit.</summary>
        protected static void EditEntry(string archive, string entry, Func<string, string> edit)
        {
            // The text is read through its own archive handle before the archive is opened for
            // update.
            string text = ReadEntry(archive, entry);
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Update))
            {
                zip.GetEntry(entry).Delete();
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    writer.Write(edit(text));
            }
        }
    }

    /// <summary>A streamed array of doubles that counts the items it writes.</summary>
    [PersistentStream("Samples", ".bin")]
    public class SampleStream : ArrayStream<double>
    {
        /// <summary>
        /// Incremented once per item WriteItem writes over this object's life, showing how much a
        /// save rewrote.
        /// </summary>
        public int ItemsWritten;

        /// <summary>
        /// Eight bytes, the size of a double, used both to read and to write each item.
        /// </summary>
        protected override int ItemSize { get { return 8; } }

        protected override double ParseItem(byte[] buf) { return BitConverter.ToDouble(buf, 0); }

        protected override void WriteItem(Stream stream, double item)
        {
            ItemsWritten++;
            stream.Write(BitConverter.GetBytes(item), 0, ItemSize);
        }
    }

    /// <summary>Samples that refuse to load a NaN.</summary>
    [PersistentStream("StrictSamples", ".bin")]
    public class StrictSamples : SampleStream
    {
        protected override double ParseItem(byte[] buf)
        {
            double value = base.ParseItem(buf);
            if (double.IsNaN(value)) throw new InvalidDataException("NaN sample");
            return value;
        }
    }

    /// <summary>A document with streams and a length.</summary>
    [Persistent("Probe")]
    public class Probe : ProjectDocument
    {
        [Persistent("First")]
        public SampleStream First;

        [Persistent("Second")]
        public SampleStream Second;

        [Persistent("Strict")]
        public StrictSamples Strict;

        /// <summary>
        /// The tests expect 250 stored in a version 1 file to load as 0.25 through ConvertLength.
        /// </summary>
        [Persistent("Reach", Convert = PimConvert.ConvertLength)]
        public double Reach;

        public Probe() { }

        protected Probe(PimDocument doc) : base(doc) { }
    }

    /// <summary>An add-in object without a persistent name of its own.</summary>
    public class Gripper : CustomProjectObject
    {
        [Persistent("Force")]
        public double Force;

        public Gripper() { }

        protected Gripper(PimDocument doc) : base(doc) { }

        /// <summary>
        /// Sets the parent directly through InternalParent rather than by adding to a collection.
        /// </summary>
        public void AttachTo(ProjectObject parent) { InternalParent = parent; }
    }
}
