/*
 * Checks the project object model. Add-in objects load as their own type, or as
 * DefaultCustomProjectObject when the type name is unknown. Other tests cover the parent and child
 * tree, change events queued until MainThread.Drain, undo and redo of a rename and a removal, and
 * the shared selection with its events. Change events, the undo history and the selection are
 * static, so tests clear them first where needed and unsubscribe in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.API.Persistence;
using Xunit;

namespace RobotStudio.API.Tests
{
    public class ObjectModelTests : ApiTest
    {
        [Fact]
        public void AddInObjectsLoadAsThemselvesOrAsDefault()
        {
            string file = PathOf("cell.rsstn");
            var project = new Project { Name = "Cell" };
            var holder = new ProjectDocument { Name = "Holder" };
            project.Documents.Add(holder);
            var gripper = new Gripper { Name = "Gripper", Force = 12.5 };
            gripper.AttachTo(holder);
            new Gripper { Name = "Finger" }.AttachTo(gripper);
            new PimDocument(project, "Station").SaveAs(file, false);
            project.Close();

            Project loaded = Load(file).RootObject;
            // The Gripper loads as its own type, with Force and its child Finger intact.
            var loadedGripper = (Gripper)loaded.Documents["Holder"].Children.Single();
            Assert.Equal("Gripper", loadedGripper.Name);
            Assert.Equal(12.5, loadedGripper.Force);
            Assert.Equal("Finger", loadedGripper.Children.Single().Name);
            loaded.Close();

            // Swapping the saved type name for an unknown one forces the fallback type on the next
            // load.
            EditEntry(file, "PIM.xml", xml => xml.Replace(typeof(Gripper).FullName, "Vendor.AddIn.Unloaded"));
            PimDocument doc = Load(file);
            // The unknown object keeps its name and children, and its child loads as
            // DefaultCustomProjectObject too.
            var standIn = (DefaultCustomProjectObject)doc.RootObject.Documents["Holder"].Children.Single();
            Assert.Equal("Gripper", standIn.Name);
            Assert.IsType<DefaultCustomProjectObject>(standIn.Children.Single());
            doc.SaveAs(file, false);
            doc.RootObject.Close();
            // Saving writes the unknown type name back, so the data survives a round trip without
            // the add-in type.
            Assert.Contains("Vendor.AddIn.Unloaded", ReadEntry(file, "PIM.xml"));
        }

        [Fact]
        public void ObjectTree()
        {
            var project = new Project { Name = "Cell" };
            var layout = new ProjectDocument { Name = "Layout" };
            var unnamed = new ProjectDocument();
            project.Documents.Add(layout);
            project.Documents.Insert(0, unnamed);
            Assert.Same(project, layout.Parent);
            Assert.Same(project, layout.ContainingProject);
            Assert.Same(project, project.Documents.Parent);
            // Children keeps the order in which objects joined, layout then unnamed. Documents
            // follows list positions, so Insert(0) puts unnamed first.
            Assert.Equal(new ProjectObject[] { layout, unnamed }, project.Children);
            Assert.Equal(new ProjectDocument[] { unnamed, layout }, project.Documents);
            // FindObjects takes a match test and a descend test and starts at the project itself.
            // With descend false nothing below the project is visited, and the project is not a
            // document, so the result is empty.
            Assert.Equal(new ProjectObject[] { project, layout, unnamed }, project.FindObjects(o => true, o => true));
            Assert.Empty(project.FindObjects(o => o is ProjectDocument, o => false));
            // An unnamed object prints its type in parentheses followed by its project's name.
            Assert.Equal("(ProjectDocument) - Cell", unnamed.ToString());
            Assert.Equal("ProjectDocument", layout.TypeDisplayName);

            string id = layout.UniqueId;
            // UniqueId is a GUID in braces format, stable across reads and different for each
            // object.
            Assert.True(Guid.TryParseExact(id, "B", out _));
            Assert.Equal(id, layout.UniqueId);
            Assert.NotEqual(id, unnamed.UniqueId);

            // A missing attribute reads as null rather than throwing.
            Assert.Null(layout.Attributes["Missing"]);
            layout.Attributes["Axes"] = 6;
            Assert.Equal(6, layout.Attributes["Axes"]);
            layout.UIVisible = false;
            Assert.False(layout.UIVisible);

            Assert.True(project.Documents.Remove(layout));
            // A second Remove returns false, and the first one also cleared Parent and
            // ContainingProject.
            Assert.False(project.Documents.Remove(layout));
            Assert.Null(layout.Parent);
            Assert.Null(layout.ContainingProject);
            Assert.Equal(new ProjectObject[] { unnamed }, project.Children);

            project.Close();
            // Once the project is closed, its remaining objects reject changes with
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => unnamed.Name = "Dead");
        }

        [Fact]
        public void ChangeEventsAreDeliveredLaterOncePerChangeType()
        {
            string file = PathOf("cell.rsstn");
            SaveCell(file).Close();
            // Events queued by saving are drained first so they do not show up in changes.
            MainThread.Drain();
            var changes = new List<Tuple<ProjectObject, ProjectObjectChangeType>>();
            ProjectObjectChangedEventHandler handler = (s, e) => changes.Add(Tuple.Create(e.ChangedObject, e.ChangeType));
            ProjectObject.ProjectObjectChanged += handler;
            Project loaded = Load(file).RootObject;
            try
            {
                MainThread.Drain();
                // Loading a file raises no change events.
                Assert.Empty(changes);
                ProjectDocument layout = loaded.Documents["Layout"];
                layout.Name = "Floor";
                layout.Name = "Floor plan";
                Assert.Empty(changes);
                MainThread.Drain();
                // Two renames between drains arrive as one Name event and one Other event, both
                // for layout.
                Assert.Equal(new[] { ProjectObjectChangeType.Name, ProjectObjectChangeType.Other }, changes.Select(c => c.Item2).ToArray());
                Assert.All(changes, c => Assert.Same(layout, c.Item1));

                changes.Clear();
                // An object outside any project reports no change.
                new ProjectDocument().Name = "New objects are not reported";
                MainThread.Drain();
                Assert.Empty(changes);

                ProjectDocument program = loaded.Documents["Program"];
                ProjectObject.ProjectObjectChanged += Throw;
                layout.Name = "Hall";
                program.Name = "Main";
                MainThread.Drain();
                ProjectObject.ProjectObjectChanged -= Throw;
                changes.Clear();
                program.Name = "Routine";
                MainThread.Drain();
                // The exception from Throw must not escape Drain, and later changes are still
                // delivered.
                Assert.Contains(Tuple.Create((ProjectObject)program, ProjectObjectChangeType.Name), changes);
            }
            finally
            {
                ProjectObject.ProjectObjectChanged -= Throw;
                ProjectObject.ProjectObjectChanged -= handler;
                loaded.Close();
            }
        }

        /// <summary>
        /// Throws only for the object named "Hall", so the layout rename makes exactly one handler
        /// fail during a drain.
        /// </summary>
        private static void Throw(object sender, ProjectObjectChangedEventArgs e)
        {
            if (e.ChangedObject.Name == "Hall")
                throw new InvalidOperationException("Handler failed");
        }

        [Fact]
        public void UndoAndRedoRenameAndRemoval()
        {
            string file = PathOf("cell.rsstn");
            SaveCell(file, "Library").Close();
            UndoManager.Clear();
            Project loaded = Load(file, "Library").RootObject;
            ProjectDocument layout = loaded.Documents["Layout"];
            // Undo right after loading leaves both documents as they were saved.
            UndoManager.Undo();
            Assert.Equal(new[] { "Layout", "Program" }, loaded.Children.Select(d => d.Name));

            layout.Name = "Floor";
            // EndStep closes the rename as its own step, so the removal that follows is undone
            // separately.
            UndoManager.EndStep();
            loaded.Documents.Remove(layout);
            Assert.Null(layout.Parent);

            // Undoing the removal puts layout back at its position with Parent and
            // ContainingProject set again.
            UndoManager.Undo();
            Assert.Equal(new[] { "Floor", "Program" }, loaded.Documents.Select(d => d.Name));
            Assert.Equal(new[] { "Floor", "Program" }, loaded.Children.Select(d => d.Name));
            Assert.Same(loaded, layout.Parent);
            Assert.Same(loaded, layout.ContainingProject);

            UndoManager.Undo();
            Assert.Equal("Layout", layout.Name);

            // Two redos reapply the rename and then the removal.
            UndoManager.Redo();
            UndoManager.Redo();
            Assert.Equal("Floor", layout.Name);
            Assert.Equal(new[] { "Program" }, loaded.Documents.Select(d => d.Name));
            Assert.Equal(new[] { "Program" }, loaded.Children.Select(d => d.Name));
            Assert.Null(layout.Parent);
            loaded.Close();
        }

        [Fact]
        public void Selection()
        {
            ProjectSelection selection = DRAVEVIO.Robotics.RobotStudio.Selection.SelectedObjects;
            // The selection is shared, so it is cleared first and its handlers are removed in
            // finally.
            selection.Clear();
            var added = new List<object>();
            var removed = new List<object>();
            SelectionEventHandler onAdded = (s, e) => added.Add(e.SelectedObject);
            SelectionEventHandler onRemoved = (s, e) => removed.Add(e.SelectedObject);
            selection.ObjectAdded += onAdded;
            selection.ObjectRemoved += onRemoved;
            try
            {
                var doc = new ProjectDocument { Name = "Layout" };
                selection.Add(doc);
                // Adding an already selected object raises no second event, hence three added
                // events for three objects.
                selection.Add(doc);
                Assert.Same(doc, selection.SingleSelectedObject);
                selection.AddRange(new object[] { "text", new Project() });
                // SingleSelectedObject is null once more than one object is selected.
                Assert.Null(selection.SingleSelectedObject);
                Assert.Equal(3, added.Count);
                // GetTypes lists the selected objects' types in the order they were added.
                Assert.Equal(new[] { typeof(ProjectDocument), typeof(string), typeof(Project) }, selection.GetTypes());

                selection.Remove("text");
                Assert.False(selection.Contains("text"));
                selection.Clear();
                Assert.Empty(selection);
                // Clear raises one removal for each remaining object in selection order, after the
                // earlier removal of "text".
                Assert.Equal(new object[] { "text", doc, added[2] }, removed);
            }
            finally
            {
                selection.ObjectAdded -= onAdded;
                selection.ObjectRemoved -= onRemoved;
            }
        }
    }
}
