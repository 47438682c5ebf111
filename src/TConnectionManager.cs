/*
 * Manages SQL Server connection profiles through a shared connection pool object, using an XML
 * request and reply protocol. It creates, modifies, checks and removes profiles, reads login
 * details and privileges, handles licensing and parameters, and opens ADO.NET sessions. Each
 * public operation builds a Command document: a root Name attribute with Connection, License or
 * Parameter children. It passes that document to ConnectionPoolClass.Execute, loads the reply into
 * an XmlDocument, and reads values by child position, attribute or element name. All state is
 * static: InitializeCOMReference creates the pool on first use, FConnectionTable caches the last
 * profile list, and OwnerForm lets dialogs run on its UI thread. Results come back as DONE or
 * FAILED.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using Quest.Tuning.Common;
using Quest.Tuning.Common.Business.DebugLog;
using Quest.Tuning.Preferences;
using Quest.Tuning.SQLSvr.ConnLib;

namespace Quest.Tuning.SQLSvr.ConnectionPoolWrapper
{
    /// <summary>
    /// The main objective of the class is to provide SQL_Optimizer connection function, e.g Check_connection Function.
    /// 
    /// </summary>
    public class TConnectionManager
    {
        /// <summary>
        /// Template for the DataTable.Select filter used by ReverseConnectionString. {0} is the
        /// column name and {1} the value, with its single quotes already doubled, so profile a'b
        /// becomes ProfileString = 'a''b'.
        /// </summary>
        private const string C_FilterExpression_MatchStringKey = "{0} = '{1}'";

        /// <summary>
        /// Return codes shared by the int-returning methods. FAILED covers a missing pool, a reply
        /// that reports an error, and a reply whose command name does not match. DONE means
        /// success.
        /// </summary>
        public const int FAILED = -1;
        public const int DONE = 0;
        public static bool HasBeenMigrated = false;

        private delegate SqlConnection FindConnectionHandler(int aHandle);
        private static FindConnectionHandler FindConnection = null;
        public delegate void void_ConnectionProfile(ConnectionProfile aProfile);
        /// <summary>
        /// Raised with the profile after SubmitConnectionCommand succeeds. CheckAndGetProfile
        /// raises it once per profile when those profiles were not connected before the check.
        /// Handlers run synchronously on the calling thread.
        /// </summary>
        public static event void_ConnectionProfile OnConnected;

        /// <summary>
        /// Created on first use by InitializeCOMReference and dropped by FreeConnectionPool. Every
        /// command goes through this one instance, so all public methods share the same pool.
        /// </summary>
        private static ConnectionPoolClass FConnectionPool = null;
        /// <summary>
        /// Cache of the last profile list returned by the pool, rebuilt in place by
        /// ConstructDataTable. Callers receive copies of it, and ReverseConnectionString searches
        /// it before asking the pool.
        /// </summary>
        private static DataTable FConnectionTable = null;
        private static Form FOwnerForm = null;
        /// <summary>
        /// Backing field for ConnProfileChgDateTime; SavePasswordChanged sets it to the current
        /// time after a successful save.
        /// </summary>
        private static DateTime FConnProfileChgDateTime;
        private static ArrayList FArrSession = null;
        /// <summary>
        /// Window handle handed to the pool by AssignWindowHandle. The value is read only during
        /// that call, so it must be set beforehand.
        /// </summary>
        public static int MainHandle = 0;

        /// <summary>
        /// Guards ModuleDBVerUsage inside AddModuleVersionPairToList. Any other code that reads or
        /// changes that dictionary needs the same lock for the guard to hold.
        /// </summary>
        public static object SynLock = new object();
        /// <summary>
        /// Records which module and database-version pairs have been seen. Entries are added with a
        /// count of 0, and a repeated pair is never added twice.
        /// </summary>
        public static Dictionary<ModuleVersionPair, int> ModuleDBVerUsage = new Dictionary<ModuleVersionPair, int>();

        /// <summary>
        /// Table name given to FConnectionTable. RetrieveConnectionProfile compares a caller's
        /// table name with it to decide whether a copy must be handed back.
        /// </summary>
        private const string INTERNALNAME = "QuestInternalDataTable";
        /// <summary>
        /// Table name for the grid built by BuildErrorDataTable, which holds only the profiles that
        /// failed a check.
        /// </summary>
        private const string TEMPERRDTNAME = "QuestErrorProfileTemporaryDataTable";
        /// <summary>
        /// Fixed key passed to Encrypt for every password written to or read from command XML, and
        /// for BMFEncrypt.
        /// </summary>
        private const string ENCRYPT_KEY = "Key_SQLOptimizer";

        //Xml Constants
        private const string CO_COMMAND = "Command";
        /// <summary>
        /// Child element names written into outgoing command documents.
        /// </summary>
        private const string CO_CONNECTION = "Connection";
        private const string CO_LICENSE = "License";
        private const string CO_PARAMETER = "Parameter";

        /// <summary>
        /// Some CA_ names are attribute names, such as Name, Type, AuthMode, Save, Success and
        /// Message. Others are element names under a Connection node, such as User, Password,
        /// Server, Profile and DataBase; where each is read depends on how the reply carries it.
        /// </summary>
        private const string CA_NAME = "Name";
        private const string CA_TYPE = "Type";
        private const string CA_USER = "User";
        private const string CA_PASSWORD = "Password";
        private const string CA_SERVER = "Server";
        private const string CA_AUTHMODE = "AuthMode";
        private const string CA_SAVEPASSWORD = "Save";
        private const string CA_PROFILESTRING = "Profile";
        private const string CA_DATABASE = "DataBase";
        private const string CA_CURRENTUSER = "CurrentUser";
        private const string CA_DEFAULTLANGUAGE = "Language";
        private const string CA_VERSION = "Version";
        private const string CA_CURRENTSCHEMA = "CurrentSchema";

        /// <summary>
        /// Attributes read from the third child of a GetPrivilege reply. Each flag counts as
        /// granted only when its text upper-cases to TRUE.
        /// </summary>
        private const string CA_ISSYSADMIN = "IsSysAdmin";
        private const string CA_ISSQLAZURE = "IsSQLAzure";
        private const string CA_IsDBOwner = "IsDBOwner";
        private const string CA_IsDBDDLAdmin = "IsDBDDLAdmin";
        private const string CA_HasPrivShowPlan = "SHOWPLAN";
        private const string CA_HasPrivReferences = "REFERENCES";
        private const string CA_HasprivExecute = "EXECUTE";
        private const string CA_Haspriv_SP_EXECUTESQL = "SP_EXECUTESQL";
        private const string CA_HasPriv_CreateTableOnTempDB = "CREATETEMPTABLE";
        private const string CA_HasPriv_SelectOnTempDB = "SELECTTEMPTABLE";
        private const string CA_HasPriv_AlterServerState = "ALTERSERVERSTATE";
        private const string CA_HasPriv_ViewServerState = "VIEWSERVERSTATE";
        private const string CA_HasPriv_AlterDatabase = "ALTER";

        /// <summary>
        /// Success and Message are per-Connection attributes in replies. An explicit Success of
        /// FALSE marks that profile as failed in IsErrorFound and GetPrivilege.
        /// </summary>
        private const string CA_SUCCESS = "Success";
        private const string CA_MESSAGE = "Message";
        private const string CA_LASTCONNECTIONTIME = "LastConnectionTime";
        private const string CA_PRIVILEGE = "Privilege";
        /// <summary>
        /// Display texts for the grid's Authentication column. StringToSQLSvrAuthMode maps them
        /// back to the enum and throws on any other text.
        /// </summary>
        private const string CA_AUTHMODE_WIN = "Windows";
        private const string CA_AUTHMODE_SQLServer = "SQL Server";
        private const string CA_CONNECTTODATABASE = "ConnectToDatabase";
        //Xml Attribute value type
        private const string CA_VALID = "Valid";
        /// <summary>
        /// Attributes of the License element written by CommandXMLWithLicense. ValidLicense and
        /// GetLicenseInfo read them from the first child of the reply.
        /// </summary>
        private const string CA_LICENSEKEY = "LicenseKey";
        private const string CA_SITEMESSAGE = "SiteMessage";
        private const string CA_BATEMESSAGE = "BetaMessage";
        private const string CA_KEYTYPE = "KeyType";
        private const string CA_VERSIONTYPE = "VersionType";
        private const string CA_EXPIRED = "Expired";
        private const string CA_DAYSLEFT = "DaysLeft";
        private const string CA_TRIALLEFT = "TrialLeft";
        private const string CA_QUANTITY = "Quantity";
        private const string CA_MAGNITUDEBASED = "MagnitudeBased";
        private const string CA_HasExpiredDate = "HasExpiredDate";
        /// <summary>
        /// Attributes of an IsConnected reply: Connected decides DONE or FAILED, and
        /// SingleConnection is passed on to the status dialog.
        /// </summary>
        private const string CA_CONNECTED = "Connected";
        private const string CA_SINGLECONNECT = "SingleConnection";

        //Xml Node Tags
        private const string CONST_NODE_VERSION_NUM = "VersionNumber";
        /// <summary>
        /// Element names under a Connection node in a RequestConnectInformation reply; their values
        /// go into the profile's version and language fields.
        /// </summary>
        private const string CONST_NODE_VERSION_STR = "VersionStr";
        private const string CONST_NODE_LANGUAGE = "Language";
        private const string CONST_NODE_VERSIONCATEGORY = "VersionCategory";
        //DLL PC constants
        private const string PC_CONSTRUCTPROFILE = "ConstructConnectionString";
        /// <summary>
        /// Command names placed in the root Name attribute. The Return names are what a reply's
        /// root must carry before the matching request reads its contents.
        /// </summary>
        private const string PC_RETURNCONSTRING = "ReturnConnectionString";
        private const string PC_NEWCONNECTION = "NewConnection";
        private const string PC_CHANGECONNECTION = "ChangeConnection";
        private const string PC_REQUESTPROFILE = "RequestConnectionProfile";
        private const string PC_CHECKCONNECTION = "CheckConnection";
        private const string PC_RETURNPROFILE = "ReturnConnectionProfile";
        private const string PC_REQCONNECTINFO = "RequestConnectInformation";
        private const string PC_RETCONNECTINFO = "ReturnConnectInformation";
        private const string PC_REMOVECONNECTION = "RemoveConnection";
        private const string PC_FREECONNECTION = "FreeConnection";
        private const string PC_GETPRIVILEGE = "GetPrivilege";
        private const string PC_RETURNPRIVILEGE = "ReturnGetPrivilege";
        private const string PC_GETSQLSERVERALIAS = "GetMSSQLAlias";
        private const string PC_REVERSECONNSTR = "ReverseConnectionString";
        private const string PC_RETCONNSTR = "ReturnConnectionString";
        private const string PC_PROMPTLICENSE = "PromptLicense";
        private const string PC_VALIDLICENSE = "ValidLicense";
        private const string PC_RETVALIDLICENSE = "ReturnValidLicense";
        private const string PC_GETLICENSE = "GetLicenseInfo";
        private const string PC_RETGETLICENSE = "ReturnGetLicenseInfo";
        private const string PC_ISCONNECTED = "IsConnected";
        private const string PC_RETURNCONNECTED = "ReturnIsConnected";
        private const string PC_SETLICENSE = "SetLicense";
        /// <summary>
        /// Name attribute and Value child of a Parameter element; CA_PARANAME has the same text as
        /// CA_NAME.
        /// </summary>
        private const string CA_PARANAME = "Name";
        private const string CA_PARAVALUE = "Value";
        
        private const string PC_RETURNGETPARAMVALUE = "ReturnGetParamValue";
        private const string PC_GETPARAMVALUE = "GetParamValue";
        private const string PC_SETPARAMVALUE = "SetParamValue";

        private const string PC_INITPARAM = "InitParam";
        private const string PC_RELOADPROFILE = "ReloadConnectionProfile";

        /// <summary>
        /// Upper-case texts compared after ToUpper, so replies may use any casing. AV_SQLSERVER
        /// fills the Type attribute of every command.
        /// </summary>
        private const string AV_TRUE = "TRUE";
        private const string AV_FALSE = "FALSE";
        private const string AV_SQLSERVER = "MSSQL";

        /// <summary>
        /// Column names of the profile grid built by InitializeDataTable, which UI code can bind
        /// to.
        /// </summary>
        public const string DTCN_LOGIN_NAME = "User";
        public const string DTCN_PIN = "Password";
        public const string DTCN_HOST = "Server";
        public const string DTCN_AUTHMODE = "Authentication";
        public const string DTCN_SAVEPIN = "SavePassword";
        public const string DTCN_LOOKUP_DISPLY = "LookupDisplay";
        public const string DTCN_PROFILE_STR = "ProfileString";
        public const string DTCN_MESSAGE = "Message";
        public const string DTCN_PRIVILEGE = "Privilege";
        public const string DTCN_LASTCONNECTIONTIME = "LastConnectionTime";

        /// <summary>
        /// Column captions matching the DTCN_ names above; a bound grid shows these.
        /// </summary>
        public const string DTCC_LOGIN_NAME = "User";
        public const string DTCC_PIN = "Password";
        public const string DTCC_HOST = "Server";
        public const string DTCC_CONNECTTODATABASE = "ConnectToDatabase";
        public const string DTCC_AUTHMODE = "Authentication";
        public const string DTCC_SAVEPIN = "Save password";
        public const string DTCC_LOOKUP_DISPLAY = "Lookup Display";
        public const string DTCC_MESSAGE = "Message";
        public const string DTCC_PRIVILEGE = "Privilege";
        public const string DTCC_PROFILE_STR = "Profile";
        public const string DTCC_LASTCONNECTIONTIME = "Last Connect";

        /// <summary>
        /// Shows the connection status dialog only when an owner form is set. Invoke runs
        /// ShowConnStatusProc on the form's UI thread and blocks until it returns, so worker
        /// threads can call this. Without an owner form nothing is shown.
        /// </summary>
        private static void ShowConnStatus(string aServerName, bool aSingleConnect)
        {
            if (OwnerForm != null)
            {
                ShowConnStatusHandler tmp = new ShowConnStatusHandler(ShowConnStatusProc);
                OwnerForm.Invoke(tmp, new object[] { aServerName, aSingleConnect });
            }
        }

        private delegate int CheckConnProfileHandler(List<string> aList);

        /// <summary>
        /// Runs on the owner form's thread through CheckConnProfileWithStatus and passes the
        /// dialog's return code through; DONE counts as success. The dialog is disposed when the
        /// method exits.
        /// </summary>
        private static int CheckConnProfileProc(List<string> aList)
        {
            using (frmCheckProfiles tmp = new frmCheckProfiles())
            {
                if (OwnerForm != null)
                {
                    tmp.Owner = OwnerForm;
                }
                return tmp.CheckProfileStringList(aList.ToArray());
            }
        }

        private delegate void ShowConnStatusHandler(string aServerName, bool aSingleConnect);
        /// <summary>
        /// Shows, repaints and closes the status form within one call. The finally block makes
        /// Close run even if Show or Refresh throws, and the using block disposes the form.
        /// </summary>
        private static void ShowConnStatusProc(string aServerName, bool aSingleConnect)
        {
            using (frmConnectStatus ConStat = new frmConnectStatus(aServerName, aSingleConnect))
            {
                try
                {
                    if (OwnerForm != null)
                    {
                        ConStat.Owner = OwnerForm;
                    }
                    ConStat.Show();
                    ConStat.Refresh();
                }
                finally
                {
                    ConStat.Close();
                }
            }
        }
        /// <summary>
        /// Win32 GetUserName, used by GetCurrentWinUser. Buffer and size are passed as arrays so
        /// the API can write the name and length back.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        static extern Boolean GetUserName([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]
			byte[] lpBuffer, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] 
			int[] nSize);

        /// <summary>
        /// Creates the pool object on first call and reuses it until FreeConnectionPool clears the
        /// field. Every public command calls this before touching FConnectionPool.
        /// </summary>
        private static void InitializeCOMReference()
        {
            if (FConnectionPool == null)
                FConnectionPool = new ConnectionPoolClass();

            if (FConnectionPool == null)
                throw new Exception(rsString.InilizeCOMError);
        }

        /// <summary>
        /// Opens the root Command element with Name set to the command and Type set to MSSQL. The
        /// element is left open so callers can add children; closing the writer then ends every
        /// open element.
        /// </summary>
        private static void CreateRootNode(string aCommand, XmlWriter aWriter)
        {
            aWriter.WriteStartElement(TConnectionManager.CO_COMMAND);
            aWriter.WriteAttributeString(TConnectionManager.CA_NAME, aCommand);
            aWriter.WriteAttributeString(TConnectionManager.CA_TYPE, TConnectionManager.AV_SQLSERVER);
        }

        /// <summary>
        /// Writes one Connection element. AuthMode and Save are attributes, using enum and bool
        /// ToString. User, Password, Server, an optional ConnectToDatabase and Profile follow as
        /// CDATA holding HTML-encoded text, which GetConnectionNodeValue decodes.
        /// </summary>
        private static void CreateConnectionProfileNode(ConnectionProfile aProfile, XmlWriter aWriter)
        {
            aWriter.WriteStartElement(TConnectionManager.CO_CONNECTION);
            aWriter.WriteAttributeString(TConnectionManager.CA_AUTHMODE, aProfile.AuthMode.ToString());
            aWriter.WriteAttributeString(TConnectionManager.CA_SAVEPASSWORD, aProfile.SavePin.ToString());

            aWriter.WriteStartElement(TConnectionManager.CA_USER);
            aWriter.WriteCData(TXMLOperator.HtmlEncode(aProfile.LoginName));
            aWriter.WriteEndElement();

            aWriter.WriteStartElement(TConnectionManager.CA_PASSWORD);
            // The password is encrypted with the class key before encoding, so plain text never
            // enters the command XML. RequestLoginInfo and RetrieveConnectionProfile decrypt it
            // with the same key.
            aWriter.WriteCData(TXMLOperator.HtmlEncode(Encryption(aProfile.Pin,true)));
            aWriter.WriteEndElement();

            aWriter.WriteStartElement(TConnectionManager.CA_SERVER);
            aWriter.WriteCData(TXMLOperator.HtmlEncode(aProfile.ServerName));
            aWriter.WriteEndElement();
            // An empty database, or the placeholder <Default>, is left out. ConstructDataTable
            // turns a missing value back into <Default>, so the placeholder round-trips without
            // ever being sent.
            if ((!String.IsNullOrEmpty(aProfile.ConnectToDatabase)) && (aProfile.ConnectToDatabase != "<Default>"))
            {
                aWriter.WriteStartElement(TConnectionManager.CA_CONNECTTODATABASE);
                aWriter.WriteCData(TXMLOperator.HtmlEncode(aProfile.ConnectToDatabase));
                aWriter.WriteEndElement();
            }
            aWriter.WriteStartElement(TConnectionManager.CA_PROFILESTRING);
            aWriter.WriteCData(TXMLOperator.HtmlEncode(aProfile.ProfileString));
            aWriter.WriteEndElement();

            aWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes a Connection element that holds only the profile string, the one value
        /// GetPrivilege sends to identify the profile.
        /// </summary>
        private static void CreateConnectionPrivilegeNode(ConnectionProfile aProfile, XmlWriter aWriter)
        {
            aWriter.WriteStartElement(TConnectionManager.CO_CONNECTION);
            aWriter.WriteStartElement(TConnectionManager.CA_PROFILESTRING);
            aWriter.WriteCData(TXMLOperator.HtmlEncode(aProfile.ProfileString));
            aWriter.WriteEndElement();
            aWriter.WriteEndElement();
        }

        /// <summary>
        /// Returns the reply root's Name attribute. A reply without one throws with the whole reply
        /// XML as the message, so a malformed reply surfaces here rather than as a silent mismatch.
        /// </summary>
        private static string GetXmlCommand(XmlDocument aDocument)
        {
            if (aDocument.DocumentElement.Attributes.GetNamedItem(CA_NAME) == null)
            {
                throw new Exception(aDocument.InnerXml);
            }
            return aDocument.DocumentElement.Attributes[CA_NAME].Value;
        }

        /// <summary>
        /// Reads an attribute from the root's aIndex-th child node. An index past the end, or a
        /// missing attribute, gives an empty string, so the ToUpper comparisons that follow are
        /// false instead of throwing. The index counts all child nodes of the root, so the expected
        /// nodes must be direct children in order.
        /// </summary>
        private static string GetXmlAttribute(XmlDocument aDocument, int aIndex, string aAttribute)
        {
            string tmpStr = String.Empty;
            XmlElement TempEle = aDocument.DocumentElement;
            if ((aIndex < TempEle.ChildNodes.Count) &&
                (TempEle.ChildNodes[aIndex].Attributes[aAttribute] != null))
                tmpStr = TempEle.ChildNodes[aIndex].Attributes[aAttribute].Value;
            return tmpStr;
        }

        /// <summary>
        /// Looks through the direct children of the root's aIndex-th child and returns the value of
        /// the first node named NodeName. An element yields its HTML-decoded CDATA text; any other
        /// node yields its Value. No match, or an index out of range, gives an empty string.
        /// </summary>
        private static string GetConnectionNodeValue(XmlDocument aDocument, int aIndex, string NodeName)
        {
            string tmpStr = String.Empty;
            XmlElement TempEle = aDocument.DocumentElement;
            if (aIndex < TempEle.ChildNodes.Count)
            {
                for (int i = 0; i < TempEle.ChildNodes[aIndex].ChildNodes.Count; i++)
                {
                    if (TempEle.ChildNodes[aIndex].ChildNodes[i].Name == NodeName)
                    {
                        if (TempEle.ChildNodes[aIndex].ChildNodes[i].NodeType == XmlNodeType.Element)
                        {
                            // Only CDATA content is read; an element whose first child is plain
                            // text leaves the result empty.
                            if (TempEle.ChildNodes[aIndex].ChildNodes[i].FirstChild.NodeType == XmlNodeType.CDATA)
                                tmpStr = TXMLOperator.HtmlDecode(TempEle.ChildNodes[aIndex].ChildNodes[i].FirstChild.Value);
                        }
                        else tmpStr = TempEle.ChildNodes[aIndex].ChildNodes[i].Value;
                        return tmpStr;
                    }
                }
            }
            return tmpStr;
        }

        /// <summary>
        /// Searches the whole document with //NodeName and reads the first match. RequestLoginInfo
        /// uses this for AuthMode, so the first AuthMode anywhere in the reply wins.
        /// </summary>
        private static string GetXmlNodeValue(XmlDocument aDocument, string NodeName)
        {
            string TmpStr = String.Empty;
            XmlNode TempNode = aDocument.SelectSingleNode("//" + NodeName);
            if (TempNode != null)
            {
                using (XmlNodeReader reader = new XmlNodeReader(TempNode))
                {
                    TmpStr = TXMLOperator.readNodeValue(reader);
                }
            }
            return TmpStr;
        }

        /// <summary>
        /// Unlike the document overload, this resolves NodeName relative to the given node, so only
        /// that Connection node's direct children are considered.
        /// </summary>
        private static string GetXmlNodeValue(XmlNode aDocument, string NodeName)
        {
            string TmpStr = String.Empty;
            XmlNode TempNode = aDocument.SelectSingleNode(NodeName);
            if (TempNode != null)
            {
                XmlNodeReader reader = new XmlNodeReader(TempNode);
                TmpStr = TXMLOperator.readNodeValue(reader);
            }
            return TmpStr;
        }

        /// <summary>
        /// Writes a Parameter element named after the key's enum value. The Value child appears
        /// only for a non-empty value, so get requests carry just the name.
        /// </summary>
        private static void CreateParameterNode(TParaBase.SSParameterKey aKeyName, string aValue,
            ref XmlWriter _Writer)
        {
            _Writer.WriteStartElement(CO_PARAMETER);
            _Writer.WriteAttributeString(CA_PARANAME, aKeyName.ToString());
            if (!String.IsNullOrEmpty(aValue))
            {
                _Writer.WriteStartElement(CA_PARAVALUE);
                _Writer.WriteCData(TXMLOperator.HtmlEncode(aValue));
                _Writer.WriteEndElement();
            }
            _Writer.WriteEndElement();
        }

        /// <summary>
        /// Builds the grid schema only when the table is null. An existing table is returned
        /// untouched, rows included.
        /// </summary>
        private static void InitializeDataTable(ref DataTable aDataTableGrid, string aDataTableName)
        {
            if (aDataTableGrid == null)
            {
                aDataTableGrid = new DataTable(aDataTableName);

                DataColumn LoginName = aDataTableGrid.Columns.Add(DTCN_LOGIN_NAME, typeof(string));
                LoginName.Caption = TConnectionManager.DTCC_LOGIN_NAME;
                DataColumn Pin = aDataTableGrid.Columns.Add(DTCN_PIN, typeof(string));
                Pin.Caption = TConnectionManager.DTCC_PIN;
                DataColumn Host = aDataTableGrid.Columns.Add(DTCN_HOST, typeof(string));
                Host.Caption = TConnectionManager.DTCC_HOST;
                DataColumn AuthMode = aDataTableGrid.Columns.Add(DTCN_AUTHMODE, typeof(string));
                AuthMode.Caption = TConnectionManager.DTCC_AUTHMODE;
                DataColumn SavePin = aDataTableGrid.Columns.Add(DTCN_SAVEPIN, typeof(Boolean));
                SavePin.Caption = TConnectionManager.DTCC_SAVEPIN;
                DataColumn LookupDisplay = aDataTableGrid.Columns.Add(DTCN_LOOKUP_DISPLY, typeof(string));
                LookupDisplay.Caption = TConnectionManager.DTCC_LOOKUP_DISPLAY;
                DataColumn Message = aDataTableGrid.Columns.Add(DTCN_MESSAGE, typeof(string));
                Message.Caption = TConnectionManager.DTCC_MESSAGE;
                DataColumn Privilege = aDataTableGrid.Columns.Add(DTCN_PRIVILEGE, typeof(string));
                Privilege.Caption = TConnectionManager.DTCC_PRIVILEGE;
                DataColumn LastConnectionTime = aDataTableGrid.Columns.Add(DTCN_LASTCONNECTIONTIME, typeof(DateTime));
                LastConnectionTime.Caption = TConnectionManager.DTCC_LASTCONNECTIONTIME;
                DataColumn pProfileString = aDataTableGrid.Columns.Add(DTCN_PROFILE_STR, typeof(string));
                pProfileString.Caption = TConnectionManager.DTCN_PROFILE_STR;
                DataColumn pConnectToDatabase = aDataTableGrid.Columns.Add(TConnectionManager.CA_CONNECTTODATABASE, typeof(string));
                pConnectToDatabase.Caption = TConnectionManager.CA_CONNECTTODATABASE;
            }
        }

        /// <summary>
        /// Rebuilds FConnectionTable from a ReturnConnectionProfile reply, adding one row per
        /// Connection element.
        /// </summary>
        private static void ConstructDataTable(XmlDocument aDocument)
        {
            int i;
            XmlElement TempEle = aDocument.DocumentElement;
            XmlNodeList TempChildList = TempEle.GetElementsByTagName(CO_CONNECTION);
            // LCID 1033 is en-US. Its date patterns are overridden so LastConnectionTime text is
            // read with the day before the month.
            CultureInfo Culture = new CultureInfo(1033);
            Culture.DateTimeFormat.FullDateTimePattern = "d/MM/yyyy h:mm:ss";
            Culture.DateTimeFormat.ShortDatePattern = "d/MM/yyyy";

            // Creates the cached table on first use; later calls reuse the same object.
            InitializeDataTable(ref FConnectionTable, INTERNALNAME);

            // Clearing the rows keeps the same table object, so any reference already held to
            // FConnectionTable sees the rebuilt rows.
            FConnectionTable.Rows.Clear();

            if (TempChildList.Count > 0)
            {
                // GetElementsByTagName collects Connection descendants, while GetXmlAttribute and
                // GetConnectionNodeValue index the root's children. The two lists line up only
                // when the Connection elements are the root's only children, in order.
                for (i = 0; i < TempChildList.Count; i++)
                {
                    ConnectionProfile aProfile = new ConnectionProfile();
                    // The password is never loaded into the grid; rows built here always have an
                    // empty Password column.
                    aProfile.Pin = String.Empty;

                    // The AuthMode text must be an enum name. A missing node yields an empty
                    // string, and Enum.Parse then throws, which stops the whole rebuild.
                    aProfile.AuthMode = (SQLSvrAuthMode)Enum.Parse(typeof(SQLSvrAuthMode), GetXmlNodeValue(TempChildList[i], CA_AUTHMODE));
                    // Only TRUE, in any case, means the password is saved; a missing Save
                    // attribute reads as false.
                    if (GetXmlAttribute(aDocument, i, CA_SAVEPASSWORD).ToUpper() == AV_TRUE)
                        aProfile.SavePin = true;
                    else
                        aProfile.SavePin = false;

                    aProfile.PrivilegeUser = GetConnectionNodeValue(aDocument, i, CA_PRIVILEGE);
                    aProfile.LoginName = GetConnectionNodeValue(aDocument, i, CA_USER);
                    aProfile.ServerName = GetConnectionNodeValue(aDocument, i, CA_SERVER);
                    aProfile.ConnectToDatabase = GetConnectionNodeValue(aDocument, i, CA_CONNECTTODATABASE);
                    if (string.IsNullOrEmpty(aProfile.ConnectToDatabase))
                    {
                        aProfile.ConnectToDatabase = "<Default>";
                    }
                    aProfile.ProfileString = GetConnectionNodeValue(aDocument, i, CA_PROFILESTRING);

                    //Display Connection information in dialog
                    aProfile.ErrorMessage = GetConnectionNodeValue(aDocument, i, CA_MESSAGE);
                    aProfile.LastConnectionTime = DateTime.MinValue;
                    // When parsing fails, TryParse sets the out value to DateTime.MinValue.
                    // AddDataTableRow stores that as DBNull, so a missing or malformed time shows
                    // as blank.
                    DateTime.TryParse(GetConnectionNodeValue(aDocument, i, CA_LASTCONNECTIONTIME), Culture.DateTimeFormat, DateTimeStyles.None, out aProfile.LastConnectionTime);
                    AddDataTableRow(aProfile, ref FConnectionTable);
                }
            }
        }

        /// <summary>
        /// Sets the grid's display text to the server followed by the login in parentheses; SRV1
        /// and sa give SRV1 (sa).
        /// </summary>
        private static void BuildConnectString(ref ConnectionProfile aProfile)
        {
            aProfile.LookupDisplay = aProfile.ServerName + " (" + aProfile.LoginName + ")";
        }

        public static string BuildConnectProfileString(ConnectionProfile aProfile)
        {
            return BuildConnectProfileString(aProfile.ServerName, aProfile.ConnectToDatabase, aProfile.LoginName, aProfile.AuthMode);
        }

        /// <summary>
        /// Builds a profile key of the form ConnectionProfile_user@server(mode), with ,database
        /// appended to the user when a database is given. For sa on SRV1 with a SQL login and no
        /// database it gives ConnectionProfile_sa@SRV1(SQLNative). With database Sales it gives
        /// ConnectionProfile_sa,Sales@SRV1(SQLNative).
        /// </summary>
        public static string BuildConnectProfileString(string aSever, string aConnectToDatabase, string aUserName, SQLSvrAuthMode aMode)
        {
            if (String.IsNullOrEmpty(aUserName) && aMode == SQLSvrAuthMode.Windows)
            {
                aUserName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            }
            if (String.IsNullOrEmpty(aConnectToDatabase))
            {
                return string.Format("ConnectionProfile_{0}@{1}({2})", aUserName, aSever,
                    aMode == SQLSvrAuthMode.SQLServer ? "SQLNative" : "WindowsAuth");
            }
            else
            {
                return string.Format("ConnectionProfile_{0}@{1}({2})", aUserName + "," + aConnectToDatabase, aSever,
                    aMode == SQLSvrAuthMode.SQLServer ? "SQLNative" : "WindowsAuth");
            }
        }

        /// <summary>
        /// Maps the enum to the grid's display text; any value outside the two known modes throws,
        /// with the value in the message.
        /// </summary>
        private static string SQLSvrAuthModeToString(SQLSvrAuthMode aMode)
        {
            string tmpStr = String.Empty;
            switch (aMode)
            {
                case SQLSvrAuthMode.SQLServer:
                    tmpStr = TConnectionManager.CA_AUTHMODE_SQLServer;
                    break;
                case SQLSvrAuthMode.Windows:
                    tmpStr = TConnectionManager.CA_AUTHMODE_WIN;
                    break;
                default:
                    throw new Exception(
                        String.Concat(
                            "Error at SQLSvrAuthModeToString function. Unknown mode -> ", aMode));
            }
            return tmpStr;
        }

        /// <summary>
        /// Inverse of SQLSvrAuthModeToString. Matching is exact and case-sensitive, so any other
        /// text, including an enum name, throws.
        /// </summary>
        public static SQLSvrAuthMode StringToSQLSvrAuthMode(string aSQLSvrAuthMode)
        {
            SQLSvrAuthMode tmpSQLSvrAuthMode = SQLSvrAuthMode.SQLServer;
            switch (aSQLSvrAuthMode)
            {
                case CA_AUTHMODE_SQLServer:
                    tmpSQLSvrAuthMode = SQLSvrAuthMode.SQLServer;
                    break;
                case CA_AUTHMODE_WIN:
                    tmpSQLSvrAuthMode = SQLSvrAuthMode.Windows;
                    break;
                default:
                    throw new Exception(
                        String.Concat(
                            "Error at StringToSQLSvrAuthMode function. Unknown mode -> ", aSQLSvrAuthMode));
            }
            return tmpSQLSvrAuthMode;
        }

        /// <summary>
        /// Appends one grid row built from a profile, refreshing LookupDisplay first.
        /// Authentication is stored as display text, and a LastConnectionTime of DateTime.MinValue
        /// becomes DBNull.
        /// </summary>
        private static void AddDataTableRow(ConnectionProfile aProfile, ref DataTable aDataTable)
        {
            DataRow TempRow = aDataTable.NewRow();
            BuildConnectString(ref aProfile);

            TempRow[DTCN_LOGIN_NAME] = aProfile.LoginName;
            TempRow[DTCN_PIN] = aProfile.Pin;
            TempRow[DTCN_HOST] = aProfile.ServerName;
            TempRow[TConnectionManager.CA_CONNECTTODATABASE] = aProfile.ConnectToDatabase;
            TempRow[DTCN_AUTHMODE] = SQLSvrAuthModeToString(aProfile.AuthMode);
            TempRow[DTCN_SAVEPIN] = aProfile.SavePin;
            TempRow[DTCN_LOOKUP_DISPLY] = aProfile.LookupDisplay;
            TempRow[DTCN_PROFILE_STR] = aProfile.ProfileString;
            TempRow[DTCN_MESSAGE] = aProfile.ErrorMessage;
            TempRow[DTCN_PRIVILEGE] = aProfile.PrivilegeUser;
            if (aProfile.LastConnectionTime == DateTime.MinValue)
            {
                TempRow[DTCN_LASTCONNECTIONTIME] = DBNull.Value;
            }
            else
            {
                TempRow[DTCN_LASTCONNECTIONTIME] = aProfile.LastConnectionTime;
            }
            aDataTable.Rows.Add(TempRow);
        }

        /// <summary>
        /// Walks the Connection nodes of a reply and marks each matching entry of aProfile, by
        /// position, as valid or failed. aProfile needs at least as many entries as the reply has
        /// Connection nodes. Returns true when at least one node failed.
        /// </summary>
        private static bool IsErrorFound(ref ConnectionProfile[] aProfile, XmlDocument aDocument)
        {
            bool tmpBool = false;
            int i;
            XmlElement TempEle = aDocument.DocumentElement;
            XmlNodeList TempChildList = TempEle.GetElementsByTagName(CO_CONNECTION);
            if (TempChildList.Count > 0)
            {
                for (i = 0; i < TempChildList.Count; i++)
                {
                    // Only an explicit FALSE marks a failure; a missing Success attribute counts
                    // as success.
                    if (GetXmlAttribute(aDocument, i, CA_SUCCESS).ToUpper() == AV_FALSE)
                    {
                        // For a failed node the profile is overwritten from the reply, including
                        // the error message and privilege text that BuildErrorDataTable later
                        // shows.
                        aProfile[i].AuthMode = (SQLSvrAuthMode)Enum.Parse(typeof(SQLSvrAuthMode), GetXmlNodeValue(TempChildList[i], CA_AUTHMODE));
                        if (GetXmlAttribute(aDocument, i, CA_SAVEPASSWORD).ToUpper() == AV_TRUE)
                            aProfile[i].SavePin = true;
                        else
                            aProfile[i].SavePin = false;

                        aProfile[i].LoginName = GetConnectionNodeValue(aDocument, i, CA_USER);
                        aProfile[i].ServerName = GetConnectionNodeValue(aDocument, i, CA_SERVER);
                        aProfile[i].ConnectToDatabase = GetConnectionNodeValue(aDocument, i, CA_CONNECTTODATABASE);
                        aProfile[i].ProfileString = GetConnectionNodeValue(aDocument, i, CA_PROFILESTRING);
                        aProfile[i].ErrorMessage = GetConnectionNodeValue(aDocument, i, CA_MESSAGE);
                        aProfile[i].PrivilegeUser = GetConnectionNodeValue(aDocument, i, CA_PRIVILEGE);
                        aProfile[i].Vaild = false;
                        tmpBool = true;
                    }
                    else
                    {
                        // A successful node keeps its other fields; only the message is cleared
                        // and Vaild is set.
                        aProfile[i].ErrorMessage = String.Empty;
                        aProfile[i].Vaild = true;
                    }
                }
            }
            return tmpBool;
        }

        /// <summary>
        /// Returns true when the first Connection child of the document's first node has Success
        /// equal to TRUE, ignoring case. If there is no such node, returns false.
        /// </summary>
        public static bool IsSuccessFind(XmlDocument aXML)
        {
            XmlNode TmpNode = aXML.FirstChild.SelectSingleNode(CO_CONNECTION);
            if (TmpNode != null)
            {
                XmlNodeReader reader = new XmlNodeReader(TmpNode);
                reader.MoveToContent();
                string tmpStr = reader.GetAttribute(CA_SUCCESS).ToUpper();
                return (String.Compare(tmpStr, AV_TRUE, true) == 0);
            }
            return false;
        }

        /// <summary>
        /// Shared body of NewConnection and ModifyConnection. On success it stores the pool's
        /// profile string in aProfile, refreshes the cache, copies it into aDataTable, sets Vaild
        /// and raises OnConnected. On failure aProfile receives the error details and aDataTable is
        /// left unchanged.
        /// </summary>
        private static int SubmitConnectionCommand(string aCommand, ref ConnectionProfile aProfile, ref DataTable aDataTable)
        {
            int tmpInt = FAILED;

            ConnectionProfile[] tmpConnProfile = new ConnectionProfile[1];
            string tmpCommand = CommandXMLWithProfile(aCommand, aProfile);

            InitializeCOMReference();
            if (FConnectionPool != null)
            {
                if (aCommand == PC_NEWCONNECTION)
                {
                    // The status dialog is shown only for new connections; modifications run
                    // without it.
                    ShowConnStatus(aProfile.ServerName, true);
                }
                string tmpStr = FConnectionPool.Execute(tmpCommand);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(tmpStr);

                // These fields are reset before parsing so a previous call's profile string or
                // error cannot carry over into this result.
                aProfile.ProfileString = String.Empty;
                aProfile.ErrorMessage = String.Empty;
                aProfile.Vaild = false;

                // A one-element array lets IsErrorFound, which works on arrays, fill in failure
                // details; they are written back to aProfile in the else branch.
                tmpConnProfile[0] = aProfile;

                if (!IsErrorFound(ref tmpConnProfile, doc))
                {
                    aProfile.ProfileString = GetConnectionNodeValue(doc, 0, CA_PROFILESTRING);
                    // Passing the cache by reference rebuilds it in place. The copy handed back
                    // keeps the caller's table separate from the cache.
                    RetrieveConnectionProfile(ref FConnectionTable);
                    aDataTable = FConnectionTable.Copy();
                    aProfile.Vaild = true;
                    tmpInt = DONE;

                    //Fire event
                    if (OnConnected != null)
                    {
                        OnConnected(aProfile);
                    }
                }
                else
                {
                    aProfile = tmpConnProfile[0];
                }
            }
            return tmpInt;
        }

        /// <summary>
        /// Creates the error table if needed and adds a row for each profile whose Vaild is false;
        /// valid profiles are skipped.
        /// </summary>
        private static void BuildErrorDataTable(ConnectionProfile[] aProfile, ref DataTable aTempDT)
        {
            InitializeDataTable(ref aTempDT, TEMPERRDTNAME);
            foreach (ConnectionProfile tmpPro in aProfile)
            {
                if (!tmpPro.Vaild)
                {
                    AddDataTableRow(tmpPro, ref aTempDT);
                }
            }
        }

        private static void InitializeSessionArray()
        {
            if (FArrSession == null)
                FArrSession = new ArrayList();
        }

        /// <summary>
        /// Opens a new SqlConnection for a profile string after looking up its login details with
        /// RequestLoginInfo. Returns null if that lookup fails. Pooling is off, so each call yields
        /// its own physical session, and the caller owns disposing it.
        /// </summary>
        private static SqlConnection CreateSqlConnection(string aProfileString, string aInitialCatalog)
        {
            ConnectionProfile[] tmpProfile = new ConnectionProfile[1];
            tmpProfile[0] = new ConnectionProfile();
            tmpProfile[0].LoginName = String.Empty;
            tmpProfile[0].Pin = String.Empty;
            tmpProfile[0].ServerName = String.Empty;
            tmpProfile[0].AuthMode = SQLSvrAuthMode.SQLServer;
            tmpProfile[0].SavePin = false;
            tmpProfile[0].ProfileString = aProfileString;

            if (RequestLoginInfo(ref tmpProfile[0]) == DONE)
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.ApplicationName = System.Windows.Forms.Application.ProductName;
                builder.Pooling = false;
                builder.DataSource = tmpProfile[0].ServerName;
                // The profile's own database, if it has one, becomes the default catalog. For
                // example, with profile database Sales and aInitialCatalog HR, Azure gets
                // InitialCatalog HR in the string. Elsewhere the connection opens on Sales and
                // then switches to HR. If aInitialCatalog is empty or equals Sales, neither step
                // runs.
                if (!String.IsNullOrEmpty(tmpProfile[0].ConnectToDatabase))
                {
                    builder.InitialCatalog = tmpProfile[0].ConnectToDatabase;
                }
                //in azure environment, it need to connect to initital database of profile
                if (!String.IsNullOrEmpty(aInitialCatalog) && aInitialCatalog != tmpProfile[0].ConnectToDatabase
                    && tmpProfile[0].DBEdition == DBEditions.SQLAzure)
                {
                    builder.InitialCatalog = aInitialCatalog;
                }
                // SQL logins put the user and decrypted password into the connection string, and
                // Windows mode uses integrated security. Any other mode sets neither.
                switch (tmpProfile[0].AuthMode)
                {
                    case SQLSvrAuthMode.SQLServer:
                        builder.UserID = tmpProfile[0].LoginName;
                        builder.Password = tmpProfile[0].Pin;
                        break;
                    case SQLSvrAuthMode.Windows:
                        builder.IntegratedSecurity = true;
                        break;
                }
                SqlConnection tmpConn = new SqlConnection(builder.ToString());
                try
                {
                    tmpConn.Open();
                    //set db connect to the database selected withe cmdb connection profile
                    if (!String.IsNullOrEmpty(aInitialCatalog) && aInitialCatalog != tmpProfile[0].ConnectToDatabase
                        && tmpProfile[0].DBEdition != DBEditions.SQLAzure)
                    {
                        tmpConn.ChangeDatabase(aInitialCatalog);
                    }
                }
                catch (Exception Ex)
                {
                    // A failed open or database switch disposes the connection and rethrows as
                    // ConnException, carrying only the original message.
                    tmpConn.Dispose();
                    throw new ConnException(Ex.Message);
                }
                return tmpConn;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Asks the pool whether the profiles are connected and returns DONE only for a
        /// ReturnIsConnected reply with Connected TRUE. A FALSE reply also fills Host, ShowStatus
        /// and SingleConnect for the status dialog. Any other answer returns FAILED with the
        /// defaults: no status and a single connection.
        /// </summary>
        private static int IsConnected(ConnectionProfile[] aProfileList, out string Host, out bool ShowStatus, out bool SingleConnect)
        {
            int tmpInt = FAILED;
            Host = String.Empty;
            ShowStatus = false;
            SingleConnect = true;

            string tmpCommand = CommandXMLWithProfiles(PC_ISCONNECTED, aProfileList);
            InitializeCOMReference();
            if (FConnectionPool != null)
            {
                string tmpStrRet = FConnectionPool.Execute(tmpCommand);
                XmlDocument tmpRetDoc = new XmlDocument();
                tmpRetDoc.LoadXml(tmpStrRet);
                if (GetXmlCommand(tmpRetDoc) == PC_RETURNCONNECTED)
                {
                    string tmpStr = GetXmlAttribute(tmpRetDoc, 0, CA_CONNECTED).ToUpper();
                    if (tmpStr == AV_FALSE)
                    {
                        ShowStatus = true;
                        if (GetXmlAttribute(tmpRetDoc, 0, CA_SINGLECONNECT).ToUpper() == AV_FALSE)
                            SingleConnect = false;
                        Host = GetConnectionNodeValue(tmpRetDoc, 0, CA_SERVER);
                    }
                    else if (tmpStr == AV_TRUE)
                    {
                        tmpInt = DONE;
                    }
                }
            }
            return tmpInt;
        }

        #region XML Command Functions
        /// <summary>
        /// Builds a command with no children, for requests that need only a name such as
        /// FreeConnection, RequestConnectionProfile and the licensing calls. Close inside the using
        /// block ends the open root element before the text is read.
        /// </summary>
        private static string CommandXML(string aCommand)
        {
            StringBuilder tmpStr = new StringBuilder();
            using (XmlWriter TmpWriter = XmlWriter.Create(tmpStr, TXMLOperator.InterWriteSettings))
            {
                CreateRootNode(aCommand, TmpWriter);
                TmpWriter.Close();
            }
            return tmpStr.ToString();
        }

        /// <summary>
        /// Builds a command carrying one Connection element for the profile, password encrypted.
        /// </summary>
        private static string CommandXMLWithProfile(string aCommand, ConnectionProfile aProfile)
        {
            StringBuilder tmpStr = new StringBuilder();
            using (XmlWriter TmpWriter = XmlWriter.Create(tmpStr, TXMLOperator.InterWriteSettings))
            {
                CreateRootNode(aCommand, TmpWriter);
                CreateConnectionProfileNode(aProfile, TmpWriter);
                TmpWriter.Close();
            }
            return tmpStr.ToString();
        }

        /// <summary>
        /// Builds one command with a Connection element for each profile, in array order; reply
        /// nodes are later matched to the array by the same position.
        /// </summary>
        private static string CommandXMLWithProfiles(string aCommand, ConnectionProfile[] aProfile)
        {
            StringBuilder tmpStr = new StringBuilder();
            using (XmlWriter TmpWriter = XmlWriter.Create(tmpStr, TXMLOperator.InterWriteSettings))
            {
                CreateRootNode(aCommand, TmpWriter);
                foreach (ConnectionProfile tmpPro in aProfile)
                {
                    CreateConnectionProfileNode(tmpPro, TmpWriter);
                }
                TmpWriter.Close();
            }
            return tmpStr.ToString();
        }

        /// <summary>
        /// Builds a command whose Connection element holds only the profile string.
        /// </summary>
        private static string CommandXMLWithPrivilege(string aCommand, ConnectionProfile aProfile)
        {
            StringBuilder tmpStr = new StringBuilder();
            using (XmlWriter TmpWriter = XmlWriter.Create(tmpStr, TXMLOperator.InterWriteSettings))
            {
                CreateRootNode(aCommand, TmpWriter);
                CreateConnectionPrivilegeNode(aProfile, TmpWriter);
                TmpWriter.Close();
            }
            return tmpStr.ToString();
        }

        /// <summary>
        /// With an empty key no License element is written, so the command carries only its name.
        /// </summary>
        private static string CommandXMLWithLicense(string aCommand, string aKey, string aSiteMsg, string aKeyType)
        {
            StringBuilder tmpStr = new StringBuilder();
            using (XmlWriter TmpWriter = XmlWriter.Create(tmpStr, TXMLOperator.InterWriteSettings))
            {
                CreateRootNode(aCommand, TmpWriter);
                if (aKey != "")
                {
                    TmpWriter.WriteStartElement(CO_LICENSE);
                    TmpWriter.WriteAttributeString(TConnectionManager.CA_LICENSEKEY, aKey);
                    TmpWriter.WriteAttributeString(TConnectionManager.CA_SITEMESSAGE, aSiteMsg);
                    TmpWriter.WriteAttributeString(TConnectionManager.CA_KEYTYPE, aKeyType);
                    TmpWriter.WriteEndElement();
                }
                TmpWriter.Close();
            }
            return tmpStr.ToString();
        }
        #endregion
        #region Public Command
        /// <summary>
        /// Adds a new profile with the status dialog shown; SubmitConnectionCommand describes how
        /// aProfile and aDataTable are filled.
        /// </summary>
        public static int NewConnection(ref ConnectionProfile aProfile, ref DataTable aDataTable)
        {
            // Register the assembly/com registry entries
            if (!ConnAsmHelper.RegInfoExists())
                ConnAsmHelper.Register();
            return SubmitConnectionCommand(PC_NEWCONNECTION, ref aProfile, ref aDataTable);
        }


        /// <summary>
        /// Same flow as NewConnection but sends ChangeConnection, with no registration check and no
        /// status dialog.
        /// </summary>
        public static int ModifyConnection(ref ConnectionProfile aProfile, ref DataTable aDataTable)
        {
            return SubmitConnectionCommand(PC_CHANGECONNECTION, ref aProfile, ref aDataTable);
        }

        /// <summary>
        /// Sends RemoveConnection and returns DONE whenever the pool exists. The reply is not read,
        /// so DONE means only that the command was sent.
        /// </summary>
        public static int RemoveConnection(ConnectionProfile aProfile)
        {
            int tmpInt = FAILED;
            string tmpCommand = CommandXMLWithProfile(PC_REMOVECONNECTION, aProfile);
            InitializeCOMReference();
            if (FConnectionPool != null)
            {
                FConnectionPool.Execute(tmpCommand);
                tmpInt = DONE;
            }
            return tmpInt;
        }

        /// <summary>
        /// Sends FreeConnection without reading any reply.
        /// </summary>
        public static void FreeConnection()
        {
            string tmpCommand = CommandXML(PC_FREECONNECTION);
            InitializeCOMReference();
            if (FConnectionPool != null)
                FConnectionPool.Execute(tmpCommand);
        }

        /// <summary>
        /// Fetches all saved profiles. On a ReturnConnectionProfile reply it rebuilds
        /// FConnectionTable and copies it to aDataTable unless aDataTable already is that table.
        /// Otherwise it returns FAILED and leaves aDataTable alone. aDataTable must not be null,
        /// because its TableName is read.
        /// </summary>
        public static int RetrieveConnectionProfile(ref DataTable aDataTable)
        {
            int tmpInt = FAILED;
            string tmpCommand = CommandXML(PC_REQUESTPROFILE);
            InitializeCOMReference();
            if (FConnectionPool != null)
            {
                string tmpStr = FConnectionPool.Execute(tmpCommand);
                XmlDocument tmpDoc = new XmlDocument();
                tmpDoc.LoadXml(tmpStr);
                if (GetXmlCommand(tmpDoc) == PC_RETURNPROFILE)
                {
                    ConstructDataTable(tmpDoc);
                    // When SubmitConnectionCommand passes FConnectionTable itself, the name
                    // matches and Equals is true, so no copy is made. A caller's fresh DataTable
                    // has a different name and receives a copy.
                    if ((aDataTable.TableName != INTERNALNAME) || !aDataTable.Equals(FConnectionTable))
                        aDataTable = FConnectionTable.Copy();
                    tmpInt = DONE;
                }
            }
            return tmpInt;
        }

        /// <summary>
        /// Checks one or more profiles and loads login details for the first. Returns DONE only
        /// when every profile passes and RequestLoginInfo succeeds for aProfile[0]. Otherwise
        /// aDataTable receives a table of just the failed profiles.
        /// </summary>
        public static int CheckAndGetProfile(ref ConnectionProfile[] aProfile, ref DataTable aDataTable)
        {
            // Register the assembly/com registry entries
            if (!ConnAsmHelper.RegInfoExists())
                ConnAsmHelper.Register();

            int tmpInt = FAILED;
            bool showStatus = false;
            bool singleConnect = true;
            string tmpStr = "";

            // IsConnected also creates the pool object, which the null test below relies on. The
            // flag is captured before the check so OnConnected fires only for profiles that were
            // not already connected.
            bool isNotConnected = (IsConnected(aProfile, out tmpStr, out showStatus, out singleConnect) == FAILED);
            string tmpCommand = CommandXMLWithProfiles(PC_CHECKCONNECTION, aProfile);
            if (FConnectionPool != null)
            {
                // The status dialog appears only when IsConnected answered FALSE, using the host
                // and single-connection flag it returned.
                if (showStatus)
                    ShowConnStatus(tmpStr, singleConnect);
                string tmpStrRet = FConnectionPool.Execute(tmpCommand);
                XmlDocument tmpRetDoc = new XmlDocument();
                tmpRetDoc.LoadXml(tmpStrRet);
                if (IsErrorFound(ref aProfile, tmpRetDoc))
                {
                    DataTable aTempDataTable = null;
                    BuildErrorDataTable(aProfile, ref aTempDataTable);
                    aDataTable = aTempDataTable.Copy();
                }
                else
                {
                    // Only the first profile's login details are loaded; the others are checked
                    // but their details are not filled.
                    tmpInt = RequestLoginInfo(ref aProfile[0]);

                    //In case the selected database is not exist, while connect failed.
                    if (tmpInt == FAILED)
                    {
                        DataTable aTempDataTable = null;
                        BuildErrorDataTable(aProfile, ref aTempDataTable);
                        aDataTable = aTempDataTable.Copy();
                    }
                }
            }
            
            
            if (tmpInt == DONE)
            {
                // On success, records the ConnectionManager module with the first profile's
                // version string in ModuleDBVerUsage.
                AddModuleVersionPairToList(TBaseCommon.ProductModule.ConnectionManager.ToString(), aProfile[0].DBVersionStr);
                
                //Fire event
                if (isNotConnected && (OnConnected != null))
                {
                    // Every profile in the array is reported, not just the first.
                    foreach (ConnectionProfile tmpPro in aProfile)
                    {
                        OnConnected(tmpPro);
                    }
                }
            }
            
            return tmpInt;
        }

        /// <summary>
        /// Wraps raw profile strings in otherwise empty profiles and returns true only when the
        /// pool answers Connected TRUE.
        /// </summary>
        public static bool IsConnected(string[] aProfileList)
        {
            ConnectionProfile[] tmpProfile = new ConnectionProfile[aProfileList.Length];
            for (int i = 0; i < aProfileList.Length; i++)
            {
                tmpProfile[i] = new ConnectionProfile();
                tmpProfile[i].ProfileString = aProfileList[i];
            }
            string s;
            bool b;
            return IsConnected(tmpProfile, out s, out b, out b) == DONE;
        }

        /// <summary>
        /// Returns one profile per Connection child of the document's first node. Each node is
        /// reloaded into its own document so that the //Connection search in
        /// RetrieveConnectionProfile finds that node rather than the reply's first one.
        /// </summary>
        private static List<ConnectionProfile> RetrieveConnectionProfiles(XmlDocument aXml)
        {
            XmlNodeList nl = aXml.FirstChild.SelectNodes(CO_CONNECTION);
            List<ConnectionProfile> rt = new List<ConnectionProfile>(nl.Count);

            foreach (XmlNode item in nl)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(item.OuterXml);
                rt.Add(RetrieveConnectionProfile(doc));
            }
            return rt;
        }

        /// <summary>
        /// Builds a profile from the first Connection element anywhere in the document. It reads
        /// the Save attribute, then the AuthMode, Server, User, Password (decrypted) and Profile
        /// child elements when they are present; absent children leave defaults. It finishes by
        /// filling LookupDisplay.
        /// </summary>
        private static ConnectionProfile RetrieveConnectionProfile(XmlDocument aXML)
        {
            ConnectionProfile tmpRetConnProfile = new ConnectionProfile();
            XmlNode TmpNode = aXML.SelectSingleNode(String.Concat("//", CO_CONNECTION));
            if (TmpNode != null)
            {
                XmlNodeReader reader;
                reader = new XmlNodeReader(TmpNode);
                reader.MoveToContent();
                // The Save attribute is required. If it is missing, GetAttribute returns null
                // and ToUpper throws.
                string tmpStr = reader.GetAttribute(CA_SAVEPASSWORD).ToUpper();
                tmpRetConnProfile.SavePin = (String.Compare(tmpStr, AV_TRUE, true) == 0);

                XmlNode TmpNode1 = TmpNode.SelectSingleNode(CA_AUTHMODE);
                if (TmpNode1 != null)
                {
                    reader = new XmlNodeReader(TmpNode1);
                    string tmpAuthMode = TXMLOperator.readNodeValue(reader);
                    // Only the exact text Windows selects Windows authentication; any other value
                    // falls back to SQL Server.
                    if (tmpAuthMode == CA_AUTHMODE_WIN)
                        tmpRetConnProfile.AuthMode = SQLSvrAuthMode.Windows;
                    else
                        tmpRetConnProfile.AuthMode = SQLSvrAuthMode.SQLServer;
                }

                TmpNode1 = TmpNode.SelectSingleNode(CA_SERVER);
                if (TmpNode1 != null)
                {
                    reader = new XmlNodeReader(TmpNode1);
                    tmpRetConnProfile.ServerName = TXMLOperator.readNodeValue(reader);
                }

                TmpNode1 = TmpNode.SelectSingleNode(CA_USER);
                if (TmpNode1 != null)
                {
                    reader = new XmlNodeReader(TmpNode1);
                    tmpRetConnProfile.LoginName = TXMLOperator.readNodeValue(reader);
                }

                TmpNode1 = TmpNode.SelectSingleNode(CA_PASSWORD);
                if (TmpNode1 != null)
                {
                    reader = new XmlNodeReader(TmpNode1);
                    tmpStr = TXMLOperator.readNodeValue(reader);
                    tmpRetConnProfile.Pin = Encryption(tmpStr, false);
                }

                TmpNode1 = TmpNode.SelectSingleNode(CA_PROFILESTRING);
                if (TmpNode1 != null)
                {
                    reader = new XmlNodeReader(TmpNode1);
                    tmpRetConnProfile.ProfileString = TXMLOperator.readNodeValue(reader);
                }

                BuildConnectString(ref tmpRetConnProfile);
            }

            return tmpRetConnProfile;
        }

        /// <summary>
        /// Returns the profile's current schema from RequestLoginInfo, or an empty string when the
        /// lookup fails.
        /// </summary>
        public static string GetCurrentSchema(string aProfileString)
        {
            string tmpStr = string.Empty;
            ConnectionProfile tmpProfile = new ConnectionProfile();
            tmpProfile.ProfileString = aProfileString;
            tmpProfile.CurrentSchema = String.Empty;

            if (RequestLoginInfo(ref tmpProfile) == DONE)
                tmpStr = tmpProfile.CurrentSchema;
            return tmpStr;
        }

        /// <summary>
        /// Asks the pool for a profile's full login details and copies them into aProfile. The
        /// result is DONE only when the password decrypts. If decrypting throws, Pin becomes null
        /// and FAILED is returned, but the other fields are still filled. Without a pool, aProfile
        /// is untouched.
        /// </summary>
        public static int RequestLoginInfo(ref ConnectionProfile aProfile)
        {
            int tmpInt = FAILED;
            string tmpCommand = CommandXMLWithProfile(PC_REQCONNECTINFO, aProfile);
            InitializeCOMReference();
            if (FConnectionPool != null)
            {
                string tmpStr = FConnectionPool.Execute(tmpCommand);
                XmlDocument tmpRetDoc = new XmlDocument();
                tmpRetDoc.LoadXml(tmpStr);
                aProfile.LoginName = GetConnectionNodeValue(tmpRetDoc, 0, CA_USER);
                try
                {
                    aProfile.Pin = Encryption(GetConnectionNodeValue(tmpRetDoc, 0, CA_PASSWORD), false);
                    tmpInt = DONE;
                }
                catch
                {
                    aProfile.Pin = null;
                    tmpInt = FAILED;
                }

                aProfile.ServerName = GetConnectionNodeValue(tmpRetDoc, 0, CA_SERVER);
                aProfile.ConnectToDatabase = GetConnectionNodeValue(tmpRetDoc, 0, CA_CONNECTTODATABASE);
                aProfile.CurrentSchema = GetConnectionNodeValue(tmpRetDoc, 0, CA_CURRENTSCHEMA);
                // AuthMode comes from the first AuthMode node anywhere in the reply and must be an
                // enum name. If it is missing, Enum.Parse throws out of this method.
                aProfile.AuthMode = (SQLSvrAuthMode)Enum.Parse(typeof(SQLSvrAuthMode), GetXmlNodeValue(tmpRetDoc, CA_AUTHMODE));
                aProfile.DBVersionNumber = GetConnectionNodeValue(tmpRetDoc, 0, CONST_NODE_VERSION_NUM);
                aProfile.DBVersionStr = GetConnectionNodeValue(tmpRetDoc, 0, CONST_NODE_VERSION_STR);
                aProfile.DefLanguage = GetConnectionNodeValue(tmpRetDoc, 0, CONST_NODE_LANGUAGE);
                aProfile.DBVersionCategory = GetConnectionNodeValue(tmpRetDoc, 0, CONST_NODE_VERSIONCATEGORY);

                BuildConnectString(ref aProfile);
            }
            return tmpInt;
        }

        /// <summary>
        /// Returns the decrypted password, or an empty string when the lookup fails.
        /// </summary>
        public static string GetPassword(string aProfileString)
        {
            string tmpStr = string.Empty;
            ConnectionProfile tmpProfile = new ConnectionProfile();
            tmpProfile.ProfileString = aProfileString;
            if (RequestLoginInfo(ref tmpProfile) == DONE)
                tmpStr = tmpProfile.Pin;
            return tmpStr;
        }

        /// <summary>
        /// Asks the pool for a profile's privileges. If Success is FALSE it returns false, with
        /// aErrorMessage taken from the first reply child. Otherwise it fills aPrivilege from the
        /// second child (user, database, language, version) and the third (role and permission
        /// flags) and returns true.
        /// </summary>
        public static bool GetPrivilege(string aProfileString, out string aErrorMessage, out ConnectionPrivilege? aPrivilege)
        {
            bool tmpBool = false;
            aPrivilege = null;
            aErrorMessage = string.Empty;

            string tmpStr = String.Empty;
            XmlDocument tmpRetDoc = new XmlDocument();
            ConnectionProfile tmpProfile = new ConnectionProfile();
            tmpProfile.ProfileString = aProfileString;

            string tmpCommand = CommandXMLWithPrivilege(PC_GETPRIVILEGE, tmpProfile);
            InitializeCOMReference();
            if (FConnectionPool != null)
            {
                tmpStr = FConnectionPool.Execute(tmpCommand);
                tmpRetDoc.LoadXml(tmpStr);
                if (GetXmlAttribute(tmpRetDoc, 0, CA_SUCCESS).ToUpper() == AV_FALSE)
                {
                    aErrorMessage = GetXmlAttribute(tmpRetDoc, 0, CA_MESSAGE);
                }
                else
                {
                    ConnectionPrivilege tmpConnPriv;
                    tmpConnPriv = new ConnectionPrivilege();
                    tmpConnPriv.PrivAllModule = new AllModulesPriv();
                    tmpConnPriv.PrivRunResult = new RunResultPriv();
                    tmpConnPriv.ServerRolePriv = new TServerRolePriv();
                    tmpConnPriv.DatabaseRolePriv = new TDatabaseRolePriv();
                    tmpConnPriv.DatabasePriv = new TDatabasePriv();
                    tmpConnPriv.TempTablePriv = new TTempTablePriv();
                    tmpConnPriv.PlanGuidePriv = new TPlanGuidePriv();

                    // Each field starts empty or false, so a flag missing from the reply reads as
                    // not granted.
                    tmpConnPriv.PrivAllModule.CurrentUser = string.Empty;
                    tmpConnPriv.PrivAllModule.DataBase = string.Empty;
                    tmpConnPriv.PrivAllModule.DefaultLanguage = string.Empty;

                    tmpConnPriv.PrivAllModule.Version = DBVersions.None;

                    tmpConnPriv.PrivRunResult.IsSysAdmin = false;
                    tmpConnPriv.PrivRunResult.IsSQLAzure = false;

                    tmpConnPriv.ServerRolePriv.IsSysAdmin = false;

                    tmpConnPriv.DatabaseRolePriv.IsDBOwner = false;
                    tmpConnPriv.DatabaseRolePriv.IsDBDDLAdmin = false;

                    tmpConnPriv.DatabasePriv.HasPriv_ShowPlan = false;
                    tmpConnPriv.DatabasePriv.HasPriv_References = false;
                    tmpConnPriv.DatabasePriv.HasPriv_Execute = false;
                    tmpConnPriv.DatabasePriv.HasPriv_SP_EXECUTESQL = false;

                    tmpConnPriv.TempTablePriv.HasPriv_CreataTableOnTempDB = false;
                    tmpConnPriv.TempTablePriv.HasPriv_SelectOnTempDB = false;

                    tmpConnPriv.PlanGuidePriv.HasPriv_AlterServerState = false;
                    tmpConnPriv.PlanGuidePriv.HasPriv_AlterDatabase = false;


                    tmpConnPriv.PrivAllModule.CurrentUser = GetXmlAttribute(tmpRetDoc, 1, CA_CURRENTUSER);
                    tmpConnPriv.PrivAllModule.DataBase = GetXmlAttribute(tmpRetDoc, 1, CA_DATABASE);
                    tmpConnPriv.PrivAllModule.DefaultLanguage = GetXmlAttribute(tmpRetDoc, 1, CA_DEFAULTLANGUAGE);
                    // The version is derived from the version text alone; the other two arguments
                    // are passed empty.
                    tmpConnPriv.PrivAllModule.Version = ConnectionProfile.GetDBVersion(GetXmlAttribute(tmpRetDoc, 1, CA_VERSION), "", "");

                    if (GetXmlAttribute(tmpRetDoc, 2, CA_ISSYSADMIN).ToUpper() == AV_TRUE)
                    {
                        tmpConnPriv.PrivRunResult.IsSysAdmin = true;
                        tmpConnPriv.ServerRolePriv.IsSysAdmin = true;
                    }
                    // An Azure reply overrides the version parsed above with DBVersions.SQLAzure.
                    if (GetXmlAttribute(tmpRetDoc, 2, CA_ISSQLAZURE).ToUpper() == AV_TRUE)
                    {
                        tmpConnPriv.PrivRunResult.IsSQLAzure = true;
                        tmpConnPriv.PrivAllModule.Version = DBVersions.SQLAzure;
                    }

                    if (GetXmlAttribute(tmpRetDoc, 2, CA_IsDBOwner).ToUpper() == AV_TRUE)
                    {
                        tmpConnPriv.DatabaseRolePriv.IsDBOwner = true;
                    }
                    if (GetXmlAttribute(tmpRetDoc, 2, CA_IsDBDDLAdmin).ToUpper() == AV_TRUE)
                    {
                        tmpConnPriv.DatabaseRolePriv.IsDBDDLAdmin = true;
                    }

                    if (GetXmlAttribute(tmpRetDoc, 2, CA_HasPrivShowPlan).ToUpper() == AV_TRUE)
                    {
                        tmpConnPriv.DatabasePriv.HasPriv_ShowPlan = true;
                    }
                    if (GetXmlAttribute(tmpRetDoc, 2, CA_HasPrivReferences).ToUpper() == AV_TRUE)
                    {
                        tmpConnPriv.DatabasePriv.HasPriv_References = true;
                    }
                    if (GetXmlAttribute(tmpRetDoc, 2, CA_HasprivExecute).ToUpper() == AV_TRUE)
                    {
                        tmpConnPriv.DatabasePriv.HasPriv_Execute = true;
                    }
                    if (GetXmlAttribute(tmpRetDoc, 2, CA_Haspriv_SP_EXECUTESQL).ToUpper() == AV_TRUE)
                    {
                        tmpConnPriv.DatabasePriv.HasPriv_SP_EXECUTESQL = true;
                    }

                    if (GetXmlAttribute(tmpRetDoc, 2, CA_HasPriv_CreateTableOnTempDB).ToUpper() == AV_TRUE)
                    {
                        tmpConnPriv.TempTablePriv.HasPriv_CreataTableOnTempDB = true;
                    }
                    if (GetXmlAttribute(tmpRetDoc, 2, CA_HasPriv_SelectOnTempDB).ToUpper() == AV_TRUE)
                    {
                        tmpConnPriv.TempTablePriv.HasPriv_SelectOnTempDB = true;
                    }

                    if (GetXmlAttribute(tmpRetDoc, 2, CA_HasPriv_ViewServerState).ToUpper() == AV_TRUE)
                    {
                        tmpConnPriv.ServerRolePriv.HasPriv_ViewServerState = true;
                    }

                    // Alter server state is set in both the server-role and plan-guide structures,
                    // just as sysadmin is set in both run-result and server-role.
                    if (GetXmlAttribute(tmpRetDoc, 2, CA_HasPriv_AlterServerState).ToUpper() == AV_TRUE)
                    {
                        tmpConnPriv.ServerRolePriv.HasPriv_AlterServerState = true;
                        tmpConnPriv.PlanGuidePriv.HasPriv_AlterServerState = true;
                    }

                    if (GetXmlAttribute(tmpRetDoc, 2, CA_HasPriv_AlterDatabase).ToUpper() == AV_TRUE)
                    {
                        tmpConnPriv.PlanGuidePriv.HasPriv_AlterDatabase = true;
                    }

                    aPrivilege = tmpConnPriv;
                    tmpBool = true;
                }
            }
            return tmpBool;
        }

        public static SqlConnection RequestSQLSvrSession(string aProfileString)
        {
            return RequestSQLSvrSession(aProfileString, string.Empty);
        }

        /// <summary>
        /// Turns privileges into a label. Sysadmin is tested first, so a sysadmin on Azure reads
        /// SysAdmin; no value at all gives Not Connected.
        /// </summary>
        public static string CheckPrivilege(ConnectionPrivilege? aPrivilege)
        {
            String tmpStr = "Not Connected";
            if (!aPrivilege.HasValue)
            {
                return tmpStr;
            }
            if (aPrivilege.Value.PrivRunResult.IsSysAdmin)
            {
                tmpStr = "SysAdmin";
            }
            else if (aPrivilege.Value.PrivRunResult.IsSQLAzure)
            {
                tmpStr = "SQL Azure User";
            }
            else
            {
                tmpStr = "Limited User";
            }
            return tmpStr;
        }

        /// <summary>
        /// Opens a session for a profile once the license checks out, and throws if it does not.
        /// With an owner form, the profile-check dialog must return DONE first; otherwise a
        /// ConnException with CancelledCheckProfile set lets callers tell a cancel from a connect
        /// error. A null return means the login lookup failed.
        /// </summary>
        public static SqlConnection RequestSQLSvrSession(string aProfileString, string aInitialCatalog)
        {
            if (ValidLicense())
            {
                SqlConnection tmpConn = null;
                if (FOwnerForm != null)
                {
                    string[] _arrConnectionProfile = new string[1];
                    _arrConnectionProfile[0] = aProfileString;
                    using (frmCheckProfiles tmpCheckProfiles = new frmCheckProfiles())
                    {
                        if (tmpCheckProfiles.CheckProfileStringList(_arrConnectionProfile) == DONE)
                        {
                            try
                            {
                                tmpConn = CreateSqlConnection(aProfileString, aInitialCatalog);
                            }
                            catch (ConnException tEx)
                            { throw tEx; }
                        }
                        else
                        {
                            ConnException tmpE = new ConnException("Cancelled checking connection profile");
                            tmpE.CancelledCheckProfile = true;
                            throw tmpE;
                        }
                    }
                }
                else
                {
                    try
                    {
                        tmpConn = CreateSqlConnection(aProfileString, aInitialCatalog);
                    }
                    catch (ConnException tEx)
                    { throw tEx; }
                }

                return tmpConn;
            }
            else
            {
                throw new Exception("Your license key is invalid!");
            }
        }

        /// <summary>
        /// Forwards the handle lookup to ConnEngine.FindConnection.
        /// </summary>
        public static SqlConnection FindConnectionByHandle(int aHandle)
        {
            return Quest.Tuning.SQLSvr.Connection.Engine.ConnEngine.FindConnection(aHandle);
        }

        /// <summary>
        /// Encrypts when aEncrypt is true, or decrypts, using the class key and
        /// DataProtectionScope.CurrentUser, the scope that ties protected data to the current
        /// Windows user account.
        /// </summary>
        public static string Encryption(string AsInput, bool aEncrypt)
        {
            return Encrypt.Encryption(AsInput, ENCRYPT_KEY, aEncrypt, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }

        public static string BMFEncrypt(string aInput)
        {
            return Encrypt.BMFEncrypt(aInput, ENCRYPT_KEY);
        }

        /// <summary>
        /// Fills aProfile from a profile string, searching the cached FConnectionTable first. A hit
        /// sets display text, login, server, mode and profile string, but not the database. A miss
        /// sends ReverseConnectionString to the pool and sets login, server, database, mode and
        /// display text from the reply.
        /// </summary>
        public static void ReverseConnectionString(string aProfileString, ref ConnectionProfile aProfile)
        {
            DataRow[] rows = null;
            if (FConnectionTable != null)
            {
                // The cache holds rows only after RetrieveConnectionProfile or a successful
                // connect has run; before that every lookup goes to the pool.
                string strExpr = String.Format(C_FilterExpression_MatchStringKey, DTCN_PROFILE_STR, aProfileString.Replace("'", "''"));
                rows = FConnectionTable.Select(strExpr);
            }
            if (rows != null && rows.Length > 0)
            {
                // Duplicate matches are logged as an error, but the first row is still used.
                if (rows.Length > 1)
                {
                    TBaseLogMessage.SendError(LogCategory.ConnectionManager, "Error at ConnectionPoolWrapper.ReverseConnectionString function. The search rows cannot more than 1. Input aProfileString is " + aProfileString);
                }
                DataRow row = rows[0];
                // Appending String.Empty turns a DBNull cell into an empty string instead of
                // throwing.
                aProfile.LookupDisplay = row[DTCN_LOOKUP_DISPLY] + String.Empty;
                aProfile.LoginName = row[DTCN_LOGIN_NAME] + String.Empty;
                aProfile.ServerName = row[DTCN_HOST] + String.Empty;
                aProfile.AuthMode = StringToSQLSvrAuthMode(row[DTCN_AUTHMODE] + String.Empty);
                aProfile.ProfileString = aProfileString;
            }
            else
            {
                ConnectionProfile[] tmpProfile = new ConnectionProfile[1];

                //Build reverse connection string command xml
                tmpProfile[0] = new ConnectionProfile();
                tmpProfile[0].ProfileString = aProfileString;
                string tmpCommand = CommandXMLWithProfile(PC_REVERSECONNSTR, tmpProfile[0]);

                //Send to DLL and get return result
                InitializeCOMReference();

                if (FConnectionPool != null)
                {
                    string tmpStrRet = FConnectionPool.Execute(tmpCommand);
                    XmlDocument tmpRetDoc = new XmlDocument();
                    tmpRetDoc.LoadXml(tmpStrRet);

                    //Extract from return xml document and build a connection profile
                    aProfile.LoginName = GetConnectionNodeValue(tmpRetDoc, 0, CA_USER);
                    aProfile.ServerName = GetConnectionNodeValue(tmpRetDoc, 0, CA_SERVER);
                    aProfile.ConnectToDatabase = GetConnectionNodeValue(tmpRetDoc, 0, CA_CONNECTTODATABASE);
                    // Here AuthMode is read as a child element of the first Connection node and
                    // must be an enum name.
                    aProfile.AuthMode = (SQLSvrAuthMode)Enum.Parse(typeof(SQLSvrAuthMode), GetConnectionNodeValue(tmpRetDoc, 0, CA_AUTHMODE));
                    aProfile.ProfileString = aProfileString;
                    BuildConnectString(ref aProfile);
                }
            }
        }

        /// <summary>
        /// Returns only the display text, such as SRV1 (sa), for a profile string.
        /// </summary>
        public static string ReverseConnectionString(string aProfileString)
        {
            ConnectionProfile tmpProfile = new ConnectionProfile();
            ReverseConnectionString(aProfileString, ref tmpProfile);
            return tmpProfile.LookupDisplay;
        }

        /// <summary>
        /// Returns only the server name for a profile string.
        /// </summary>
        public static string ReverseConnectionServerNameString(string aProfileString)
        {
            ConnectionProfile tmpProfile = new ConnectionProfile();
            ReverseConnectionString(aProfileString, ref tmpProfile);
            return tmpProfile.ServerName;
        }

        /// <summary>
        /// Returns login, server and mode through the ref parameters, overwriting whatever they
        /// held.
        /// </summary>
        public static void ReverseConnectionString(string aProfileString,
            ref string aUserName, ref string aHost, ref SQLSvrAuthMode aMode)
        {
            ConnectionProfile tmpProfile = new ConnectionProfile();
            ReverseConnectionString(aProfileString, ref tmpProfile);
            aUserName = tmpProfile.LoginName;
            aHost = tmpProfile.ServerName;
            aMode = tmpProfile.AuthMode;
        }

        /// <summary>
        /// Runs the profile-check dialog on the owner form's thread and returns its result. With no
        /// owner form, or one whose window handle is not yet created, it returns FAILED without
        /// showing anything.
        /// </summary>
        public static int CheckConnProfileWithStatus(List<string> aList)
        {
            if (OwnerForm != null && OwnerForm.IsHandleCreated)
            {
                CheckConnProfileHandler tmp = new CheckConnProfileHandler(CheckConnProfileProc);
                return (int)OwnerForm.Invoke(tmp, new object[] { aList });
            }
            return FAILED;
        }

        /// <summary>
        /// Array overload; true only when the dialog returns DONE.
        /// </summary>
        public static bool CheckConnProfile(string[] aList)
        {
            return CheckConnProfile(new List<string>(aList));
        }

        public static bool CheckConnProfile(List<string> aList)
        {
            return CheckConnProfileWithStatus(aList) == DONE;
        }

        /// <summary>
        /// Combines the first profile and any extras into one list, in order, and checks them
        /// together.
        /// </summary>
        public static bool CheckConnProfile(string aConnectionProfile, params string[] aConnectionProfiles)
        {
            List<string> connectionProfiles = new List<string>();
            connectionProfiles.Add(aConnectionProfile);
            foreach (string item in aConnectionProfiles)
            {
                connectionProfiles.Add(item);
            }

            return CheckConnProfile(connectionProfiles);
        }
        #endregion

        #region Licensing Operations
        /// <summary>
        /// Sends PromptLicense; any reply is ignored.
        /// </summary>
        public static void PromptLicense()
        {
            string tmpCommand = CommandXML(PC_PROMPTLICENSE);
            InitializeCOMReference();
            if (FConnectionPool != null)
                FConnectionPool.Execute(tmpCommand);
        }

        /// <summary>
        /// True only when the pool exists and the first reply child carries Valid equal to TRUE, in
        /// any case.
        /// </summary>
        public static bool ValidLicense()
        {
            string tmpCommand = CommandXML(PC_VALIDLICENSE);
            InitializeCOMReference();
            if (FConnectionPool != null)
            {
                string tmpStr = FConnectionPool.Execute(tmpCommand);
                XmlDocument tmpDoc = new XmlDocument();
                tmpDoc.LoadXml(tmpStr);
                if (GetXmlAttribute(tmpDoc, 0, CA_VALID).ToUpper() == AV_TRUE)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Fills aLicenseInfo from the first child of a ReturnGetLicenseInfo reply. Unrecognised
        /// version or magnitude texts leave those fields at their defaults. If the reply command
        /// differs, aLicenseInfo stays as freshly constructed.
        /// </summary>
        public static void GetLicenseInfo(out LicenseInfo aLicenseInfo)
        {
            aLicenseInfo = new LicenseInfo();
            string tmpCommand = CommandXML(PC_GETLICENSE);
            InitializeCOMReference();
            string tmpType;
            string tmpMagnitude;
            if (FConnectionPool != null)
            {
                string tmpStr = FConnectionPool.Execute(tmpCommand);
                XmlDocument tmpDoc = new XmlDocument();
                tmpDoc.LoadXml(tmpStr);
                if (GetXmlCommand(tmpDoc) == PC_RETGETLICENSE)
                {
                    aLicenseInfo.Key = GetXmlAttribute(tmpDoc, 0, CA_LICENSEKEY);
                    aLicenseInfo.SiteMessage = GetXmlAttribute(tmpDoc, 0, CA_SITEMESSAGE);
                    aLicenseInfo.BetaMessage = GetXmlAttribute(tmpDoc, 0, CA_BATEMESSAGE);

                    tmpType = GetXmlAttribute(tmpDoc, 0, CA_VERSIONTYPE);
                    if (tmpType == "Unlicensed")
                        aLicenseInfo.Version = ProductVersion.Unlicensed;
                    else if (tmpType == "Trial")
                        aLicenseInfo.Version = ProductVersion.Trial;
                    else if (tmpType == "Production")
                        aLicenseInfo.Version = ProductVersion.Production;
                    else if (tmpType == "Beta")
                        aLicenseInfo.Version = ProductVersion.Beta;

                    if (GetXmlAttribute(tmpDoc, 0, CA_EXPIRED).ToUpper() == AV_TRUE)
                        aLicenseInfo.Expired = true;
                    else
                        aLicenseInfo.Expired = false;

                    tmpMagnitude = GetXmlAttribute(tmpDoc, 0, CA_MAGNITUDEBASED);
                    if (tmpMagnitude == "Seat")
                        aLicenseInfo.LicenseMagnitudeBased = MagnitudeBased.Seat;
                    else if (tmpMagnitude == "Server")
                        aLicenseInfo.LicenseMagnitudeBased = MagnitudeBased.Server;
                    else if (tmpMagnitude == "CPU Socket")
                        aLicenseInfo.LicenseMagnitudeBased = MagnitudeBased.CPUSocket;
                    else if (tmpMagnitude == "Tier A")
                        aLicenseInfo.LicenseMagnitudeBased = MagnitudeBased.TierA;
                    else if (tmpMagnitude == "Tier B")
                        aLicenseInfo.LicenseMagnitudeBased = MagnitudeBased.TierB;
                    else if (tmpMagnitude == "Tier C")
                        aLicenseInfo.LicenseMagnitudeBased = MagnitudeBased.TierC;
                    else if (tmpMagnitude == "Tier D")
                        aLicenseInfo.LicenseMagnitudeBased = MagnitudeBased.TierD;

                    // Int32.Parse throws FormatException when an attribute is missing, because
                    // GetXmlAttribute then returns an empty string.
                    aLicenseInfo.DaysLeft = Int32.Parse(GetXmlAttribute(tmpDoc, 0, CA_DAYSLEFT));
                    aLicenseInfo.TrialLeft = Int32.Parse(GetXmlAttribute(tmpDoc, 0, CA_TRIALLEFT));
                    aLicenseInfo.Quantity = Int32.Parse(GetXmlAttribute(tmpDoc, 0, CA_QUANTITY));

                    if (GetXmlAttribute(tmpDoc, 0, CA_HasExpiredDate).ToUpper() == AV_TRUE)
                        aLicenseInfo.HasExpiredDate = true;
                    else
                        aLicenseInfo.HasExpiredDate = false;
                    // Expiry is counted from today; DaysLeft 14 gives today plus 14 days.
                    aLicenseInfo.ExpiryDate = DateTime.Today.AddDays(aLicenseInfo.DaysLeft);

                    //Beta version always expiere in 30 September 2013, so the expired data need to be changed manully
                    if (aLicenseInfo.Version == ProductVersion.Beta)
                    {
                        aLicenseInfo.ExpiryDate = new DateTime(2013, 9, 30);
                        // For beta builds, DaysLeft is recomputed as whole days from today to the
                        // fixed expiry date. Zero or less marks the license expired, overriding
                        // the reply's Expired flag.
                        TimeSpan TSDays = aLicenseInfo.ExpiryDate - DateTime.Today;
                        aLicenseInfo.DaysLeft = TSDays.Days;
                        aLicenseInfo.Expired = aLicenseInfo.DaysLeft <= 0;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the key, site message and key type; an empty key sends no License element.
        /// </summary>
        public static void SetLicense(string aKey, string aSiteMsg, string aKeyType)
        {
            string tmpCommand = CommandXMLWithLicense(PC_SETLICENSE, aKey, aSiteMsg, aKeyType);
            InitializeCOMReference();
            if (FConnectionPool != null)
                FConnectionPool.Execute(tmpCommand);
        }

        /// <summary>
        /// Passes MainHandle to the pool, creating the pool first if needed.
        /// </summary>
        public static void AssignWindowHandle()
        {
            InitializeCOMReference();
            FConnectionPool.MainHandle = MainHandle;
        }

        /// <summary>
        /// Time of the last successful password-save change made through SavePasswordChanged;
        /// callers can compare it to see whether profiles changed.
        /// </summary>
        public static DateTime ConnProfileChgDateTime
        {
            get { return FConnProfileChgDateTime; }
            set { FConnProfileChgDateTime = value; }
        }

        #endregion

        /// <summary>
        /// User should call this function to free connection pool which is created in invoking CheckAndGetProfile
        /// and NewConnection.
        /// </summary>
        public static void FreeConnectionPool()
        {
            // Dropping the reference and forcing a collection lets the pool object be released.
            // The next command creates a fresh one through InitializeCOMReference.
            FConnectionPool = null;
            GC.Collect();
        }

        /// <summary>
        /// Default empty Form (null).
        /// 
        /// Owner of the connection status and check connection dialogs.
        /// </summary>
        public static Form OwnerForm
        {
            // Only this class reads the owner form. Hosts set it so dialogs are invoked on that
            // form's thread and owned by it.
            private get { return FOwnerForm; }
            set { FOwnerForm = value; }
        }
        #region Encrypt
        /// <summary>
        /// Sends caller-built command XML straight to the pool and returns the raw reply text, or
        /// an empty string without a pool. It needs an instance even though it uses only static
        /// state.
        /// </summary>
        public string ExecuteQueryCommand(string aCommand)
        {
            string tmpStr = string.Empty;
            InitializeCOMReference();
            if (FConnectionPool != null)
            {
                tmpStr = FConnectionPool.Execute(aCommand);
            }
            return tmpStr;
        }

        /// <summary>
        /// Encrypts with a caller-supplied key instead of the class key, using the same CurrentUser
        /// scope as the static Encryption.
        /// </summary>
        public string Encryption(string AsInput, string aKey)
        {
            return Encrypt.Encryption(AsInput, aKey, true, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }
        /// <summary>
        /// Decrypts with a caller-supplied key; this is the same Encrypt call as Encryption with
        /// the flag set to false.
        /// </summary>
        public string Decryption(string AsInput, string aKey)
        {
            return Encrypt.Encryption(AsInput, aKey, false, System.Security.Cryptography.DataProtectionScope.CurrentUser);

        }
        #endregion

        /// <summary>
        /// Stores a Save password choice for one grid row: rebuilds a profile from the row and
        /// sends ChangeConnection. On success it stamps ConnProfileChgDateTime and returns true
        /// with errmsg null. On failure it returns false, with the pool's error in errmsg.
        /// </summary>
        public static bool SavePasswordChanged(DataRow aRow, bool bolSavePassword, ref DataTable dt, out string errmsg)
        {
            TBaseLogMessage.EnterMethod(LogCategory.Framework, "Start saving password");

            ConnectionProfile connectionProfile = new ConnectionProfile();
            connectionProfile.ServerName = aRow[DTCN_HOST].ToString();
            connectionProfile.ConnectToDatabase = aRow[CA_CONNECTTODATABASE].ToString();
            connectionProfile.LoginName = aRow[DTCN_LOGIN_NAME].ToString();
            // The password comes from the row's Password column; rows built by ConstructDataTable
            // carry an empty value there.
            connectionProfile.Pin = aRow[DTCN_PIN].ToString();
            // The Authentication cell must hold one of the two display texts, or
            // StringToSQLSvrAuthMode throws.
            connectionProfile.AuthMode = StringToSQLSvrAuthMode(aRow[DTCN_AUTHMODE].ToString());
            connectionProfile.SavePin = bolSavePassword;
            connectionProfile.ProfileString = aRow[DTCN_PROFILE_STR].ToString();

            bool modified = false;
            if (ModifyConnection(ref connectionProfile, ref dt) == FAILED)
            {
                errmsg = connectionProfile.ErrorMessage;
            }
            else
            {
                errmsg = null;
                ConnProfileChgDateTime = System.DateTime.Now;
                modified = true;
            }
            TBaseLogMessage.ExitMethod(LogCategory.Framework, "End saving password");
            return modified;
        }

        /// <summary>
        /// Makes sure each listed profile has its password saved, asking the user once. Returns
        /// false if profiles cannot be loaded, the user answers No, or any save fails. Returns true
        /// when nothing needed saving or every save succeeded.
        /// </summary>
        public static bool EnsureConnectionPasswordSaved(string[] profileStrings, string promptCaption, string promptContent)
        {
            System.Data.DataTable ConnTable = new System.Data.DataTable();
            //Use dictionary to avoid duplicated row when the connection profile user input several times.
            Dictionary<DataRow, DataRow> notSavedEntries = new Dictionary<DataRow, DataRow>();
            
            //retrieve connection profile 
            if (RetrieveConnectionProfile(ref ConnTable) == DONE)
            {
                foreach (string profileString in profileStrings)
                {
                    foreach (System.Data.DataRow dr in ConnTable.Rows)
                    {
                        // Profile strings match ignoring case, and only rows whose SavePassword
                        // cell is false are collected. Rows from ConstructDataTable always hold a
                        // Boolean there, so the cast holds. The break stops at the first matching
                        // row for each profile.
                        if (String.Equals((String)dr[DTCN_PROFILE_STR],
                            profileString, StringComparison.InvariantCultureIgnoreCase) &&
                            !(Boolean)dr[DTCN_SAVEPIN])
                        {
                            notSavedEntries[dr] = dr;
                            break;
                        }
                    }
                }
            }
            else return false;

            if (notSavedEntries.Keys.Count > 0)
            {
                if (MessageBox.ShowMessage.Question(promptContent, promptCaption, String.Empty, MessageBoxButtons.YesNo)
                    == DialogResult.Yes)
                {
                    // Each ModifyConnection call hands back a refreshed table that is not needed
                    // here, so a throwaway table receives it.
                    DataTable placeholder = new DataTable();
                    string errMsg;
                    foreach (DataRow row in notSavedEntries.Keys)
                    {
                        if (!SavePasswordChanged(row, true, ref placeholder, out errMsg))
                        {
                            //return false on first failure.
                            MessageBox.ShowMessage.Error(errMsg, MessageBoxButtons.OK);
                            return false;
                        }
                    }
                    //return true if all succeed
                    return true;
                }
                else return false;
            }
            else return true;
        }

        /// <summary>
        /// Returns the current Windows user name from GetUserName, decoded as ASCII and cut at the
        /// first NUL.
        /// </summary>
        public static string GetCurrentWinUser()
        {
            byte[] name;
            int[] len;
            string winName;
 
            // The buffer holds the longest Windows user name (256) and its terminator; the name is read as ASCII.
            name = new byte[257];
            len = new int[1];
            len[0] = name.Length;
            GetUserName(name, len);
 
            winName = System.Text.Encoding.ASCII.GetString(name);
            //Remove all \0's
            winName = winName.Remove(winName.IndexOf("\0"), winName.Length - winName.IndexOf("\0"));
            return winName;
        }

        /// <summary>
        /// Adds the pair once, under SynLock, with a count of 0; a repeated pair leaves the
        /// dictionary unchanged. Whether two pairs are equal depends on ModuleVersionPair's own
        /// equality.
        /// </summary>
        public static void AddModuleVersionPairToList(string aModuleName, string aDBVersion)
        {
            ModuleVersionPair tmpMVP;
            lock (SynLock)
            {
                tmpMVP = new ModuleVersionPair(aModuleName, aDBVersion);
                if (!ModuleDBVerUsage.ContainsKey(tmpMVP))
                {
                    ModuleDBVerUsage.Add(tmpMVP, 0);
                }
            }
        }

        /// <summary>
        /// Sends the parameter and its value; any reply is ignored. An empty value sends the name
        /// alone.
        /// </summary>
        public static void SetParameterValue(TParaBase.SSParameterKey aKeyName, string aValue)
        {
            string tmpCommand = CommandXMLWithParam(PC_SETPARAMVALUE, aKeyName, aValue);
            InitializeCOMReference();
            if (FConnectionPool != null)
                FConnectionPool.Execute(tmpCommand);
        }

        /// <summary>
        /// Returns the Value text of the first reply node. If there is no pool or the reply command
        /// differs, returns an empty string.
        /// </summary>
        public static string GetStrParameterValue(TParaBase.SSParameterKey aKeyName)
        {
            string tmpString = "";
            string tmpCommand = CommandXMLWithParam(PC_GETPARAMVALUE, aKeyName, "");
            InitializeCOMReference();
            if (FConnectionPool != null)
            {
                string tmpStr = FConnectionPool.Execute(tmpCommand);
                XmlDocument tmpDoc = new XmlDocument();
                tmpDoc.LoadXml(tmpStr);
                if (GetXmlCommand(tmpDoc) == PC_RETURNGETPARAMVALUE)
                {
                    tmpString = GetConnectionNodeValue(tmpDoc, 0, CA_PARAVALUE);
                }
            }
            return tmpString;
        }

        /// <summary>
        /// Returns -1 when there is no pool or the reply command differs. Otherwise the Value text
        /// goes through Int32.Parse, which throws on empty or non-numeric text.
        /// </summary>
        public static int GetIntParameterValue(TParaBase.SSParameterKey aKeyName)
        {
            int tmpInt = -1;
            string tmpCommand = CommandXMLWithParam(PC_GETPARAMVALUE, aKeyName, "");
            InitializeCOMReference();
            if (FConnectionPool != null)
            {
                string tmpStr = FConnectionPool.Execute(tmpCommand);
                XmlDocument tmpDoc = new XmlDocument();
                tmpDoc.LoadXml(tmpStr);
                if (GetXmlCommand(tmpDoc) == PC_RETURNGETPARAMVALUE)
                {
                    tmpInt = Int32.Parse(GetConnectionNodeValue(tmpDoc, 0, CA_PARAVALUE));
                }
            }
            return tmpInt;
        }
        
        /// <summary>
        /// Only T, in either case, means true; any other text, including an empty value, gives
        /// false.
        /// </summary>
        public static bool GetBolParameterValue(TParaBase.SSParameterKey aKeyName)
        {
            bool tmpBool = false;
            string tmpCommand = CommandXMLWithParam(PC_GETPARAMVALUE, aKeyName, "");
            InitializeCOMReference();
            if (FConnectionPool != null)
            {
                string tmpStr = FConnectionPool.Execute(tmpCommand);
                XmlDocument tmpDoc = new XmlDocument();
                tmpDoc.LoadXml(tmpStr);
                if (GetXmlCommand(tmpDoc) == PC_RETURNGETPARAMVALUE)
                {
                    if (GetConnectionNodeValue(tmpDoc, 0, CA_PARAVALUE).ToUpper() == "T")
                    {
                        tmpBool = true;
                    }
                    else
                    {
                        tmpBool = false;
                    }
                }
            }
            return tmpBool;
        }

        /// <summary>
        /// Same shape as the other builders; Close ends the root and Parameter elements before the
        /// text is read.
        /// </summary>
        private static string CommandXMLWithParam(string aCommand,TParaBase.SSParameterKey aKeyName, string aValue)
        {
            StringBuilder tmpStr = new StringBuilder();
            XmlWriter TmpWriter = XmlWriter.Create(tmpStr, TXMLOperator.InterWriteSettings);
            CreateRootNode(aCommand, TmpWriter);
            CreateParameterNode(aKeyName,aValue,ref TmpWriter);
            TmpWriter.Close();
            return tmpStr.ToString();
        }

        /// <summary>
        /// Sends InitParam without reading a reply.
        /// </summary>
        public static void ReinitParam()
        {
            string tmpCommand = CommandXML(PC_INITPARAM);
            InitializeCOMReference();
            if (FConnectionPool != null)
                FConnectionPool.Execute(tmpCommand);
        }

        /// <summary>
        /// Sends ReloadConnectionProfile without reading a reply; FConnectionTable is not refreshed
        /// here.
        /// </summary>
        public static void  ReloadConnectionProfile()
        {
            string tmpCommand = CommandXML(PC_RELOADPROFILE);
            InitializeCOMReference();
            if (FConnectionPool != null)
                FConnectionPool.Execute(tmpCommand);
        }

        /// <summary>
        /// Profile strings compare equal ignoring case under the invariant culture, so
        /// ConnectionProfile_sa@SRV1(SQLNative) matches connectionprofile_SA@srv1(sqlnative).
        /// </summary>
        public static bool IsSameConnectionProfile(string aConnectionProfile1, string aConnectionProfile2)
        {
            return String.Equals(aConnectionProfile1, aConnectionProfile2, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
