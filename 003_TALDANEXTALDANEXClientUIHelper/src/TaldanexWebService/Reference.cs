/*
 * A SOAP client for the shareware web service, built on SoapHttpClientProtocol. GetClientAppConfig
 * is called only synchronously. Registration, issue and exception submission and licence requests
 * each have a blocking method, an ...Async method and a ...Completed event. An asynchronous call
 * ends in its On...Completed callback, which repacks the base class's InvokeCompletedEventArgs
 * into a typed argument class. That class's Result raises the call's error or cancellation before
 * unboxing the first result. Each method's SOAP action is the service namespace followed by the
 * method name.
 */
using System;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Client.TaldanexWebService
{
    /// <summary>
    /// The shareware web service's client, as a web reference makes it: each call synchronously
    /// or, with its ...Async method, in the background, raising its ...Completed event.
    /// </summary>
    [WebServiceBinding(Name = "SharewareServiceSoap", Namespace = SharewareService.ServiceNamespace)]
    public class SharewareService : SoapHttpClientProtocol
    {
        /// <summary>
        /// The binding, every request and response, and ClientAppConfig's XML type all share this
        /// namespace, so they change together.
        /// </summary>
        public const string ServiceNamespace = "http://tempuri.org/";

        public SharewareService()
        {
            // The address is read once per instance; an instance made before the setting changes
            // keeps the old one.
            Url = Client.Properties.Settings.Default.Client_TaldanexWebService_SharewareService;
        }

        /// <summary>
        /// Cancels the call in progress: it completes with Cancelled set.
        /// </summary>
        public new void CancelAsync(object userState)
        {
            // The base method is protected; this public one lets callers cancel.
            base.CancelAsync(userState);
        }

        [SoapDocumentMethod(ServiceNamespace + "GetClientAppConfig", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ClientAppConfig GetClientAppConfig(string productName, string devId, string uniqueClientId, DateTime startDateTime)
        {
            // Invoke finds the method of this name by reflection, serializes the array by position
            // against its parameters and returns the reply's values. Element 0 is the return
            // value, cast here.
            return (ClientAppConfig)Invoke("GetClientAppConfig", new object[] { productName, devId, uniqueClientId, startDateTime })[0];
        }

        public event RegisterUserCompletedEventHandler RegisterUserCompleted;

        [SoapDocumentMethod(ServiceNamespace + "RegisterUser", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public bool RegisterUser(string lastName, string firstName, string address, string city, string state, string zipcode, string phone, string email, string devToken, string productName, string uniqueMachineID, string licenseLevel)
        {
            // The array must list the arguments in RegisterUser's parameter order, because Invoke
            // matches them by position. Here lastName comes before firstName, and email comes
            // after phone.
            return (bool)Invoke("RegisterUser", new object[] { lastName, firstName, address, city, state, zipcode, phone, email, devToken, productName, uniqueMachineID, licenseLevel })[0];
        }

        public void RegisterUserAsync(string lastName, string firstName, string address, string city, string state, string zipcode, string phone, string email, string devToken, string productName, string uniqueMachineID, string licenseLevel)
        {
            // Starts the request in the background with a null userState. OnRegisterUserCompleted
            // is then called through the synchronization context current at this point, so a
            // Windows Forms caller gets the event on its UI thread.
            InvokeAsync("RegisterUser", new object[] { lastName, firstName, address, city, state, zipcode, phone, email, devToken, productName, uniqueMachineID, licenseLevel }, OnRegisterUserCompleted, null);
        }

        private void OnRegisterUserCompleted(object arg)
        {
            InvokeCompletedEventArgs args = (InvokeCompletedEventArgs)arg;
            // With no handler attached, the reply, error or cancellation goes unreported.
            if (null != RegisterUserCompleted)
                RegisterUserCompleted(this, new RegisterUserCompletedEventArgs(args.Results, args.Error, args.Cancelled, args.UserState));
        }

        /// <summary>
        /// Raised once per SubmitIssueAsync call, whether the call succeeded, failed or was
        /// cancelled.
        /// </summary>
        public event SubmitIssueCompletedEventHandler SubmitIssueCompleted;

        [SoapDocumentMethod(ServiceNamespace + "SubmitIssue", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public bool SubmitIssue(string productName, string licenseLevel, string email, string firstName, string lastName, string description, string devToken, string uniqueMachineID)
        {
            // Invoke throws a SoapException when the service reports a fault, and a WebException
            // when the service can't be reached.
            return (bool)Invoke("SubmitIssue", new object[] { productName, licenseLevel, email, firstName, lastName, description, devToken, uniqueMachineID })[0];
        }

        public void SubmitIssueAsync(string productName, string licenseLevel, string email, string firstName, string lastName, string description, string devToken, string uniqueMachineID)
        {
            InvokeAsync("SubmitIssue", new object[] { productName, licenseLevel, email, firstName, lastName, description, devToken, uniqueMachineID }, OnSubmitIssueCompleted, null);
        }

        private void OnSubmitIssueCompleted(object arg)
        {
            InvokeCompletedEventArgs args = (InvokeCompletedEventArgs)arg;
            if (null != SubmitIssueCompleted)
                SubmitIssueCompleted(this, new SubmitIssueCompletedEventArgs(args.Results, args.Error, args.Cancelled, args.UserState));
        }

        public event SubmitExceptionCompletedEventHandler SubmitExceptionCompleted;

        [SoapDocumentMethod(ServiceNamespace + "SubmitException", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public bool SubmitException(string message, string source, string stackTrace, string methodName, string productName, string devToken, string uniqueMachineID, string licenseLevel)
        {
            // The argument order differs from SubmitIssue's: message and stack details come first
            // and licenseLevel comes last.
            return (bool)Invoke("SubmitException", new object[] { message, source, stackTrace, methodName, productName, devToken, uniqueMachineID, licenseLevel })[0];
        }

        public void SubmitExceptionAsync(string message, string source, string stackTrace, string methodName, string productName, string devToken, string uniqueMachineID, string licenseLevel)
        {
            InvokeAsync("SubmitException", new object[] { message, source, stackTrace, methodName, productName, devToken, uniqueMachineID, licenseLevel }, OnSubmitExceptionCompleted, null);
        }

        private void OnSubmitExceptionCompleted(object arg)
        {
            // The cast holds because InvokeAsync passes its callback an InvokeCompletedEventArgs.
            InvokeCompletedEventArgs args = (InvokeCompletedEventArgs)arg;
            if (null != SubmitExceptionCompleted)
                SubmitExceptionCompleted(this, new SubmitExceptionCompletedEventArgs(args.Results, args.Error, args.Cancelled, args.UserState));
        }

        public event GetLicenseCompletedEventHandler GetLicenseCompleted;

        [SoapDocumentMethod(ServiceNamespace + "GetLicense", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public string GetLicense(string productName, string uniqueMachineID, string licenseLevel, string invoice, string devToken, string uniqueClientID)
        {
            // Returns the licence text itself; the asynchronous version hands it over as a string
            // Result.
            return (string)Invoke("GetLicense", new object[] { productName, uniqueMachineID, licenseLevel, invoice, devToken, uniqueClientID })[0];
        }

        public void GetLicenseAsync(string productName, string uniqueMachineID, string licenseLevel, string invoice, string devToken, string uniqueClientID)
        {
            // The six values go in GetLicense's parameter order, so invoice is fourth and
            // uniqueClientID is last.
            InvokeAsync("GetLicense", new object[] { productName, uniqueMachineID, licenseLevel, invoice, devToken, uniqueClientID }, OnGetLicenseCompleted, null);
        }

        private void OnGetLicenseCompleted(object arg)
        {
            InvokeCompletedEventArgs args = (InvokeCompletedEventArgs)arg;
            if (null != GetLicenseCompleted)
                GetLicenseCompleted(this, new GetLicenseCompletedEventArgs(args.Results, args.Error, args.Cancelled, args.UserState));
        }
    }

    /// <summary>
    /// The client's configuration the web service keeps: timer lengths in milliseconds and the
    /// number of Buy Now polls.
    /// </summary>
    [XmlType(Namespace = SharewareService.ServiceNamespace)]
    public class ClientAppConfig
    {
        /// <summary>
        /// XmlSerializer fills these fields from elements of the same names in the service
        /// namespace. An element missing from the reply leaves its field at 0, and the example
        /// program then copies that 0 into the settings.
        /// </summary>
        public int AbortTimerLength;
        public int PollingTimerLength;
        public int BuyNowMaxNumPoll;
    }

    public delegate void RegisterUserCompletedEventHandler(object sender, RegisterUserCompletedEventArgs e);

    public class RegisterUserCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// Holds InvokeCompletedEventArgs.Results as received; element 0 is RegisterUser's return
        /// value.
        /// </summary>
        private object[] results;

        /// <summary>
        /// Passing the error and the cancelled flag to the base is what lets Error, Cancelled and
        /// RaiseExceptionIfNecessary report the call's outcome.
        /// </summary>
        internal RegisterUserCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// The call's answer; reading it throws when the call failed or was cancelled.
        /// </summary>
        public bool Result
        {
            get
            {
                // Throws a TargetInvocationException around Error when the call failed, or an
                // InvalidOperationException when it was cancelled.
                RaiseExceptionIfNecessary();
                return (bool)results[0];
            }
        }
    }

    public delegate void SubmitIssueCompletedEventHandler(object sender, SubmitIssueCompletedEventArgs e);

    public class SubmitIssueCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal SubmitIssueCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// The call's answer; reading it throws when the call failed or was cancelled.
        /// </summary>
        public bool Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (bool)results[0];
            }
        }
    }

    public delegate void SubmitExceptionCompletedEventHandler(object sender, SubmitExceptionCompletedEventArgs e);

    public class SubmitExceptionCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal SubmitExceptionCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// The call's answer; reading it throws when the call failed or was cancelled.
        /// </summary>
        public bool Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (bool)results[0];
            }
        }
    }

    public delegate void GetLicenseCompletedEventHandler(object sender, GetLicenseCompletedEventArgs e);

    public class GetLicenseCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal GetLicenseCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// The call's answer; reading it throws when the call failed or was cancelled.
        /// </summary>
        public string Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                // Unlike the bool casts above, a string cast yields null rather than throwing when
                // the first result is null.
                return (string)results[0];
            }
        }
    }

    public class GetClientAppConfigCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal GetClientAppConfigCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// The call's answer; reading it throws when the call failed or was cancelled.
        /// </summary>
        public ClientAppConfig Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (ClientAppConfig)results[0];
            }
        }
    }
}
