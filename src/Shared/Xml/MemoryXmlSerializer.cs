using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.Xml
{
    /// <summary>
    /// XmlSerializer to and from text held in memory (UTF-8).
    /// </summary>
    public class MemoryXmlSerializer<T>
    {
        private readonly XmlSerializer _serializer = new(typeof(T));

        public string Serialize(T value, bool omitXmlDeclaration, bool indent, bool omitNamespaces)
        {
            using var stream = new MemoryStream();
            // UTF8Encoding(false) writes no byte-order mark, so the returned string has no leading
            // BOM character.
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { OmitXmlDeclaration = omitXmlDeclaration, Indent = indent, Encoding = new UTF8Encoding(false) }))
            {
                var namespaces = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace keeps the default xsi and xsd
                // declarations off the root.
                if (omitNamespaces)
                    namespaces.Add("", "");
                _serializer.Serialize(writer, value, namespaces);
            }
            // The writer is disposed first so all of its output is flushed into the stream.
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}
