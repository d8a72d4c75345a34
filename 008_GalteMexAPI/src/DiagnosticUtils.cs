/*
 * Renders data-contract objects as indented XML for trace messages.
 */
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace GalteMex.API
{
    internal class DiagnosticUtils
    {
        /// <summary>
        /// Dumps an object to XML format.
        /// </summary>
        /// <param name="obj">The object.</param>
        internal static string DumpObject<T>(T obj)
        {
            var text = new StringBuilder();
            // Uses the contract of T, so only data members appear, under their wire names.
            var serializer = new DataContractSerializer(typeof(T));

            // Disposing the writer flushes it into the builder before the text is read.
            using (var writer = XmlWriter.Create(text,
                        new XmlWriterSettings { Indent = true, NewLineChars = "\n" }))
            {
                serializer.WriteObject(writer, obj);
            }

            return text.ToString();
        }
    }
}
