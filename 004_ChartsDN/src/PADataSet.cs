/*
 * Maps a "dataset" XML element for XmlSerializer: title and instance ID fields, plus a rows array
 * copied to and from a private list.
 */
using System;
using System.Xml.Serialization;
using System.Collections;

namespace ChartsDN 
{

	[XmlRoot("dataset")]
	public class PADataSet 
	{
		[XmlElement("title")]	 public string dataSetTitle;
		[XmlElement("instanceID")]	 public string dataSetInstanceID;
		
		[XmlArray(ElementName="rows")]
		[XmlArrayItem(ElementName="r", Type=typeof(PARow))]
		public PARow[] Rows
		{
			get
			{
				PARow[] rowsArr = new PARow[rows.Count];
				rows.CopyTo(rowsArr);
				return rowsArr;
			}
			set
			{
				// A null array keeps the current rows rather than clearing them.
				if (value == null)
					return;
				rows.Clear();
				foreach (PARow row in value)
				{
					rows.Add(row);
				}
			}
		}
		
		private ArrayList rows = new ArrayList();
		public PADataSet()
		{
		}
	}
}
