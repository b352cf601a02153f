/*
 * Stores a drive's index and status text with a correlation code.
 */
namespace PASystemDetails
{
    public class DriveInfomation
    {
        public string index;
        public string status;
        //auto provided correlation
        public string complete_code;
    }
}
