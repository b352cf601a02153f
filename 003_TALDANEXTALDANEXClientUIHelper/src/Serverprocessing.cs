/*
 * Sends the client's registration, feedback, exception reports and license requests through one
 * SharewareService proxy, and fetches the client configuration synchronously. Each outcome goes
 * back to the caller through the Processingcomplete and Processingfailed handlers. There is one
 * constructor per request type: it stores its info object in _info and, except for the
 * DataStoreInfo one, builds a DataStore that supplies timer lengths and the machine ID; the
 * matching Handle method then casts _info back. Asynchronous calls start a one-shot abort timer
 * whose expiry cancels the call. Their completion handler stops that timer and turns the
 * cancelled, error, success and other cases into one of the two events unless Cancelprocessing has
 * set formClosed. Buy Now instead runs a repeating polling timer that asks for the license until
 * one arrives or the poll limit is reached.
 */
using System;
using System.Net.NetworkInformation;
using System.Timers;
using Client.TaldanexWebService;
using System.Windows.Forms;


using TALDANEX.TALDANEXClient.ClientStorage;

using Logger = TALDANEX.TALDANEXClient.ClientLogging.Logger;
using Properties = Client.Properties;

namespace TALDANEX.TALDANEXClient.UIHelper
{  /// <summary>
    /// Handles all server interactions for the different actions of the app.  
    /// Actions include 
    /// Buy Now - Polls the server to see if the licensing information 
    /// arrives withing the expiration time.  Upon arrival, the
    /// licensing information is set and the web service closed
    /// 
    /// Feedback - Communicates user information for saving 
    /// to the database
    /// 
    /// Registration - Communicates user information for saving 
    /// to the database
    /// </summary>
    /// 

    public class Serverprocessing : IDisposable
    {
        /// <summary>
        /// One proxy serves every request of this instance; each Handle method adds its completed
        /// handler to it, and both abortTimer_Elapsed and Cancelprocessing call CancelAsync on it.
        /// </summary>
        SharewareService m_webservice = new SharewareService();
        
        /// <summary>
        /// Counts polling ticks that found no license call running; pollingTimer_Elapsed compares
        /// it with BuyNowMaxNumPoll and then increments it, whether that tick polled or gave up. It
        /// starts at zero and is never reset.
        /// </summary>
        private int _timerCount;

        /// <summary>
        /// Built from the form reference by every constructor except the DataStoreInfo one, so it
        /// stays null on that path; it supplies timer lengths, the poll limit and the machine ID,
        /// and receives the license key and the registration flag.
        /// </summary>
        private ClientStorage.DataStore m_datastore;
       
        /// <summary>
        /// True while a GetLicense call is outstanding; only ContactServerForLicensingInfo sets it,
        /// so pollingTimer_Elapsed skips ticks while it is set and Cancelprocessing cancels only
        /// license calls.
        /// </summary>
        private bool wsInProgress;
        /// <summary>
        /// Set by the first run of HandleGetLicenseCompleted that passes its guard; later runs
        /// return early unless a null result has cleared it again.
        /// </summary>
        private bool wsResultReceived;
        /// <summary>
        /// Set by Cancelprocessing; once true, the completion handlers still stop their timers but
        /// no longer raise Processingcomplete or Processingfailed.
        /// </summary>
        private bool formClosed;

        /// <summary>
        /// Repeating timer configured only by the BuyNowInfo constructor; its Elapsed handler is
        /// attached in HandleBuyNow.
        /// </summary>
        private System.Timers.Timer pollingTimer = new System.Timers.Timer();
        /// <summary>
        /// Limits how long one asynchronous call may run; started after each Async call and stopped
        /// by its completion handler. With no SynchronizingObject set, both timers raise Elapsed on
        /// a thread-pool thread, not the UI thread.
        /// </summary>
        private System.Timers.Timer abortTimer = new System.Timers.Timer();


        /// <summary>
        /// Holds the argument of whichever constructor ran; every Handle and completion method
        /// casts it to its own info type, so calling a method that does not match the constructor
        /// throws InvalidCastException.
        /// </summary>
        private object _info;

        /// <summary>
        /// Both this and Processingfailed are invoked directly, with no null check, so the caller
        /// must assign both before any request is started.
        /// </summary>
        private EventHandler<ProcessingCompletedEvent> _processingcomplete;

        public EventHandler<ProcessingCompletedEvent> Processingcomplete
        {
            get { return _processingcomplete; }
            set { _processingcomplete = value; }
        }
        private EventHandler<ProcessingFailedEvent> _processingfailed;

        public EventHandler<ProcessingFailedEvent> Processingfailed
        {
            get { return _processingfailed; }
            set { _processingfailed = value; }
        }
        private Logger logger = new Logger(Application.StartupPath, "TaldanexClientLog.txt");

        

        /// <summary>
        /// Builds no DataStore and leaves abortTimer at its defaults;
        /// ContactServerForDefaultStorage needs neither, since it reads every value from its own
        /// argument and calls synchronously.
        /// </summary>
        public Serverprocessing(DataStoreInfo dsInfo)
        {
            Logger.Log("ServerProcessing : Constructor (DataStoreInfo) : Beginning");

            m_webservice.UseDefaultCredentials = true;
            
            _info = dsInfo;

            Logger.Log("ServerProcessing : Constructor (DataStoreInfo) : Completed");
         }
        public Serverprocessing(FeedbackInfo fbInfo)
        {
            Logger.Log("ServerProcessing : Constructor (FeedbackInfo) : Beginning");

            // The DataStore provides the abort timer length here and the machine ID that
            // HandleFeedback sends.
            m_datastore = new ClientStorage.DataStore(fbInfo.FormRef);

            m_webservice.UseDefaultCredentials = true;
            
            abortTimer.Interval = m_datastore.AbortTimerLength;
            // AutoReset false makes the abort timer fire once per Start, so each request gets a
            // single cancel attempt.
            abortTimer.AutoReset = false;
            abortTimer.Elapsed += new ElapsedEventHandler(abortTimer_Elapsed);
            
            _info = fbInfo;

            Logger.Log("ServerProcessing : Constructor (FeedbackInfo) : Completed");
        }

        public Serverprocessing(ExceptionInfo eInfo)
        {
            Logger.Log("ServerProcessing : Constructor (ExceptionInfo) : Beginning");

            // Same setup as the feedback constructor: the DataStore gives the abort length and
            // machine ID, and the abort timer is one-shot.
            m_datastore = new ClientStorage.DataStore(eInfo.FormRef);

            m_webservice.UseDefaultCredentials = true;

            abortTimer.Interval = m_datastore.AbortTimerLength;
            abortTimer.AutoReset = false;
            abortTimer.Elapsed += new ElapsedEventHandler(abortTimer_Elapsed);

            _info = eInfo;

            Logger.Log("ServerProcessing : Constructor (ExceptionInfo) : Completed");
        }

        public Serverprocessing(RegisterInfo rInfo)
        {
            Logger.Log("ServerProcessing : Constructor (RegisterInfo) : Beginning");

            // Same setup again; on a successful registration this DataStore also gets
            // UserRegistered set.
            m_datastore = new ClientStorage.DataStore(rInfo.FormRef);

            m_webservice.UseDefaultCredentials = true;
            
            abortTimer.Interval = m_datastore.AbortTimerLength;
            abortTimer.AutoReset = false;
            abortTimer.Elapsed += new ElapsedEventHandler(abortTimer_Elapsed);

            _info = rInfo;

            Logger.Log("ServerProcessing : Constructor (RegisterInfo) : Completed");
        }

        public Serverprocessing(BuyNowInfo bnInfo)
        {
            Logger.Log("ServerProcessing : Constructor (BuyNowInfo) : Beginning");

            m_datastore = new ClientStorage.DataStore(bnInfo.FormRef);
            m_webservice.UseDefaultCredentials = true;
           
            // Ticks repeat every PollingTimerLength ms until stopped, but nothing is attached or
            // started here, so constructing the object sends no request.
            pollingTimer.Interval = m_datastore.PollingTimerLength;
            pollingTimer.AutoReset = true;
            
            // The abort timer bounds each single GetLicense call, not the whole polling run.
            abortTimer.Interval = m_datastore.AbortTimerLength;
            abortTimer.AutoReset = false;
            abortTimer.Elapsed += new ElapsedEventHandler(abortTimer_Elapsed);

            _info = bnInfo;

            Logger.Log("ServerProcessing : Constructor (BuyNowInfo) : Completed");
        }

        /// <summary>
        /// These five handlers only log and forward the proxy's completed event args to the
        /// matching Handle...Completed method.
        /// </summary>
        private void _webservice_SubmitExceptionCompleted(object sender, SubmitExceptionCompletedEventArgs args)
        {
            Logger.Log("ServerProcessing : _webservice_SubmitExceptionCompleted");
            HandleSubmitExceptionCompleted(args);
        }

        private void _webservice_SubmitIssueCompleted(object sender, SubmitIssueCompletedEventArgs args)
        {
            Logger.Log("ServerProcessing : _webservice_SubmitIssueCompleted");
            HandleSubmitIssueCompleted(args);
        }

        private void _webservice_RegisterUserCompleted(object sender, RegisterUserCompletedEventArgs args)
        {
            Logger.Log("ServerProcessing : _webservice_RegisterUserCompleted");
            HandleRegisterUserCompleted(args);
        }

        private void _webservice_GetClientAppConfigCompleted(object sender, GetClientAppConfigCompletedEventArgs args)
        {
            Logger.Log("ServerProcessing : _webservice_GetClientAppConfigCompleted");
            HandleGetClientAppConfigCompleted(args);
        }

        private void _webservice_GetLicenseCompleted(object sender, GetLicenseCompletedEventArgs args)
        {
            Logger.Log("ServerProcessing : _webservice_GetLicenseCompleted");
            HandleGetLicenseCompleted(args);
        }

        /// <summary>
        /// Requires the RegisterInfo constructor. Sends the form data plus the DataStore machine ID
        /// asynchronously and starts the abort timer; the result arrives in
        /// HandleRegisterUserCompleted.
        /// </summary>
        public void HandleRegistration()
        {
            Logger.Log("ServerProcessing : HandleRegistration : Beginning");


            RegisterInfo info = (RegisterInfo)_info;

            m_webservice.RegisterUserCompleted += new RegisterUserCompletedEventHandler(_webservice_RegisterUserCompleted);
            m_webservice.RegisterUserAsync(info.LastName,
                info.FirstName,
                info.Address,
                info.City,
                info.State,
                info.Zipcode,
                info.Phone,
                info.Email,
                info.DevToken,
                info.ProductName,
                m_datastore.UniqueMachineID,
                info.LicenseLevel);

            // Started once the Async call has returned, so the limit counts from the moment the
            // request is queued.
            abortTimer.Start();

            Logger.Log("ServerProcessing : HandleRegistration : Completed");
        }

        /// <summary>
        /// Same pattern as HandleRegistration for the FeedbackInfo constructor; the outcome goes
        /// through HandleSubmitIssueCompleted.
        /// </summary>
        public void HandleFeedback()
        {
            Logger.Log("ServerProcessing : HandleFeedback : Beginning");
            FeedbackInfo info = (FeedbackInfo)_info;

            m_webservice.SubmitIssueCompleted += new SubmitIssueCompletedEventHandler(_webservice_SubmitIssueCompleted);
            m_webservice.SubmitIssueAsync(info.ProductName, 
                info.LicenseLevel, 
                info.Email, 
                info.FirstName, 
                info.LastName, 
                info.Description, 
                info.DevToken, 
                m_datastore.UniqueMachineID);

            abortTimer.Start();

            Logger.Log("ServerProcessing : HandleFeedback : Completed");
        }

        /// <summary>
        /// Same pattern for the ExceptionInfo constructor; the outcome goes through
        /// HandleSubmitExceptionCompleted.
        /// </summary>
        public void HandleException()
        {
            Logger.Log("ServerProcessing : HandleException : Beginning");
            
            ExceptionInfo info = (ExceptionInfo)_info;

            m_webservice.SubmitExceptionCompleted += new SubmitExceptionCompletedEventHandler(_webservice_SubmitExceptionCompleted);
            m_webservice.SubmitExceptionAsync(info.Message, info.Source, info.StackTrace, info.MethodName, info.ProductName, info.DevToken, m_datastore.UniqueMachineID, info.LicenseLevel);

            abortTimer.Start();

            Logger.Log("ServerProcessing : HandleException : Completed");
        }

        /// <summary>
        /// Only starts polling: the first license request goes out on the first tick, one
        /// PollingTimerLength later, not at once.
        /// </summary>
        public void HandleBuyNow()
        {
            Logger.Log("ServerProcessing : HandleBuyNow : Beginning");

            pollingTimer.Elapsed += new ElapsedEventHandler(pollingTimer_Elapsed);
            Logger.Log("ServerProcessing : HandleProcessing : Polling Timer =" + pollingTimer.Interval.ToString() + " ms");
            pollingTimer.Start();
      
            Logger.Log("ServerProcessing : HandleBuyNow : Completed");
        }

        /// <summary>
        /// Blocks the calling thread until GetClientAppConfig returns and lets any proxy exception
        /// propagate to the caller; no timer and neither processing handler takes part.
        /// </summary>
        public ClientAppConfig ContactServerForDefaultStorage(DataStoreInfo dataStoreInfo)
        {
            Logger.Log("ServerProcessing : ContactServerForDefaultStorage : Beginning");
            Logger.Log("ServerProcessing : ContactServerForDefaultStorage : WsInProgress : " + wsInProgress.ToString());

            return m_webservice.GetClientAppConfig(dataStoreInfo.ProductName, dataStoreInfo.DevId, dataStoreInfo.UniqueClientId, dataStoreInfo.StartDateTime);
        }

        /// <summary>
        /// Runs from pollingTimer_Elapsed on a timer thread. Setting wsInProgress first keeps ticks
        /// that arrive during the call from starting another one.
        /// </summary>
        private void ContactServerForLicensingInfo()
        {
            Logger.Log("ServerProcessing : ContactServerForLicensingInfo : Beginning");
            Logger.Log("ServerProcessing : ContactServerForLicensingInfo : WsInProgress : " + wsInProgress.ToString());

            wsInProgress = true;

            BuyNowInfo info = (BuyNowInfo)_info;
            // A handler is added on each poll, so after several polls one completion runs
            // HandleGetLicenseCompleted several times; its wsResultReceived check lets only the
            // first run act on a final result.
            m_webservice.GetLicenseCompleted += new GetLicenseCompletedEventHandler(_webservice_GetLicenseCompleted);
            // Product name and developer token come from application settings rather than from
            // BuyNowInfo, and the machine ID is passed in two argument positions.
            m_webservice.GetLicenseAsync(Properties.Settings.Default.ProductName, m_datastore.UniqueMachineID, info.LicenseLevel, info.Invoice, Properties.Settings.Default.DevToken, m_datastore.UniqueMachineID);

            abortTimer.Start();

            Logger.Log("ServerProcessing : ContactServerForLicensingInfo : Completed");
        }

        /// <summary>
        /// Checks Cancelled, then Error, then Result in that order; in generated proxy event args,
        /// reading Result on a cancelled or failed call throws, so Result must come last.
        /// </summary>
        private void HandleSubmitExceptionCompleted(SubmitExceptionCompletedEventArgs submitExceptionArgs)
        {
            Logger.Log("ServerProcessing::HandleSubmitExceptionCompleted - Beginning");

            //Stop the web service max time
            abortTimer.Stop();

            ExceptionInfo info = (ExceptionInfo)_info;

            // When formClosed is set, the result is only logged and dropped.
            if (!formClosed)
            {
                if (submitExceptionArgs.Cancelled)
                {
                    Logger.Log("ServerProcessing : HandleSubmitExceptionCompleted : Web service was cancelled");

                    FailureInfo reason = HandleWebServiceCancelled(submitExceptionArgs);
                    //Report no server response to form
                    Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
                }
                //Check for any web service  expcetion
                else if (submitExceptionArgs.Error != null)
                {
                    Logger.Log("ServerProcessing : HandleSubmitExceptionCompleted : Error : " + CrackReason(submitExceptionArgs.Error));

                    FailureInfo reason = HandleWebServiceException(submitExceptionArgs.Error);
                    //report web service exception to form
                    Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
                }
                else if (submitExceptionArgs.Result == true)
                {
                    Logger.Log("ServerProcessing : HandleSubmitExceptionCompleted : Success");

                    string message = "Your error information was successfully submitted.";
                    //report success to form
                    Processingcomplete(this, new ProcessingCompletedEvent(message, info.FormRef));
                }
                else
                {
                    // A false result with no error is reported as a failure with Alert None.
                    Logger.Log("ServerProcessing : HandleSubmitExceptionCompleted : Failed");

                    FailureInfo reason = new FailureInfo();
                    reason.Message = "There was an error processing your exception submission.";
                    reason.Alert = FailureInfo.AlertType.None;

                    //report failure to form
                    Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
                }
            }
            Logger.Log("ServerProcessing::HandleSubmitExceptionCompleted - End");
        }

        private void HandleSubmitIssueCompleted(SubmitIssueCompletedEventArgs submitIssueArgs)
        {
            Logger.Log("ServerProcessing::HandleSubmitIssueCompleted - Beginning");

            //Stop the web service max time
            abortTimer.Stop();

            FeedbackInfo info = (FeedbackInfo)_info;

            // Same drop-after-close rule and the same Cancelled, Error, Result order as the
            // exception handler.
            if (!formClosed)
            {
                if (submitIssueArgs.Cancelled == true)
                {
                    Logger.Log("ServerProcessing : HandleSubmitIssueCompleted : Web service was cancelled");

                    FailureInfo reason = HandleWebServiceCancelled(submitIssueArgs);
                    //Report no server response to form
                    Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
                }
                //Check for any web service  exception
                else if (submitIssueArgs.Error != null)
                {
                    Logger.Log("ServerProcessing : HandleSubmitIssueCompleted : Error : " + CrackReason(submitIssueArgs.Error));

                    FailureInfo reason = HandleWebServiceException(submitIssueArgs.Error);
                    //report web service exception to form
                    Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
                }
                else if (submitIssueArgs.Result == true)
                {
                    Logger.Log("ServerProcessing : HandleSubmitIssueCompleted : Success");

                    string message = "Your feedback was successfully submitted.";
                    //report success to form
                    Processingcomplete(this, new ProcessingCompletedEvent(message, info.FormRef));
                }
                else
                {
                    Logger.Log("ServerProcessing : HandleSubmitIssueCompleted : Failed");

                    FailureInfo reason = new FailureInfo();
                    reason.Message = "There was an error processing your feedback submission";
                    reason.Alert = FailureInfo.AlertType.None;

                    //report failure to form
                    Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
                }
            }
            Logger.Log("ServerProcessing::HandleSubmitIssueCompleted - End");
        }

      

        private void HandleRegisterUserCompleted(RegisterUserCompletedEventArgs registerArgs)
        {
            Logger.Log("ServerProcessing::HandleRegisterUserCompleted - Beginning");

            //Stop the web service max time
            abortTimer.Stop();

            RegisterInfo info = (RegisterInfo)_info;

            // Same drop-after-close rule and check order as the other submission handlers.
            if (!formClosed)
            {
                if (registerArgs.Cancelled == true)
                {
                    Logger.Log("ServerProcessing : HandleRegisterUserCompleted : Registration Web service was cancelled");

                    FailureInfo reason = HandleWebServiceCancelled(registerArgs);
                    //Report no server response to form
                    Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
                }
                //Check for any web service registration exception
                else if (registerArgs.Error != null)
                {
                    Logger.Log("ServerProcessing : HandleRegisterUserCompleted : Registration error : " + CrackReason(registerArgs.Error));

                    FailureInfo reason = HandleWebServiceException(registerArgs.Error);
                    //report web service exception to form
                    Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
                }
                else if (registerArgs.Result == true)
                {
                    Logger.Log("ServerProcessing : HandleRegisterUserCompleted : Success");

                    string message = "Your registration was successful.";
                    // Set before Processingcomplete is raised, so its handlers already see the
                    // user as registered.
                    m_datastore.UserRegistered = true;
                    //report success to form
                    Processingcomplete(this, new ProcessingCompletedEvent(message, info.FormRef));
                }
                else
                {
                    Logger.Log("ServerProcessing : HandleRegisterUserCompleted : Failed");

                    FailureInfo reason = new FailureInfo();
                    reason.Message = "There was an error processing your registration request.";
                    reason.Alert = FailureInfo.AlertType.None;
                    //report failure to form
                    Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
                }
            }
            Logger.Log("ServerProcessing::HandleRegisterUserCompleted - End");
        }

        /// <summary>
        /// Unlike the other completion handlers, this one has no formClosed check, and on success
        /// it passes the ClientAppConfig object itself rather than a message and form reference.
        /// </summary>
        private void HandleGetClientAppConfigCompleted(GetClientAppConfigCompletedEventArgs clientAppConfigArgs)
        {
            Logger.Log("ServerProcessing::HandleGetClientAppConfigCompleted - Beginning");

            //Stop the web service max time
            abortTimer.Stop();

            DataStoreInfo info = (DataStoreInfo)_info;

            //The web services timed out
            if (clientAppConfigArgs.Cancelled == true)
            {
                Logger.Log("ServerProcessing : HandleGetClientAppConfigCompleted : Web service was cancelled");

                FailureInfo reason = HandleWebServiceCancelled(clientAppConfigArgs);
                //Report no server response to main
                Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
            }
            else if (clientAppConfigArgs.Error != null)
            {
                Logger.Log("ServerProcessing : HandleGetClientAppConfigCompleted : Error : " + clientAppConfigArgs.Error.Message);

                FailureInfo reason = HandleWebServiceException(clientAppConfigArgs.Error);
                //report web service exception to main
                Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
            }
            else if (clientAppConfigArgs.Result != null)
            {
                Logger.Log("ServerProcessing : HandleGetClientAppConfigCompleted : Success");

                //Report success to main
                Processingcomplete(this, new ProcessingCompletedEvent(clientAppConfigArgs.Result));
            }
            else
            {
                Logger.Log("ServerProcessing : HandleGetClientAppConfigCompleted : Failed");

                FailureInfo reason = new FailureInfo();
                reason.Message = "There was a problem obtaining the configuration settings from the seb service.";
                reason.Alert = FailureInfo.AlertType.None;
                //report failure to form
                Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
            }
            Logger.Log("ServerProcessing::HandleGetClientAppConfigCompleted - End");
        }

        /// <summary>
        /// Stops both timers and clears wsInProgress before the guard, so every run, including ones
        /// turned away, leaves polling halted; only the null-result branch restarts it.
        /// </summary>
        private void HandleGetLicenseCompleted(GetLicenseCompletedEventArgs licenseArgs)
        {
            Logger.Log("ServerProcessing::HandleGetLicenseCompleted - Beginning");
            //Stop the web service max time
            abortTimer.Stop();
            //Stop the polling
            pollingTimer.Stop();
            wsInProgress = false;

           
            if (wsResultReceived) return;

            wsResultReceived = true;

            BuyNowInfo info = (BuyNowInfo)_info;

            if (!formClosed)
            {
                //The web services timed out
                if (licenseArgs.Cancelled == true)
                {
                    Logger.Log("ServerProcessing : HandleGetLicenseCompleted : get license Web service was cancelled");
                    
                    FailureInfo reason = HandleWebServiceCancelled(licenseArgs);
                    //Report no server response to form
                    Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
                }
                //Check for any registration exception to report to main
                else if (licenseArgs.Error != null)
                {
                    Logger.Log("ServerProcessing : HandleGetLicenseCompleted : get license Web service error: " + CrackReason(licenseArgs.Error));

                    FailureInfo reason = HandleWebServiceException(licenseArgs.Error);
                    //report web service exception to main
                    Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
                }
                //Result is not null.  Save the license
                else if (licenseArgs.Result != null)
                {
                    Logger.Log("ServerProcessing : HandleGetLicenseCompleted :  get license Web service result received");

                    System.Xml.XmlDocument m_xml = new System.Xml.XmlDocument();
                    // A null XmlResolver keeps LoadXml from resolving external DTDs or entities
                    // referenced in the server's response.
                    m_xml.XmlResolver = null;
                    m_xml.LoadXml(licenseArgs.Result);
                    

                    // Each value comes from the first matching element anywhere in the document;
                    // SetRegistrationKey's boolean result picks the success or the invalid-license
                    // message.
                    if (m_datastore.SetRegistrationKey(m_xml.SelectSingleNode("//AuthenticatedLicense").InnerText, m_xml.SelectSingleNode("//LicenseLevel").InnerText) == true)
                    {
                        Logger.Log("ServerProcessing : HandleGetLicenseCompleted :  Set License Key Successful");

                        string message = "Activation Complete!  Please click below to register.";
                        Processingcomplete(this, new ProcessingCompletedEvent(message, info.FormRef));
                    }
                    else
                    {
                        Logger.Log("ServerProcessing : HandleGetLicenseCompleted :  Set License Key Failed");

                        FailureInfo reason = new FailureInfo();
                        reason.Message = "License response received from web service is invalid.  Please verify the server configuration.";
                        reason.Alert = FailureInfo.AlertType.None;

                        Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
                    }
                }
                //Result is null restart the timer
                else if (licenseArgs.Result == null)
                {
                    // A null result means no license yet: polling resumes and the guard is cleared
                    // so the next completion is processed. No event is raised, and _timerCount
                    // keeps its value.
                    Logger.Log("ServerProcessing : HandleGetLicenseCompleted : Null Result Received");

                    pollingTimer.Start();
                    Logger.Log("ServerProcessing : HandleGetLicenseCompleted : Polling Timer Started");

                    wsResultReceived = false;
                    Logger.Log("ServerProcessing : HandleGetLicenseCompleted : wsResultReceived = false"); 
                }
            }
            Logger.Log("ServerProcessing::HandleGetLicenseCompleted - End");
        }

        private FailureInfo HandleWebServiceCancelled(object args)
        {
            // Ignores its argument and returns the same timeout message for every request type;
            // Alert is not set here.
            FailureInfo reason = new FailureInfo();
            
                
                reason.Message = "An error occurred while contacting the web service. ";
                reason.Message += "The server did not respond in a timely manner.  Please verify your internet ";
                reason.Message += "connection and try again.";
                return reason;
        }

        /// <summary>
        /// Example: an exception whose InnerException is exactly a SocketException gets
        /// CrackReason's connectivity text plus the configured service URL and Alert Port. Any
        /// other exception keeps CrackReason's text with Alert None. The test compares exact types,
        /// so a subclass of SocketException gets None.
        /// </summary>
        private FailureInfo  HandleWebServiceException(Exception ex)
        {
            FailureInfo reason = new FailureInfo();
            reason.Message = CrackReason(ex); 
            
                if (ex.InnerException != null)
                {
                    if (ex.InnerException.GetType() == typeof(System.Net.Sockets.SocketException))
                    {
                        reason.Message = reason.Message + " Please verify the following URL is available using internet explorer: " + Properties.Settings.Default.Client_TaldanexWebService_SharewareService;
                        reason.Alert = FailureInfo.AlertType.Port;

                    }
                    else
                    {
                        reason.Alert = FailureInfo.AlertType.None;
                    }
                }
                else
                {
                    reason.Alert = FailureInfo.AlertType.None;
                }

            return reason;
        }

        /// <summary>
        /// Turns an exception into user text. A SocketException, either the exception itself or its
        /// direct inner exception, yields a fixed connectivity message; otherwise the quoted reason
        /// is extracted from the message.
        /// </summary>
        private static string CrackReason(Exception exception)
        {
            Logger.Log("ServerProcessing : CrackReason : Crack Reason Raw Message : " + exception.Message);
            string reason;
            
            if (exception.GetType() == typeof(System.Net.Sockets.SocketException))
            {
                reason = "There was an error contacting the server.  Please ensure you have ";
                reason += "internet connectivity or try again later.";
                return reason;
            }

            if (exception.InnerException != null)
            {
                if (exception.InnerException.GetType() == typeof(System.Net.Sockets.SocketException))
                {
                    reason = "There was an error contacting the server.  Please ensure you have ";
                    reason += "internet connectivity or try again later.";
                    return reason;
                }
            }

            // Extracts the text between "Reason: '" and the next single quote; the 9 skips the
            // length of that marker. For the message "Server error. Reason: 'Invalid token'."
            // indexReason lands on the I, and the result is "Invalid token". Without the marker
            // the whole message is shown.
            int indexReason = exception.Message.IndexOf("Reason: '");
            int indexEnd = -1;
            if (indexReason != -1)
            {
                indexReason += 9;
                indexEnd = exception.Message.IndexOf("'", indexReason);
            }

            // indexEnd stays -1 when the marker is missing or no closing quote follows it, and any
            // real match is at least 9, so this test means a complete quoted reason was found.
            if (indexEnd > 0)
            {
                reason = exception.Message.Substring(indexReason, indexEnd - indexReason);
            }
            else
            {
                // The raw message is appended directly after the sentence, with no separator.
                reason = "An unknown error occurred while contacting the server." + exception.Message;
            }


            Logger.Log("ServerProcessing : CrackReason : Crack Reason User Message : " + reason + " : Exception : " + exception.Message);
            return reason;
        }

        private void abortTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Logger.Log("ServerProcessing : abortTimer_Elapsed : Abort timer elapsed");

            // Every Async call here is started without a user state, so CancelAsync(null) targets
            // the pending call; it then completes through its handler with Cancelled set, giving
            // the timeout message.
            m_webservice.CancelAsync(null);
        }

        private void pollingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {

            Logger.Log("ServerProcessing : pollingTimer_Elapsed : Beginning");

            // Read on every tick, so a change to BuyNowMaxNumPoll in the DataStore takes effect on
            // the next tick.
            int maxNumPolls =m_datastore.BuyNowMaxNumPoll;
            BuyNowInfo info = (BuyNowInfo)_info;

            Logger.Log("ServerProcessing : pollingTimer_Elapsed : Timer Count:" + _timerCount.ToString() + " Max num polls:" + maxNumPolls.ToString());

            if (wsInProgress == false)
            {
                // Polls while _timerCount is below the limit, except that a product-key purchase
                // gives up at count 1. Example with a limit of 3 and an invoice: counts 0, 1 and 2
                // poll, count 3 fails. With a product key, count 0 polls, and the next free tick,
                // at count 1, fails, so a product key gets a single attempt.
                if ((((_timerCount < maxNumPolls) & (_timerCount != 1)) |
                    ((_timerCount < maxNumPolls) & (_timerCount == 1) & (info.IsProductKey == false))))
                {
                    this.ContactServerForLicensingInfo();
                }
                else
                {
                    string message;
                    Logger.Log("ServerProcessing : pollingTimer_Elapsed : PollingTimer.Stop");
                    // Once the limit is reached, polling stops and the failure is raised from the
                    // timer thread; invoices and product keys get the same message.
                    pollingTimer.Stop();
                    message = "Sorry, your invoice is not in the database. Please try again later.";

                    Logger.Log("ServerProcessing : pollingTimer_Elapsed : max num polls exceeded");

                    FailureInfo reason = new FailureInfo();
                    reason.Message = message;
                    reason.Alert = FailureInfo.AlertType.None;
                    Processingfailed(this, new ProcessingFailedEvent(reason, info.FormRef));
                }
                // Incremented after both branches, so a tick that gives up still advances the
                // count.
                _timerCount += 1;
            }
            else
            {
                Logger.Log("ServerProcessing : wsinprogress = " + wsInProgress.ToString() + " Did not contact server.");
            }
            Logger.Log("ServerProcessing : pollingTimer_Elapsed : Completed");
        }

  /// <summary>
        /// Canels the web service and stops the polling timer
        /// </summary>
        public void Cancelprocessing()
        {
            // Sets formClosed so that any result still arriving is dropped. The call is cancelled
            // only when wsInProgress is set, which only license polling does, so registration,
            // feedback and exception calls run until they finish or their abort timer fires.
            Logger.Log("ServerProcessing : Cancelprocessing : Beginning");

            //Stop the polling
            this.pollingTimer.Stop();
            this.formClosed = true;
            Logger.Log("ServerProcessing : Cancelprocessing : Polling timer Stopped in cancel processing");

            if (wsInProgress)
            {
                //stop the web service max time
                wsInProgress = false;
                // Stopping the abort timer first keeps it from issuing a second CancelAsync.
                abortTimer.Stop();
                //Abort the web service
                try
                {
                    m_webservice.CancelAsync(null);
                }
                catch (Exception)
                {
                    // Any exception from CancelAsync is rethrown unchanged to the caller.
                    throw;
                }
                
            }
            Logger.Log("ServerProcessing : Cancelprocessing : Completed");

        }


        #region IDisposable Members

        public void Dispose()
        {
            // Dispose(true) releases the DataStore, which is null after the DataStoreInfo
            // constructor, and both timers; SuppressFinalize then skips the finalizer.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose of already created DataStore
                if (m_datastore != null)
                    m_datastore.Dispose();
                pollingTimer.Dispose();
                abortTimer.Dispose();
            }
        }

        ~Serverprocessing()
        {
            // The finalizer passes false, so no managed member is touched on that path.
            Dispose(false);
        }
        #endregion
    }
}
