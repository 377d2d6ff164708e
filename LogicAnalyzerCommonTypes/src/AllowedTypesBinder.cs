using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Logic
{
    /// <summary>
    /// Lets a BinaryFormatter build only the types a file is meant to hold, so a session or
    /// settings file from elsewhere can't make it create any other type. Types are matched by
    /// full name and assembly name, without loading anything the file names.
    /// </summary>
    public class AllowedTypesBinder : SerializationBinder
    {
        Type[] allowedTypes;

        public AllowedTypesBinder(params Type[] _allowedTypes)
        {
            allowedTypes = _allowedTypes;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            string name = new AssemblyName(assemblyName).Name;
            foreach (Type type in allowedTypes)
            {
                if (type.FullName == typeName && type.Assembly.GetName().Name == name)
                    return type;
            }
            throw new SerializationException("The file holds a type it may not hold: " + typeName);
        }
    }
}
