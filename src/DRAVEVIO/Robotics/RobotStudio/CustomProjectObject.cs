using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RobotStudio.API.Core;
using RobotStudio.API.Persistence;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>
    /// The base of objects that add-ins define. A subclass without a [Persistent] attribute of its
    /// own is saved as a CustomProjectObject together with the name of its type.
    /// </summary>
    public abstract class CustomProjectObject : ProjectObject
    {
        [Persistent("TypeName")]
        private string _typeName;

        protected CustomProjectObject()
        {
            Register();
        }

        /// <summary>The constructor used when loading the object from a file.</summary>
        protected CustomProjectObject(PimDocument doc)
            : base(doc)
        {
            Register();
        }

        private void Register()
        {
            _typeName = GetType().FullName;
            PimTypeInfo.RegisterType(GetType());
        }

        /// <summary>
        /// Creates the object saved in the element: its own type when that type is already loaded
        /// in the process, else a <see cref="DefaultCustomProjectObject"/>. No assembly is loaded.
        /// </summary>
        internal static ProjectObject PimObjectCreate(PimDocument doc, XElement elem, XNamespace ns)
        {
            string typeName = (string)elem.Element(ns + "TypeName")?.Attribute("Value");
            Type type = string.IsNullOrEmpty(typeName) ? null : AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(typeName, false))
                .FirstOrDefault(t => t != null && t.IsSubclassOf(typeof(CustomProjectObject)) && !t.IsAbstract);
            if (type == null)
                return new DefaultCustomProjectObject(doc);
            return (ProjectObject)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { doc }, null);
        }
    }

    /// <summary>
    /// Stands for an add-in object whose type is not loaded. It keeps the object, its name, its
    /// attributes and its children in the tree, and saves them again under the original type name.
    /// </summary>
    public sealed class DefaultCustomProjectObject : CustomProjectObject
    {
        internal DefaultCustomProjectObject(PimDocument doc)
            : base(doc)
        {
        }
    }
}
