/*
 * Deep-copies WPF objects by writing them to XAML in memory and parsing the result back, and
 * parses a FlowDocument from a XAML string. Character checking is turned off on each reader, so
 * characters that XML would otherwise reject still load. Only what XamlWriter serializes survives,
 * so bindings and event handlers are not carried over.
 */
using System.IO;
using System.Xml;

using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Documents;

namespace GUILib
{
	public static class XamlHelpers
	{
		public static FlowDocument CopyFlowDocument(FlowDocument DocumentToCopy)
		{
			var stream = new MemoryStream();

			XamlWriter.Save(DocumentToCopy, stream);
			// The stream must be rewound after writing, or the reader starts at the end and finds
			// no XAML.
			stream.Seek(0, System.IO.SeekOrigin.Begin);
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.CheckCharacters = false;
			XmlReader reader = XmlReader.Create(stream, settings);
			return XamlReader.Load(reader) as FlowDocument;
		}
		public static object CopyObject(object ObjectToCopy)
		{
			var stream = new MemoryStream();

			XamlWriter.Save(ObjectToCopy, stream);
			stream.Seek(0, System.IO.SeekOrigin.Begin);
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.CheckCharacters = false;
			XmlReader reader = XmlReader.Create(stream, settings);
			return XamlReader.Load(reader);
		}
		public static FlowDocument FlowDocumentFromString(string DocumentXaml)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.CheckCharacters = false;
			XmlReader reader = XmlReader.Create(new StringReader(DocumentXaml), settings);
			// The direct cast throws InvalidCastException when the root element is not a
			// FlowDocument.
			return (FlowDocument)XamlReader.Load(reader);
		}
	}

}
