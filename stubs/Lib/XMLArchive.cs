// Stand-in for ReqRespDNClient's sequential XML archive, which is not in this repository: written
// from what MiveRex writes and what PSActScriptObj.Serialize reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace ReqRespDNClient
{
	public enum eXMLArchiveMode
	{
		XMLArchiveCreate,
		archive2Cstring,
	}

	/// <summary>
	/// A sequence of named values in XML. Written in order, and read back in the same order: each
	/// read takes the next element of that name, so a repeated tag yields the next one each call.
	/// Names that aren't XML names are encoded.
	/// </summary>
	public class XMLArchive
	{
		private readonly StringBuilder text = new StringBuilder();
		private readonly XmlWriter writer;
		private readonly List<XmlElement> elements = new List<XmlElement>();
		private int position = 0;

		/// <summary>
		/// An empty archive to write to.
		/// </summary>
		public XMLArchive(eXMLArchiveMode mode)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.ConformanceLevel = ConformanceLevel.Fragment;
			settings.OmitXmlDeclaration = true;
			writer = XmlWriter.Create(text, settings);
		}

		/// <summary>
		/// An archive to read, made from the text GetXML gave.
		/// </summary>
		public XMLArchive(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<archive>" + xml + "</archive>");
			foreach (XmlNode node in document.DocumentElement.ChildNodes)
			{
				if (node is XmlElement)
					elements.Add((XmlElement)node);
			}
		}

		public void WriteToArchive(string name, object value)
		{
			writer.WriteElementString(XmlConvert.EncodeLocalName(name), Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		public void WriteToArchive(string name, string value, string typeName)
		{
			writer.WriteStartElement(XmlConvert.EncodeLocalName(name));
			writer.WriteAttributeString("type", typeName);
			writer.WriteString(value);
			writer.WriteEndElement();
		}

		internal void StartElement(string name)
		{
			writer.WriteStartElement(XmlConvert.EncodeLocalName(name));
		}

		internal void EndElement()
		{
			writer.WriteEndElement();
		}

		public string GetXML()
		{
			writer.Flush();
			return text.ToString();
		}

		private XmlElement Next(string name)
		{
			string encoded = XmlConvert.EncodeLocalName(name);
			for (int i = position; i < elements.Count; i++)
			{
				if (elements[i].Name == encoded)
				{
					position = i + 1;
					return elements[i];
				}
			}
			return null;
		}

		public void ReadFromArchive(string name, ref string value, string defaultValue)
		{
			XmlElement element = Next(name);
			value = null == element ? defaultValue : element.InnerText;
		}

		public void ReadFromArchive(string name, ref uint value, uint defaultValue)
		{
			XmlElement element = Next(name);
			value = null == element ? defaultValue : Convert.ToUInt32(element.InnerText, CultureInfo.InvariantCulture);
		}

		public void ReadFromArchive(string name, ref int value, int defaultValue)
		{
			XmlElement element = Next(name);
			value = null == element ? defaultValue : Convert.ToInt32(element.InnerText, CultureInfo.InvariantCulture);
		}

		public void ReadFromArchive(string name, ref long value, long defaultValue)
		{
			XmlElement element = Next(name);
			value = null == element ? defaultValue : Convert.ToInt64(element.InnerText, CultureInfo.InvariantCulture);
		}

		public void ReadFromArchive(string name, ref eMonitorStatus value, eMonitorStatus defaultValue)
		{
			int number = 0;
			ReadFromArchive(name, ref number, (int)defaultValue);
			value = (eMonitorStatus)number;
		}

		/// <summary>
		/// The child elements of the next element of that name, each a name and its value.
		/// </summary>
		public void ReadFromArchive(string name, ref Dictionary<string, string> values)
		{
			XmlElement element = Next(name);
			if (null == element)
				return;
			foreach (XmlNode child in element.ChildNodes)
			{
				if (child is XmlElement)
					values[XmlConvert.DecodeName(child.Name)] = child.InnerText;
			}
		}

		/// <summary>
		/// The values of the child elements of the next element of that name, in order.
		/// </summary>
		public void ReadFromArchive(string name, ref List<string> values)
		{
			XmlElement element = Next(name);
			if (null == element)
				return;
			foreach (XmlNode child in element.ChildNodes)
			{
				if (child is XmlElement)
					values.Add(child.InnerText);
			}
		}
	}

	/// <summary>
	/// Nests what is written to the archive in an element of this name until it is disposed.
	/// </summary>
	public class XMLStartElement : IDisposable
	{
		private XMLArchive archive;

		public XMLStartElement(XMLArchive archive, string name)
		{
			this.archive = archive;
			archive.StartElement(name);
		}

		public void Dispose()
		{
			if (null != archive)
				archive.EndElement();
			archive = null;
		}
	}
}
