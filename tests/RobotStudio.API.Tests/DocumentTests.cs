/*
 * Checks how project documents are saved and loaded. Auto-save files are offered on open and then
 * repaired or discarded. A reference into a library is saved with a path-mapping token and a
 * relative location. Other tests cover rename and close against the open documents, and custom
 * creators and disabled stream types in the type manager. Files are made and edited through the
 * ApiTest helpers SaveCell, Load, ReadEntry and EditEntry. Static settings, event handlers, the
 * Probe creator and the stream type are put back in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.API.Persistence;
using Xunit;

namespace RobotStudio.API.Tests
{
    public class DocumentTests : ApiTest
    {
        /// <summary>
        /// This is the namespace of the elements in the PIM.xml entry, used to find the DocRef of
        /// the saved station.
        /// </summary>
        private static readonly XNamespace Pim = "urn:dravevio-robotics-pim";

        /// <summary>
        /// Leaves an auto-save beside file with the root renamed to newName and returns its path;
        /// for cell.rsstn that is cell.rsautosave.
        /// </summary>
        private string AutoSaved(string file, string newName)
        {
            PimDocument doc = Load(file);
            doc.RootObject.Name = newName;
            Assert.True(doc.AutoSave());
            // KeepAutoSaveOnClose is static. It is set only around Close so the auto-save outlives
            // closing, and reset so other tests see the default.
            PimDocument.KeepAutoSaveOnClose = true;
            try
            {
                doc.RootObject.Close();
            }
            finally
            {
                PimDocument.KeepAutoSaveOnClose = false;
            }
            string autoSave = Path.ChangeExtension(file, ".rsautosave");
            Assert.True(File.Exists(autoSave));
            return autoSave;
        }

        [Fact]
        public void AutoSaveIsOfferedOnOpenAndRepairedOrDiscarded()
        {
            string file = PathOf("cell.rsstn");
            SaveCell(file).Close();
            bool repair = true;
            int offers = 0;
            // The handler counts offers and chooses repair or discard through e.Repair.
            EventHandler<AutoSaveAvailableEventArgs> handler = (s, e) => { offers++; e.Repair = repair; };
            Project.AutoSaveAvailable += handler;
            try
            {
                AutoSaved(file, "Repaired");
                Project repaired = Load(file).RootObject;
                // Repair loads the auto-saved name with both saved documents and keeps the
                // previous file as cell.rsstn.bak.
                Assert.Equal("Repaired", repaired.Name);
                Assert.Equal(2, repaired.Documents.Count);
                repaired.Close();
                Assert.True(File.Exists(file + ".bak"));

                repair = false;
                string autoSave = AutoSaved(file, "Discarded");
                Project kept = Load(file).RootObject;
                // Discarding keeps the file contents, whose name is still "Repaired" from the
                // earlier repair, and deletes the auto-save.
                Assert.Equal("Repaired", kept.Name);
                Assert.False(File.Exists(autoSave));
                kept.Close();
            }
            finally
            {
                Project.AutoSaveAvailable -= handler;
            }
            // There is one offer per load that found an auto-save.
            Assert.Equal(2, offers);
        }

        [Fact]
        public void ReferenceIntoLibraryIsSavedResolvedAndReportedWhenMissing()
        {
            string libFolder = PathOf("lib");
            Directory.CreateDirectory(libFolder);
            string libFile = Path.Combine(libFolder, "tools.rslib");
            // A fresh token per run keeps this mapping apart from mappings other tests register
            // through the same static method.
            string token = "$LIB" + Guid.NewGuid().ToString("N");
            PimDocumentManager.AddPathMapping(token, libFolder);
            Project library = SaveCell(libFile, "ComponentLibrary");

            string file = PathOf("cell.rsstn");
            var station = new Project { Name = "Station" };
            station.Attributes["Tool"] = library.Documents["Program"];
            new PimDocument(station, "Station").SaveAs(file, false);
            station.Close();
            library.Close();

            XElement docRef = XDocument.Parse(ReadEntry(file, "PIM.xml")).Root.Element(Pim + "ReferencedDocuments").Element(Pim + "DocRef");
            // Location stores the mapped token plus the file name, and RelativeLocation stores the
            // path relative to the station folder.
            Assert.Equal(Path.Combine(token, "tools.rslib"), (string)docRef.Attribute("Location"));
            Assert.Equal(Path.Combine("lib", "tools.rslib"), (string)docRef.Attribute("RelativeLocation"));

            Project loaded = Load(file).RootObject;
            // The attribute must still resolve after a full collection.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            var tool = (ProjectDocument)loaded.Attributes["Tool"];
            Assert.Equal("Program", tool.Name);
            Assert.Equal("Cell", tool.ContainingProject.Name);
            // The referenced library opens as its own read-only project and has to be closed
            // separately.
            Assert.True(tool.ContainingProject.PimDocument.ReadOnly);
            tool.ContainingProject.Close();
            loaded.Close();

            // With RelativeLocation removed, the reference resolves through the token mapping in
            // Location.
            EditEntry(file, "PIM.xml", xml => xml.Replace(" RelativeLocation=\"" + Path.Combine("lib", "tools.rslib") + "\"", ""));
            Project withoutRelative = Load(file).RootObject;
            var byLocation = (ProjectDocument)withoutRelative.Attributes["Tool"];
            Assert.Equal("Program", byLocation.Name);
            byLocation.ContainingProject.Close();
            withoutRelative.Close();

            File.Move(libFile, libFile + ".moved");
            ProjectFileEventArgs missing = null;
            EventHandler<ProjectFileEventArgs> handler = (s, e) => missing = e;
            Project.ReferencedProjectFileNotFound += handler;
            try
            {
                // With the library moved away, loading raises ReferencedProjectFileNotFound with
                // the project type and full path, then throws FileNotFoundException.
                Assert.Throws<FileNotFoundException>(() => Load(file));
            }
            finally
            {
                Project.ReferencedProjectFileNotFound -= handler;
            }
            Assert.Equal(ProjectType.ComponentLibrary, missing.ProjectType);
            Assert.Equal(libFile, missing.FileName);
        }

        [Fact]
        public void RenameCloseAndOpenDocumentList()
        {
            string file = PathOf("cell.rsstn");
            SaveCell(file).Close();
            PimDocument doc = Load(file);
            // allowExisting returns the instance already open for that path instead of loading it
            // again.
            Assert.Same(doc, Load(file, allowExisting: true));

            string renamed = PathOf("renamed.rsstn");
            // Rename moves the file on disk, and the new path finds the same open instance.
            doc.Rename(renamed);
            Assert.Equal(renamed, doc.FileName);
            Assert.False(File.Exists(file));
            Assert.Same(doc, Load(renamed, allowExisting: true));

            string taken = PathOf("taken.rsstn");
            File.WriteAllText(taken, "");
            // Renaming onto an existing file throws IOException and leaves the name and the
            // read-only state unchanged.
            Assert.Throws<IOException>(() => doc.Rename(taken));
            Assert.Equal(renamed, doc.FileName);
            Assert.False(doc.ReadOnly);

            Project project = doc.RootObject;
            project.Close();
            // Closing detaches the document from the project, so the next load creates a new
            // instance.
            Assert.Null(project.PimDocument);
            PimDocument reopened = Load(renamed, allowExisting: true);
            Assert.NotSame(doc, reopened);
            reopened.RootObject.Close();
        }

        [Fact]
        public void TypeManagerCreatorsAndDisabledStreams()
        {
            string file = PathOf("probe.rsstn");
            var project = new Project();
            project.Documents.Add(new Probe { Name = "P", First = new SampleStream { Array = new[] { 1.0 } } });
            new PimDocument(project, "Station").SaveAs(file, false);
            project.Close();

            int created = 0;
            // The registered creator builds Probe elements and is called once. With SampleStream
            // disabled, the saved stream is skipped and First loads as null.
            PimTypeManager.RegisterObjectCreator("Probe", (doc, elem, ns) => { created++; return (ProjectObject)Activator.CreateInstance(typeof(Probe), true); });
            Assert.True(PimTypeManager.EnableStreamType(typeof(SampleStream), false));
            try
            {
                Project loaded = Load(file).RootObject;
                var probe = (Probe)loaded.Documents["P"];
                Assert.Equal(1, created);
                Assert.Null(probe.First);
                loaded.Close();
            }
            finally
            {
                // Re-enabling the stream and registering Probe again restore the type manager for
                // later tests.
                PimTypeManager.EnableStreamType(typeof(SampleStream), true);
                PimTypeManager.RegisterType(typeof(Probe));
            }
            Assert.True(PimTypeManager.IsStreamTypeEnabled(typeof(SampleStream)));
        }
    }
}
