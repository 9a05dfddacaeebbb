// Stand-in for the message XML library (XmlManagedMsg), which can't be had here: hands on to
// System.Xml.Serialization.
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace XmlManagedMsg
{
    /// <summary>
    /// Writes a message object as XML.
    /// </summary>
    public static class XMLEncoder
    {
        public static string encode(object message)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(message.GetType()).Serialize(writer, message);
                return writer.ToString();
            }
        }
    }

    /// <summary>
    /// Reads XML into a message object.
    /// </summary>
    public static class XMLDecoder
    {
        /// <summary>
        /// Fills the given object's public fields from the XML.
        /// </summary>
        public static void ReadXml(string xml, object target)
        {
            object decoded;
            using (StringReader reader = new StringReader(xml))
            {
                decoded = new XmlSerializer(target.GetType()).Deserialize(reader);
            }
            foreach (FieldInfo field in target.GetType().GetFields())
            {
                field.SetValue(target, field.GetValue(decoded));
            }
        }
    }

    /// <summary>
    /// Helpers for message enums.
    /// </summary>
    public static class UtilClass
    {
        /// <summary>
        /// Returns the [XmlEnum] name of an enum member, else the member's own name.
        /// </summary>
        public static string GetStringValue(Type enumType, string name)
        {
            XmlEnumAttribute attribute = enumType.GetField(name)?.GetCustomAttribute<XmlEnumAttribute>();
            return null != attribute ? attribute.Name : name;
        }
    }
}
