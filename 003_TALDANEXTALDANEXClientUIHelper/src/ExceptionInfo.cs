/*
 * Defines two serializable exception types that differ only by name and pass each constructor
 * straight through to Exception. It also defines an immutable holder for failure details: message,
 * source, stack trace and method name, plus product, token, machine and license strings and a form
 * reference. The holder stores exactly what its constructor receives, without checks, so null or
 * empty arguments come back unchanged from its properties.
 */
using System;
using System.Windows.Forms;
using System.Web;
using System.Runtime.Serialization;
using System.Diagnostics;

namespace TALDANEX.TALDANEXClient.UIHelper
{
	[Serializable]
	public class Webserviceconnectionexception : Exception
	{
		public Webserviceconnectionexception(){}
		public Webserviceconnectionexception(string s): base(s){}
		public Webserviceconnectionexception(string s, Exception innerE): base(s,innerE){}
		/// <summary>
		/// Deserialization constructor. An exception type marked Serializable needs it so that
		/// instances can be rebuilt from SerializationInfo.
		/// </summary>
		protected Webserviceconnectionexception(SerializationInfo si, StreamingContext c): base(si, c){}
	}

    [Serializable]
    public class Webservicecancelledexception : Exception
    {
        public Webservicecancelledexception() { }
        public Webservicecancelledexception(string s) : base(s) { }
        public Webservicecancelledexception(string s, Exception innerE) : base(s, innerE) { }
        protected Webservicecancelledexception(SerializationInfo si, StreamingContext c) : base(si, c) { }
    }

	public class ExceptionInfo
	{
		private string _message;
		private string _source;
		private string _stacktrace;
		private string _methodname;
		private string _productname;
		private string _devToken;
		private string _uniqueMachineID;
		private string _licenseLevel;
		private Form _formReference;

		public ExceptionInfo(string message, string source, string stackTrace, string methodName, string productName, string devToken, string uniqueMachineId, string licenseLevel, Form form)
		{
			_message = message;
			_source = source;
			_stacktrace = stackTrace;
			_methodname = methodName;
			_productname = productName;
			_devToken = devToken;
			_uniqueMachineID = uniqueMachineId;
			_licenseLevel = licenseLevel;
			_formReference = form;	
		}

		public Form FormRef
		{
			get{return _formReference;}
		}

		public string Message
		{
			get{return _message;}
		}

		public string Source
		{
			get{return _source;}
		}
		
		/// <summary>
		/// Holds a stack trace as a plain string supplied by the caller, separate from any live
		/// Exception object.
		/// </summary>
		public string StackTrace
		{
			get{return _stacktrace;}
		}		
		
		public string MethodName
		{
			get{return _methodname;}
		}		

		public string ProductName
		{
			get{return _productname;}
		}		

		public string DevToken
		{
			get{return _devToken;}
		}		

		public string UniqueMachineID
		{
			get{return _uniqueMachineID;}
		}		

		public string LicenseLevel
		{
			get{return _licenseLevel;}
		}


	}
}
