/*
 * Builds and caches, per CLR type, the reflection metadata the PIM serializer needs: persistent
 * name, type class, stream settings and the fields marked persistent. PimTypeManager.RegisterType
 * and RegisterAssembly register types carrying PersistentAttribute or PersistentStreamAttribute.
 * For ProjectObject subclasses with a PimDocument constructor, they also store a factory by
 * persistent name. Registering a type also registers its non-System base types and any declared
 * ExternalType. CreateObject then builds objects by name during loading, and the stream switches
 * toggle StreamEnabled on a registered stream type's info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RobotStudio.API.Core;
using System.Xml.Linq;
using DRAVEVIO.Robotics.RobotStudio;

namespace RobotStudio.API.Persistence
{
    /// <summary>
    /// One persistent field: its FieldInfo, its name in the file, and the conversion and obsolete
    /// flag copied from its PersistentAttribute.
    /// </summary>
    class PimPropertyTypeInfo
    {
        public FieldInfo Field;
        public string PersistentPropertyName;
        public PimConvert Convert;
        public bool Obsolete;
    }

    class PimTypeInfo
    {
        public enum TypeClass
        {
            ProjectObject,
            StreamedObject,
            Record,
        }

        /// <summary>
        /// A cache keyed by CLR type. Entries are only ever added, never removed.
        /// </summary>
        static Dictionary<Type, PimTypeInfo> _typeToTypeInfo = new Dictionary<Type, PimTypeInfo>();

        static PimTypeInfo()
        {
            _typeToTypeInfo = new Dictionary<Type, PimTypeInfo>();

            RegisterType(typeof(CustomProjectObject));
            RegisterType(typeof(DefaultCustomProjectObject));

            // Override this specific create because we would rather not load the CustomProjectObject's DLL just to create a default version of it
            PimTypeManager.RegisterObjectCreator("CustomProjectObject", CustomProjectObject.PimObjectCreate);
        }
        
        /// <summary>
        /// Instances come only from RegisterType.
        /// </summary>
        private PimTypeInfo(Type type) 
        { 
            Type = type;
            StreamEnabled = true;
            BuildTypeInfo();
        }

        public Type Type { get; private set; }

        public Type PimType { get; private set; } // used whenever there's a value of Type, but the PIM should treat it as having Type PimType

        public string PersistentName { get; private set; }

        public TypeClass Class { get; private set; }

        public bool StreamEnabled { get; set; }  // Only valid for TypeClass.StreamedObject

        public int StreamPriority { get; private set; }  // Only valid for TypeClass.StreamedObject

        public string StreamSuffix { get; private set; }  // Only valid for TypeClass.StreamedObject
        
        public static void RegisterType(Type type)
        {
            // A type already present keeps its first info. Construction can register base and
            // external types recursively before this Add runs.
            if (!_typeToTypeInfo.ContainsKey(type))
            {
                var newInfo = new PimTypeInfo(type);
                _typeToTypeInfo.Add(type, newInfo);
            }
        }

        public static PimTypeInfo FromPersistentName(string name)
        {
            // Linear search by name. Example: if type A declares ExternalType B, then B's PimType
            // is A, and a lookup of A's name returns B's info.
            var infoTypeFromPersName = _typeToTypeInfo.Values.FirstOrDefault(x => x.PersistentName == name);
            if (infoTypeFromPersName == null)
                return infoTypeFromPersName;

            // if we have a PimType, return the type asscoiated with the PimType instead
            return _typeToTypeInfo.Values.FirstOrDefault(x => x.PimType == infoTypeFromPersName.Type) ?? infoTypeFromPersName;
        }

        public static PimTypeInfo FromType(Type type)
        { 
            PimTypeInfo info = null;
            _typeToTypeInfo.TryGetValue(type, out info); // might not be there, so return null in that case
            return info;
        }

        public PimPropertyTypeInfo GetFieldInfo(string persistentPropertyName)
        { 
            PimPropertyTypeInfo info = null;
            _nameToField.TryGetValue(persistentPropertyName, out info);
            return info;
        }

        /// <summary>
        /// Holds persistent names and OldName aliases; an alias and its name share one
        /// PimPropertyTypeInfo.
        /// </summary>
        Dictionary<string, PimPropertyTypeInfo> _nameToField = new Dictionary<string, PimPropertyTypeInfo>();
        
        void BuildTypeInfo()
        { 
            var type = Type;
            var typeInfo = type.GetTypeInfo();
            // Searched with inherit true, so a derived class without its own attribute takes the
            // base class's persistent name.
            var persistentAttrib = typeInfo.GetCustomAttribute<PersistentAttribute>(true);
            if (persistentAttrib != null)
            {
                PersistentName = persistentAttrib.PersistentName;
                if (persistentAttrib.ExternalType != null)
                {
                    RegisterType(persistentAttrib.ExternalType);
                    FromType(persistentAttrib.ExternalType).PimType = Type;
                }
            }
            else
            {
                var streamAttrib = typeInfo.GetCustomAttribute<PersistentStreamAttribute>(true);
                if (streamAttrib != null)
                {
                    Class = TypeClass.StreamedObject;
                    StreamPriority = streamAttrib.Priority;
                    StreamSuffix = "." + streamAttrib.StreamType + streamAttrib.Extension;
                    // Stream types stop here, with no fields collected.
                    return;
                }
                else if(typeInfo.IsSubclassOf(typeof(CustomProjectObject)))
                {
                    // Pairs with the creator registered in the static constructor.
                    PersistentName = "CustomProjectObject";
                }
            }

            Class = TypeClass.Record;
        
            var baseTypeList = new List<Type>();

            while (type != null)
            {
                // Stops at the first type in a System namespace, such as Object, so framework
                // fields are not scanned.
                if (type.Namespace.StartsWith("System"))
                    break;

                baseTypeList.Add(type);

                // Register any base types as well, since they are also de/serializale
                if (type != Type)
                    RegisterType(type);

                // Class becomes ProjectObject when ProjectObject appears anywhere in the chain;
                // otherwise it stays Record.
                if (type == typeof(ProjectObject))
                    Class = TypeClass.ProjectObject;
                type = type.GetTypeInfo().BaseType;
            }
            
            // Reverse the type list, so we can add all elements in inheritance order
            baseTypeList.Reverse();

            foreach (var subType in baseTypeList)
            {
                foreach (var field in subType.GetTypeInfo().DeclaredFields.Where(f => !f.IsStatic))
                {
                    persistentAttrib = field.GetCustomAttribute<PersistentAttribute>(true);
                    if (persistentAttrib != null)
                    {
                        var propInfo = new PimPropertyTypeInfo { Field = field, PersistentPropertyName = persistentAttrib.PersistentName, Convert = persistentAttrib.Convert, Obsolete = persistentAttrib.Obsolete };
                        // Names and aliases must be unique across the whole hierarchy.
                        // Dictionary.Add throws ArgumentException on a repeat, and RegisterType
                        // then never adds the type.
                        _nameToField.Add(persistentAttrib.PersistentName, propInfo);

                        if (!String.IsNullOrEmpty(persistentAttrib.OldName))
                            _nameToField.Add(persistentAttrib.OldName, propInfo);

                        _fields.Add(propInfo);
                    }
                }
            }
        }

        public IEnumerable<PimPropertyTypeInfo> Properties
        {
            get
            {
                // Lists each field once, in base-first declaration order; aliases are not repeated
                // here.
                return _fields;
            }
        }

        public void UpdateFieldName(string oldName, string newName)
        {
            // Throws KeyNotFoundException for an unknown oldName and ArgumentException if newName
            // is already taken. An OldName alias for the same info stays.
            var propInfo = _nameToField[oldName];
            propInfo.PersistentPropertyName = newName;
            _nameToField.Remove(oldName);
            _nameToField.Add(newName, propInfo);
        }

        /// <summary>
        /// Instance initializers run before the constructor body, so this list is ready when
        /// BuildTypeInfo fills it.
        /// </summary>
        List<PimPropertyTypeInfo> _fields = new List<PimPropertyTypeInfo>();
    }

    public static class PimTypeManager
    {
        static Dictionary<string, PimObjectCreate> _mapObjectCreators = new Dictionary<string, PimObjectCreate>();

        public static void RegisterAssembly(Assembly assem)
        {
            foreach (var typeInfo in assem.DefinedTypes)
            {
                RegisterType(typeInfo);
            }
        }

        public static void RegisterType(Type t)
        {
            RegisterType(t.GetTypeInfo());
        }

        public static void RegisterType(System.Reflection.TypeInfo ti)
        {
            // Searched with inherit false, so only types that declare the attribute themselves are
            // registered here, unlike the inherited lookup in BuildTypeInfo.
            var attrib = ti.GetCustomAttribute<PersistentAttribute>(false);
            if (attrib != null)
            {
                PimTypeInfo.RegisterType(ti.AsType());

                if (!ti.IsClass)
                    return;

                if (!ti.IsSubclassOf(typeof(ProjectObject)))
                    return;

                // DeclaredConstructors includes non-public ones. Only a constructor with exactly
                // one PimDocument parameter qualifies; without one, no creator is stored.
                var ctorInfo = ti.DeclaredConstructors
                     .Where(ci => ci.GetParameters().Length == 1 && ci.GetParameters()[0].ParameterType == typeof(PimDocument))
                     .FirstOrDefault();

                if (ctorInfo == null)
                    return;

                // The creator ignores the XML element and namespace.
                PimObjectCreate creator = (doc, elem, ns) => { return (ProjectObject)ctorInfo.Invoke(new object[] { doc }); };
                RegisterObjectCreator(attrib.PersistentName, creator);
                if (!String.IsNullOrEmpty(attrib.OldName))
                    RegisterObjectCreator(attrib.OldName, creator);
            }
            else
            {
                var streamAttrib = ti.GetCustomAttribute<PersistentStreamAttribute>(false);
                if (streamAttrib != null)
                {
                    PimTypeInfo.RegisterType(ti.AsType());
                }
            }
        }

        public static void RegisterObjectCreator(string name, PimObjectCreate creator)
        {
            _mapObjectCreators[name] = creator;
        }

        internal static Action<int> OnThreadRegionBegin;
        internal static Action OnThreadRegionEnd;

        internal static Action OnThreadInit;
        internal static Action OnThreadShutdown;

        internal static ProjectObject CreateObject(PimDocument doc, string name, XElement elem, XNamespace ns)
        {
            // The dictionary indexer throws KeyNotFoundException for a name with no creator.
            return _mapObjectCreators[name](doc, elem, ns);
        }

        public static bool EnableStreamType(Type streamHandlerType, bool enable)
        {
            // The type must already be registered, since FromType returns null otherwise. Returns
            // the previous flag so the caller can restore it.
            var pimInfo = PimTypeInfo.FromType(streamHandlerType);
            var currEnabled = pimInfo.StreamEnabled;
            pimInfo.StreamEnabled = enable;
            return currEnabled;
        }

        public static bool IsStreamTypeEnabled(Type streamHandlerType)
        {
            return PimTypeInfo.FromType(streamHandlerType).StreamEnabled;
        }
    }
}
