/*
 * Event arguments reporting that processing finished, carrying either a message with the form it
 * concerns or a single arbitrary object.
 */
using System;
using System.Windows.Forms;

namespace TALDANEX.TALDANEXClient.UIHelper
{
    public class ProcessingCompletedEvent : EventArgs
    {
        private string message;
        private Form formReference;
        private object _object;

        public ProcessingCompletedEvent()
        {
            
        }

        /// <summary>
        /// Only the argument object is set here; Message and FormReference stay null, and the
        /// properties offer no way to set them later.
        /// </summary>
        public ProcessingCompletedEvent(object argsObject)
        {
            this._object = argsObject;
        }

        
        
        public ProcessingCompletedEvent(string str, Form form)
        {
            this.message = str;
            this.formReference = form;
        }


        public string Message
        {
            get { return this.message; }
        }

        public Form FormReference
        {
            get { return this.formReference; }
        }

        public object ArgsObject
        {
            get { return this._object; }
        }
    }
}
