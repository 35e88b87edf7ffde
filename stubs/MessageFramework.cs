// Stand-in for the message framework (XmlManagedMsg and CVWebServiceCore): the base of the generated
// message classes, their field definitions, and the XML and JSON coders. A message's fields are its
// public read/write properties; XML is written and read back by reflection (root element = message
// class name, simple values as attributes), JSON is handed on to Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using XmlManagedMsg;

namespace XmlManagedMsg
{
    public class ProcessingInfoBase
    {
    }

    public enum PrimitiveType
    {
        bool_type,
        int8_type,
        int16_type,
        int32_type,
        int64_type,
        uint8_type,
        uint16_type,
        uint32_type,
        uint64_type,
        float32_type,
        float64_type,
        string_type,
        bytes_type,
        enum_type,
        msg_object
    }

    public enum AttributeEnum
    {
        xml_manage_attribute_template
    }

    /// <summary>
    /// Gives a field one of the framework's field attributes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class XmlManageAttribute : Attribute
    {
        public XmlManageAttribute(AttributeEnum attribute, string value = "")
        {
            Attribute = attribute;
            Value = value;
        }

        public AttributeEnum Attribute { get; }
        public string Value { get; }
    }

    public struct AttributeCopy
    {
        public AttributeEnum Attribute;
        public string Value;
    }

    [AttributeUsage(AttributeTargets.All)]
    public class TextAttribute : Attribute
    {
        public string text;

        public TextAttribute(string text)
        {
            this.text = text;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class RequiredAttribute : Attribute
    {
    }

    /// <summary>
    /// Definition of one field; HashId is its position among the message's fields.
    /// </summary>
    public class Fdef
    {
        public string Name { get; private set; }
        public int HashId { get; private set; }
        public PrimitiveType PrimitiveType { get; private set; }
        public PrimitiveType MapValueType { get; private set; }
        public bool isList { get; private set; }
        public bool isMap { get; private set; }

        public bool isEnum()
        {
            return PrimitiveType == PrimitiveType.enum_type;
        }

        internal PropertyInfo Property { get; private set; }
        /// <summary>
        /// The element type of a list, the value type of a map, else the field's type.
        /// </summary>
        internal Type ValueType { get; private set; }
        internal Type KeyType { get; private set; }

        private static readonly ConcurrentDictionary<Type, Fdef[]> fields = new ConcurrentDictionary<Type, Fdef[]>();

        internal static Fdef[] Of(Type type)
        {
            return fields.GetOrAdd(type, t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                .Select((p, i) => Create(p, i)).ToArray());
        }

        private static Fdef Create(PropertyInfo property, int id)
        {
            var f = new Fdef { Name = property.Name, HashId = id, Property = property, ValueType = property.PropertyType };
            var type = property.PropertyType;
            if (type.IsGenericType && typeof(IDictionary).IsAssignableFrom(type))
            {
                f.isMap = true;
                f.KeyType = type.GetGenericArguments()[0];
                f.ValueType = type.GetGenericArguments()[1];
                f.MapValueType = Kind(f.ValueType);
                f.PrimitiveType = Kind(f.KeyType);
            }
            else if (type.IsGenericType && typeof(IList).IsAssignableFrom(type))
            {
                f.isList = true;
                f.ValueType = type.GetGenericArguments()[0];
                f.PrimitiveType = Kind(f.ValueType);
            }
            else
            {
                f.PrimitiveType = Kind(type);
            }
            return f;
        }

        internal static PrimitiveType Kind(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
            {
                return PrimitiveType.enum_type;
            }
            if (type == typeof(byte[]))
            {
                return PrimitiveType.bytes_type;
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return PrimitiveType.bool_type;
                case TypeCode.SByte:
                    return PrimitiveType.int8_type;
                case TypeCode.Int16:
                    return PrimitiveType.int16_type;
                case TypeCode.Int32:
                    return PrimitiveType.int32_type;
                case TypeCode.Int64:
                    return PrimitiveType.int64_type;
                case TypeCode.Byte:
                    return PrimitiveType.uint8_type;
                case TypeCode.UInt16:
                    return PrimitiveType.uint16_type;
                case TypeCode.UInt32:
                    return PrimitiveType.uint32_type;
                case TypeCode.UInt64:
                    return PrimitiveType.uint64_type;
                case TypeCode.Single:
                    return PrimitiveType.float32_type;
                case TypeCode.Double:
                    return PrimitiveType.float64_type;
                case TypeCode.String:
                    return PrimitiveType.string_type;
                default:
                    return PrimitiveType.msg_object;
            }
        }
    }

    public class XMLEncoder
    {
        private bool indent = true;
        private bool elementBased = false;

        public static string encode(object obj)
        {
            return new XMLEncoder().encodeObject(obj);
        }

        public void SetNoIndent()
        {
            indent = false;
        }

        /// <summary>
        /// True writes simple values as child elements instead of attributes.
        /// </summary>
        public void SetElementBasedFormatProperty(bool elementBased)
        {
            this.elementBased = elementBased;
        }

        /// <summary>
        /// Enums are written as numbers.
        /// </summary>
        public string encodeObject(object obj)
        {
            return write(obj, indent, isOptSerializeEnum: false);
        }

        /// <summary>
        /// printerAttribute indents the text; isOptSerializeEnum writes enums as names, else as numbers.
        /// </summary>
        public string write(object obj, bool printerAttribute, bool isOptSerializeEnum)
        {
            return Element(obj.GetType().Name, obj, !isOptSerializeEnum).ToString(printerAttribute ? SaveOptions.None : SaveOptions.DisableFormatting);
        }

        private XElement Element(string name, object message, bool numericEnums)
        {
            var element = new XElement(name);
            foreach (var f in Fdef.Of(message.GetType()))
            {
                var value = f.Property.GetValue(message);
                if (value == null)
                {
                    continue;
                }
                if (f.isMap)
                {
                    foreach (DictionaryEntry entry in (IDictionary)value)
                    {
                        element.Add(new XElement(f.Name, Node("key", entry.Key, numericEnums, false), Node("value", entry.Value, numericEnums, false)));
                    }
                }
                else if (f.isList)
                {
                    foreach (var item in (IList)value)
                    {
                        element.Add(Node(f.Name, item, numericEnums, true));
                    }
                }
                else
                {
                    element.Add(Node(f.Name, value, numericEnums, false));
                }
            }
            return element;
        }

        private object Node(string name, object value, bool numericEnums, bool asElement)
        {
            if (value == null)
            {
                return null;
            }
            if (Fdef.Kind(value.GetType()) == PrimitiveType.msg_object)
            {
                return Element(name, value, numericEnums);
            }
            string text = value is byte[] bytes ? Convert.ToBase64String(bytes)
                : value is bool flag ? (flag ? "true" : "false")
                : value is Enum && numericEnums ? Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
            return asElement || elementBased ? new XElement(name, text) : new XAttribute(name, text);
        }
    }

    public static class XMLDecoder
    {
        /// <summary>
        /// Fills target from the XML and returns it; a null target is created from the root element's name.
        /// </summary>
        public static object ReadXml(string xml, object target)
        {
            var root = XElement.Parse(xml);
            target ??= Activator.CreateInstance(MessageType(root.Name.LocalName));
            return Fill(target, root);
        }

        internal static Type MessageType(string name)
        {
            return types.GetOrAdd(name, n => AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic).SelectMany(a =>
                {
                    try
                    {
                        return a.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        return e.Types.Where(t => t != null).ToArray();
                    }
                })
                .FirstOrDefault(t => t.Name == n && t.IsSubclassOf(typeof(ProcessingInfoBase)) && !t.IsAbstract))
                ?? throw new ArgumentException($"no message type named '{name}'");
        }

        private static readonly ConcurrentDictionary<string, Type> types = new ConcurrentDictionary<string, Type>();

        internal static object Fill(object message, XElement element)
        {
            foreach (var f in Fdef.Of(message.GetType()))
            {
                object value = null;
                if (f.isList || f.isMap)
                {
                    var nodes = element.Elements(f.Name).ToList();
                    if (nodes.Count == 0)
                    {
                        continue;
                    }
                    value = Activator.CreateInstance(f.Property.PropertyType);
                    foreach (var node in nodes)
                    {
                        if (f.isMap)
                        {
                            ((IDictionary)value)[Read(node, "key", f.KeyType)] = Read(node, "value", f.ValueType);
                        }
                        else
                        {
                            ((IList)value).Add(Parse(node, f.ValueType));
                        }
                    }
                }
                else
                {
                    value = Read(element, f.Name, f.Property.PropertyType);
                }
                if (value != null)
                {
                    f.Property.SetValue(message, value);
                }
            }
            return message;
        }

        private static object Read(XElement parent, string name, Type type)
        {
            var attribute = parent.Attribute(name);
            if (attribute != null)
            {
                return Convert(attribute.Value, type);
            }
            var child = parent.Element(name);
            return child == null ? null : Parse(child, type);
        }

        private static object Parse(XElement element, Type type)
        {
            return Fdef.Kind(type) == PrimitiveType.msg_object ? Fill(Activator.CreateInstance(type), element) : Convert(element.Value, type);
        }

        private static object Convert(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(byte[]))
            {
                return System.Convert.FromBase64String(text);
            }
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public interface XMLTraverseHandler
    {
        void Visit(object message, Fdef field, object value);
    }

    public static class XMLTraverse
    {
        /// <summary>
        /// Decodes the XML (into root, or a new message named by the root element) and hands every
        /// set field of every message in the tree to the handler (unset ones too with visitUnset);
        /// returns the decoded root.
        /// </summary>
        public static object Traverse(string xml, XMLTraverseHandler handler, object root, bool recursive, bool visitUnset)
        {
            var message = XMLDecoder.ReadXml(xml, root);
            Visit(message, handler, recursive, visitUnset);
            return message;
        }

        private static void Visit(object message, XMLTraverseHandler handler, bool recursive, bool visitUnset)
        {
            foreach (var f in Fdef.Of(message.GetType()))
            {
                var value = f.Property.GetValue(message);
                if (value != null || visitUnset)
                {
                    handler.Visit(message, f, value);
                }
                if (!recursive || value == null)
                {
                    continue;
                }
                if (f.isList && f.PrimitiveType == PrimitiveType.msg_object)
                {
                    foreach (var item in (IList)value)
                    {
                        Visit(item, handler, recursive, visitUnset);
                    }
                }
                else if (f.isMap && f.MapValueType == PrimitiveType.msg_object)
                {
                    foreach (var item in ((IDictionary)value).Values)
                    {
                        Visit(item, handler, recursive, visitUnset);
                    }
                }
                else if (!f.isList && !f.isMap && f.PrimitiveType == PrimitiveType.msg_object)
                {
                    Visit(value, handler, recursive, visitUnset);
                }
            }
        }
    }

    public static class JsonEncoder
    {
        public static string encode(object obj, bool indent, bool ignoreNulls, bool enumNames = false)
        {
            var settings = new JsonSerializerSettings
            {
                Formatting = indent ? Formatting.Indented : Formatting.None,
                NullValueHandling = ignoreNulls ? NullValueHandling.Ignore : NullValueHandling.Include,
            };
            if (enumNames)
            {
                settings.Converters.Add(new StringEnumConverter());
            }
            return JsonConvert.SerializeObject(obj, settings);
        }
    }

    public static class JsonDecoder
    {
        public static object ReadJson(string json, object target)
        {
            JsonConvert.PopulateObject(json, target);
            return target;
        }
    }
}

namespace CVWebServiceCore
{
    public class CSMessageBase : ProcessingInfoBase
    {
        public Fdef[] getAllFields()
        {
            return Fdef.Of(GetType());
        }

        public int getNameToFieldId(string name)
        {
            return getAllFields().FirstOrDefault(f => f.Name == name)?.HashId ?? -1;
        }

        /// <summary>
        /// True when the field exists and holds a value.
        /// </summary>
        public bool getFieldValue(int fieldId, ref object value)
        {
            value = Field(fieldId)?.Property.GetValue(this);
            return value != null;
        }

        /// <summary>
        /// A value of another type is converted to the field's type; null resets it.
        /// </summary>
        public void setFieldValue(int fieldId, object value)
        {
            var property = (Field(fieldId) ?? throw new ArgumentOutOfRangeException(nameof(fieldId))).Property;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            property.SetValue(this, value == null || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        }

        public AttributeCopy? getFieldAttribute(int fieldId, AttributeEnum attribute)
        {
            var found = Field(fieldId)?.Property.GetCustomAttributes<XmlManageAttribute>().FirstOrDefault(a => a.Attribute == attribute);
            return found == null ? null : new AttributeCopy { Attribute = found.Attribute, Value = found.Value };
        }

        private Fdef Field(int fieldId)
        {
            var all = getAllFields();
            return fieldId >= 0 && fieldId < all.Length ? all[fieldId] : null;
        }
    }
}
