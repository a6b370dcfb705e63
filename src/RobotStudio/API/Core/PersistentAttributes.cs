/*
 * Attributes that mark types and fields for PIM persistence. PersistentAttribute gives the name
 * used in files. PimTypeInfo and PimTypeManager also read its external type, old alias name,
 * conversion and obsolete flag. PersistentStreamAttribute marks a type that is stored as a
 * separate stream, with a type name, extension and priority. NonPersistentAttribute carries a
 * recursive flag, and UndoableAttribute carries no data.
 */
using System;

namespace RobotStudio.API.Core
{
    public class PersistentAttribute : Attribute
    {
        public PersistentAttribute(string name)
        {
            PersistentName = name;
        }
        public string PersistentName { get; private set; }
        public Type ExternalType { get; set; }
        public string ObjectCreator { get; set; }

        public PimConvert Convert { get; set; }

        public bool Obsolete { get; set; }

        /// <summary>
        /// An extra name that resolves to the same field or object creator as PersistentName when a
        /// type is registered.
        /// </summary>
        public string OldName { get; set; }      
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NonPersistentAttribute : Attribute
    {
        public NonPersistentAttribute(bool recursive)
        {
            Recursive = recursive;
        }
        public bool Recursive { get; private set; }
    }

    public class PersistentStreamAttribute : Attribute
    {
        public PersistentStreamAttribute(string name, string extension, int priority = 0)
        {
            // The extension must begin with a dot, for example ".bin". PimTypeInfo appends it
            // right after the stream type name to form the stream suffix.
            if(!extension.StartsWith("."))
            {
                throw new ArgumentException("extension");
            }
            StreamType = name;
            Extension = extension;
            Priority = priority;
        }
        public string StreamType { get; private set; }
        public string Extension { get; private set; }
        public int Priority { get; private set; }
    }

    public class UndoableAttribute : Attribute
    {
        public UndoableAttribute()
        {
        }
    }
}
