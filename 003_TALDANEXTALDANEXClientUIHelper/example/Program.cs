/*
 * Asks the web service for this machine's client configuration and copies its timer lengths and
 * poll count into the user settings. It then runs four jobs in turn: registration, feedback, an
 * exception report and a Buy Now. Each job goes through Run, which blocks until that job's
 * completion or failure event fires, so jobs never overlap.
 */
using System;
using System.Threading;
using Client.Properties;
using Client.TaldanexWebService;
using TALDANEX.TALDANEXClient.ClientStorage;
using TALDANEX.TALDANEXClient.UIHelper;

namespace TaldanexExample
{
    /// <summary>
    /// Runs each job of the client library against the web service its configuration names, and
    /// prints what each reports.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Settings settings = Settings.Default;
            Console.WriteLine("Web service: {0}", settings.Client_TaldanexWebService_SharewareService);
            string machineID = new DataStore(null).UniqueMachineID;

            DataStoreInfo dsInfo = new DataStoreInfo(settings.DevToken, settings.ProductName, machineID, DateTime.Now, null);
            // This call returns the configuration itself, so the settings below are set before any
            // job starts.
            ClientAppConfig config = new Serverprocessing(dsInfo).ContactServerForDefaultStorage(dsInfo);
            settings.AbortTimerLength = config.AbortTimerLength;
            settings.PollingTimerLength = config.PollingTimerLength;
            settings.BuyNowMaxNumPoll = config.BuyNowMaxNumPoll;
            Console.WriteLine("Configuration: abort after {0} ms, poll every {1} ms, {2} polls", config.AbortTimerLength, config.PollingTimerLength, config.BuyNowMaxNumPoll);

            Run("Registration", new Serverprocessing(new RegisterInfo(settings.ProductName, "1", "ann@example.com", "Ann", "Lee", settings.DevToken, "1 Main St", "Springfield", "IL", "62701", "555-0100", machineID, null)), p => p.HandleRegistration());
            Run("Feedback", new Serverprocessing(new FeedbackInfo(settings.ProductName, "1", "ann@example.com", "Ann", "Lee", "The report page is slow.", settings.DevToken, null)), p => p.HandleFeedback());
            Run("Exception report", new Serverprocessing(new ExceptionInfo("Object reference not set", "Example", "at Example.Main()", "Main", settings.ProductName, settings.DevToken, machineID, "1", null)), p => p.HandleException());
            Run("Buy Now", new Serverprocessing(new BuyNowInfo("2", "INV-1001", false, null)), p => p.HandleBuyNow());
        }

        /// <summary>
        /// Starts one job and prints the message of the event that ends it.
        /// </summary>
        static void Run(string job, Serverprocessing processing, Action<Serverprocessing> start)
        {
            using (processing)
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                // Both handlers are attached before start is called, so a job that ends at once
                // still sets done. Either event ends the wait.
                processing.Processingcomplete += (sender, e) => { Console.WriteLine("{0} completed: {1}", job, e.Message); done.Set(); };
                processing.Processingfailed += (sender, e) => { Console.WriteLine("{0} failed: {1}", job, e.FailureInformation.Message); done.Set(); };
                start(processing);
                // Once a handler has called Set, the using blocks dispose the event and then the
                // processing object.
                done.WaitOne();
            }
        }
    }
}
