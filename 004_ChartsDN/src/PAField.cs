/*
 * One field as XML attributes "ft" and "v"; the value defaults to empty.
 */
using System.Xml.Serialization;

namespace ChartsDN 
{
	public class PAField 
	{
		[XmlAttribute("ft")]	 public int dataType;
		[XmlAttribute("v")]	 public string val = "";
		public PAField()
		{
		}
	}
}
