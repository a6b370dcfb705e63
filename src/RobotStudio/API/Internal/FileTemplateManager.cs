/*
 * Finds and instantiates file templates. A static registry holds template directories and known
 * extensions, each with a display name and text encoding. GetFileType scans each existing
 * directory plus one language subfolder for files of an extension, filters them by tag and
 * version, and returns a fresh FileTemplateType holding the sorted matches. Each FileTemplate
 * reads its whole file up front, takes metadata from leading $$$ header lines, and writes the
 * remaining lines with placeholders replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections.ObjectModel;
using DRAVEVIO.Robotics.RobotStudio;
using System.Globalization;
using RobotStudio.Resources;

namespace RobotStudio.API.Internal
{
    public static class FileTemplateManager
    {
        private static List<string> _templateDirectories;
        private static List<FileTemplateType> _fileTypes;
        /// <summary>
        /// Registers the data directory's FileTemplates folder and five types: three extensions in
        /// ISO-8859-1 and two in UTF-8.
        /// </summary>
        static FileTemplateManager()
        {
            _templateDirectories = new List<string>();
            _fileTypes = new List<FileTemplateType>();

            AddTemplateDirectory(Path.Combine(RobotStudioAPI.DataDirectory, "FileTemplates"));

            Encoding latin1 = Encoding.GetEncoding("iso-8859-1");
            AddFileType(".mod", Strings.FileTemplateMod, latin1);
            AddFileType(".sys", Strings.FileTemplateSys, latin1);
            AddFileType(".cfg", Strings.FileTemplateCfg, latin1);
            AddFileType(".txt", Strings.FileTemplateTxt, Encoding.UTF8);
            AddFileType(".xml", Strings.FileTemplateXml, Encoding.UTF8);
        }

        public static void AddTemplateDirectory(string directory)
        {
            // Paths compare case-insensitively, so the same directory in another case is not added
            // twice.
            if (!_templateDirectories.Contains(directory, StringComparer.OrdinalIgnoreCase))
                _templateDirectories.Add(directory);
        }

        public static void AddFileType(string extension, string name, Encoding encoding)
        {
            // Extensions match case-insensitively, so registering .MOD after .mod throws.
            if (_fileTypes.Any(ft => ft.Extension.Equals(extension, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("File type already added.");
            if (!extension.StartsWith("."))
                throw new ArgumentException("extension should start with a '.'");
            _fileTypes.Add(new FileTemplateType
            {
                Extension = extension,
                Name = name,
                Encoding = encoding
            });
        }

        /// <summary>
        /// Directories are rescanned and files reread on every call; the registered type is copied
        /// so each result carries its own Templates list.
        /// </summary>
        public static FileTemplateType GetFileType(string extension, Version version = null, string tag = null)
        {
            FileTemplateType ft = _fileTypes.FirstOrDefault(f => f.Extension.Equals(extension, StringComparison.OrdinalIgnoreCase));
            if (ft == null)
                throw new ArgumentException("Unknown extension");
            FileTemplateType res = new FileTemplateType
            {
                Name = ft.Name,
                Encoding = ft.Encoding,
                Extension = ft.Extension
            };
            List<FileTemplate> templates = new List<FileTemplate>();
            foreach (string dir in GetTemplateDirectories())
            {
                foreach (string file in Directory.GetFiles(dir, "*" + extension))
                {
                    FileTemplate t = new FileTemplate(file, res.Encoding, res);
                    // A null tag accepts every template; otherwise the match is exact and
                    // case-sensitive, so untagged templates are dropped.
                    if (tag != null && t.Tag != tag)
                        continue;
                    // Templates without a StartVersion match any version. E.g. a 6.0-6.99 template
                    // passes for 6.4 but is skipped for 7.0, which exceeds its end
                    // 6.99.MaxValue.MaxValue.
                    if (version != null && t.StartVersion != null)
                    {
                        if (version < t.StartVersion)
                            continue;
                        if (t.EndVersion != null && version > t.EndVersion)
                            continue;
                    }
                    templates.Add(t);
                }
            }
            // Sorts by name, then newest StartVersion first when both templates have one.
            templates.Sort();
            res.Templates = new ReadOnlyCollection<FileTemplate>(templates);
            return res;
        }

        public static FileTemplateType[] GetAllFileTypes(Version version = null)
        {
            // Builds each registered type with its templates for the version, with no tag filter.
            return _fileTypes.Select(ft => GetFileType(ft.Extension, version)).ToArray();
        }

        private static IEnumerable<string> GetTemplateDirectories()
        {
            foreach (string dir in _templateDirectories)
            {
                if (!Directory.Exists(dir))
                    continue;
                yield return dir;
                // After each existing directory comes at most one language subfolder: the full
                // language name such as de-DE, else its two-letter code de, else en.
                string subdir = Path.Combine(dir, Options.Language);
                if (Directory.Exists(subdir))
                    yield return subdir;
                else
                {
                    subdir = Path.Combine(dir, new CultureInfo(Options.Language).TwoLetterISOLanguageName);
                    if (Directory.Exists(subdir))
                        yield return subdir;
                    else
                    {
                        subdir = Path.Combine(dir, "en");
                        if (Directory.Exists(subdir))
                            yield return subdir;
                    }
                }
            }
        }

        internal static string ReplaceText(string fileName, string text)
        {
            // E.g. for a new file Main.mod the name placeholder becomes Main; the user placeholder
            // becomes the current Windows user name.
            text = text.Replace("$$FilenameWithoutExtension$$", Path.GetFileNameWithoutExtension(fileName));
            text = text.Replace("$$UserName$$", Environment.UserName);
            return text;
        }
    }

    public class FileTemplateType
    {
        internal FileTemplateType() { }

        public string Name { get; internal set; }
        public string Extension { get; internal set; }
        public Encoding Encoding { get; internal set; }
        public ReadOnlyCollection<FileTemplate> Templates { get; internal set; }

        public override string ToString()
        {
            return this.Name;
        }
    }

    public class FileTemplate : IComparable<FileTemplate>
    {
        /// <summary>
        /// Holds the whole file as read at construction, header included; instantiation reuses
        /// these lines, so later edits to the file are not seen.
        /// </summary>
        private string[] _lines;

        internal FileTemplate(string fileName, Encoding encoding, FileTemplateType type)
        {
            FileName = fileName;
            Encoding = encoding;
            Type = type;

            _lines = File.ReadAllLines(fileName, encoding);
            uint startLine = 0;
            if (_lines.Length >= 1 && _lines[0].StartsWith("$$$Version"))
            {
                string[] version = _lines[0].Substring(10).Trim().Split('-');
                StartVersion = ParseVersion(version[0], 0);
                if (version.Length == 1)
                    EndVersion = ParseVersion(version[0], int.MaxValue);
                else if (!string.IsNullOrWhiteSpace(version[1]))
                    EndVersion = ParseVersion(version[1], int.MaxValue);
                startLine = 1;
            }
            // Up to three more $$$ lines give tag, display name and help text in that order; the
            // first line without $$$ ends the header, leaving defaults of null, the file name
            // without extension, and empty.
            Tag = _lines.Length > startLine && _lines[startLine].StartsWith("$$$") ? _lines[startLine++].Substring(3).Trim() : null;
            Name = _lines.Length > startLine && _lines[startLine].StartsWith("$$$") ? _lines[startLine++].Substring(3).Trim() : Path.GetFileNameWithoutExtension(fileName);
            HelpText = _lines.Length > startLine && _lines[startLine].StartsWith("$$$") ? _lines[startLine++].Substring(3).Trim() : string.Empty;
        }

        public string FileName { get; private set; }
        public Encoding Encoding { get; private set; }
        public string Tag { get; private set; }
        public string Name { get; private set; }
        public string HelpText { get; private set; }
        public Version StartVersion { get; private set; }
        public Version EndVersion { get; private set; }
        public FileTemplateType Type { get; private set; }

        public void Instantiate(string newFileName)
        {
            // SkipWhile drops only the leading $$$ lines, including any past the three read as
            // metadata; $$$ lines later in the body are kept.
            IEnumerable<string> lines = _lines.SkipWhile(l => l.StartsWith("$$$")).Select(l => FileTemplateManager.ReplaceText(newFileName, l));
            File.WriteAllLines(newFileName, lines, Encoding);
        }

        public string InstantiateToText(string newFileName)
        {
            IEnumerable<string> lines = _lines.SkipWhile(l => l.StartsWith("$$$")).Select(l => FileTemplateManager.ReplaceText(newFileName, l));
            // Lines are joined with \n only, unlike the platform newlines Instantiate writes.
            return string.Join("\n", lines);
        }

        public override string ToString()
        {
            return this.Name;
        }

        private Version ParseVersion(string version, int undefinedNumber = 0)
        {
            if (string.IsNullOrEmpty(version))
                return null;
            // Missing parts take undefinedNumber; int.Parse throws on a non-numeric part.
            string[] v = version.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            return new Version(int.Parse(v[0]), v.Length > 1 ? int.Parse(v[1]) : undefinedNumber, v.Length > 2 ? int.Parse(v[2]) : undefinedNumber, v.Length > 3 ? int.Parse(v[3]) : undefinedNumber);
        }


        public int CompareTo(FileTemplate other)
        {
            // Names use culture-sensitive string.Compare; equal names where either template lacks
            // a StartVersion count as equal.
            int nameCmp = string.Compare(this.Name, other.Name);
            if (nameCmp != 0 || this.StartVersion == null || other.StartVersion == null)
                return nameCmp;
            // newer version first
            return other.StartVersion.CompareTo(this.StartVersion);
        }
    }
}
