/*
 * Immutable holder for four strings, a start time and a Windows Forms form. The constructor sets
 * every field once and only get-only properties read them back, with no checks on null or empty
 * values.
 */
using System;
using System.Windows.Forms;

namespace TALDANEX.TALDANEXClient.UIHelper
{
	public class DataStoreInfo
	{
		private string _devId;
		private string _productname;
		private string _uniqueClientId;
		private System.DateTime _dateTime;
		private Form _form;

		public DataStoreInfo(string devId, string productName, string uniqueClientId, DateTime startDateTime, Form form)
		{
			_devId = devId;
			_productname = productName;
			_uniqueClientId = uniqueClientId;
			_dateTime = startDateTime;
			_form = form;
		}


		/// <summary>
		/// Returns the same Form object passed to the constructor, not a copy.
		/// </summary>
		public Form FormRef
		{
			get{return _form;}
		}

		public DateTime StartDateTime
		{
			get{return _dateTime;}
		}

		public string DevId
		{
			get{return _devId;}
		}

		public string ProductName
		{
			get{return _productname;}
		}

		public string UniqueClientId
		{
			get{return _uniqueClientId;}
		}

	}
}
