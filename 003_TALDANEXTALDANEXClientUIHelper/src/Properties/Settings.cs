/*
 * Typed settings built on ApplicationSettingsBase. The read-only application settings are the
 * logging switch, product name, developer token and web service address. The read-write user
 * settings are the timer lengths, poll count, registration flag and licence. Each property reads
 * or writes the base indexer under its own name, and the default text in its attribute, such as
 * "30000", is converted to the property's type.
 */
using System.Configuration;

namespace Client.Properties
{
    /// <summary>
    /// The library's settings: the application-scoped ones come from the configuration file of
    /// the program that uses the library, the user-scoped ones are what DataStore keeps.
    /// </summary>
    public sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Wrapped by Synchronized, so the one shared instance can be read and written from several
        /// threads.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool LoggingEnabled
        {
            get { return (bool)this["LoggingEnabled"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string ProductName
        {
            get { return (string)this["ProductName"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string DevToken
        {
            get { return (string)this["DevToken"]; }
        }

        /// <summary>
        /// SharewareService's constructor takes its Url from this value, so changing it in the
        /// configuration file redirects every call.
        /// </summary>
        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        [DefaultSettingValue("http://localhost/SharewareService.asmx")]
        public string Client_TaldanexWebService_SharewareService
        {
            get { return (string)this["Client_TaldanexWebService_SharewareService"]; }
        }

        /// <summary>
        /// How long a web service call may take, in milliseconds.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("30000")]
        public int AbortTimerLength
        {
            get { return (int)this["AbortTimerLength"]; }
            // An assigned value stays in memory until Save is called on the settings. The example
            // program sets this setting and the next two from the server's configuration.
            set { this["AbortTimerLength"] = value; }
        }

        /// <summary>
        /// Time between two Buy Now polls for the licence, in milliseconds.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("10000")]
        public int PollingTimerLength
        {
            get { return (int)this["PollingTimerLength"]; }
            set { this["PollingTimerLength"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("5")]
        public int BuyNowMaxNumPoll
        {
            get { return (int)this["BuyNowMaxNumPoll"]; }
            set { this["BuyNowMaxNumPoll"] = value; }
        }

        /// <summary>
        /// False here, and the empty licence strings below, are the values seen before anything is
        /// stored.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UserRegistered
        {
            get { return (bool)this["UserRegistered"]; }
            set { this["UserRegistered"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LicenseKey
        {
            get { return (string)this["LicenseKey"]; }
            set { this["LicenseKey"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LicenseLevel
        {
            get { return (string)this["LicenseLevel"]; }
            set { this["LicenseLevel"] = value; }
        }
    }
}
