/*
 * Initializes the API with the folder of the target file, builds a project, saves it and closes
 * it, then loads the same file into a new document and prints its contents. Shutdown comes last,
 * after the loaded project is closed.
 */
using System;
using System.IO;
using System.Threading;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.API.Persistence;

// Saves a small project to the file given as argument, loads it back and prints what was loaded.
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Example <file.rsstn>");
            return 2;
        }
        // Making the path full means GetDirectoryName returns a real folder even when a bare file
        // name is given.
        string path = Path.GetFullPath(args[0]);
        RobotStudioAPI.Initialize(Path.GetDirectoryName(path));

        var project = new Project { Name = "Cell" };
        project.Documents.Add(new ProjectDocument { Name = "Layout" });
        project.Documents.Add(new ProjectDocument { Name = "Program" });
        project.Attributes["Customer"] = "Example Ltd";
        project.DocumentInfo.Title = "Example cell";
        var doc = new PimDocument(project, "Station");
        doc.SaveAs(path, false);
        doc.Close();
        Console.WriteLine("Saved " + path);

        // Result blocks Main until the asynchronous load finishes.
        PimDocument loaded = PimDocument.LoadAsync(path, "Station", true, false, null, CancellationToken.None, null, 0, 1).Result;
        Project root = loaded.RootObject;
        Console.WriteLine("Loaded project " + root.Name + ", title \"" + root.DocumentInfo.Title + "\", Customer = " + root.Attributes["Customer"]);
        foreach (ProjectObject child in root.Children)
            Console.WriteLine("  " + child.TypeDisplayName + " " + child.Name);
        // Project.Close closes the loaded document as well and then deletes the project's objects.
        root.Close();
        RobotStudioAPI.Shutdown();
        return 0;
    }
}
