// Stand-in for the TorveNor platform's utilities: log, type search, the [WritableValue] object graph
// serializer and sequential ids.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using TorveNor.Design.ConfigurationStorage.Attributes;

namespace TorveNor.Utilities
{
    /// <summary>Writes to standard error.</summary>
    public class Log
    {
        private readonly string _name;

        public Log(string name)
        {
            _name = name;
        }

        public void LogDebug(object source, string message)
        {
            Write("DEBUG", message);
        }

        public void LogWarn(object source, string format, params object[] args)
        {
            Write("WARN", format, args);
        }

        public void LogError(object source, string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string format, params object[] args)
        {
            Console.Error.WriteLine("[{0}] {1} {2}", _name, level, args.Length == 0 ? format : string.Format(format, args));
        }
    }

    /// <summary>Searches the loaded assemblies.</summary>
    public static class TypeUtilities
    {
        private static IEnumerable<Assembly> Assemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic);
        }

        public static Type FindTypeByFullName(string fullName, bool ignoreCase)
        {
            return Assemblies().Select(a => a.GetType(fullName, false, ignoreCase)).FirstOrDefault(t => t != null);
        }

        /// <summary>The public concrete classes of the given base type that can be created.</summary>
        public static Type[] FindAllPublicTypes(Type baseType)
        {
            return Assemblies().SelectMany(a => a.GetExportedTypes())
                .Where(t => t.IsClass && !t.IsAbstract && baseType.IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                .ToArray();
        }
    }

    public static class SequentialGuid
    {
        public static Guid NewGuid()
        {
            return Guid.CreateVersion7();
        }
    }

    /// <summary>
    /// Writes an object graph as XML: each object with its type, and its fields and properties marked
    /// [WritableValue] in its type and base types. Reading creates each object through its parameterless
    /// constructor, so field initialisers run, then sets marked fields directly and marked properties
    /// through their setters.
    /// </summary>
    public static class ObjectGraphSerializer
    {
        public static byte[] Serialize(object graph)
        {
            return Encoding.UTF8.GetBytes(Write("graph", graph).ToString(SaveOptions.DisableFormatting));
        }

        public static object Deserialize(byte[] data)
        {
            return Read(XElement.Parse(Encoding.UTF8.GetString(data)));
        }

        private static bool IsScalar(Type type)
        {
            return type == typeof(string) || type.IsPrimitive || type.IsEnum;
        }

        private static IEnumerable<MemberInfo> Members(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
                foreach (MemberInfo member in t.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((member is FieldInfo || member is PropertyInfo) && member.IsDefined(typeof(WritableValueAttribute)))
                        yield return member;
        }

        /// <summary>An element without a type stands for null.</summary>
        private static XElement Write(string elementName, object value)
        {
            XElement element = new XElement(elementName);
            if (value == null)
                return element;
            Type type = value.GetType();
            element.SetAttributeValue("type", type.AssemblyQualifiedName);
            if (IsScalar(type))
                element.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
            else if (value is IList list)
                foreach (object item in list)
                    element.Add(Write("item", item));
            else
                foreach (MemberInfo member in Members(type))
                {
                    XElement child = Write("member", member is FieldInfo field ? field.GetValue(value) : ((PropertyInfo)member).GetValue(value));
                    child.SetAttributeValue("name", member.Name);
                    element.Add(child);
                }
            return element;
        }

        private static object Read(XElement element)
        {
            string typeName = (string)element.Attribute("type");
            if (typeName == null)
                return null;
            Type type = Type.GetType(typeName, true);
            if (type.IsEnum)
                return Enum.Parse(type, element.Value);
            if (IsScalar(type))
                return Convert.ChangeType(element.Value, type, CultureInfo.InvariantCulture);
            object[] items = element.Elements("item").Select(Read).ToArray();
            if (type.IsArray)
            {
                Array array = Array.CreateInstance(type.GetElementType(), items.Length);
                Array.Copy(items, array, items.Length);
                return array;
            }
            object value = Activator.CreateInstance(type, true);
            if (value is IList list)
                foreach (object item in items)
                    list.Add(item);
            List<MemberInfo> members = Members(type).ToList();
            foreach (XElement child in element.Elements("member"))
            {
                MemberInfo member = members.First(m => m.Name == (string)child.Attribute("name"));
                if (member is FieldInfo field)
                    field.SetValue(value, Read(child));
                else
                    ((PropertyInfo)member).SetValue(value, Read(child));
            }
            return value;
        }
    }
}
