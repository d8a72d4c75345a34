/*
 * Serializes any object through DataContractSerializer into indented XML text, for diagnostic
 * output.
 */
using System.Text;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace GalteMex.API {
	internal class DiagnosticUtils {
		internal static string DumpObject<T>(T obj)
		{
			StringBuilder sb = new StringBuilder();
			DataContractSerializer dcs = new DataContractSerializer(typeof(T));
			// The writer is disposed before sb is read, which flushes all buffered XML into the
			// builder.
			using (XmlWriter xw = XmlWriter.Create(sb, new XmlWriterSettings() { Indent = true, NewLineChars = "\n" }))
				dcs.WriteObject(xw, obj);
			return sb.ToString();
		}
	}
}
