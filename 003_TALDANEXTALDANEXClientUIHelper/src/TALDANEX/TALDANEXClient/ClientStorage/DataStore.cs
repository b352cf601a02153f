using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Management;
using Client.Properties;
using TALDANEX.TALDANEXClient.UIHelper;

namespace TALDANEX.TALDANEXClient.ClientStorage
{
    /// <summary>
    /// The exception that is thrown when the screen captures monitoring machine 
    /// on the remote server finds a different unique Id for the client terminal 
    /// than what is in database.
    /// </summary>
    [Serializable]
    public class DataStoreUniqueMachineIDException : Exception
    {
        /// <summary>
        /// Parameterless form lets the type be created without a message, as the standard exception
        /// pattern expects.
        /// </summary>
        public DataStoreUniqueMachineIDException()
        { }

        public DataStoreUniqueMachineIDException(string message)
            : base(message)
        { }

        /// <summary>
        /// Keeps the underlying failure as InnerException so the original cause survives when this
        /// exception is rethrown.
        /// </summary>
        public DataStoreUniqueMachineIDException(string message, Exception inner)
            : base(message, inner)
        { }

        //Constructor for the Serializable attribute.
        protected DataStoreUniqueMachineIDException(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext c) : base(si, c) { }
    }

    /// <summary>
    /// The exception that is thrown when the chronology of occurrence is not correct.
    /// </summary>
    [Serializable]
    public class DataStoreChronologyException : Exception
    {
        /// <summary>
        /// Follows the same constructor set as the other data-store exceptions so callers can
        /// create each of them the same way.
        /// </summary>
        public DataStoreChronologyException()
        { }

        public DataStoreChronologyException(string message)
            : base(message)
        { }

        /// <summary>
        /// Wraps a lower-level exception while reporting the failure as an ordering problem.
        /// </summary>
        public DataStoreChronologyException(string message, Exception inner)
            : base(message, inner)
        { }

        //Constructor for the Serializable attribute.
        protected DataStoreChronologyException(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext c) : base(si, c) { }
    }

    /// <summary>
    /// The exception that is thrown when there is a problem reading the config file 
    /// for the client terminal.
    /// </summary>
    [Serializable]
    public class DataStoreAppConfigException : Exception
    {
        /// <summary>
        /// Parameterless form for cases where only the exception type matters to the catching code.
        /// </summary>
        public DataStoreAppConfigException()
        { }

        public DataStoreAppConfigException(string message)
            : base(message)
        { }

        //Constructor for the Serializable attribute.
        protected DataStoreAppConfigException(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext c) : base(si, c) { }

        /// <summary>
        /// Lets a configuration read error travel as InnerException under this data-store exception
        /// type.
        /// </summary>
        public DataStoreAppConfigException(string message, Exception inner)
            : base(message, inner)
        { }
    }

    /// <summary>
    /// The client terminal's stored state, kept in the user's settings: the timer lengths the
    /// web service configured, the registration and the licence; and this machine's unique id.
    /// </summary>
    public class DataStore : IDisposable
    {
        private Form m_form;

        public DataStore(Form form)
        {
            m_form = form;
        }

        /// <summary>
        /// How long a web service call may take, in milliseconds.
        /// </summary>
        public int AbortTimerLength
        {
            get { return Settings.Default.AbortTimerLength; }
        }

        /// <summary>
        /// Time between two licence polls, in milliseconds.
        /// </summary>
        public int PollingTimerLength
        {
            get { return Settings.Default.PollingTimerLength; }
        }

        public int BuyNowMaxNumPoll
        {
            get { return Settings.Default.BuyNowMaxNumPoll; }
        }

        public bool UserRegistered
        {
            get { return Settings.Default.UserRegistered; }
            set
            {
                Settings.Default.UserRegistered = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// The address of this machine's first network adapter (by adapter id) that has one,
        /// so it is the same on every run; empty when no adapter has an address.
        /// </summary>
        public string UniqueMachineID
        {
            get
            {
                PhysicalAddress address = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(adapter => NetworkInterfaceType.Loopback != adapter.NetworkInterfaceType)
                    .OrderBy(adapter => adapter.Id)
                    .Select(adapter => adapter.GetPhysicalAddress())
                    .FirstOrDefault(physical => 0 < physical.GetAddressBytes().Length);
                return null == address ? "" : address.ToString();
            }
        }

        /// <summary>
        /// Keeps the licence key and level the web service sent; false, keeping nothing, when
        /// either is empty.
        /// </summary>
        public bool SetRegistrationKey(string licenseKey, string licenseLevel)
        {
            if (String.IsNullOrEmpty(licenseKey) || String.IsNullOrEmpty(licenseLevel))
                return false;
            Settings.Default.LicenseKey = licenseKey;
            Settings.Default.LicenseLevel = licenseLevel;
            Settings.Default.Save();
            return true;
        }

        public void Dispose()
        {
            Settings.Default.Save();
        }
    }
}
