/*
 * Exercises TConnectionManager's static pool operations as a caller uses them: adding, modifying,
 * removing and reloading profiles, checking connections, reading login data and privileges,
 * splitting profile strings, licence, parameters and freeing the pool. The field initialiser gives
 * each test a new home folder. TestPool.Add saves a profile and leaves it connected, as
 * FreeConnection_DisconnectsAll asserts, so tests call FreeConnection when they need a profile
 * that is saved but not connected. OnConnected is a static event, so handlers are removed in
 * finally blocks, which keeps them from firing during later tests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Quest.Tuning.Common;
using Quest.Tuning.Preferences;
using Quest.Tuning.SQLSvr.ConnectionPoolWrapper;
using Xunit;

namespace ConnectionPoolWrapper.Tests
{
    /// <summary>
    /// The jobs that talk to the connection pool, through TConnectionManager as a caller uses it.
    /// </summary>
    public class PoolJobTests
    {
        /// <summary>
        /// Runs per test instance, so each test owns its home; the path is used to read
        /// Profiles.xml and to switch CONNPOOL_HOME.
        /// </summary>
        private readonly string FHome = TestPool.NewHome();

        [Fact]
        public void NewConnection_AddsProfileOrSaysWhyNot()
        {
            List<string> tmpConnected = new List<string>();
            // Records each profile string that OnConnected reports, to prove that only the
            // successful connection raises it.
            TConnectionManager.void_ConnectionProfile tmpHandler = p => tmpConnected.Add(p.ProfileString);
            TConnectionManager.OnConnected += tmpHandler;
            try
            {
                // Saved password plus a database: the resulting string puts the database after the
                // login, as in sa,Sales@SRV1(SQLNative).
                ConnectionProfile tmpProfile = TestPool.Profile("SRV1", "sa", "secret", true, SQLSvrAuthMode.SQLServer, "Sales");
                DataTable tmpTable = new DataTable();
                Assert.Equal(TConnectionManager.DONE, TConnectionManager.NewConnection(ref tmpProfile, ref tmpTable));
                Assert.Equal("ConnectionProfile_sa,Sales@SRV1(SQLNative)", tmpProfile.ProfileString);
                Assert.True(tmpProfile.Vaild);
                // The table holds exactly the new row, with display text built from server and
                // login, "SRV1 (sa)", and today's connection time.
                DataRow tmpRow = tmpTable.Rows.Cast<DataRow>().Single();
                Assert.Equal("SRV1 (sa)", tmpRow[TConnectionManager.DTCN_LOOKUP_DISPLY]);
                Assert.Equal("Sales", tmpRow[TConnectionManager.DTCC_CONNECTTODATABASE]);
                Assert.Equal(true, tmpRow[TConnectionManager.DTCN_SAVEPIN]);
                Assert.Equal(DateTime.Today, ((DateTime)tmpRow[TConnectionManager.DTCN_LASTCONNECTIONTIME]).Date);
                Assert.Equal(new[] { tmpProfile.ProfileString }, tmpConnected);

                // Matched by index with the bad profiles below: unknown server, unknown login, a
                // password that differs only in case, and a database that can't be opened.
                string[] tmpFailures =
                {
                    "Cannot connect to SRV9",
                    "Login failed for user 'nobody'",
                    "the password is wrong",
                    "Cannot open database \"Hr\""
                };
                ConnectionProfile[] tmpBad =
                {
                    TestPool.Profile("SRV9", "sa", "secret", true),
                    TestPool.Profile("SRV1", "nobody", "secret", true),
                    TestPool.Profile("SRV1", "sa", "Secret", true),
                    TestPool.Profile("SRV1", "sa", "secret", true, SQLSvrAuthMode.SQLServer, "Hr")
                };
                for (int i = 0; i < tmpBad.Length; i++)
                {
                    Assert.Equal(TConnectionManager.FAILED, TConnectionManager.NewConnection(ref tmpBad[i], ref tmpTable));
                    Assert.Contains(tmpFailures[i], tmpBad[i].ErrorMessage);
                    Assert.False(tmpBad[i].Vaild);
                }
                // None of the four failures was saved or raised OnConnected.
                Assert.Single(TestPool.Profiles().Rows);
                Assert.Single(tmpConnected);
            }
            finally
            {
                TConnectionManager.OnConnected -= tmpHandler;
            }
        }

        [Fact]
        public void NewConnection_WindowsLoginTakesAccountName()
        {
            // Windows mode with an empty login and password: the string takes the current account
            // name from TestPool.WinUser, and the row records the mode as "Windows".
            ConnectionProfile tmpProfile = TestPool.Profile("SRV1", "", "", false, SQLSvrAuthMode.Windows);
            DataTable tmpTable = new DataTable();
            Assert.Equal(TConnectionManager.DONE, TConnectionManager.NewConnection(ref tmpProfile, ref tmpTable));
            Assert.Equal("ConnectionProfile_" + TestPool.WinUser + "@SRV1(WindowsAuth)", tmpProfile.ProfileString);
            Assert.Equal("Windows", TestPool.Row(tmpProfile.ProfileString)[TConnectionManager.DTCN_AUTHMODE]);
        }

        [Fact]
        public void ModifyConnection_ReplacesProfile()
        {
            string tmpOld = TestPool.Add("SRV1", "sa", "secret");
            ConnectionProfile tmpProfile = TestPool.Profile("SRV1", "sa", "secret", true, SQLSvrAuthMode.SQLServer, "Sales");
            // Pointing the new profile at the old string makes ModifyConnection replace that row
            // instead of adding one.
            tmpProfile.ProfileString = tmpOld;
            DataTable tmpTable = new DataTable();
            Assert.Equal(TConnectionManager.DONE, TConnectionManager.ModifyConnection(ref tmpProfile, ref tmpTable));
            Assert.Equal("ConnectionProfile_sa,Sales@SRV1(SQLNative)", tmpProfile.ProfileString);
            Assert.Equal(new[] { tmpProfile.ProfileString },
                tmpTable.Rows.Cast<DataRow>().Select(r => (string)r[TConnectionManager.DTCN_PROFILE_STR]));

            // The same profile with a wrong password fails, with an error that mentions the
            // password.
            tmpProfile.Pin = "wrong";
            Assert.Equal(TConnectionManager.FAILED, TConnectionManager.ModifyConnection(ref tmpProfile, ref tmpTable));
            Assert.Contains("password", tmpProfile.ErrorMessage);
        }

        [Fact]
        public void SavePasswordChanged_SavesPasswordAndStampsChange()
        {
            string tmpProfileString = TestPool.Add("SRV1", "sa", "secret", false, "Sales");
            // Added without saving the password, so the secret must not appear in the profiles
            // file.
            Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(FHome, "Profiles.xml")));
            // Taken before the call, since ConnProfileChgDateTime must be stamped at or after this
            // time.
            DateTime tmpBefore = DateTime.Now;
            DataTable tmpTable = new DataTable();
            string tmpError;
            Assert.True(TConnectionManager.SavePasswordChanged(TestPool.Row(tmpProfileString), true, ref tmpTable, out tmpError));
            Assert.Null(tmpError);
            Assert.True(TConnectionManager.ConnProfileChgDateTime >= tmpBefore);
            Assert.Equal(true, TestPool.Row(tmpProfileString)[TConnectionManager.DTCN_SAVEPIN]);

            // Once the pool has let the connection go, it holds no password to save again.
            TConnectionManager.FreeConnection();
            // The second profile is freed right after it is added, so the pool never holds its
            // password when the save is attempted.
            string tmpOther = TestPool.Add("SRV2", "guest", "pw", false);
            TConnectionManager.FreeConnection();
            Assert.False(TConnectionManager.SavePasswordChanged(TestPool.Row(tmpOther), true, ref tmpTable, out tmpError));
            Assert.Contains("password", tmpError);
        }

        [Fact]
        public void RemoveConnection_DropsProfile()
        {
            // Removing one of two profiles drops its row and its connection, while the other row
            // stays.
            string tmpKept = TestPool.Add("SRV2", "guest", "pw");
            string tmpRemoved = TestPool.Add("SRV1", "sa", "secret");
            ConnectionProfile tmpProfile = new ConnectionProfile();
            tmpProfile.ProfileString = tmpRemoved;
            Assert.Equal(TConnectionManager.DONE, TConnectionManager.RemoveConnection(tmpProfile));
            Assert.Null(TestPool.Row(tmpRemoved));
            Assert.NotNull(TestPool.Row(tmpKept));
            Assert.False(TConnectionManager.IsConnected(new[] { tmpRemoved }));
        }

        [Fact]
        public void RetrieveAndReload_ListProfilesSavedInPoolFolder()
        {
            string tmpProfileString = TestPool.Add("SRV2", "guest", "pw");
            Assert.NotNull(TestPool.Row(tmpProfileString));

            // Switching CONNPOOL_HOME to an empty folder leaves the loaded profiles untouched
            // until ReloadConnectionProfile reads the folder again.
            Environment.SetEnvironmentVariable("CONNPOOL_HOME", FHome + "-empty");
            Assert.NotNull(TestPool.Row(tmpProfileString));
            TConnectionManager.ReloadConnectionProfile();
            Assert.Empty(TestPool.Profiles().Rows);

            // Back on the original folder, a reload restores the row with its stored defaults: SQL
            // Server mode, "<Default>" database, "Limited User" privilege and an empty PIN column.
            Environment.SetEnvironmentVariable("CONNPOOL_HOME", FHome);
            TConnectionManager.ReloadConnectionProfile();
            DataRow tmpRow = TestPool.Row(tmpProfileString);
            Assert.Equal("SQL Server", tmpRow[TConnectionManager.DTCN_AUTHMODE]);
            Assert.Equal("<Default>", tmpRow[TConnectionManager.DTCC_CONNECTTODATABASE]);
            Assert.Equal("Limited User", tmpRow[TConnectionManager.DTCN_PRIVILEGE]);
            Assert.Equal(string.Empty, tmpRow[TConnectionManager.DTCN_PIN]);
        }

        [Fact]
        public void CheckAndGetProfile_ConnectsAndGivesLogin()
        {
            string tmpProfileString = TestPool.Add("SRV2", "guest", "pw");
            // Freed so the check has to connect again and raise OnConnected.
            TConnectionManager.FreeConnection();
            Assert.False(TConnectionManager.IsConnected(new[] { tmpProfileString }));

            List<string> tmpConnected = new List<string>();
            TConnectionManager.void_ConnectionProfile tmpHandler = p => tmpConnected.Add(p.ProfileString);
            TConnectionManager.OnConnected += tmpHandler;
            try
            {
                ConnectionProfile[] tmpProfiles = { new ConnectionProfile() };
                tmpProfiles[0].ProfileString = tmpProfileString;
                // The table starts null; the successful call is expected to cope with that.
                DataTable tmpTable = null;
                Assert.Equal(TConnectionManager.DONE, TConnectionManager.CheckAndGetProfile(ref tmpProfiles, ref tmpTable));
                Assert.True(TConnectionManager.IsConnected(new[] { tmpProfileString }));
                // Connecting fills login, schema, version and edition from the server, and records
                // the module/version pair in ModuleDBVerUsage.
                Assert.Equal("guest", tmpProfiles[0].LoginName);
                Assert.Equal("guest", tmpProfiles[0].CurrentSchema);
                Assert.Equal(DBVersions.SQLServer2005, tmpProfiles[0].DBVersion);
                Assert.Equal(DBEditions.Standard, tmpProfiles[0].DBEdition);
                Assert.Contains(new ModuleVersionPair(TBaseCommon.ProductModule.ConnectionManager.ToString(), "Microsoft SQL Server 2005"),
                    TConnectionManager.ModuleDBVerUsage.Keys);

                // A second check of a connected profile is no first connection.
                Assert.Equal(TConnectionManager.DONE, TConnectionManager.CheckAndGetProfile(ref tmpProfiles, ref tmpTable));
                // Exactly one notification across both calls.
                Assert.Equal(new[] { tmpProfileString }, tmpConnected);
            }
            finally
            {
                TConnectionManager.OnConnected -= tmpHandler;
            }
        }

        [Fact]
        public void CheckAndGetProfile_TablesJustFailedProfilesWithOwnModes()
        {
            string tmpGood = TestPool.Add("SRV1", "sa", "secret");
            // One good profile, one unknown server, and one Windows profile for a database that
            // can't be opened.
            string[] tmpStrings =
            {
                tmpGood,
                "ConnectionProfile_sa@SRV9(SQLNative)",
                "ConnectionProfile_" + TestPool.WinUser + ",Hr@SRV1(WindowsAuth)"
            };
            ConnectionProfile[] tmpProfiles = tmpStrings.Select(s => new ConnectionProfile() { ProfileString = s }).ToArray();
            DataTable tmpTable = null;
            // A single failure makes the whole call FAILED; the table lists only the two failures,
            // in order, each with the auth mode taken from its own string.
            Assert.Equal(TConnectionManager.FAILED, TConnectionManager.CheckAndGetProfile(ref tmpProfiles, ref tmpTable));
            Assert.Equal(new[] { "SQL Server", "Windows" },
                tmpTable.Rows.Cast<DataRow>().Select(r => (string)r[TConnectionManager.DTCN_AUTHMODE]));
            Assert.Contains("SRV9", (string)tmpTable.Rows[0][TConnectionManager.DTCN_MESSAGE]);
            Assert.Contains("Hr", (string)tmpTable.Rows[1][TConnectionManager.DTCN_MESSAGE]);
            Assert.Equal(tmpStrings[2], tmpTable.Rows[1][TConnectionManager.DTCN_PROFILE_STR]);
            // The good profile is still marked valid despite the overall failure.
            Assert.True(tmpProfiles[0].Vaild);
            Assert.False(tmpProfiles[1].Vaild);
            Assert.False(TConnectionManager.IsConnected(tmpStrings));
        }

        [Fact]
        public void RequestLoginInfo_GivesLoginPasswordAndSchema()
        {
            string tmpProfileString = TestPool.Add("SRV1", "sa", "secret", true, "Sales");
            ConnectionProfile tmpProfile = new ConnectionProfile();
            tmpProfile.ProfileString = tmpProfileString;
            // The call fills every login field of a profile that carries only its string,
            // including the password, because it was saved.
            Assert.Equal(TConnectionManager.DONE, TConnectionManager.RequestLoginInfo(ref tmpProfile));
            Assert.Equal("sa", tmpProfile.LoginName);
            Assert.Equal("secret", tmpProfile.Pin);
            Assert.Equal("SRV1", tmpProfile.ServerName);
            Assert.Equal("Sales", tmpProfile.ConnectToDatabase);
            Assert.Equal(DBVersions.SQLServer2008R2, tmpProfile.DBVersion);
            Assert.Equal("us_english", tmpProfile.DefLanguage);
            Assert.Equal("SRV1 (sa)", tmpProfile.LookupDisplay);
            Assert.Equal("secret", TConnectionManager.GetPassword(tmpProfileString));
            Assert.Equal("dbo", TConnectionManager.GetCurrentSchema(tmpProfileString));

            // An unknown string gives an empty password rather than an error, while
            // RequestLoginInfo fails and leaves Pin null.
            Assert.Equal("", TConnectionManager.GetPassword("ConnectionProfile_x@SRV9(SQLNative)"));
            ConnectionProfile tmpUnknown = new ConnectionProfile();
            tmpUnknown.ProfileString = "ConnectionProfile_x@SRV9(SQLNative)";
            Assert.Equal(TConnectionManager.FAILED, TConnectionManager.RequestLoginInfo(ref tmpUnknown));
            Assert.Null(tmpUnknown.Pin);
        }

        [Fact]
        public void GetPrivilege_ReadsLoginFlags()
        {
            string tmpProfileString = TestPool.Add("SRV1", "sa", "secret");
            string tmpMessage;
            ConnectionPrivilege? tmpPrivilege;
            Assert.True(TConnectionManager.GetPrivilege(tmpProfileString, out tmpMessage, out tmpPrivilege));
            ConnectionPrivilege tmpValue = tmpPrivilege.Value;
            Assert.Equal("sa", tmpValue.PrivAllModule.CurrentUser);
            Assert.Equal("master", tmpValue.PrivAllModule.DataBase);
            Assert.Equal(DBVersions.SQLServer2008R2, tmpValue.PrivAllModule.Version);
            Assert.True(tmpValue.PrivRunResult.IsSysAdmin && tmpValue.ServerRolePriv.IsSysAdmin);
            Assert.True(tmpValue.DatabasePriv.HasPriv_ShowPlan);
            Assert.True(tmpValue.ServerRolePriv.HasPriv_AlterServerState && tmpValue.PlanGuidePriv.HasPriv_AlterServerState);
            // Flags this login is expected not to have.
            Assert.False(tmpValue.DatabasePriv.HasPriv_Execute || tmpValue.PrivRunResult.IsSQLAzure || tmpValue.ServerRolePriv.HasPriv_ViewServerState);

            TConnectionManager.FreeConnection();
            // Once freed, the same profile gives false, no privilege and a "not connected"
            // message.
            Assert.False(TConnectionManager.GetPrivilege(tmpProfileString, out tmpMessage, out tmpPrivilege));
            Assert.Null(tmpPrivilege);
            Assert.Contains("not connected", tmpMessage);
        }

        [Fact]
        public void ReverseConnectionString_FromTableOrPool()
        {
            string tmpSaved = TestPool.Add("SRV1", "sa", "secret");
            TestPool.Profiles();
            Assert.Equal("SRV1 (sa)", TConnectionManager.ReverseConnectionString(tmpSaved));

            string tmpUser = null, tmpHost = null;
            SQLSvrAuthMode tmpMode = SQLSvrAuthMode.SQLServer;
            // The ref overload splits a string into login, host and mode; the database after the
            // comma is kept out of the login.
            TConnectionManager.ReverseConnectionString("ConnectionProfile_bob,Hr@SRV3(WindowsAuth)", ref tmpUser, ref tmpHost, ref tmpMode);
            Assert.Equal(new object[] { "bob", "SRV3", SQLSvrAuthMode.Windows }, new object[] { tmpUser, tmpHost, tmpMode });
            Assert.Equal("SRV3", TConnectionManager.ReverseConnectionServerNameString("ConnectionProfile_bob,Hr@SRV3(WindowsAuth)"));
            ConnectionProfile tmpProfile = new ConnectionProfile();
            // The profile overload keeps the database, and it keeps a login with an apostrophe
            // unchanged.
            TConnectionManager.ReverseConnectionString("ConnectionProfile_o'brien,Hr@SRV3(SQLNative)", ref tmpProfile);
            Assert.Equal("Hr", tmpProfile.ConnectToDatabase);
            Assert.Equal("o'brien", tmpProfile.LoginName);
        }

        [Fact]
        public void RequestSQLSvrSession_RefusedByLicence()
        {
            string tmpProfileString = TestPool.Add("SRV1", "sa", "secret");
            Exception tmpError = Assert.Throws<Exception>(() => TConnectionManager.RequestSQLSvrSession(tmpProfileString, "master"));
            Assert.Equal("Your license key is invalid!", tmpError.Message);
        }

        [Fact]
        public void Licence_StaysRefusedAfterSetLicense()
        {
            // Setting a key doesn't make it valid: the info still reports unlicensed, expired,
            // zero days left and today as the expiry date.
            TConnectionManager.SetLicense("ABCD-1234", "Site", "Production");
            TConnectionManager.PromptLicense();
            Assert.False(TConnectionManager.ValidLicense());
            LicenseInfo tmpInfo;
            TConnectionManager.GetLicenseInfo(out tmpInfo);
            Assert.Equal(ProductVersion.Unlicensed, tmpInfo.Version);
            Assert.True(tmpInfo.Expired);
            Assert.Equal(0, tmpInfo.DaysLeft);
            Assert.Equal(DateTime.Today, tmpInfo.ExpiryDate);
        }

        [Fact]
        public void Parameters_SetGetAndReinit()
        {
            // Values are set as strings: "Tuner <&>" checks that markup characters round-trip, and
            // "t" reads as true.
            TConnectionManager.SetParameterValue(TParaBase.SSParameterKey.ApplicationName, "Tuner <&>");
            TConnectionManager.SetParameterValue(TParaBase.SSParameterKey.ConnectionTimeout, "30");
            TConnectionManager.SetParameterValue(TParaBase.SSParameterKey.AutoReconnect, "t");
            Assert.Equal("Tuner <&>", TConnectionManager.GetStrParameterValue(TParaBase.SSParameterKey.ApplicationName));
            Assert.Equal(30, TConnectionManager.GetIntParameterValue(TParaBase.SSParameterKey.ConnectionTimeout));
            Assert.True(TConnectionManager.GetBolParameterValue(TParaBase.SSParameterKey.AutoReconnect));
            // A string that isn't a boolean reads as false instead of throwing.
            Assert.False(TConnectionManager.GetBolParameterValue(TParaBase.SSParameterKey.ApplicationName));

            // After ReinitParam, the string is empty, the flag is false and the integer read
            // throws a FormatException.
            TConnectionManager.ReinitParam();
            Assert.Equal("", TConnectionManager.GetStrParameterValue(TParaBase.SSParameterKey.ApplicationName));
            Assert.False(TConnectionManager.GetBolParameterValue(TParaBase.SSParameterKey.AutoReconnect));
            Assert.ThrowsAny<FormatException>(() => TConnectionManager.GetIntParameterValue(TParaBase.SSParameterKey.ConnectionTimeout));
        }

        [Fact]
        public void FreeConnection_DisconnectsAll()
        {
            string[] tmpStrings = { TestPool.Add("SRV1", "sa", "secret"), TestPool.Add("SRV2", "guest", "pw") };
            Assert.True(TConnectionManager.IsConnected(tmpStrings));
            TConnectionManager.FreeConnection();
            Assert.False(TConnectionManager.IsConnected(tmpStrings));
            // Freeing the whole pool still keeps the saved profile rows.
            TConnectionManager.FreeConnectionPool();
            Assert.NotNull(TestPool.Row(tmpStrings[0]));
        }

        [Fact]
        public void ExecuteQueryCommand_PassesWholeCommand()
        {
            // The command is passed whole as XML, and the reply is expected to mark the licence as
            // not valid.
            string tmpReply = new TConnectionManager().ExecuteQueryCommand("<Command Name=\"ValidLicense\" Type=\"MSSQL\"/>");
            Assert.Contains("Valid=\"FALSE\"", tmpReply);
        }

        [Fact]
        public void AssignWindowHandle_WorksAsFirstCall()
        {
            // Freed first, so assigning the handle is the first call against a fresh pool; the
            // test passes if nothing throws.
            TConnectionManager.FreeConnectionPool();
            TConnectionManager.MainHandle = 4711;
            TConnectionManager.AssignWindowHandle();
        }

        [Fact]
        public void FindConnectionByHandle_UnknownHandleGivesNull()
        {
            // A handle that matches no connection gives null.
            Assert.Null(TConnectionManager.FindConnectionByHandle(12345));
        }
    }
}
