using System.Windows.Forms;

namespace TALDANEX.TALDANEXClient.UIHelper
{
	/// <summary>
	/// Immutable Buy Now record: the licence level bought and the invoice (or product key) the
	/// licence is polled for.
	/// </summary>
	public class BuyNowInfo
	{
		private string _licenselevel;
		private string _invoice;
		private bool _isProductKey;
		private Form _formReference;

		public BuyNowInfo(string licenseLevel, string invoice, bool isProductKey, Form form)
		{
			_licenselevel = licenseLevel;
			_invoice = invoice;
			_isProductKey = isProductKey;
			_formReference = form;
		}

		public Form FormRef
		{
			get{return _formReference;}
		}

		public string LicenseLevel
		{
			get{return _licenselevel;}
		}

		public string Invoice
		{
			get{return _invoice;}
		}

		/// <summary>
		/// True when Invoice is a product key, which is polled for once.
		/// </summary>
		public bool IsProductKey
		{
			get{return _isProductKey;}
		}
	}
}
