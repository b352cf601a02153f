using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System;

namespace MiveRex
{
    /// <summary>
    /// Class For holding details about a specific Monitor. 
    /// This Object is passed as a parameter to the Powershell Action Script
    /// </summary>
    public class PSActScriptObj
    {
        #region Variable Declarations

        private uint compID = 0;
        private uint monID = 0;
        private string monitorTypeStr = "";
        private string monitorTitle = "";
        private int escalationStep = 0;
        private string monitorCustomMessage = "";
        private string details = "";
        private ReqRespDNClient.eMonitorStatus status = ReqRespDNClient.eMonitorStatus.MonStatus_Unknown;
        public List<Dictionary<string, string>> scriptRows = new List<Dictionary<string, string>>();
        public Dictionary<string, List<string>> nameValues = new Dictionary<string, List<string>>();
        public long uniqueID = 0;
        private string group="";
        private string groupPath="";
        private string machine="";
        private string alias="";
        private string machineIP="";
        private string statusText="";
        private string inErrorStr="";
        private uint secondsInError=0;
        private long uniqueErrorID = 0;
        private long ackedTime=0;
        private string ackedBy = "";
        private uint actionType = 0;
        private bool bDebugging = false;

        #endregion Variable Declarations

        #region Constructors

        public PSActScriptObj(bool bDebugging)
        {
            this.bDebugging = bDebugging;
        }
        #endregion Constructors

        #region Main Methods

        /// <summary>
        /// Serialize the Predefined Action Parameters coming from the service.
        /// 
        /// This method is what will determine which parameters available to the scripts
        /// 
        /// eg: If you need a new property, just add to the service side of this object.
        /// Then serialize it here and it will then be available to all Action scripts
        /// </summary>
        /// <param name="arch"></param>
        public void Serialize(ReqRespDNClient.XMLArchive arch)
        {
            // The reads follow the order the service writes them. Every field keeps its initial
            // value when its tag is missing, because each read supplies the same default the field
            // starts with.
            arch.ReadFromArchive( "compID", ref compID, 0 );
            arch.ReadFromArchive( "monID", ref monID, 0 );
            arch.ReadFromArchive( "m_monitorTypeStr", ref monitorTypeStr, "" );
            // This reads into monID a second time, so when both tags are present "m_monitorID"
            // overrides the earlier "monID" value.
            arch.ReadFromArchive( "m_monitorID", ref monID, 0 );
            arch.ReadFromArchive( "m_monitorTitle", ref monitorTitle, "" );
            arch.ReadFromArchive( "m_escalationStep", ref escalationStep, 0 );
            arch.ReadFromArchive( "m_monitorCustomMessage", ref monitorCustomMessage, "" );
            arch.ReadFromArchive( "m_resultDescription", ref details, "" );
            arch.ReadFromArchive( "m_status", ref status, ReqRespDNClient.eMonitorStatus.MonStatus_Unknown );

            uint scriptRowCount = 0;
            uint i = 0;
            //Read the Script Rows
            //Note, there is no Tag Name for scriptRow since we loop through an indeterminate number of these
            arch.ReadFromArchive( "scriptRowCount", ref scriptRowCount, 0);
            // Clearing first means a second Serialize call replaces the rows instead of appending
            // to them. An archive with a count of zero leaves the list empty.
            scriptRows.Clear();

            //Loop Through Each Row
            for (i = 0; i < scriptRowCount; i++)
            {
               // A new dictionary is made for each row so that rows never share one instance.
               // Reusing one dictionary would make every entry in scriptRows point at the last row
               // read.
               Dictionary<string, string> colValues = new Dictionary<string,string>();
               arch.ReadFromArchive( "row", ref colValues);
               //Read the Column Names and Values
               scriptRows.Add(colValues);
            }

            //Read the Name Value Pairs
            //Note, there is no Tag Name for nameValue since we loop through an indeterminate number of these
            arch.ReadFromArchive( "nvCount", ref scriptRowCount, 0 );
            this.nameValues.Clear();

            // Each pair is read as "first" and then "second", in that order, once per count. A
            // repeated name does not throw. The later pair overwrites the earlier one.
            for (i = 0; i < scriptRowCount; i++)
            {
                // Both locals are created fresh on each pass, so every entry in nameValues holds
                // its own list.
                string name="";
                List<string> values = new List<string>();
                arch.ReadFromArchive("first", ref name, "");
                arch.ReadFromArchive("second", ref values);
                nameValues[name]=values;
            }

            // These reads come after the name-value pairs and must stay in this position in the
            // sequence.
            arch.ReadFromArchive( "m_uniqueErrorID", ref uniqueErrorID, 0 );
            arch.ReadFromArchive( "m_ackedTime", ref ackedTime, 0 );

            arch.ReadFromArchive( "m_ackedBy", ref ackedBy, "" );

            arch.ReadFromArchive( "group", ref group, "" );
            arch.ReadFromArchive( "groupPath", ref groupPath, "" );
            arch.ReadFromArchive( "machine", ref machine, "" );
            arch.ReadFromArchive( "alias", ref alias, "" );
            arch.ReadFromArchive( "machineIP", ref machineIP, "" );
            arch.ReadFromArchive( "statusText", ref statusText, "" );
            arch.ReadFromArchive( "secInError", ref secondsInError, 0 );
            arch.ReadFromArchive( "inErrorStr", ref inErrorStr, "" );
            arch.ReadFromArchive( "actType", ref actionType, 0 );
        }

        /// <summary>
        /// The index is 1-based. Index 1 returns the first row. A column missing from that row
        /// gives an empty string.
        /// </summary>
        private string Retrive_ScriptRows_Data(string keyName, int index)
        {
            string value = "";
            Dictionary<string, string> rowData = null;

            // This check only guards the upper bound. An index of 0 or less passes it, and the
            // lookup below then uses index - 1, which is -1 or lower.
            if (this.scriptRows.Count < index) return value;

            // This subtracts one to turn the script's 1-based index into the list's 0-based
            // position. For example, index 3 reads scriptRows[2].
            rowData = this.scriptRows[index - 1];

            if (rowData.ContainsKey(keyName))
            {
                rowData.TryGetValue(keyName, out value);
            }

            return value;
        }

        /// <summary>
        /// This returns one value per row that has the column, in row order. Rows without the
        /// column are skipped, so the array can be shorter than scriptRows and may be empty.
        /// </summary>
        private Array Retrive_ScriptRows_Data2(string keyName)
        {
            List<string> values = new List<string>();
            foreach (Dictionary<string, string> rowData in this.scriptRows)
            {
                if (rowData.ContainsKey(keyName))
                {
                    string rowVal = "";
                    rowData.TryGetValue(keyName, out rowVal);
                    values.Add(rowVal);
                }
            }
            return values.ToArray();
        }

        public void SetComputerCustomPropByID(int computerID, string propName, string propVal)
        {
            string sResponse = "";
            ReqRespDNClient.Request.rrCode reqWorked = ReqRespDNClient.Request.rrCode.RRC_Success;
            ReqRespDNClient.Request req = new ReqRespDNClient.Request();

            // A computerID of 0 falls back to the device that raised the alert.
            if (0 == computerID)
                computerID = (int)this.compID;

            if (this.bDebugging)
            {
                // This debug line prints sResponse, which is still empty before the request is
                // sent. propVal is not logged here.
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", String.Format("Setting Custom Value for CustomProp. [CID:{0}; NAME:{1}; DATA:{2}]", computerID, propName, sResponse));
            }
            // propName and propVal are inserted into the request text exactly as given, with no
            // escaping.
            if (!req.SendRequest((uint)ReqRespDNClient.EPRORSrvRequestID.RSR_SetCompCustomProp, 
                String.Format("<TYPE>C</TYPE><ID>{0}</ID><NAME>{1}</NAME><VAL>{2}</VAL>", computerID, propName, propVal), 
                ref sResponse, ref reqWorked, true, "PSMonScriptObj"))
            {
                // A failed request is only logged. The caller gets no return value and no
                // exception.
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Set Custom Value for CustomProp. [CID:{0}; NAME:{1}; VAL:{2}; RETURN CODE:{3}; DATA:{4}]", computerID, propName, propVal, reqWorked, sResponse));
            }
            else
            {
                if (this.bDebugging)
                {
                    ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", String.Format("Received Custom Value for CustomProp. [CID:{0}; NAME:{1}; DATA:{2}]", computerID, propName, sResponse));
                }
            }
        }
        #endregion Main Methods

        #region Properties
        /// <summary>
        /// Get the Id for the Computer of the monitor that just sent an action.
        /// </summary>
        public uint CompID
        {
            get
            {
                return compID;
            }
        }
        /// <summary>
        /// get the ID for the monitor that sent an action
        /// </summary>
        public uint MonID
        {
            get
            {
                return monID;
            }
        }
        /// <summary>
        /// Type of Monitor that sent action: ex Performance
        /// </summary>
        public String MonitorType
        {
            get
            {
                return monitorTypeStr;
            }
        }
        /// <summary>
        /// get title of the Monitor that sent action
        /// </summary>
        public String MonitorTitle
        {
            get
            {
                return monitorTitle;
            }
        }
        /// <summary>
        /// get description of why the monitor is in error
        /// </summary>
        public String Details
        {
            get
            {
                return details;
            }
        }

        /// <summary>
        /// return 0 for first action, and 1 thru n versions of secondary Actions
        /// </summary>
        public int EscalationStep
        {
            get
            {
                return escalationStep;
            }
        }
        public String MonitorMsg
        {
            get
            {
                return monitorCustomMessage;
            }
        }
        /// <summary>
        /// Monitor Status. one of the statuses defined in ReqRespDNClient.eMonitorStatus
        /// </summary>
        public ReqRespDNClient.eMonitorStatus Status
        {
            get
            {
                return status;
            }
        }


        /// <summary>
        /// Call this method in the PS Script to send an email.
        /// 
        /// Just make sure this object is passed as a param to your Action PowerShell Script
        /// 
        /// Example:
        /// 
        ///$PSActScriptObj.SendMail(
        ///    "someEmail@emailServer.com",
        ///    "someGoodEmail@emailServer.com",
        ///    "Email Subject", 
        ///    "Email Body")
        /// </summary>
        /// <param name="toAddress">Email address to send email to</param>
        /// <param name="fromAddress">Email address to send email from</param>
        /// <param name="emailSubject"></param>
        /// <param name="emailBody"></param>
        public void SendMail(string toAddress, string fromAddress, string emailSubject, string emailBody)
        {
            string sResponse = "";
            ReqRespDNClient.Request req = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode reqWorked = ReqRespDNClient.Request.rrCode.RRC_Success;

            if (this.bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSActScriptObj", String.Format("Sending Email [To: {0}; FROM: {1}]", toAddress, fromAddress));
            }

            // The addresses, subject and body are placed into the request text exactly as given,
            // with no escaping.
            if (!req.SendRequest((uint)ReqRespDNClient.EPRORSrvRequestID.RSR_SendMail, 
                String.Format("<TO>{0}</TO><FROM>{1}</FROM><SUBJECT>{2}</SUBJECT><BODY>{3}</BODY>", toAddress, fromAddress, emailSubject, emailBody), 
                ref sResponse, ref reqWorked, true, "PSActScriptObj"))
            {
                // A failure is only logged, so the script cannot tell whether the mail was sent.
                ReqRespDNClient.Request.RecordErrMsg("PSActScriptObj", String.Format("Failed to Send Email [TO:{0}; FROM:{1}; RETURN CODE:{2}]", toAddress, fromAddress, reqWorked));
            }
            else
            {
                if (this.bDebugging)
                {
                    ReqRespDNClient.Request.RecordErrMsg("PSActScriptObj", String.Format("Sending Email Complete [TO:{0}; FROM:{1}; RETURN CODE:{2}]", toAddress, fromAddress, reqWorked));
                }
            }
        }
        /// <summary>
        /// This method will return a monitor, custom, or computer data value
        /// Example:
        /// 
        /// $PSActScriptObj.InventoryValue(202, 103)
        /// 
        /// Below is a list of values which can be retrieved:
        /// 
        /// Monitor->Object->RTObject->Inventory values from rtprops
        /// $monObj->InventoryValue(202, 103);
        /// 
        /// Monitor->InventoryValue(property) values from minute data properties
        /// $monObj->InventoryValue(201, 103);
        /// ie. m_currentValue, m_minValue, m_maxValue, m_monBaselineID, m_ghostLink
        /// 
        /// Computer data Properties
        /// $monObj->InventoryValue(30, 103);
        /// ie. name, DNSName, customName, groupPath, ip, dhcpLeaseObtained, dhcpLeaseExpires,os
        /// 
        /// Monitor data Properties
        /// $monObj->InventoryValue(6, 103);
        /// ie. objectName, objectType, objectDescr, customMsg, customEmailAddr,
        /// monthPriority, monStatus, monRoute, monWellness, siTypeWellness, StatusText,
        /// monConObjectType, monConID, monGroupID, attachmentID
        ///
        /// To get a full list which ones are availble. 
        /// Go to the Config File and Search for "INV_CAT_DESC_STRINGS"
        /// It will list out all the possible values
        /// </summary>
        /// <param name="propertyID"></param>
        /// <param name="computerID"></param>
        /// <returns></returns>
        public string InventoryValue(uint propertyID, uint computerID = 0)
        {
            string sResponse = "";
            ReqRespDNClient.Request req = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode reqWorked = ReqRespDNClient.Request.rrCode.RRC_Success;

            // A computerID of 0 means the device that raised the alert.
            if (0 == computerID)
                computerID = this.compID;

            if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSActScriptObj", String.Format("Getting Inventory Value. [PropID:{0}; CompID:{1}]", propertyID, computerID));
            }

            // propertyID is passed through unchecked, and the server decides which inventory
            // category it refers to.
            if (!req.SendRequest((uint)ReqRespDNClient.EPRORSrvRequestID.RSR_GetInventoryValue, 
                String.Format("<PID>{0}</PID><CID>{1}</CID>", propertyID, computerID), 
                ref sResponse, ref reqWorked, true, "PSActScriptObj"))
            {
                // On failure this still returns sResponse, which may be empty or partial. Scripts
                // cannot tell a failure from an empty value.
                ReqRespDNClient.Request.RecordErrMsg("PSActScriptObj", String.Format("Failed to Get Inventory Value. [PropID:{0}; CompID:{1}; RETURN CODE:{2}; DATA:{3}]", propertyID, computerID, reqWorked, sResponse));
            }
            else
            {
                if (bDebugging)
                {
                    ReqRespDNClient.Request.RecordErrMsg("PSActScriptObj", String.Format("Received Inventory Value. [PropID:{0}; CompID:{1}; RETURN CODE:{2}; DATA:{3}]", propertyID, computerID, reqWorked, sResponse));
                }
            }

            return sResponse;
        }

        /// <summary>
        /// Get a list of all of the values returned in the CurrentValue column
        /// in the Sensor Channels section of the Object which sent this action
        /// </summary>
        public Array CurrentValue
        {
            get
            {
                // The column key is case-sensitive because the dictionaries use the default
                // comparer. It must match the tag name the service writes.
                return Retrive_ScriptRows_Data2("CurrentValue");
            }
        }
        /// <summary>
        /// Get a list of all of the values returned in the Extra1 column (if any)
        /// in the Sensor Channels section of the Monitor which sent this action
        /// </summary>
        public Array Extra1
        {
            get
            {
                return Retrive_ScriptRows_Data2("Extra1");
            }
        }
        /// <summary>
        /// Get a list of all of the values returned in the Extra2 column (if any)
        /// in the Sensor Channels section of the Monitor which sent this action
        /// </summary>
        public Array Extra2
        {
            get
            {
                return Retrive_ScriptRows_Data2("Extra2");
            }
        }
        /// <summary>
        /// Get a list of all of the values returned in the Item column
        /// in the Sensor Channels section of the Monitor which sent this action
        /// Note: this is the Name of the Channel
        /// </summary>
        public Array Item
        {
            get
            {
                return Retrive_ScriptRows_Data2("Item");
            }
        }
        /// <summary>
        /// Get a list of all of the values returned in the ItemType column
        /// in the Sensor Channels section of the Monitor which sent this action
        /// Note: this is should always be 'counter' or 'text'
        /// </summary>
        public Array ItemType
        {
            get
            {
                return Retrive_ScriptRows_Data2("ItemType");
            }
        }

        /// <summary>
        /// Get a list of all of the values returned in the LimitValue column
        /// in the Sensor Channels section of the Monitor which sent this action
        /// </summary>
        public Array LimitValue
        {
            get
            {
                return Retrive_ScriptRows_Data2("LimitValue");
            }
        }
        /// <summary>
        /// Get a list of all of the values returned in the State column
        /// in the Sensor Channels section of the Monitor which sent this action
        /// </summary>
        public Array State
        {
            get
            {
                return Retrive_ScriptRows_Data2("State");
            }
        }
        /// <summary>
        /// Name of the Groups have the server/device that raised the action
        /// </summary>
        public string Group
        {
            get
            {
                return group;
            }
        }
        /// <summary>
        /// The full hierarchical path of Groups up to the root of the count to where the 
        /// server/device that raised the action resides.
        /// </summary>
        public string GroupPath
        {
            get
            {
                return groupPath;
            }
        }

        /// <summary>
        /// URI of the server/device that raised the action
        /// </summary>
        public string Machine
        {
            get
            {
                return machine;
            }
        }
        /// <summary>
        /// give device or server a friendly name, first checking for
        /// a device with DNS name, then IP address.  If it can resolve the name, it will use it.
        /// </summary>
        public string MachineAlias
        {
            get
            {
                return alias;
            }
        }
        /// <summary>
        /// IP Address of the Server/Device that raised the action
        /// </summary>
        public string MachineIP
        {
            get
            {
                return machineIP;
            }
        }
        /// <summary>
        /// Id of the Server/Device that raised the action.
        /// </summary>
        public uint MachineID
        {
            get
            {
                // MachineID returns the same field as CompID.
                return compID;
            }
        }
        /// <summary>
        /// Seconds the Sensor has been in error - 0 if action triggered because sensor has come out of error
        /// </summary>
        public uint SecondsInError
        {
            get
            {
                return secondsInError;
            }
        }

        /// <summary>
        /// Description of why the monitor is in error
        /// </summary>
        public string StatusText
        {
            get
            {
                return statusText;
            }
        }
        /// <summary>
        /// Formatted string describing how long the device/sensor has been in error
        /// </summary>
        public string TimeInErrorStr
        {
            get
            {
                return inErrorStr;
            }
        }
        /// <summary>
        /// Unique Id for alert.  To use this, you need to set the related action property, griddbAlertId to 1
        /// </summary>
        public Int64 AlertID
        {
            get
            {
                return uniqueErrorID;
            }
        }
        /// <summary>
        /// If alert has been acknowledged, time of acknowledge 
        /// </summary>
        public DateTime AckedTime
        {
            get
            {
                Conversion c = new Conversion();
                // ackedTime holds a time_t value. When the alert was never acknowledged it stays
                // at 0, which converts to the time_t epoch rather than to a missing value.
                return c.Time_tToDateTime(ackedTime);
            }
        }
        /// <summary>
        /// If alert has been acknowledged, by whom
        /// </summary>
        public string AckedBy
        {
            get
            {
                return ackedBy;
            }
        }
        
        /// <summary>
        /// return the alert type that triggered the action as a number
        /// </summary>
        public uint ActionType
        {
            get
            {
                return actionType;
            }
        }

        /// <summary>
        /// return the alert type that triggered the action as a number
        /// </summary>
        public uint AlertType
        {
            get
            {
                // AlertType returns the same value as ActionType.
                return actionType;
            }
        }

        /// <summary>
        /// Get A Custom Property by Name
        /// </summary>
        /// <param name="custPropName">Name of the Custom Property which you want to retrieve</param>
        /// <returns></returns>
        public string CustomProp(string custPropName)
        {
            string sResponse = "";
            ReqRespDNClient.Request req = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode reqWorked = ReqRespDNClient.Request.rrCode.RRC_Success;

            if (bDebugging)
            {
                // The custom property is looked up by monitor ID with object type 1, not by
                // computer ID.
                ReqRespDNClient.Request.RecordErrMsg("PSActScriptObj", String.Format("Custom Prop Request [MONID:{0}; CUSTPROPNAME:{1}]", monID, custPropName));
            }

            // custPropName is inserted into the request text exactly as given, with no escaping.
            if (!req.SendRequest((uint)ReqRespDNClient.EPRORSrvRequestID.RSR_GetCompCustomPropByName, 
                String.Format("<OID>{0}</OID><OT>1</OT><NAME>{1}</NAME>", monID, custPropName), 
                ref sResponse, ref reqWorked, true, "PSActScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSActScriptObj", String.Format("Failed to Get Custom Value for CustomProp. [MONID:{0}; CUSTPROPNAME:{1}; RETURN CODE:{2}]", monID, custPropName, reqWorked));
            }
            else
            {
                if (bDebugging)
                {
                    ReqRespDNClient.Request.RecordErrMsg("PSActScriptObj", String.Format("Custom Prop Request Complete [MONID:{0}; CUSTPROPNAME:{1}; RETURN CODE:{2}]", monID, custPropName, reqWorked));
                }
            }
            // This returns an empty string, or whatever the server sent back, on both success and
            // failure.
            return sResponse;
        }
        /// Property to get the file version of this assembly
        /// Ex: $PSActScriptObj.ProdVer -> 9.3.24.1326
        public string ProdVer
        {
            get
            {
                Assembly exeAssembly = Assembly.GetExecutingAssembly();
                // Location is the path of the file this assembly was loaded from.
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(exeAssembly.Location);
                // FileVersion can be null when the file carries no version resource, and in that
                // case the ToString call throws.
                return fileVersionInfo.FileVersion.ToString();
            }
        }

        /// <summary>
        /// This method will return a list of monitors which can be sent actions on for a specific computer.
        /// 
        /// When setting actions for a Psedu Type Alarm, you need to set "device id" equal to the id
        /// of the monitor that you are targeting for each action. This method will allow you to return
        /// a List of monitors on a specific device given their: monitor name, monitor type and deviceID (hashtable.)
        /// 
        /// To get the id of the device     // $PSActScriptObj.MachineID
        /// This method can be used if you have no other means to access the device id
        /// Example:
        /// 
        /// $myCompID = $PSActScriptObj.MachineID
        /// $myList = $PSActScriptObj.GetMonitorList($myCompID)
        /// </summary>
        /// <param name="compID"></param>
        /// <returns></returns>
        public Hashtable GetMonitorList(int compID = -1)
        {
            // This starts with an empty table so that callers always get a Hashtable, even when
            // the call below throws.
            Hashtable monList = new Hashtable();
            //if compID==-1, then try to get current devices id
            if (compID == -1)
                compID = Convert.ToInt32(this.MachineID);

            try
            {
                APICalls api = new APICalls();
                monList = api.CreateMonitorList(compID, this.machine);
            }
            catch (Exception err)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSActScriptObj", err.ToString());
            }
            return monList;
        }

        /// <summary>
        /// This method returns a hash table containing a list of servers with the following id as key, server name as value
        /// </summary>
        /// <param name="groupID"></param>
        /// <param name="includeChildGroups"></param>
        /// <returns></returns>
        public Hashtable GetServerList(int groupID = -1, int includeChildGroups = -1)
        {
            //Exposing the existing powershell APIs to PowerShell Scripts
            Hashtable serverList = new Hashtable();

            // When no argument is given, both parameters become 0 before the call.
            if (groupID == -1)
                groupID = 0;

            if (includeChildGroups == -1)
                includeChildGroups = 0;

            try
            {
                APICalls api = new APICalls();
                serverList = api.CreateServerList(groupID, includeChildGroups, this.machine);
            }
            catch (Exception err)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSActScriptObj", err.ToString());
            }

            return serverList;
        }

        /// <summary>
        /// This method allows you to acknowledge an alert.
        /// 
        /// When setting actions for a Psedu Type Alarm, you need to set the "Alarm Id" to $griddbAlertId. 
        /// This way the action script will know which Alert you are referring to.
        /// 
        /// To Acknowledge the Alert, call this method...
        /// 
        /// $PSActScriptObj.AcknowledgeAlert($PSActScriptObj.AlertID, 1, "System")
        /// 
        /// Params: errID, ackAlerts, ackedBy
        ///     errID - this is the Alert Id.
        ///     ackAlerts - true/false (remove alert from queue)
        ///     ackedBy - Some User Defined name.
        /// </summary>
        /// <param name="errID"></param>
        /// <param name="ackAlerts"></param>
        /// <param name="ackedBy"></param>
        public void AcknowledgeAlert(Int64 errID, int ackAlerts, String ackedBy)
        {
            // A failure is logged, by ackAlert or here.
            try
            {
                APICalls api = new APICalls();
                api.ackAlert(errID, ackAlerts, ackedBy);
            }
            catch (Exception err)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSActScriptObj", err.ToString());
            }
        }

        /// <summary>
        /// This method allows PowerShell Action Scripts to write debugging to a log file.
        /// Useful for troubleshooting scripts.
        /// </summary>
        /// <param name="value"></param>
        public void ToLog(string value)
        {
            string sResponse = "";
            string header = "ACTION_SCRIPT_LOG: ";
            // The prefix marks these entries as script output in the service log.
            string message = header + value;
            ReqRespDNClient.Request req = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode reqWorked = ReqRespDNClient.Request.rrCode.RRC_Success;

            // The message is inserted into the request text exactly as given, with no escaping.
            if (!req.SendRequest((uint)ReqRespDNClient.EPRORSrvRequestID.RSR_ActionScriptLog, 
                String.Format("<MSG>{0}</MSG>", message), 
                ref sResponse, ref reqWorked, true, "PSActScriptObj"))
            {
                // A failed send is recorded in the local error log, which is the only record of
                // the message.
                ReqRespDNClient.Request.RecordErrMsg("PSActScriptObj", String.Format("Failed to send Action ToLog to Service. [MONID:{0}; RETURN CODE:{1}]", MonID, reqWorked));
            }
            else
            {
                if (bDebugging)
                {
                    ReqRespDNClient.Request.RecordErrMsg("PSActScriptObj", String.Format("Sent Action ToLog to Service. [MONID:{0}; RETURN CODE:{1}]", MonID, reqWorked));
                }
            }
        }
        #endregion Properties
    }
}
