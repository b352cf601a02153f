/*
 * One row as repeated "f" elements, held in a private list behind an array property.
 */
using System;
using System.Xml.Serialization;
using System.Collections;

namespace ChartsDN {

	public class PARow 
	{
		private ArrayList fieldList = new ArrayList();
		public PARow()
		{
		}
		[XmlElement("f")]
		public PAField[] Fields
		{
			get
			{
				// Each get builds a new array, so replacing its items leaves the row's list
				// unchanged.
				PAField[] fieldArr = new PAField[fieldList.Count];
				fieldList.CopyTo(fieldArr);
				return fieldArr;
			}
			set
			{
				if (value == null)
					return;
				fieldList.Clear();
				foreach (PAField field in value)
				{
					fieldList.Add(field);
				}
			}
		}

	}
}
