/*
 * Converts objects to and from LINQ to XML with an XmlSerializer built for the static type T.
 * ToXElement serializes into a memory stream and parses the text back into an XElement. The From
 * methods deserialize straight from the node's reader. Null input yields null or default(T).
 */
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Visualization.App.Model.Common.ImportExport.Util
{
    internal static class XElementExtensions
    {
        public static XElement ToXElement<T>(this T obj)
        {
            if (obj is null) { return null; }

            using (var memoryStream = new MemoryStream())
            {
                using (TextWriter streamWriter = new StreamWriter(memoryStream))
                {
                    var xmlSerializerNamespaces = new XmlSerializerNamespaces();
                    // Mapping an empty prefix to an empty namespace stops the serializer from
                    // adding the default xsi and xsd namespace declarations to the root.
                    xmlSerializerNamespaces.Add(string.Empty, string.Empty);
                    var xmlSerializer = new XmlSerializer(typeof(T));
                    xmlSerializer.Serialize(streamWriter, obj, xmlSerializerNamespaces);
                    var byteArrayUtf8 = memoryStream.ToArray();
                    var xmlString = Encoding.UTF8.GetString(byteArrayUtf8);
                    return XElement.Parse(xmlString);
                }
            }
        }

        public static T FromXElement<T>(this XElement xElement)
        {
            if (xElement is null) { return default; }

            using (var xmlReader = xElement.CreateReader())
            {
                var xmlSerializer = new XmlSerializer(typeof(T));
                // Throws InvalidOperationException when the XML does not match T.
                return (T) xmlSerializer.Deserialize(xmlReader);
            }
        }


        public static T FromXDocument<T>(this XDocument xDocument)
        {
            if(xDocument is null) { return default; }

            using (var xmlReader = xDocument.CreateReader())
            {
                var xmlSerializer = new XmlSerializer(typeof(T));
                return (T)xmlSerializer.Deserialize(xmlReader);
            }
        }
    }
}
