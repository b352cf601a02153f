using ReqRespDNClient;

namespace PASystemDetails
{
    /// <summary>
    /// Fields are public so a caller can set them; compID is needed to run the script.
    /// </summary>
    public class Properties
    {
        //parameter needed to run this script
        public string compID;

        // addtional parameters for process
        public string requestedComp;
        public string groupID;
    }

}
