/*
 * Event arguments reporting that processing failed, built from a message with its form, a
 * FailureInfo with or without a form, or an exception. Each constructor sets only the fields it
 * takes, so a handler must check which properties are non-null; the parameterless constructor
 * leaves all four null.
 */
using System;
using System.Windows.Forms;

namespace TALDANEX.TALDANEXClient.UIHelper
{
    public class ProcessingFailedEvent : EventArgs
    {
        private FailureInfo failureInfo;
        private string message;
        private Form formReference;
        private Exception exception;

        public ProcessingFailedEvent()
        {
            
        }
        public ProcessingFailedEvent(string str, Form form)
        {
            this.message = str;
            this.formReference = form;
        }

        public ProcessingFailedEvent(FailureInfo failure, Form form)
        {
            this.failureInfo = failure;
            this.formReference = form;
        }

        public ProcessingFailedEvent(FailureInfo failure)
        {
            this.failureInfo = failure;
        }

        public ProcessingFailedEvent(Exception ex)
        {
            this.exception = ex;
        }

        public FailureInfo FailureInformation
        {
            get { return this.failureInfo; }
            // FailureInformation is the only settable property, so a handler can attach or replace
            // failure details after construction.
            set
            {
                this.failureInfo = value;
            }
        }
        public string Message
        {
            get { return this.message; }
        }

        public Form FormReference
        {
            get { return this.formReference; }
        }

        public Exception FailureException
        {
            get { return this.exception; }
            
        }
    }
}
