/*
 * Gives a monitor script one object for reading and reporting data for the monitor set by the
 * constructor's computer name, machine ID, monitor ID and group path. Most methods create a fresh
 * Request, wrap their arguments in tagged text and send it with a numeric request ID. They log a
 * failure, and log extra debug lines when bDebugging is set; the read methods return the response
 * text. Results are gathered locally: the script sets Details and FireActions and calls
 * ReportResults, while SetMonitorStatus writes alertState. The two list methods go through
 * APICalls instead of SendRequest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ReqRespDNClient;

namespace MiveRex
{
    public class PSMonScriptObj
    {
        public string ComputerName
        {
            get { return this.m_compName; }
        }
        public uint MachineID
        {
            get { return this.m_compID; }
        }
        /// <summary>
        /// Private, so callers outside the class can't read it, yet it is the ID placed in the
        /// MONID and OID tags of the monitor-scoped requests and in their log lines.
        /// </summary>
        private uint MonID
        {
            get { return this.m_monID; }
        }
        public string GroupPath
        {
            get { return this.m_groupPath; }
        }

        /// <summary>
        /// Details and FireActions are read only by ReportResults, so they must be set before it is
        /// called; each call copies their values at that moment.
        /// </summary>
        public string Details = "";
        public bool FireActions = false;
        /// <summary>
        /// When true, most request methods log a line before sending and another after a success;
        /// failures are logged either way.
        /// </summary>
        public bool bDebugging = false;

        private string m_compName;
        private uint m_compID;
        private uint m_monID;
        private string m_groupPath;

        /// <summary>
        /// Gets one pair of Details and FireActions per ReportResults call, in call order; repeated
        /// equal pairs are all kept.
        /// </summary>
        public List<KeyValuePair<string, bool>> multiResults = new List<KeyValuePair<string, bool>>();

        // alertState meanings:
        // 0: Unknown
        // 1: OK
        // 2: Alert
        // 3: Error
        // 6: Disabled
        public int alertState = 0;

        /// <summary>
        /// Numbered to match the alertState codes above; 4 and 5 have no member.
        /// </summary>
        public enum MonitorStatusCodes
        {
            msUNKNOWN = 0,
            msOK,
            msALERT,
            msERROR,
            msDISABLED = 6,
        };

        /// <summary>
        /// bDebugging turns on the extra debug log lines that every request method writes on success.
        /// </summary>
        public PSMonScriptObj(string name, uint compID, uint monID, string groupPath, bool bDebugging)
        {
            this.m_compName = name;
            this.m_compID = compID;
            this.m_monID = monID;
            this.m_groupPath = groupPath;
            this.bDebugging = bDebugging;
        }

        /// <summary>
        /// This and the next two properties return enum members through an instance, so code
        /// holding only the object can pass them to SetMonitorStatus.
        /// </summary>
        public MonitorStatusCodes msOK
        {
            get
            {
                return MonitorStatusCodes.msOK;
            }
        }

        public MonitorStatusCodes msALERT
        {
            get
            {
                return MonitorStatusCodes.msALERT;
            }
        }

        public MonitorStatusCodes msERROR
        {
            get
            {
                return MonitorStatusCodes.msERROR;
            }
        }



        /// <summary>
        /// Only msOK and msALERT are stored as given; any other value, msUNKNOWN and msDISABLED
        /// included, falls to the default and sets alertState to 3, so SetMonitorStatus(msDISABLED)
        /// leaves 3, not 6.
        /// </summary>
        public void SetMonitorStatus(MonitorStatusCodes monState)
        {
            switch (monState)
            {
                case MonitorStatusCodes.msOK:
                    alertState = Convert.ToInt16(MonitorStatusCodes.msOK);
                    break;
                case MonitorStatusCodes.msALERT:
                    alertState = Convert.ToInt16(MonitorStatusCodes.msALERT);
                    break;
                case MonitorStatusCodes.msERROR:
                default:
                    alertState = Convert.ToInt16(MonitorStatusCodes.msERROR);
                    break;
            }
        }

        /// <summary>
        /// Asks the service (request 248) for the ID of the named statistic of this monitor and
        /// parses the response text as an unsigned number, which can then be passed to RecordStat
        /// as statID.
        /// </summary>
        public uint GetStatID(string name)
        {
            // Starts as "0", which is what the debug line before sending reports as STATID.
            string responseStr = "0";
            Request request = new Request();
            Request.rrCode errorCode = 0;

            if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Requesting STATID [MONID:{0}; NAME:{1}; STATID:{2}]", this.MonID, name, responseStr));
            }

            if (!request.SendRequest(248, String.Format("<MONID>{0}</MONID><STATNAME>{1}</STATNAME>",
                this.MonID, name), ref responseStr, ref errorCode, true, "PSMonScriptObj"))
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Can't Retrieve STATID [MONID:{0}; NAME:{1}; STATID:{2}; RETURN CODE:{3}]", this.MonID, name, responseStr, errorCode));
            }
            else if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Retrieved STATID [MONID:{0}; NAME:{1}; STATID:{2}; RETURN CODE:{3}]", this.MonID, name, responseStr, errorCode));
            }

            // Convert.ToUInt32 gives 42 for "42" and throws if the text is not a number in the
            // uint range, such as "" or "12a".
            return Convert.ToUInt32(responseStr);
        }

        /// <summary>
        /// Sends one value for a statistic ID (request 249); nothing is returned, and a failure is
        /// only logged.
        /// </summary>
        public void RecordStat(uint statID, float objectValue)
        {
            string responseStr = "";
            Request request = new Request();
            Request.rrCode errorCode = 0;

            if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Sending Data from RecordStat [MONID:{0}; STATID:{1}]",  MonID, statID));
            }

            // Convert.ToString on the float uses the current culture, so 1.5 is sent as "1,5"
            // where the comma is the decimal separator.
            if (!request.SendRequest(249, String.Format("<STATID>{0}</STATID><VAL>{1}</VAL>",
                Convert.ToString(statID), Convert.ToString(objectValue)), ref responseStr, ref errorCode, true, "PSMonScriptObj"))
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Send Data from RecordStat. [MONID:{0}; STATID:{1}; RETURN CODE:{2}]", MonID, statID, errorCode));
            }
            else if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Sent Data from RecordStat. [MONID:{0}; STATID:{1}; RETURN CODE:{2}]", MonID, statID, errorCode));
            }
        }

        /// <summary>
        /// Reads a named value for this monitor (request 250) and returns the response text in both
        /// branches, so the return alone does not show whether the request succeeded.
        /// </summary>
        public string GetValue(string name)
        {
            string responseStr = "";
            Request request = new Request();
            Request.rrCode errorCode = 0;

            if (bDebugging == true)
            {
                // DATA is always empty in this line because it is logged before anything is sent.
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Getting Stored Value for GetValue. [MONID:{0}; NAME:{1}; DATA:{2}]", MonID, name, responseStr));
            }
            
            if (!request.SendRequest(250, String.Format("<MONID>{0}</MONID><NAME>{1}</NAME>",
                this.MonID, name), ref responseStr, ref errorCode, true, "PSMonScriptObj"))
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Get Stored Value for GetValue. [MONID:{0}; NAME:{1}; RETURN CODE:{2}; DATA:{3}]", MonID, name, errorCode, responseStr));
            }
            else if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Received Stored Value for GetValue. [MONID:{0}; NAME:{1}; RETURN CODE:{2}; DATA:{3}]", MonID, name, errorCode, responseStr));
            }

            return responseStr;
        }

        /// <summary>
        /// Writes a custom property of type C for any computer; computerID 0 stands for this
        /// object's machine, so SetComputerCustomPropByID(0, "Owner", "x") targets MachineID.
        /// </summary>
        public void SetComputerCustomPropByID(int computerID, string propName, string propVal)
        {
            string responseStr = "";
            Request.rrCode errorCode = 0;
            Request request = new Request();

            if (0 == computerID)
                computerID = (int)this.m_compID; // Use default computer if not specified

            if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Setting Custom Value for CustomProp. [CID:{0}; NAME:{1}; DATA:{2}]", computerID, propName, responseStr));
            }
            
            // The response lands in responseStr only for the log lines; nothing is returned to the
            // caller.
            if (!request.SendRequest((uint)EPRORSrvRequestID.RSR_SetCompCustomProp, String.Format("<TYPE>C</TYPE><ID>{0}</ID><NAME>{1}</NAME><VAL>{2}</VAL>",
                computerID, propName, propVal), ref responseStr, ref errorCode, true, "PSMonScriptObj"))
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Set Custom Value for CustomProp. [CID:{0}; NAME:{1}; VAL:{2}; RETURN CODE:{3}; DATA:{4}]", computerID, propName, propVal, errorCode, responseStr));
 
            }
            else if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Received Custom Value for CustomProp. [CID:{0}; NAME:{1}; DATA:{2}]", computerID, propName, responseStr));
            }
        }

        /// <summary>
        /// Sends this monitor's ID as OID with OT set to 1, not the machine ID, and returns the
        /// response text whether or not the request succeeded.
        /// </summary>
        public string CustomProp(string name)
        {
            string responseStr = "";
            Request request = new Request();
            Request.rrCode errorCode = 0;

            if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Getting Custom Value for CustomProp. [MONID:{0}; NAME:{1}; DATA:{2}]", MonID, name, responseStr));
            }
            
            if (!request.SendRequest((uint)EPRORSrvRequestID.RSR_GetCompCustomPropByName, String.Format("<OID>{0}</OID><OT>1</OT><NAME>{1}</NAME>",
                this.MonID, name), ref responseStr, ref errorCode, true, "PSMonScriptObj"))
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Get Custom Value for CustomProp. [MONID:{0}; NAME:{1}; RETURN CODE:{2}; DATA:{3}]", MonID, name, errorCode, responseStr));
            }
            else if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Received Custom Value for CustomProp. [MONID:{0}; NAME:{1}; RETURN CODE:{2}; DATA:{3}]", MonID, name, errorCode, responseStr));
            }

            return responseStr;
        }

        /// <summary>
        /// Copies Details and FireActions as they are now: setting Details to "disk full" and
        /// FireActions to true, then calling twice, adds two equal pairs, and later changes to the
        /// fields leave the stored pairs untouched.
        /// </summary>
        public void ReportResults()
        {
            KeyValuePair<string, bool> result = new KeyValuePair<string,bool>(Details, FireActions);
            multiResults.Add(result);
        }

        /// <summary>
        /// Reads one inventory property; propertyID goes through as given, while computerID 0, the
        /// default, means this object's machine, so InventoryValue(5) asks about MachineID.
        /// </summary>
        public string InventoryValue(uint propertyID, uint computerID = 0)
        {
            string responseStr = "";
            Request request = new Request();
            Request.rrCode errorCode = 0;

            // Get our own machine ID if parameter not specified
            if (0 == computerID)
                computerID = this.m_compID;

            if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Getting Inventory Value. [PropID:{0}; CompID:{1}]", propertyID, computerID));
            }

            if (!request.SendRequest((uint)EPRORSrvRequestID.RSR_GetInventoryValue, String.Format("<PID>{0}</PID><CID>{1}</CID>", propertyID, computerID),
                ref responseStr, ref errorCode, true, "PSMonScriptObj"))
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Get Inventory Value. [PropID:{0}; CompID:{1}; RETURN CODE:{2}; DATA:{3}]", propertyID, computerID, errorCode, responseStr));
            }
            else if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Received Inventory Value. [PropID:{0}; CompID:{1}; RETURN CODE:{2}; DATA:{3}]", propertyID, computerID, errorCode, responseStr));
            }

            return responseStr;
        }



        /// <summary>
        /// Hands the mail fields to the service as tagged text with the arguments inserted as
        /// given; the response is not returned, so a failure shows only in the log.
        /// </summary>
        public void SendMail(string toAddress, string fromAddress, string emailSubject, string emailBody)
        {
            string responseStr = "";
            Request request = new Request();
            Request.rrCode errorCode = 0;

            if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Sending Email Inforamtion. [TO:{0}; FROM:{1}]", toAddress, fromAddress));
            }
            
            if (!request.SendRequest((uint)EPRORSrvRequestID.RSR_SendMail, String.Format("<TO>{0}</TO><FROM>{1}</FROM><SUBJECT>{2}</SUBJECT><BODY>{3}</BODY>",
                toAddress, fromAddress, emailSubject, emailBody), ref responseStr, ref errorCode, true, "PSMonScriptObj"))
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Send Email Information to the service from SendMail. [TO:{0}; FROM:{1}; RETURN CODE:{2}]", toAddress, fromAddress, errorCode));
            }
            else if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Sent Email Information to the service from SendMail. [TO:{0}; FROM:{1}; RETURN CODE:{2}]", toAddress, fromAddress, errorCode));
            }
        }

        /// <summary>
        /// Stores value under name for this monitor (request 251); like the other writers it
        /// returns nothing and only logs a failure.
        /// </summary>
        public void StoreValue(string name, string value)
        {
            string responseStr = "";
            Request request = new Request();
            Request.rrCode errorCode = 0;

            if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Sending StoreValue to Service. [MONID:{0}; NAME:{1}]", MonID, name));
            }

            if (!request.SendRequest(251, String.Format("<MONID>{0}</MONID><NAME>{1}</NAME><VAL>{2}</VAL> ",
                this.MonID, name, value), ref responseStr, ref errorCode, true, "PSMonScriptObj"))
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Send StoreValue to Service. [MONID:{0}; NAME:{1}; RETURN CODE:{2}]", MonID, name, errorCode));
            }
            else if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Sent StoreValue to Service. [MONID:{0}; NAME:{1}; RETURN CODE:{2}]", MonID, name, errorCode));
            }
        }







        /// <summary>
        /// Builds the request with XMLArchive rather than a format string, sending computer name,
        /// an empty OSGuess, the monitor name and the numeric type as MTy tagged eMonitorType in
        /// request 202. The result stays msUNKNOWN if sending fails, and no debug lines are written
        /// here.
        /// </summary>
        public MonitorStatusCodes GetMonitorStatus(string computerName, string monitorName, int value)
        {
            string responseStr = "";
            MonitorStatusCodes monState = MonitorStatusCodes.msUNKNOWN;
            Request request = new Request();
            Request.rrCode errorCode = 0;
            XMLArchive archive = new XMLArchive(eXMLArchiveMode.archive2Cstring);

            archive.WriteToArchive("OC", computerName);
            archive.WriteToArchive("OSGuess", "");
            archive.WriteToArchive("MT", monitorName);
            archive.WriteToArchive("MTy", Convert.ToString(value), "eMonitorType");

            if (!request.SendRequest(202, archive.GetXML(), ref responseStr, ref errorCode, true, "PSMonScriptObj"))
            {
                Request.RecordErrMsg("PSMonScriptObj", "Failed to send value to the service to save.");
            }
            else
            {
                string leftElement = "<STAT>";
                string rightElement = "</STAT>";
                // Takes the text after the first <STAT>, then cuts it at the next </STAT>: for
                // "<R><STAT>2</STAT></R>", stat becomes "2</STAT></R>" and the parsed status is 2,
                // msALERT; a number with no member, such as 4, is cast as is.
                string stat = responseStr.Substring(responseStr.IndexOf(leftElement) + leftElement.Length);
                monState = (MonitorStatusCodes)Convert.ToUInt16(stat.Substring(0, stat.IndexOf(rightElement)));
            }

            return monState;
        }

        /// <summary>
        /// Prefixes every message with "MONITOR_SCRIPT_LOG: " before wrapping it in MSG, so "hi" is
        /// sent as &lt;MSG&gt;MONITOR_SCRIPT_LOG: hi&lt;/MSG&gt;; unlike the other methods it
        /// writes no debug line before sending.
        /// </summary>
        public void ToLog(string value)
        {
            string responseStr = "";
            string sigString = "MONITOR_SCRIPT_LOG: ";
            string inputData = sigString + value;
            
            Request request = new Request();
            Request.rrCode errorCode = 0;
            if (!request.SendRequest((uint)EPRORSrvRequestID.RSR_ActionScriptLog, String.Format("<MSG>{0}</MSG>", inputData), 
                ref responseStr, ref errorCode, true, "PSMonScriptObj"))
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to send Monitor ToLog to Service. [MONID:{0}; RETURN CODE:{1}]", MonID, errorCode));
            }
            else if (bDebugging == true)
            {
                Request.RecordErrMsg("PSMonScriptObj", String.Format("Sent Monitor ToLog to Service. [MONID:{0}; RETURN CODE:{1}]", MonID, errorCode));
            }
        }

        /// <summary>
        /// -1 means this machine.
        /// </summary>
        public Hashtable GetMonitorList(int compID = -1)
        {
            // CreateMonitorList catches its own failures and returns them as an error-text key
            // with a null value; the catch here handles anything else and then returns this empty
            // table.
            Hashtable aValue = new Hashtable();
            if (compID == -1)
                compID = Convert.ToInt32(MachineID);

            // A failure yields an entry whose key is the error text and whose value is null.
            try
            {
                APICalls api = new APICalls();
                aValue = api.CreateMonitorList(compID, ComputerName);
            }
            catch (Exception err)
            {
                Request.RecordErrMsg("PSMonScriptObj", err.ToString());
            }
            return aValue;
        }


        /// <summary>
        /// Both -1 defaults become 0, so GetServerList() asks for group 0 with includeChildGroups
        /// 0; other values, negative ones included, pass through unchanged.
        /// </summary>
        public Hashtable GetServerList(int groupID = -1, int includeChildGroups = -1)
        {
            Hashtable aValue = new Hashtable();
            if (groupID == -1)
                groupID = 0;
            if (includeChildGroups == -1)
                includeChildGroups = 0;

            try
            {
                // Failures come back as in GetMonitorList: as an error-text key with a null value,
                // or as the empty table if the catch below runs.
                APICalls api = new APICalls();
                aValue = api.CreateServerList(groupID, includeChildGroups, ComputerName);
            }
            catch (Exception err)
            {
                Request.RecordErrMsg("PSMonScriptObj", err.ToString());
            }
            return aValue;
        }


    }
}
