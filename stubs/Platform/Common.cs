// Stand-in for the host platform's common helpers (Brimerel.MIP.Platform.Common): only what the driver calls.
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Brimerel.MIP.Platform.Common
{
    public static class Statics
    {
        /// <summary>Reads an xs:duration such as "PT5M".</summary>
        public static TimeSpan TranslateSOAPDurationToTimeSpan(string duration)
        {
            return XmlConvert.ToTimeSpan(duration);
        }
    }

    public static class XmlSerializationExtensions
    {
        /// <summary>Writes the object with XmlSerializer: no XML declaration, no indentation, no xmlns attributes.</summary>
        public static string SerializeObject<T>(this T obj)
        {
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false };
            using (var text = new StringWriter())
            {
                using (var writer = XmlWriter.Create(text, settings))
                {
                    new XmlSerializer(typeof(T)).Serialize(writer, obj, namespaces);
                }
                return text.ToString();
            }
        }

        /// <summary>Reads the object with XmlSerializer; null, empty or unreadable text gives default(T).</summary>
        public static T FromXml<T>(this string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return default(T);
            }
            try
            {
                using (var reader = new StringReader(xml))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch (InvalidOperationException)
            {
                return default(T);
            }
        }
    }
}
