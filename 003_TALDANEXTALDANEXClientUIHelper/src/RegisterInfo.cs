/*
 * Immutable holder for registration details: product and license strings, name, email, postal
 * address, phone, a token, a machine identifier and a form reference. The constructor assigns each
 * of its thirteen parameters to a matching field, and get-only properties return those values
 * unchanged.
 */
using System.Windows.Forms;

namespace TALDANEX.TALDANEXClient.UIHelper
{
	public class RegisterInfo
	{
		private string _productname;
		private string _licenselevel;
		private string _email;
		private string _firstname;
		private string _lastname;
		private string _devToken;
		private string _address;
		private string _city;
		private string _state;
		private string _zipcode;
		private string _phone;
		private string _uniqueMachineID;
		private Form _formReference;

		/// <summary>
		/// Parameter order matters because twelve consecutive parameters are strings. Swapping two
		/// of them, say city and state, still compiles and stores each value in the other's field.
		/// </summary>
		public RegisterInfo(string productName, string licenseLevel, string email, string firstName, string lastName, string devtoken, string address, string city, string state, string zipcode, string phone, string uniqueMachineID, Form form)
		{
			_productname = productName;
			_licenselevel = licenseLevel;
			_email = email;
			_firstname = firstName;
			_lastname = lastName;
			_devToken = devtoken;
			_address = address;
			_city = city;
			_state = state;
			_zipcode = zipcode;
			_phone = phone;
			_uniqueMachineID = uniqueMachineID;
			_formReference = form;
		}



		/// <summary>
		/// The form is held by reference, so this object and the caller share the same Form
		/// instance.
		/// </summary>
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
		
		public string DevToken
		{
			get{return _devToken;}
		}		
		
		public string Address
		{
			get{return _address;}
		}		
		
		public string City
		{
			get{return _city;}
		}		
		
		public string State
		{
			get{return _state;}
		}		
		
		public string Zipcode
		{
			get{return _zipcode;}
		}		
		
		public string Phone
		{
			get{return _phone;}
		}		
		
		public string UniqueMachineID
		{
			get{return _uniqueMachineID;}
		}		


	}
}
