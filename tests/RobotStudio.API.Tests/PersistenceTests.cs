/*
 * Exercises station save and load end to end. Each test builds a Project in memory, wraps it in a
 * PimDocument and writes it to an archive in the per-test folder. It then either reads the
 * archive's PIM.xml and MetaData.xml entries directly or loads the file back through the Load
 * helper. Some tests alter the stored version with EditEntry between save and load. Each test
 * closes what it opens so the file is released before Dispose deletes the folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.API.Persistence;
using Xunit;

namespace RobotStudio.API.Tests
{
    public class PersistenceTests : ApiTest
    {
        /// <summary>
        /// Every element looked up in PIM.xml is qualified with this namespace, while MetaData.xml
        /// elements are looked up without one.
        /// </summary>
        private static readonly XNamespace Pim = "urn:dravevio-robotics-pim";

        [Fact]
        public void SaveAsWritesObjectsAttributesAndMetadata()
        {
            string file = PathOf("cell.rsstn");
            var project = new Project { Name = "Cell" };
            project.Documents.Add(new ProjectDocument { Name = "Layout" });
            project.Attributes["Customer"] = "ACME";
            project.DocumentInfo.Title = "Welding cell";
            project.DocumentInfo.History.Add(new DocumentHistoryEntry { Time = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), User = "ann", Comments = "first" });
            var doc = new PimDocument(project, "Station");
            doc.SaveAs(file, false);
            string copy = PathOf("copy.rsstn");
            // A DateTime attribute value makes the next SaveAs throw NotSupportedException; the
            // asserts after it require the document to keep its old FileName and stay writable.
            project.Attributes["Commissioned"] = DateTime.Today;
            Assert.Throws<NotSupportedException>(() => doc.SaveAs(copy, false));
            Assert.Equal(file, doc.FileName);
            Assert.False(doc.ReadOnly);
            // FileMode.Open throws if the copy does not exist, and FileShare.None throws if any
            // handle is still open, so the failed save must leave a file there and hold nothing on
            // it.
            using (File.Open(copy, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            doc.Close();

            XElement objects = XDocument.Parse(ReadEntry(file, "PIM.xml")).Root.Element(Pim + "Objects");
            XElement layout = objects.Element(Pim + "ProjectDocument");
            Assert.Equal("Layout", (string)layout.Element(Pim + "Name").Attribute("Value"));
            // The document's parent is written as a reference by ID, expected to be 1 here.
            Assert.Equal("1", (string)layout.Element(Pim + "Parent").Attribute("ID"));
            XElement cell = objects.Element(Pim + "Project");
            // Single requires exactly one String element under the project, the Customer
            // attribute; the DateTime attribute was added after this file was written.
            Assert.Equal("ACME", (string)cell.Descendants(Pim + "String").Single().Attribute("Value"));
            // The Documents collection is stored as an ObjectRef whose ID must match the layout
            // element's own ID.
            Assert.Equal((string)layout.Attribute("ID"), (string)cell.Element(Pim + "Documents").Element(Pim + "ObjectRef").Attribute("ID"));

            XElement meta = XDocument.Parse(ReadEntry(file, "MetaData.xml")).Root;
            Assert.Equal("Welding cell", (string)meta.Element("Title"));
            Assert.Equal("ann", (string)meta.Element("HistoryEntry").Element("User"));
        }

        [Fact]
        public void LoadRestoresTreeAttributesMetadataAndUniqueIds()
        {
            string file = PathOf("cell.rsstn");
            var project = new Project { Name = "Cell" };
            var layout = new ProjectDocument { Name = "Layout" };
            project.Documents.Add(layout);
            project.Attributes["Customer"] = "ACME";
            project.Attributes["Axes"] = 6;
            project.DocumentInfo.Title = "Welding cell";
            var time = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            project.DocumentInfo.History.Add(new DocumentHistoryEntry { Time = time, User = "ann", Comments = "first" });
            string id = layout.UniqueId;
            new PimDocument(project, "Station").SaveAs(file, false);
            project.Close();

            PimDocument doc = Load(file);
            Project loaded = doc.RootObject;
            // Loading builds a new object graph rather than reusing the closed project.
            Assert.NotSame(project, loaded);
            Assert.Equal("Cell", loaded.Name);
            ProjectDocument loadedLayout = loaded.Documents["Layout"];
            Assert.Same(loaded, loadedLayout.Parent);
            Assert.Equal(new ProjectObject[] { loadedLayout }, loaded.Children);
            Assert.Equal(id, loadedLayout.UniqueId);
            Assert.Equal("ACME", loaded.Attributes["Customer"]);
            // The value must come back as the int 6, not a string, so attribute types survive the
            // round trip.
            Assert.Equal(6, loaded.Attributes["Axes"]);
            Assert.Equal("Welding cell", loaded.DocumentInfo.Title);
            DocumentHistoryEntry entry = loaded.DocumentInfo.History.Single();
            Assert.Equal(time, entry.Time);
            // DateTime equality ignores Kind, so Kind is checked on its own.
            Assert.Equal(DateTimeKind.Utc, entry.Time.Kind);
            Assert.Equal("first", entry.Comments);
            Assert.Same(loaded, loaded.PimDocument.RootObject);
            Assert.False(doc.ReadOnly);
            loaded.Close();
        }

        [Fact]
        public void ReadOnlyOpenRefusesSaveAndNewerVersionIsRefused()
        {
            string file = PathOf("cell.rsstn");
            SaveCell(file).Close();

            PimDocument doc = Load(file, readOnly: true);
            Assert.True(doc.ReadOnly);
            Assert.Throws<UnauthorizedAccessException>(() => doc.Save());
            doc.RootObject.Close();
            // Asking for a different document type than the one saved makes the load fail with
            // IOException.
            Assert.Throws<IOException>(() => Load(file, "ComponentLibrary"));
            using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }

            // Raising the stored version from 5 to 6 makes the file newer than the loader accepts.
            EditEntry(file, "PIM.xml", xml => xml.Replace("Version=\"5\"", "Version=\"6\""));
            ProjectVersionEventArgs reported = null;
            EventHandler<ProjectVersionEventArgs> handler = (s, e) => reported = e;
            // The event is static, so the handler is removed in finally to keep it from outliving
            // this test.
            Project.ProjectFileDifferentVersion += handler;
            try
            {
                Assert.Throws<OperationCanceledException>(() => Load(file));
            }
            finally
            {
                Project.ProjectFileDifferentVersion -= handler;
            }
            // The event must have fired before the cancel, reporting SameFormat false and the
            // saved document type.
            Assert.False(reported.SameFormat);
            Assert.Equal("Station", reported.DocumentType);
        }

        [Fact]
        public void LargeVersionOneDocumentIsParsedInParallelWithEveryLengthConverted()
        {
            string file = PathOf("large.rsstn");
            var project = new Project { Name = "Cell" };
            for (int i = 0; i < 4000; i++)
                project.Documents.Add(new Probe { Name = i.ToString(), Reach = 250 });
            new PimDocument(project, "Station").SaveAs(file, false);
            project.Close();
            // Marking the file as version 1 sends Reach through ConvertLength on load.
            EditEntry(file, "PIM.xml", xml => xml.Replace("Version=\"5\"", "Version=\"1\""));

            Project loaded = Load(file).RootObject;
            Probe[] probes = loaded.Documents.Cast<Probe>().ToArray();
            Assert.Equal(4000, probes.Length);
            // Every one of the 4000 probes must read 250 as 0.25, so the conversion may skip none.
            Assert.All(probes, p => Assert.Equal(0.25, p.Reach));
            loaded.Close();
        }

        [Fact]
        public void IncrementalSaveRewritesOnlyChangedStreams()
        {
            string file = PathOf("probe.rsstn");
            var project = new Project { Name = "Cell" };
            var probe = new Probe { Name = "Probe", First = new SampleStream { Array = new[] { 1.0, 2.0 } }, Second = new SampleStream { Array = new[] { 3.0 } } };
            project.Documents.Add(probe);
            new PimDocument(project, "Station").SaveAs(file, false);
            project.Close();

            PimDocument doc = Load(file);
            // These objects come fresh from loading, so their ItemsWritten counters start at zero
            // and count only the next Save.
            Probe loaded = doc.RootObject.FindObjects(o => o is Probe, o => true).Cast<Probe>().Single();
            Assert.Equal(new[] { 1.0, 2.0 }, loaded.First.Array);
            loaded.First.Array = new[] { 7.0, 8.0, 9.0 };
            doc.Save();
            // Three items for First, one per new value, and none for the unchanged Second.
            Assert.Equal(3, loaded.First.ItemsWritten);
            Assert.Equal(0, loaded.Second.ItemsWritten);
            doc.RootObject.Close();

            Probe again = Load(file).RootObject.FindObjects(o => o is Probe, o => true).Cast<Probe>().Single();
            Assert.Equal(new[] { 7.0, 8.0, 9.0 }, again.First.Array);
            Assert.Equal(new[] { 3.0 }, again.Second.Array);
            again.ContainingProject.Close();

            string rejected = PathOf("rejected.rsstn");
            var withNaN = new Project();
            // Writing a NaN succeeds because only StrictSamples.ParseItem rejects it, so the
            // failure surfaces on load as InvalidDataException.
            withNaN.Documents.Add(new Probe { Name = "P", Strict = new StrictSamples { Array = new[] { double.NaN } } });
            new PimDocument(withNaN, "Station").SaveAs(rejected, false);
            withNaN.Close();
            Assert.Throws<InvalidDataException>(() => Load(rejected));
        }
    }
}
