/*
 * Maps types to display names, using a table filled by RegisterTypeDisplayName first and the
 * type's own Name as fallback. It also drops the license information cached in LicenseValidator.
 */
using System;
using System.Collections.Generic;
using DRAVEVIO.Robotics.RobotStudio;

namespace RobotStudio.API.Internal
{
    public class APIHelper
    {
        public static string GetTypeDisplayName(Object o)
        {
            Type type;
            // Accepts a Type itself or a ProjectObject, whose runtime type is used; anything else,
            // including null, gives an empty string.
            if (o is Type)
                type = (Type)o;
            else if (o is ProjectObject)
                type = ((ProjectObject)o).GetType();
            else
                return string.Empty;

            string name;
            if (_typeDisplayNameTable.TryGetValue(type, out name))
                return name;

            return type.Name;
        }

        public static void RegisterTypeDisplayName(Type type, string name)
        {
            // Any earlier name for the type is replaced, so the last registration wins.
            if (_typeDisplayNameTable.ContainsKey(type))
                _typeDisplayNameTable.Remove(type);

            _typeDisplayNameTable.Add(type, name);
        }

        public static void InvalidateCachedLicenseInformation()
        {
            LicenseValidator._cachedLicenseInformation = null;
        }

        private static Dictionary<Type, string> _typeDisplayNameTable = new Dictionary<Type, string>();
    }
}
