// Stand-in for the native connection pool ConnPoolLib.dll, reached through the bridge
// libConnPoolLib.so. It answers the wrapper's XML commands, keeps its profiles in the folder that
// CONNPOOL_HOME names (default ~/.connpool), and stands in for the SQL Servers it would reach by
// reading Servers.xml there. Its licence answers always refuse.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Quest.Tuning.Common;
using Quest.Tuning.SQLSvr.ConnectionPoolWrapper;

namespace ConnPoolLib
{
    public static class ConnPool
    {
        private class TProfile
        {
            public bool Save;
            public string AuthMode = SQLSvrAuthMode.SQLServer.ToString();
            public string User = "", Password = "", Server = "", Database = "", ProfileString = "";
            public string Privilege = "", LastConnectionTime = "";

            public TProfile Clone()
            {
                return (TProfile)MemberwiseClone();
            }
        }

        private const string PROFILE_PREFIX = "ConnectionProfile_";

        private static List<TProfile> FProfiles = null;
        private static readonly Dictionary<string, TProfile> FConnected = new Dictionary<string, TProfile>(StringComparer.InvariantCultureIgnoreCase);
        private static readonly Dictionary<string, string> FParams = new Dictionary<string, string>();
        private static int FMainHandle = 0;

        /// <summary>
        /// Reads and deletes the request file tmp&lt;hex&gt;.tmp, and gives the number of the reply
        /// file, or 0 where no reply is read.
        /// </summary>
        public static int Execute(int aFileNumber)
        {
            try
            {
                string tmpFile = String.Format("{0}tmp{1}.tmp", Path.GetTempPath(), aFileNumber.ToString("x"));
                XmlDocument tmpRequest = new XmlDocument();
                tmpRequest.LoadXml(File.ReadAllText(tmpFile));
                File.Delete(tmpFile);
                string tmpReply = Answer(tmpRequest.DocumentElement);
                if (tmpReply == null)
                    return 0;
                tmpFile = Path.GetTempFileName();
                File.WriteAllText(tmpFile, tmpReply);
                return Int32.Parse(Path.GetFileNameWithoutExtension(tmpFile).Substring(3), NumberStyles.HexNumber);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ConnPool: " + ex);
                return 0;
            }
        }

        public static void SetMainHandle(int aHandle)
        {
            FMainHandle = aHandle;
        }

        private static string Answer(XmlElement aCommand)
        {
            string tmpName = aCommand.GetAttribute("Name");
            StringBuilder tmpReply = new StringBuilder();
            using (XmlWriter tmpWriter = XmlWriter.Create(tmpReply, TXMLOperator.InterWriteSettings))
            {
                tmpWriter.WriteStartElement("Command");
                // RequestX is answered by ReturnX, any other X by ReturnX as well.
                tmpWriter.WriteAttributeString("Name", "Return" + (tmpName.StartsWith("Request") ? tmpName.Substring(7) : tmpName));
                switch (tmpName)
                {
                    case "NewConnection":
                    case "ChangeConnection":
                    case "CheckConnection":
                        foreach (XmlElement tmpConn in aCommand.SelectNodes("Connection"))
                            AnswerConnect(tmpName, ReadProfile(tmpConn), tmpWriter);
                        break;
                    case "RequestConnectionProfile":
                        foreach (TProfile tmpProfile in Profiles())
                            WriteProfile(tmpProfile, tmpWriter, false);
                        break;
                    case "IsConnected":
                        AnswerIsConnected(aCommand, tmpWriter);
                        break;
                    case "RequestConnectInformation":
                        AnswerConnectInformation(ReadProfile(FirstConnection(aCommand)), tmpWriter);
                        break;
                    case "GetPrivilege":
                        AnswerPrivilege(ReadProfile(FirstConnection(aCommand)), tmpWriter);
                        break;
                    case "ReverseConnectionString":
                        TProfile tmpParsed = Parse(ReadProfile(FirstConnection(aCommand)).ProfileString);
                        tmpWriter.WriteStartElement("Connection");
                        WriteValues(tmpWriter, "User", tmpParsed.User, "Server", tmpParsed.Server,
                            "ConnectToDatabase", tmpParsed.Database, "AuthMode", tmpParsed.AuthMode);
                        tmpWriter.WriteEndElement();
                        break;
                    case "ValidLicense":
                        tmpWriter.WriteStartElement("License");
                        tmpWriter.WriteAttributeString("Valid", "FALSE");
                        tmpWriter.WriteEndElement();
                        break;
                    case "GetLicenseInfo":
                        tmpWriter.WriteStartElement("License");
                        string[] tmpLicense = { "LicenseKey", "", "SiteMessage", "", "BetaMessage", "", "VersionType", "Unlicensed",
                            "Expired", "TRUE", "MagnitudeBased", "Seat", "DaysLeft", "0", "TrialLeft", "0", "Quantity", "0", "HasExpiredDate", "TRUE" };
                        for (int i = 0; i < tmpLicense.Length; i += 2)
                            tmpWriter.WriteAttributeString(tmpLicense[i], tmpLicense[i + 1]);
                        tmpWriter.WriteEndElement();
                        break;
                    case "GetParamValue":
                        string tmpValue;
                        FParams.TryGetValue(ParamName(aCommand), out tmpValue);
                        tmpWriter.WriteStartElement("Parameter");
                        WriteValues(tmpWriter, "Value", tmpValue ?? "");
                        tmpWriter.WriteEndElement();
                        break;
                    case "SetParamValue":
                        XmlNode tmpValueNode = aCommand.SelectSingleNode("Parameter/Value");
                        FParams[ParamName(aCommand)] = tmpValueNode == null ? "" : TXMLOperator.HtmlDecode(tmpValueNode.InnerText);
                        return null;
                    case "InitParam":
                        FParams.Clear();
                        return null;
                    case "ReloadConnectionProfile":
                        FProfiles = null;
                        return null;
                    case "RemoveConnection":
                        string tmpProfileString = ReadProfile(FirstConnection(aCommand)).ProfileString;
                        Profiles().RemoveAll(p => TConnectionManager.IsSameConnectionProfile(p.ProfileString, tmpProfileString));
                        FConnected.Remove(tmpProfileString);
                        SaveProfiles();
                        return null;
                    case "FreeConnection":
                        FConnected.Clear();
                        return null;
                    default:
                        // SetLicense and PromptLicense: the licence stays refused, and no prompt is shown.
                        return null;
                }
                tmpWriter.WriteEndElement();
            }
            return tmpReply.ToString();
        }

        private static void AnswerConnect(string aCommand, TProfile aRequest, XmlWriter aWriter)
        {
            TProfile tmpKnown = Find(aRequest.ProfileString);
            TProfile tmpProfile = aCommand == "CheckConnection" ? tmpKnown ?? Parse(aRequest.ProfileString) : aRequest.Clone();
            // A password left empty is taken from the saved or connected profile.
            if (Decrypt(aRequest.Password) != "")
                tmpProfile.Password = aRequest.Password;
            else if (tmpKnown != null)
                tmpProfile.Password = tmpKnown.Password;
            XmlElement tmpLogin;
            XmlElement tmpServer;
            string tmpMessage = Connect(tmpProfile, out tmpServer, out tmpLogin);
            aWriter.WriteStartElement("Connection");
            if (tmpMessage != null)
            {
                aWriter.WriteAttributeString("Success", "FALSE");
                aWriter.WriteAttributeString("Save", tmpProfile.Save ? "TRUE" : "FALSE");
                WriteValues(aWriter, "AuthMode", tmpProfile.AuthMode, "User", tmpProfile.User, "Server", tmpProfile.Server,
                    "ConnectToDatabase", tmpProfile.Database, "Profile", tmpProfile.ProfileString, "Message", tmpMessage,
                    "Privilege", tmpProfile.Privilege);
                aWriter.WriteEndElement();
                return;
            }
            tmpProfile.Privilege = PrivilegeText(tmpLogin);
            if (aCommand != "CheckConnection")
            {
                SQLSvrAuthMode tmpMode = (SQLSvrAuthMode)Enum.Parse(typeof(SQLSvrAuthMode), tmpProfile.AuthMode);
                tmpProfile.ProfileString = TConnectionManager.BuildConnectProfileString(tmpProfile.Server, tmpProfile.Database, tmpProfile.User, tmpMode);
                tmpProfile.LastConnectionTime = DateTime.Now.ToString("d/MM/yyyy H:mm:ss", CultureInfo.InvariantCulture);
                Profiles().RemoveAll(p => TConnectionManager.IsSameConnectionProfile(p.ProfileString, aRequest.ProfileString)
                    || TConnectionManager.IsSameConnectionProfile(p.ProfileString, tmpProfile.ProfileString));
                TProfile tmpSaved = tmpProfile.Clone();
                // A profile that does not save its password is kept without it.
                if (!tmpSaved.Save)
                    tmpSaved.Password = "";
                Profiles().Add(tmpSaved);
                SaveProfiles();
            }
            FConnected[tmpProfile.ProfileString] = tmpProfile;
            aWriter.WriteAttributeString("Success", "TRUE");
            WriteValues(aWriter, "Profile", tmpProfile.ProfileString);
            aWriter.WriteEndElement();
        }

        private static void AnswerIsConnected(XmlElement aCommand, XmlWriter aWriter)
        {
            List<string> tmpServers = new List<string>();
            foreach (XmlElement tmpConn in aCommand.SelectNodes("Connection"))
            {
                string tmpProfileString = ReadProfile(tmpConn).ProfileString;
                if (!FConnected.ContainsKey(tmpProfileString))
                    tmpServers.Add(Resolve(tmpProfileString).Server);
            }
            aWriter.WriteStartElement("Connection");
            aWriter.WriteAttributeString("Connected", tmpServers.Count == 0 ? "TRUE" : "FALSE");
            aWriter.WriteAttributeString("SingleConnection", tmpServers.Count <= 1 ? "TRUE" : "FALSE");
            WriteValues(aWriter, "Server", String.Join(", ", tmpServers));
            aWriter.WriteEndElement();
        }

        private static void AnswerConnectInformation(TProfile aRequest, XmlWriter aWriter)
        {
            // An unknown profile gets an empty Password, which the wrapper fails to decrypt.
            TProfile tmpProfile = Find(aRequest.ProfileString);
            if (tmpProfile == null)
                tmpProfile = new TProfile();
            else if (tmpProfile.Password == "")
                tmpProfile.Password = TConnectionManager.Encryption("", true);
            XmlElement tmpServer = FindServer(tmpProfile.Server);
            XmlElement tmpLogin = FindLogin(tmpServer, LoginName(tmpProfile));
            aWriter.WriteStartElement("Connection");
            WriteValues(aWriter, "User", tmpProfile.User, "Password", tmpProfile.Password, "Server", tmpProfile.Server,
                "ConnectToDatabase", tmpProfile.Database, "CurrentSchema", Attribute(tmpLogin, "Schema"),
                "AuthMode", tmpProfile.AuthMode, "VersionNumber", Attribute(tmpServer, "VersionNumber"),
                "VersionStr", Attribute(tmpServer, "VersionStr"), "Language", Attribute(tmpServer, "Language"),
                "VersionCategory", Attribute(tmpServer, "VersionCategory"));
            aWriter.WriteEndElement();
        }

        private static void AnswerPrivilege(TProfile aRequest, XmlWriter aWriter)
        {
            TProfile tmpProfile;
            if (!FConnected.TryGetValue(aRequest.ProfileString, out tmpProfile))
            {
                aWriter.WriteStartElement("Connection");
                aWriter.WriteAttributeString("Success", "FALSE");
                aWriter.WriteAttributeString("Message", "The profile " + aRequest.ProfileString + " is not connected.");
                aWriter.WriteEndElement();
                return;
            }
            XmlElement tmpServer = FindServer(tmpProfile.Server);
            XmlElement tmpLogin = FindLogin(tmpServer, LoginName(tmpProfile));
            aWriter.WriteStartElement("Connection");
            aWriter.WriteAttributeString("Success", "TRUE");
            aWriter.WriteAttributeString("Message", "");
            aWriter.WriteEndElement();
            aWriter.WriteStartElement("Connection");
            aWriter.WriteAttributeString("CurrentUser", LoginName(tmpProfile));
            aWriter.WriteAttributeString("DataBase", tmpProfile.Database != "" ? tmpProfile.Database : Attribute(tmpServer, "Databases").Split(',')[0]);
            aWriter.WriteAttributeString("Language", Attribute(tmpServer, "Language"));
            aWriter.WriteAttributeString("Version", Attribute(tmpServer, "VersionNumber"));
            aWriter.WriteEndElement();
            aWriter.WriteStartElement("Connection");
            foreach (XmlAttribute tmpFlag in tmpLogin.Attributes)
            {
                if (tmpFlag.Name != "User" && tmpFlag.Name != "Password" && tmpFlag.Name != "Schema")
                    aWriter.WriteAttributeString(tmpFlag.Name, tmpFlag.Value.ToUpperInvariant());
            }
            aWriter.WriteEndElement();
        }

        /// <summary>
        /// Decides a connection from Servers.xml: null when it succeeds, else what failed.
        /// </summary>
        private static string Connect(TProfile aProfile, out XmlElement aServer, out XmlElement aLogin)
        {
            aLogin = null;
            aServer = FindServer(aProfile.Server);
            if (aServer == null)
                return String.Format("Cannot connect to {0}: the server was not found.", aProfile.Server);
            aLogin = FindLogin(aServer, LoginName(aProfile));
            if (aLogin == null)
                return String.Format("Login failed for user '{0}'.", LoginName(aProfile));
            if (aProfile.AuthMode == SQLSvrAuthMode.SQLServer.ToString() && Decrypt(aProfile.Password) != aLogin.GetAttribute("Password"))
                return String.Format("Login failed for user '{0}': the password is wrong.", LoginName(aProfile));
            if (aProfile.Database != "" && Array.IndexOf(aServer.GetAttribute("Databases").Split(','), aProfile.Database) < 0)
                return String.Format("Cannot open database \"{0}\" requested by the login.", aProfile.Database);
            return null;
        }

        private static string PrivilegeText(XmlElement aLogin)
        {
            ConnectionPrivilege tmpPrivilege = new ConnectionPrivilege();
            tmpPrivilege.PrivRunResult.IsSysAdmin = Attribute(aLogin, "IsSysAdmin").ToUpperInvariant() == "TRUE";
            tmpPrivilege.PrivRunResult.IsSQLAzure = Attribute(aLogin, "IsSQLAzure").ToUpperInvariant() == "TRUE";
            return TConnectionManager.CheckPrivilege(tmpPrivilege);
        }

        private static string LoginName(TProfile aProfile)
        {
            if (aProfile.User == "" && aProfile.AuthMode == SQLSvrAuthMode.Windows.ToString())
                return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            return aProfile.User;
        }

        private static XmlElement FindServer(string aServer)
        {
            string tmpFile = Path.Combine(Home(), "Servers.xml");
            if (aServer == "" || !File.Exists(tmpFile))
                return null;
            XmlDocument tmpServers = new XmlDocument();
            tmpServers.Load(tmpFile);
            foreach (XmlElement tmpServer in tmpServers.DocumentElement.SelectNodes("Server"))
            {
                if (String.Equals(tmpServer.GetAttribute("Name"), aServer, StringComparison.OrdinalIgnoreCase))
                    return tmpServer;
            }
            return null;
        }

        private static XmlElement FindLogin(XmlElement aServer, string aUser)
        {
            if (aServer != null)
            {
                foreach (XmlElement tmpLogin in aServer.SelectNodes("Login"))
                {
                    if (String.Equals(tmpLogin.GetAttribute("User"), aUser, StringComparison.OrdinalIgnoreCase))
                        return tmpLogin;
                }
            }
            return null;
        }

        private static string Attribute(XmlElement aElement, string aName)
        {
            return aElement == null ? "" : aElement.GetAttribute(aName);
        }

        private static string Decrypt(string aPassword)
        {
            try
            {
                return TConnectionManager.Encryption(aPassword, false);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// The saved or connected profile of a profile string, or null.
        /// </summary>
        private static TProfile Find(string aProfileString)
        {
            TProfile tmpProfile;
            if (FConnected.TryGetValue(aProfileString, out tmpProfile))
                return tmpProfile.Clone();
            tmpProfile = Profiles().Find(p => TConnectionManager.IsSameConnectionProfile(p.ProfileString, aProfileString));
            return tmpProfile == null ? null : tmpProfile.Clone();
        }

        private static TProfile Resolve(string aProfileString)
        {
            return Find(aProfileString) ?? Parse(aProfileString);
        }

        /// <summary>
        /// Takes a profile string apart as BuildConnectProfileString puts it together:
        /// ConnectionProfile_user[,database]@server(SQLNative|WindowsAuth).
        /// </summary>
        private static TProfile Parse(string aProfileString)
        {
            TProfile tmpProfile = new TProfile();
            tmpProfile.ProfileString = aProfileString;
            int tmpAt = aProfileString.LastIndexOf('@');
            int tmpOpen = aProfileString.LastIndexOf('(');
            if (!aProfileString.StartsWith(PROFILE_PREFIX) || !aProfileString.EndsWith(")") || tmpAt < 0 || tmpOpen < tmpAt)
                return tmpProfile;
            string tmpUser = aProfileString.Substring(PROFILE_PREFIX.Length, tmpAt - PROFILE_PREFIX.Length);
            int tmpComma = tmpUser.IndexOf(',');
            tmpProfile.User = tmpComma < 0 ? tmpUser : tmpUser.Substring(0, tmpComma);
            tmpProfile.Database = tmpComma < 0 ? "" : tmpUser.Substring(tmpComma + 1);
            tmpProfile.Server = aProfileString.Substring(tmpAt + 1, tmpOpen - tmpAt - 1);
            if (aProfileString.Substring(tmpOpen) == "(WindowsAuth)")
                tmpProfile.AuthMode = SQLSvrAuthMode.Windows.ToString();
            return tmpProfile;
        }

        private static XmlElement FirstConnection(XmlElement aCommand)
        {
            return (XmlElement)aCommand.SelectSingleNode("Connection");
        }

        private static string ParamName(XmlElement aCommand)
        {
            return ((XmlElement)aCommand.SelectSingleNode("Parameter")).GetAttribute("Name");
        }

        private static string Value(XmlElement aConnection, string aName)
        {
            XmlNode tmpNode = aConnection.SelectSingleNode(aName);
            return tmpNode == null ? "" : TXMLOperator.HtmlDecode(tmpNode.InnerText);
        }

        /// <summary>
        /// Reads a Connection as the wrapper writes it (AuthMode and Save attributes) or as this
        /// pool saves it (AuthMode element, its other fields).
        /// </summary>
        private static TProfile ReadProfile(XmlElement aConnection)
        {
            TProfile tmpProfile = new TProfile();
            tmpProfile.Save = aConnection.GetAttribute("Save").ToUpperInvariant() == "TRUE";
            tmpProfile.AuthMode = aConnection.HasAttribute("AuthMode") ? aConnection.GetAttribute("AuthMode") : Value(aConnection, "AuthMode");
            tmpProfile.User = Value(aConnection, "User");
            tmpProfile.Password = Value(aConnection, "Password");
            tmpProfile.Server = Value(aConnection, "Server");
            tmpProfile.Database = Value(aConnection, "ConnectToDatabase");
            tmpProfile.ProfileString = Value(aConnection, "Profile");
            tmpProfile.Privilege = Value(aConnection, "Privilege");
            tmpProfile.LastConnectionTime = Value(aConnection, "LastConnectionTime");
            return tmpProfile;
        }

        private static void WriteProfile(TProfile aProfile, XmlWriter aWriter, bool aWithPassword)
        {
            aWriter.WriteStartElement("Connection");
            aWriter.WriteAttributeString("Save", aProfile.Save ? "TRUE" : "FALSE");
            WriteValues(aWriter, "AuthMode", aProfile.AuthMode, "Privilege", aProfile.Privilege, "User", aProfile.User,
                "Server", aProfile.Server, "ConnectToDatabase", aProfile.Database, "Profile", aProfile.ProfileString,
                "Message", "", "LastConnectionTime", aProfile.LastConnectionTime);
            if (aWithPassword)
                WriteValues(aWriter, "Password", aProfile.Password);
            aWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes name and value pairs as elements holding HTML-encoded CDATA.
        /// </summary>
        private static void WriteValues(XmlWriter aWriter, params string[] aPairs)
        {
            for (int i = 0; i < aPairs.Length; i += 2)
            {
                aWriter.WriteStartElement(aPairs[i]);
                aWriter.WriteCData(TXMLOperator.HtmlEncode(aPairs[i + 1]));
                aWriter.WriteEndElement();
            }
        }

        private static string Home()
        {
            string tmpHome = Environment.GetEnvironmentVariable("CONNPOOL_HOME");
            if (String.IsNullOrEmpty(tmpHome))
                tmpHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".connpool");
            return tmpHome;
        }

        private static List<TProfile> Profiles()
        {
            if (FProfiles == null)
            {
                FProfiles = new List<TProfile>();
                string tmpFile = Path.Combine(Home(), "Profiles.xml");
                if (File.Exists(tmpFile))
                {
                    XmlDocument tmpDoc = new XmlDocument();
                    tmpDoc.Load(tmpFile);
                    foreach (XmlElement tmpConn in tmpDoc.DocumentElement.SelectNodes("Connection"))
                        FProfiles.Add(ReadProfile(tmpConn));
                }
            }
            return FProfiles;
        }

        private static void SaveProfiles()
        {
            Directory.CreateDirectory(Home());
            using (XmlWriter tmpWriter = XmlWriter.Create(Path.Combine(Home(), "Profiles.xml"), new XmlWriterSettings() { Indent = true }))
            {
                tmpWriter.WriteStartElement("Profiles");
                foreach (TProfile tmpProfile in Profiles())
                    WriteProfile(tmpProfile, tmpWriter, true);
                tmpWriter.WriteEndElement();
            }
        }
    }
}
