/*
 * Holds one server connection's login details and the version data reported by the server, and
 * classifies that data. DBVersion maps the version number, version text and edition text onto a
 * DBVersions value through GetDBVersion, and DBEdition matches the edition text against fixed
 * names. MatchVersionCategory then tests a version against feature categories. InitProfile sets
 * every string to empty so these lookups start from a None result instead of failing on null, and
 * Clone goes through the copy constructor.
 */
using System;

namespace Quest.Tuning.SQLSvr.ConnectionPoolWrapper
{
    public class ConnectionProfile : ICloneable
    {
        /// <summary>
        /// Substrings searched for in DBVersionCategory; only DBEDITONSQLAZURE is also compared for
        /// exact equality in GetDBVersion.
        /// </summary>
        const string DBEDITONEXPRESS = "Express Edition";
        const string DBEDITONSQLAZURE = "SQL Azure";
        const string DBEDITONSTANDARD = "Standard Edition";
        const string DBEDITONENTERPRISE = "Enterprise Edition";

        public string LoginName;
        public string Pin;
        public string ServerName;
        public SQLSvrAuthMode AuthMode;
        public string LookupDisplay;
        public Boolean SavePin;
        public string ProfileString;
        public Boolean Vaild;
        public string CurrentSchema;
        public string CurrentDatabase;
        public string ErrorMessage;
        public string PrivilegeUser;
        public string DBVersionNumber;
        public string DBVersionStr;
        public string DefLanguage;
        public string DBVersionCategory;
        public DateTime LastConnectionTime;
        public string ConnectToDatabase;

        /// <summary>
        /// Computed on every read from the three version fields, so it follows any later change to
        /// them.
        /// </summary>
        public DBVersions DBVersion
        {
            get
            {
                return ConnectionProfile.GetDBVersion(DBVersionNumber, DBVersionStr, DBVersionCategory);
            }
        }
        public ConnectionProfile()
        {
            InitProfile();
        }

        /// <summary>
        /// With every string empty and LastConnectionTime at DateTime.MinValue, DBEdition and
        /// DBVersion both give None.
        /// </summary>
        private void InitProfile()
        {
            this.ServerName = string.Empty;
            this.LoginName = string.Empty;
            this.Pin = string.Empty;
            this.AuthMode = SQLSvrAuthMode.SQLServer;
            this.SavePin = false;
            this.PrivilegeUser = string.Empty;
            this.LookupDisplay = string.Empty;
            ProfileString = string.Empty;
            this.Vaild = false;
            this.CurrentDatabase = string.Empty;
            this.CurrentSchema = string.Empty;
            this.ErrorMessage = string.Empty;
            this.DBVersionNumber = string.Empty;
            this.DBVersionStr = string.Empty;
            this.DefLanguage = string.Empty;
            this.DBVersionCategory = string.Empty;
            this.LastConnectionTime = DateTime.MinValue;
            this.ConnectToDatabase = string.Empty;
        }
        /// <summary>
        /// Copies each public field one by one; a field added to the class has to be added here
        /// too, or Clone will leave it at its default.
        /// </summary>
        public ConnectionProfile(ConnectionProfile aProfile)
        {
            this.ServerName = aProfile.ServerName;
            this.LoginName = aProfile.LoginName;
            this.Pin = aProfile.Pin;
            this.AuthMode = aProfile.AuthMode;
            this.SavePin = aProfile.SavePin;
            this.PrivilegeUser = aProfile.PrivilegeUser;
            this.LookupDisplay = aProfile.LookupDisplay;
            this.ProfileString = aProfile.ProfileString;
            this.Vaild = aProfile.Vaild;
            this.CurrentDatabase = aProfile.CurrentDatabase;
            this.CurrentSchema = aProfile.CurrentSchema;
            this.ErrorMessage = aProfile.ErrorMessage;
            this.DBVersionNumber=aProfile.DBVersionNumber;
            this.DBVersionStr = aProfile.DBVersionStr;
            this.DefLanguage = aProfile.DefLanguage;
            this.DBVersionCategory = aProfile.DBVersionCategory;
            this.LastConnectionTime = aProfile.LastConnectionTime;
            this.ConnectToDatabase = aProfile.ConnectToDatabase;
        }
        /// <summary>
        /// The names are tested in order and the first one found anywhere in DBVersionCategory
        /// wins. The search is case-sensitive, and text that contains none of them gives None.
        /// </summary>
        public DBEditions DBEdition
        {
            get
            {
                if (DBVersionCategory.IndexOf(DBEDITONENTERPRISE)>=0)
                    return DBEditions.Enterprise;

                if (DBVersionCategory.IndexOf(DBEDITONEXPRESS)>=0)
                    return DBEditions.Express;
                if (DBVersionCategory.IndexOf(DBEDITONSQLAZURE)>=0)
                    return DBEditions.SQLAzure;
                if (DBVersionCategory.IndexOf(DBEDITONSTANDARD)>=0)
                    return DBEditions.Standard;
                return DBEditions.None;
            }
        }
        /// <summary>
        /// Azure is checked first: either "Microsoft SQL Azure" appears in the version text or the
        /// edition equals "SQL Azure" exactly. Only after that is the version number parsed, and an
        /// empty number leaves the result at None. A null version string throws here.
        /// </summary>
        public static DBVersions GetDBVersion(string aDBVersionNumber,string aDBVersionString,string aDBEdition)
        {
            DBVersions result = DBVersions.None;
            if (aDBVersionString.IndexOf("Microsoft SQL Azure")>=0 || aDBEdition==DBEDITONSQLAZURE)
                result = DBVersions.SQLAzure;
            else if (!string.IsNullOrEmpty(aDBVersionNumber))
            {
                // Throws when the number is not in dotted numeric form. A two-part value such as
                // "9.0" has Build -1.
                Version vVersion = new Version(aDBVersionNumber);
                if (vVersion.Major == 8)
                    result = DBVersions.SQLServer2000;
                else if (vVersion.Major==9)
                {
                    // Example: "9.00.3042.00" gives SQLServer2005SP2, while "9.0" (Build -1) gives
                    // SQLServer2005.
                    if (vVersion.Build>=3042)
                        result = DBVersions.SQLServer2005SP2;
                    else
                        result = DBVersions.SQLServer2005;
                }
                else if (vVersion.Major == 10)
                    if (vVersion.Minor == 50)
                        if (vVersion.Build == 1600)
                            result = DBVersions.SQLServer2008R2;
                        else if (vVersion.Build == 2500)
                            result = DBVersions.SQLServer2008R2_SP1;
                        else
                            result = DBVersions.SQLServer2008R2_SP1;
                    else if (vVersion.Minor == 0)
                        result = DBVersions.SQLServer2008;
                    else
                        result = DBVersions.SQLServer2008R2_SP1;
                else if (vVersion.Major==11)
                    result = DBVersions.SQLServer2012RCO;
                else
                {
                    // Majors below 8 map to BeforeSQLServer2000, and majors from 12 upward fall
                    // through to the same value as 11.
                    if (vVersion.Major < 8)
                        result = DBVersions.BeforeSQLServer2000;
                    else
                        result = DBVersions.SQLServer2012RCO;
                }
            }
            return result;
        }

        public bool MatchVersionCategory(params DBVersionCategories[] aCategories)
        {
            // Uses the version computed from this profile's own fields.
            return MatchVersionCategory(this.DBVersion, aCategories);
        }
        /// <summary>
        /// Returns true when the version fits any one of the given categories. An empty list or a
        /// None version gives false.
        /// </summary>
        public static bool MatchVersionCategory(DBVersions aDBVersion, params DBVersionCategories[] aCategories)
        {
            bool result = false;
            if (aDBVersion != DBVersions.None)
            {
                foreach (DBVersionCategories vCategory in aCategories)
                {
                    switch (vCategory)
                    {
                        case DBVersionCategories.Normal:
                            // Normal matches every version other than None.
                            result = true;
                            break;
                        case DBVersionCategories.Before2005:
                            if (aDBVersion == DBVersions.BeforeSQLServer2000 || aDBVersion == DBVersions.SQLServer2000)
                                result = true;
                            break;
                        case DBVersionCategories.NotSupportPlanGuide:
                            if (aDBVersion == DBVersions.BeforeSQLServer2000 || aDBVersion == DBVersions.SQLServer2000 || aDBVersion == DBVersions.SQLAzure)
                                result = true;
                            break;
                        case DBVersionCategories.NotSupportPlanCache:
                            // Unlike the plan-guide and virtual-index checks, this one also counts
                            // SQLServer2005; SQLServer2005SP2 is not included.
                            if (aDBVersion == DBVersions.BeforeSQLServer2000 || aDBVersion == DBVersions.SQLServer2000 || aDBVersion == DBVersions.SQLAzure || aDBVersion == DBVersions.SQLServer2005)
                                result = true;
                            break;
                        case DBVersionCategories.NotSupportVirtualIndex:
                            if (aDBVersion == DBVersions.BeforeSQLServer2000 || aDBVersion == DBVersions.SQLServer2000 || aDBVersion == DBVersions.SQLAzure)
                                result = true;
                            break;
                        case DBVersionCategories.IsSQLAzure:
                            if (aDBVersion == DBVersions.SQLAzure)
                                result = true;
                            break;
                        default:
                            // An enum value with no case throws. Because the loop stops at the
                            // first match, an unhandled value only throws if no earlier category
                            // matched.
                            throw new Exception("Error at MatchVersionCategory function. Has a unhandle enum item -> " + vCategory.ToString());
                    }
                    if (result)
                        break;
                }
            }
            return result;
        }



        #region ICloneable Members

        /// <summary>
        /// Returns a separate ConnectionProfile with the same field values.
        /// </summary>
        public object Clone()
        {
            return new ConnectionProfile(this);
        }

        #endregion
  
    }
}
