using System;
using System.Collections;
using System.Net;
using System.Xml;
using ReqRespDNClient;

namespace MiveRex
{
    /// <summary>
    /// Thin wrappers over the service's external API; a failure is logged and its text is returned
    /// (for a list, as a key whose value is null).
    /// </summary>
    public class APICalls
    {
        public string ackAlert(long errID, int ackAlerts, string ackedBy)
        {
            string aValue = "";
            string failure = String.Format("Failed to Acknowledge Alert. [Error ID:{0}; Acknowledge By:{1}]", errID, ackedBy);
            try
            {
                string _DBGSource = "APICalls-AcknowledgeAlert";
                Request request = new Request();

                // ackedBy is URL-encoded, so a name holding '&' or '=' stays one value.
                if (!request.SendExternalAPIRequest("ACK_ALERT", "&ERRID=" + errID + "&ACKALERTS=" + ackAlerts + "&ACKBY=" + WebUtility.UrlEncode(ackedBy), ref aValue, false, _DBGSource))
                {
                    Request.RecordErrMsg(_DBGSource, failure);
                    // On failure the returned string is the error text, so callers must inspect
                    // the content to detect failure.
                    aValue += failure;
                }
            }
            catch (Exception err)
            {
                Request.RecordErrMsg("APICalls-AcknowledgeAlert", err.ToString());
                aValue += failure;
            }
            return aValue;
        }

        public Hashtable CreateServerList(int groupID, int includeChildGroups, string ComputerName)
        {

            Hashtable aValue = new Hashtable();
            string failure = String.Format("Failed to get API Server Information output. [ComputerName:{0}; groupID:{1}]", ComputerName, groupID);

            try
            {
                String returnedAPIString = "";
                string _DBGSource = "APICalls-CreateServerList";
                String xmlSearchTag = "server";
                Request request = new Request();

                if (!request.SendExternalAPIRequest("GET_SERVER_LIST", "&GID=" + groupID + "&ALL=" + includeChildGroups + "&XML=1", ref returnedAPIString, false, _DBGSource))
                {
                    Request.RecordErrMsg(_DBGSource, failure);
                    aValue.Add(failure, null);
                }
                else
                {
                    CreateAPIHashtable(xmlSearchTag, ref returnedAPIString, ref aValue);
                }
            }
            catch (Exception err)
            {
                Request.RecordErrMsg("APICalls-CreateServerList", err.ToString());
                aValue[failure] = null;
            }
            return aValue;

        }

        public Hashtable CreateMonitorList(int compID, string ComputerName)
        {

            Hashtable aValue = new Hashtable();
            string failure = String.Format("Failed to get API Monitor Information output. [ComputerName:{0}; MachineID:{1}]", ComputerName, compID);

            try
            {
                String returnedAPIString = "";
                string _DBGSource = "APICalls-CreateMonitorList";
                String xmlSearchTag = "monitor";
                Request request = new Request();
                
                if (!request.SendExternalAPIRequest("GET_MONITOR_INFO", "&CID=" + compID+ "&FORMAT_DATE=1", ref returnedAPIString, false, _DBGSource))
                {
                    Request.RecordErrMsg(_DBGSource, failure);
                    aValue.Add(failure, null);
                }
                else
                {
                    CreateAPIHashtable(xmlSearchTag, ref returnedAPIString, ref aValue);
                }
            }
            catch (Exception err)
            {
                Request.RecordErrMsg("APICalls-CreateMonitorList", err.ToString());
                aValue[failure] = null;
            }
            return aValue;

        }


        /// <summary>
        /// Builds one entry per matching element: the key is its ID attribute and the value is a
        /// table of its other attributes; an element without ID is left out. Any exception stops the
        /// loop, is logged and adds its message as a key whose value is null.
        /// </summary>
        public  void CreateAPIHashtable(String xmlSearchTag, ref String returnedAPIString, ref Hashtable mainList)
        {
            try
            {
                string curKey = "";

                // Create the output document and load it into and XmlDocment
                XmlDocument doc = new XmlDocument();
                // Disables external entity and DTD resolution while parsing the reply.
                doc.XmlResolver = null;

                doc.LoadXml(returnedAPIString);
                // Collect all XML nodes of the of specified type, one at a time.
                XmlNodeList parentList = doc.GetElementsByTagName(xmlSearchTag);

                for (int i = 0; i < parentList.Count; i++)
                {
                    Hashtable aValue = new Hashtable();
                    curKey = "";

                    // Create a HashTable of the Values of all parameters in a XMLNode
                    foreach (XmlAttribute attributeNode in parentList[i].Attributes)
                    {
                        switch (attributeNode.Name.ToUpper())
                        {
                            case "ID":
                                curKey = attributeNode.Value;
                                break;
                            default:
                                aValue.Add(attributeNode.Name, attributeNode.Value);
                                break;
                        }
                    }
                    if (0 != curKey.Length)
                        mainList.Add(curKey, aValue);
                }
            }
            catch (Exception err)
            {
                Request.RecordErrMsg("APICalls-CreateAPIHashtable", err.ToString());
                mainList[String.Format("Failed to read the API {0} list. [{1}]", xmlSearchTag, err.Message)] = null;
            }
        }
        
    }
}
