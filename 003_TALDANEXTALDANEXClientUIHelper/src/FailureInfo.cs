/*
 * Mutable record that is built with the empty constructor and filled in through setters with a
 * message, an alert kind and an optional WebException. Fields that are never set stay null, and
 * Alert defaults to Port because Port is the enum's first member.
 */
using System.Windows.Forms;
using System.Net;
using System.Management;

namespace TALDANEX.TALDANEXClient.UIHelper
{
    public class FailureInfo
    {
        private string _message;
        private AlertType _alert;
        private WebException _webServiceException;

        public FailureInfo() { }

        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        public AlertType Alert
        {
            get { return _alert; }
            set { _alert = value; }
        }

        public WebException WebServiceException
        {
            get { return _webServiceException; }
            set { _webServiceException = value; }
        }

        public enum AlertType
        {
            Port,
            None
        };
    }
}
