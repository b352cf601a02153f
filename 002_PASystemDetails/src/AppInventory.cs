namespace PASystemDetails
{
    /// <summary>
    /// display_name is the key, so each entry should carry a distinct name.
    /// </summary>
    public class AppInventory
    {
        public string display_name; // key
        public string display_version;
        public string install_location;
        public string publisher;
        public string install_date;

        // Correlation
        public string complete_code;
    }
}
