/*
 * Checks configuration helpers of the API. These cover file templates read from a folder and
 * filtered by version and category, lookup of localized files, directory creation and the interop
 * entry in PATH. They also cover type display names and argument checks, an updater that coalesces
 * pending values, syncing a collection from a source, and DPI scaling. Tests that need files
 * create them under paths from PathOf, and the test that edits PATH restores it in a finally
 * block. HelpersAndAssertions calls RobotStudioAPI.Shutdown, so its last assertions see an
 * uninitialized API.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.API.Internal;
using Xunit;

namespace RobotStudio.API.Tests
{
    // The test configuration sets Language to de-DE.
    public class ConfigurationTests : ApiTest
    {
        /// <summary>
        /// Header lines start with "$$$" and carry a version range, a category, a name and help
        /// text, as main.mod shows. The template in the "de" subfolder is picked up as well.
        /// </summary>
        [Fact]
        public void FileTemplatesAreFilteredAndInstantiated()
        {
            string templates = PathOf("templates");
            Directory.CreateDirectory(Path.Combine(templates, "de"));
            File.WriteAllLines(Path.Combine(templates, "old.mod"), new[] { "$$$Version 5.0-5.99", "$$$Robot", "$$$Old module", "MODULE Old" });
            File.WriteAllLines(Path.Combine(templates, "main.mod"), new[] { "$$$Version 6", "$$$Robot", "$$$Main module", "$$$Starts the cell", "MODULE $$FilenameWithoutExtension$$ ! by $$UserName$$", "ENDMODULE" });
            File.WriteAllLines(Path.Combine(templates, "de", "haupt.mod"), new[] { "$$$Tool", "MODULE Haupt" });
            FileTemplateManager.AddTemplateDirectory(templates);

            FileTemplateType all = FileTemplateManager.GetFileType(".mod");
            Assert.Equal("Program Module", all.Name);
            // haupt.mod has no name line and is listed under its file name. The expected order is
            // alphabetical ignoring case.
            Assert.Equal(new[] { "haupt", "Main module", "Old module" }, all.Templates.Select(t => t.Name));

            // Version 6.4 with category Robot leaves only main.mod. The range 5.0-5.99 of old.mod
            // excludes 6.4, and haupt.mod declares Tool, not Robot.
            FileTemplateType forVersion = FileTemplateManager.GetFileType(".mod", new Version(6, 4), "Robot");
            FileTemplate main = forVersion.Templates.Single();
            Assert.Equal("Starts the cell", main.HelpText);
            Assert.Equal(new Version(6, 0, 0, 0), main.StartVersion);
            Assert.Equal(new Version(6, int.MaxValue, int.MaxValue, int.MaxValue), main.EndVersion);

            string target = PathOf("Conveyor.mod");
            // Instantiation drops the "$$$" header lines and fills placeholders.
            // $$FilenameWithoutExtension$$ becomes "Conveyor" from the target path, and
            // $$UserName$$ becomes Environment.UserName.
            main.Instantiate(target);
            Assert.Equal(new[] { "MODULE Conveyor ! by " + Environment.UserName, "ENDMODULE" }, File.ReadAllLines(target));
            // An unregistered extension throws rather than returning null. Built-in types such as
            // .xml exist without any template file.
            Assert.Throws<ArgumentException>(() => FileTemplateManager.GetFileType(".unknown"));
            Assert.Contains(FileTemplateManager.GetAllFileTypes(), t => t.Extension == ".xml" && t.Encoding == Encoding.UTF8);
        }

        [Fact]
        public void ApiConfigurationFindsFilesAndFolders()
        {
            string xsl = PathOf("XSL");
            Directory.CreateDirectory(Path.Combine(xsl, "de"));
            // With no localized file present, the plain path comes back even though that file does
            // not exist.
            Assert.Equal(Path.Combine(xsl, "report.xsl"), ApiConfiguration.FindLocalizedFile(xsl, "report.xsl"));
            File.WriteAllText(Path.Combine(xsl, "report.en.xsl"), "");
            Assert.Equal(Path.Combine(xsl, "report.en.xsl"), ApiConfiguration.FindLocalizedFile(xsl, "report.xsl"));
            File.WriteAllText(Path.Combine(xsl, "de", "report.xsl"), "");
            // Once de\report.xsl exists, the result is an existing file other than the English
            // variant.
            Assert.True(File.Exists(ApiConfiguration.FindLocalizedFile(xsl, "report.xsl")));
            Assert.NotEqual(Path.Combine(xsl, "report.en.xsl"), ApiConfiguration.FindLocalizedFile(xsl, "report.xsl"));
            File.WriteAllText(Path.Combine(xsl, "report.de-DE.xsl"), "");
            // FindLocalizedXslFile searches the configured XSL folder, which is PathOf("XSL")
            // here. A file for the full culture name de-DE wins over both the de subfolder and the
            // English variant.
            Assert.Equal(Path.Combine(xsl, "report.de-DE.xsl"), ApiConfiguration.FindLocalizedXslFile("report.xsl"));

            string nested = PathOf(Path.Combine("a", "b"));
            ApiConfiguration.EnsureDirectory(nested, false);
            Assert.True(Directory.Exists(nested));
            // A path made of a NUL character is invalid, and the test only requires that the call
            // returns without throwing.
            ApiConfiguration.EnsureDirectory("\0", false);

            // The build date must lie between two days ago and five minutes ahead, so this expects
            // a freshly built assembly.
            Assert.InRange(ApiConfiguration.BuildDateUtc, DateTime.UtcNow.AddDays(-2), DateTime.UtcNow.AddMinutes(5));
            Assert.Equal(Path.Combine(Folder, "DRAVEVIO Library"), ApiConfiguration.DRAVEVIOLibraryDirectory);

            string interop = ApiConfiguration.GetInteropPath();
            string path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(interop);
            try
            {
                // The entry containing NT_VC10_DLL is dropped and the interop folder is appended.
                // "first;old\NT_VC10_DLL;last" becomes "first;last;" plus that folder.
                Environment.SetEnvironmentVariable("PATH", "first;old\\NT_VC10_DLL;last");
                ApiConfiguration.SetInteropPath();
                Assert.Equal("first;last;" + interop, Environment.GetEnvironmentVariable("PATH"));
            }
            finally
            {
                // PATH and the created folder are restored so later tests in the same process see
                // the original environment.
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(interop);
            }
        }

        [Fact]
        public void HelpersAndAssertions()
        {
            // Registering a display name twice keeps the later one.
            APIHelper.RegisterTypeDisplayName(typeof(Probe), "Old name");
            APIHelper.RegisterTypeDisplayName(typeof(Probe), "Measuring probe");
            Assert.Equal("Measuring probe", new Probe().TypeDisplayName);
            Assert.Equal("Project", APIHelper.GetTypeDisplayName(typeof(Project)));
            // A value that is not a Type yields an empty name rather than an exception.
            Assert.Equal("", APIHelper.GetTypeDisplayName("not a type"));

            Assert.Throws<ArgumentNullException>(() => APIAssert.IsNotNull(null));
            // IsNotEmpty rejects null with ArgumentNullException and "" with ArgumentException,
            // but accepts whitespace.
            Assert.Throws<ArgumentNullException>(() => APIAssert.IsNotEmpty(null));
            Assert.Throws<ArgumentException>(() => APIAssert.IsNotEmpty(""));
            APIAssert.IsNotEmpty(" ");
            APIAssert.AreEqual(5, 5);
            APIAssert.AreEqual("ab", string.Concat("a", "b"));
            Assert.Throws<ArgumentException>(() => APIAssert.AreEqual(5, 6));
            // After shutdown, both Initialized and the ProjectDocument constructor throw
            // InvalidOperationException.
            RobotStudioAPI.Shutdown();
            Assert.Throws<InvalidOperationException>(() => APIAssert.Initialized());
            Assert.Throws<InvalidOperationException>(() => new ProjectDocument());
        }

        [Fact]
        public void AsyncValueUpdaterAppliesOnlyTheLatestValue()
        {
            var applied = new List<int>();
            var gate = new TaskCompletionSource<bool>();
            // While the first apply waits on the gate, Set(2) and Set(3) return completed tasks
            // and only replace the pending value. Once the gate opens and the first task finishes,
            // 3 has been applied and 2 never was.
            var updater = new AsyncValueUpdater<int>(async v => { applied.Add(v); await gate.Task; });
            Task first = updater.Set(1);
            Assert.True(updater.Set(2).IsCompleted);
            Assert.True(updater.Set(3).IsCompleted);
            gate.SetResult(true);
            first.GetAwaiter().GetResult();
            Assert.Equal(new[] { 1, 3 }, applied);

            var names = new List<string>();
            // A null value is applied like any other value.
            new AsyncValueUpdater<string>(v => { names.Add(v); return Task.FromResult(0); }).Set(null).GetAwaiter().GetResult();
            Assert.Equal(new string[] { null }, names);
        }

        [Fact]
        public void SyncFromAddsMissingAndDisposesRemoved()
        {
            var kept = new MemoryStream();
            var removed = new MemoryStream();
            var added = new MemoryStream();
            ICollection<Stream> target = new List<Stream> { kept, removed };
            // Afterwards the target holds the source items in source order. With the flag true,
            // the dropped stream is disposed, seen as CanRead turning false, while the kept one
            // stays open.
            target.SyncFrom(new Stream[] { kept, added }, true);
            Assert.Equal(new Stream[] { kept, added }, target);
            Assert.False(removed.CanRead);
            Assert.True(kept.CanRead);
        }

        [Fact]
        public void DpiSupportScalesByTheDisplayFactor()
        {
            float factor = DpiSupport.Factor;
            Assert.True(factor > 0);
            Assert.Equal((int)(10 * factor), DpiSupport.Adjust(10));
            // Adjust truncates toward zero. With an explicit 1f it scales by the mean of 1 and the
            // display factor; a factor of 1.5 gives (int)(10 * 2.5 / 2) = 12.
            Assert.Equal((int)(10 * (1 + factor) / 2), DpiSupport.Adjust(10, 1f));
            Assert.Equal(new Point((int)(4 * factor), (int)(8 * factor)), DpiSupport.Adjust(new Point(4, 8)));
            // Passing the display factor itself leaves the size unchanged, so 17x17 stays 17x17.
            Assert.Equal(new Size(17, 17), DpiSupport.Adjust(new Size(17, 17), factor));
            Assert.True(DpiSupport.SmallImageSize.Width >= 16);
        }
    }
}
