using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using RobotStudio.API.Persistence;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>Information about a project document, saved beside its objects.</summary>
    public class DocumentInfo
    {
        public DocumentInfo()
        {
            Title = Author = Revision = Comments = Type = string.Empty;
            History = new List<DocumentHistoryEntry>();
        }

        public string Title { get; set; }
        public string Author { get; set; }
        public string Revision { get; set; }
        public string Comments { get; set; }
        public string Type { get; set; }

        /// <summary>Gets the revision history, oldest first.</summary>
        public List<DocumentHistoryEntry> History { get; private set; }

        /// <summary>Gets or sets a preview image of the document, or null.</summary>
        public Image Preview { get; set; }

        /// <summary>Reads what the document saved in MetaData.xml and Preview.png of its archive.</summary>
        internal void Populate(ZipArchive archive)
        {
            ZipArchiveEntry entry = archive.GetEntry("MetaData.xml");
            if (entry != null)
            {
                XElement root;
                using (Stream stream = entry.Open())
                    root = XDocument.Load(stream).Root;
                Title = (string)root.Element("Title") ?? string.Empty;
                Author = (string)root.Element("Author") ?? string.Empty;
                Revision = (string)root.Element("Revision") ?? string.Empty;
                Comments = (string)root.Element("Comments") ?? string.Empty;
                Type = (string)root.Element("Type") ?? string.Empty;
                History.Clear();
                foreach (XElement he in root.Elements("HistoryEntry"))
                {
                    History.Add(new DocumentHistoryEntry
                    {
                        Time = DateTime.FromBinary(XmlConvert.ToInt64((string)he.Element("Time"))),
                        User = (string)he.Element("User"),
                        Comments = (string)he.Element("Comments"),
                    });
                }
            }
            entry = archive.GetEntry("Preview.png");
            if (entry != null)
            {
                // The image keeps reading its stream, so it gets a copy that stays open.
                var copy = new MemoryStream();
                using (Stream stream = entry.Open())
                    stream.CopyTo(copy);
                Preview = Image.FromStream(copy);
            }
        }

        /// <summary>Copies the summary of a legacy compound document.</summary>
        internal void Populate(ComPropertyStorage storage)
        {
            Title = storage.Title;
            Author = storage.Author;
            Revision = storage.Revision;
            Comments = storage.Comments;
            Type = storage.Type;
            Preview = storage.Preview;
        }
    }

    /// <summary>One entry of a document's revision history.</summary>
    public class DocumentHistoryEntry
    {
        public DateTime Time { get; set; }
        public string User { get; set; }
        public string Comments { get; set; }
    }
}
