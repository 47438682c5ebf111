using System;
using Quest.Tuning.SQLSvr.Connection.Engine;

namespace Quest.Tuning.SQLSvr.ConnectionPoolWrapper
{
    public struct AllModulesPriv
    {
        public String DataBase;
        public String CurrentUser;
        public String DefaultLanguage;
        public DBVersions Version;
    }

    public struct RunResultPriv
    {
        public Boolean IsSysAdmin;

        public Boolean IsSQLAzure;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    public struct ConnectionPrivilege
    {
        public AllModulesPriv PrivAllModule;
        public RunResultPriv PrivRunResult;
        public TServerRolePriv ServerRolePriv;
        public TDatabaseRolePriv DatabaseRolePriv;
        public TDatabasePriv DatabasePriv;
        public TTempTablePriv TempTablePriv;
        public TPlanGuidePriv PlanGuidePriv;
    }

    public enum ConnectionType
    {
        NewConnection = 0,
        ModifyConnection = 1,
        CheckConnection = 2
    }

    public enum SQLSvrAuthMode
    {
        SQLServer = 0,
        Windows = 1
    }

    public enum MagnitudeBased
    {
        Seat = 0,
        Server = 1,
        CPUSocket = 2,
        TierA = 3,
        TierB = 4,
        TierC = 5,
        TierD = 6
    }

    public enum ProductVersion
    {
        Trial = 0,
        Production = 1,
        Beta = 2,
        Unlicensed = 3
    }

    public struct LicenseInfo
    {
        public String Key;
        public String SiteMessage;
        public ProductVersion Version;
        public DateTime ExpiryDate;
        public Int32 DaysLeft;
        public Boolean Expired;
        public Int32 TrialLeft;
        public Int32 Quantity;

        public MagnitudeBased LicenseMagnitudeBased;
        public Boolean HasExpiredDate;

        public String BetaMessage;
    }
}
