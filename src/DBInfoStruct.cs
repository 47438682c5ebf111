using Quest.Tuning.SQLSvr.Connection.Engine;

namespace Quest.Tuning.SQLSvr.ConnectionPoolWrapper
{
    public enum DBEditions
    {
        None = 0,
        Enterprise = 1,
        SQLAzure = 2,
        Standard = 3,
        Express = 4,
    }

    public enum DBVersions
    {
        None = 0,
        BeforeSQLServer2000 = 1,
        SQLServer2000 = 2,
        SQLServer2005 = 3,
        SQLServer2005SP2 = 4,
        SQLServer2008 = 5,
        SQLAzure = 6,
        SQLServer2008R2 = 7,
        SQLServer2008R2_SP1 = 8,
        SQLServer2012RCO = 9,
    }

    public struct TServerRolePriv
    {
        public bool IsSysAdmin;
        public bool HasPriv_AlterServerState;
        public bool HasPriv_ViewServerState;
    }

    public struct TDatabaseRolePriv
    {
        public bool IsDBOwner;
        public bool IsDBDDLAdmin;
    }

    public struct TDatabasePriv
    {
        public bool HasPriv_ShowPlan; // if the user can see the execution plans
        public bool HasPriv_References;
        public bool HasPriv_Execute;
        public bool HasPriv_SP_EXECUTESQL;
    }

    public struct TTempTablePriv
    {
        public bool HasPriv_CreataTableOnTempDB;

        public bool HasPriv_SelectOnTempDB;
    }

    public struct TPlanGuidePriv
    {
        public bool HasPriv_AlterServerState;
        public bool HasPriv_AlterDatabase;
    }

    public enum DBVersionCategories
    {
        Normal = 0,
        Before2005 = 1,
        NotSupportPlanGuide = 2,
        NotSupportVirtualIndex = 3,
        NotSupportPlanCache = 4,
        IsSQLAzure = 5
    }
}
