/*
 * Immutable holder for product and license strings, contact name and email, a free-text
 * description and a token, plus a form reference. The constructor sets all of these once, and
 * get-only properties expose them.
 */
using System.Windows.Forms;

namespace TALDANEX.TALDANEXClient.UIHelper
{
	public class FeedbackInfo
	{
		private string _productname;
		private string _licenselevel;
		private string _email;
		private string _firstname;
		private string _lastname;
		private string _description;
		private string _devToken;
		private Form _formReference;

		/// <summary>
		/// Arguments are stored as given, without trimming or checks, so empty or null values pass
		/// straight through to the properties.
		/// </summary>
		public FeedbackInfo(string productName, string licenseLevel, string email, string firstName, string lastName, string description, string devtoken, Form form)
		{
			_productname = productName;
			_licenselevel = licenseLevel;
			_email = email;
			_firstname = firstName;
			_lastname = lastName;
			_description = description;
			_devToken = devtoken;
			_formReference = form;
		}


		public Form FormRef
		{
			get{return _formReference;}
		}

		public string ProductName
		{
			get{return _productname;}
		}

		public string LicenseLevel
		{
			get{return _licenselevel;}
		}

		public string Email
		{
			get{return _email;}
		}

		public string FirstName
		{
			get{return _firstname;}
		}
		
		public string LastName
		{
			get{return _lastname;}
		}		
		
		public string Description
		{
			get{return _description;}
		}		
	
		public string DevToken
		{
			get{return _devToken;}
		}		
	}
}
