/*
 * Checks the rules of ConnectionProfile and TConnectionManager that work without opening a
 * connection. Each test feeds fixed inputs straight into a static or instance method and asserts
 * the result. No pool folder from TestPool.NewHome is set up here. TestPool is used only for a
 * profile builder and the Windows identity name in expected strings. Some of the code under test
 * keeps static state, such as the module usage map and the engine registration, and that state
 * lasts beyond a single test.
 */
using System;
using System.Linq;
using System.Xml;
using Quest.Tuning.SQLSvr.ConnectionPoolWrapper;
using Xunit;

namespace ConnectionPoolWrapper.Tests
{
    /// <summary>
    /// The jobs that need no pool: version and edition rules, profile strings, encryption,
    /// privilege text, module usage, the Windows user and the engine's COM registration.
    /// </summary>
    public class ProfileRulesTests
    {
        /// <summary>
        /// The rows trace the version mapping. An empty number gives None, and the major and minor
        /// parts pick the release, while the build separates service packs. For example,
        /// 9.00.1399.06 is SQLServer2005 but 9.00.3042 is SQLServer2005SP2, and 10.50.4000.0 is
        /// R2_SP1 against 10.50.1600.1 for plain R2. Majors 11 and 13 both map to SQLServer2012RCO.
        /// Azure wins over the number: an Azure version string, or a SQL Azure edition with an
        /// empty number, yields SQLAzure.
        /// </summary>
        [Theory]
        [InlineData("", "", "", DBVersions.None)]
        [InlineData("8.00.2039", "", "", DBVersions.SQLServer2000)]
        [InlineData("7.00.623", "", "", DBVersions.BeforeSQLServer2000)]
        [InlineData("9.00.1399.06", "", "", DBVersions.SQLServer2005)]
        [InlineData("9.00.3042", "", "", DBVersions.SQLServer2005SP2)]
        [InlineData("10.0.1600.22", "", "", DBVersions.SQLServer2008)]
        [InlineData("10.50.1600.1", "", "", DBVersions.SQLServer2008R2)]
        [InlineData("10.50.4000.0", "", "", DBVersions.SQLServer2008R2_SP1)]
        [InlineData("11.0.2100.60", "", "", DBVersions.SQLServer2012RCO)]
        [InlineData("13.0.1601.5", "", "", DBVersions.SQLServer2012RCO)]
        [InlineData("10.50.1600.1", "Microsoft SQL Azure (RTM) - 11.0", "", DBVersions.SQLAzure)]
        [InlineData("", "", "SQL Azure", DBVersions.SQLAzure)]
        public void GetDBVersion_MapsNumberAndAzure(string aNumber, string aVersionStr, string aEdition, DBVersions aExpected)
        {
            Assert.Equal(aExpected, ConnectionProfile.GetDBVersion(aNumber, aVersionStr, aEdition));
        }

        /// <summary>
        /// A number whose parts are not numeric must raise rather than fall back to None. ThrowsAny
        /// accepts any exception type, so the test does not fix which parse error comes out.
        /// </summary>
        [Fact]
        public void GetDBVersion_UnparsableNumberThrows()
        {
            Assert.ThrowsAny<Exception>(() => ConnectionProfile.GetDBVersion("eleven", "", ""));
        }

        [Fact]
        public void Profile_EditionVersionAndClone()
        {
            ConnectionProfile tmpProfile = new ConnectionProfile();
            Assert.Equal(DBEditions.None, tmpProfile.DBEdition);
            // The edition is derived from the category text. This mixed text names Express before
            // Enterprise yet must resolve to Enterprise, so Enterprise takes precedence when both
            // appear.
            tmpProfile.DBVersionCategory = "Express Edition (64-bit) on Enterprise Edition hardware";
            Assert.Equal(DBEditions.Enterprise, tmpProfile.DBEdition);
            tmpProfile.DBVersionCategory = "Standard Edition";
            Assert.Equal(DBEditions.Standard, tmpProfile.DBEdition);
            // With no version number set, a SQL Azure category alone also makes DBVersion report
            // SQLAzure, matching the edition branch of GetDBVersion.
            tmpProfile.DBVersionCategory = "SQL Azure";
            Assert.Equal(DBEditions.SQLAzure, tmpProfile.DBEdition);
            Assert.Equal(DBVersions.SQLAzure, tmpProfile.DBVersion);

            tmpProfile.DBVersionCategory = "Express Edition";
            tmpProfile.DBVersionNumber = "9.00.1399";
            tmpProfile.LastConnectionTime = new DateTime(2012, 4, 3);
            // Clone must give a separate object carrying the category, number and connection time,
            // so the edition and version derived on the copy come from the copied fields.
            ConnectionProfile tmpClone = (ConnectionProfile)tmpProfile.Clone();
            Assert.NotSame(tmpProfile, tmpClone);
            Assert.Equal(DBEditions.Express, tmpClone.DBEdition);
            Assert.Equal(DBVersions.SQLServer2005, tmpClone.DBVersion);
            Assert.Equal(tmpProfile.LastConnectionTime, tmpClone.LastConnectionTime);
        }

        [Fact]
        public void MatchVersionCategory_OrsCategoriesAndThrowsOnUnknown()
        {
            // With no categories the match is false, and None matches nothing, not even Normal.
            Assert.False(ConnectionProfile.MatchVersionCategory(DBVersions.None, DBVersionCategories.Normal));
            Assert.False(ConnectionProfile.MatchVersionCategory(DBVersions.SQLServer2008));
            Assert.True(ConnectionProfile.MatchVersionCategory(DBVersions.SQLServer2008, DBVersionCategories.Normal));
            Assert.True(ConnectionProfile.MatchVersionCategory(DBVersions.SQLServer2000, DBVersionCategories.Before2005));
            // Categories are ORed, so the result is true when any one listed category applies; SQL
            // Server 2005 is neither before 2005 nor lacking plan guides, so this is false.
            Assert.False(ConnectionProfile.MatchVersionCategory(DBVersions.SQLServer2005, DBVersionCategories.Before2005, DBVersionCategories.NotSupportPlanGuide));
            // One matching category is enough: 2005 is not Azure, so NotSupportPlanCache must be
            // the one that matches.
            Assert.True(ConnectionProfile.MatchVersionCategory(DBVersions.SQLServer2005, DBVersionCategories.IsSQLAzure, DBVersionCategories.NotSupportPlanCache));
            Assert.True(ConnectionProfile.MatchVersionCategory(DBVersions.SQLAzure, DBVersionCategories.NotSupportVirtualIndex));
            ConnectionProfile tmpProfile = new ConnectionProfile();
            // The instance overload works from the version derived from DBVersionNumber, so
            // 8.00.2039 counts as SQLServer2000, which is expected to lack plan guides.
            tmpProfile.DBVersionNumber = "8.00.2039";
            Assert.True(tmpProfile.MatchVersionCategory(DBVersionCategories.NotSupportPlanGuide));
            // An undefined category such as 99 must throw the base Exception type exactly, because
            // Assert.Throws does not accept subclasses.
            Assert.Throws<Exception>(() => ConnectionProfile.MatchVersionCategory(DBVersions.SQLServer2008, (DBVersionCategories)99));
        }

        [Fact]
        public void ProfileStrings_BuildCompareAndModes()
        {
            // The expected format is ConnectionProfile_, then the login, then a comma and the
            // database when one is given, then @server, then the auth mode in parentheses; SQL
            // Server authentication shows as SQLNative.
            Assert.Equal("ConnectionProfile_sa@SRV(SQLNative)",
                TConnectionManager.BuildConnectProfileString("SRV", "", "sa", SQLSvrAuthMode.SQLServer));
            Assert.Equal("ConnectionProfile_sa,Db1@SRV(SQLNative)",
                TConnectionManager.BuildConnectProfileString(TestPool.Profile("SRV", "sa", "", false, SQLSvrAuthMode.SQLServer, "Db1")));
            // Under Windows authentication the login argument, null here, is ignored, and the full
            // current Windows identity name is used instead.
            Assert.Equal("ConnectionProfile_" + TestPool.WinUser + "@SRV(WindowsAuth)",
                TConnectionManager.BuildConnectProfileString("SRV", null, "", SQLSvrAuthMode.Windows));

            // Comparison ignores case in the login and server, but the auth mode part must still
            // match.
            Assert.True(TConnectionManager.IsSameConnectionProfile("ConnectionProfile_SA@srv(SQLNative)", "ConnectionProfile_sa@SRV(SQLNative)"));
            Assert.False(TConnectionManager.IsSameConnectionProfile("ConnectionProfile_sa@SRV(SQLNative)", "ConnectionProfile_sa@SRV(WindowsAuth)"));

            Assert.Equal(SQLSvrAuthMode.Windows, TConnectionManager.StringToSQLSvrAuthMode("Windows"));
            Assert.Equal(SQLSvrAuthMode.SQLServer, TConnectionManager.StringToSQLSvrAuthMode("SQL Server"));
            // An unknown mode name throws the base Exception with the unknown text in its message.
            Exception tmpError = Assert.Throws<Exception>(() => TConnectionManager.StringToSQLSvrAuthMode("Kerberos"));
            Assert.Contains("Kerberos", tmpError.Message);
        }

        [Fact]
        public void IsSuccessFind_ReadsFirstConnection()
        {
            // Only the first Connection element decides the result. A later FALSE does not
            // override a true first one, and with no Connection element at all the result is
            // false.
            XmlDocument tmpDoc = new XmlDocument();
            tmpDoc.LoadXml("<Command><Connection Success='true'/><Connection Success='FALSE'/></Command>");
            Assert.True(TConnectionManager.IsSuccessFind(tmpDoc));
            tmpDoc.LoadXml("<Command><Connection Success='FALSE'/></Command>");
            Assert.False(TConnectionManager.IsSuccessFind(tmpDoc));
            tmpDoc.LoadXml("<Command/>");
            Assert.False(TConnectionManager.IsSuccessFind(tmpDoc));
        }

        [Fact]
        public void Encryption_RoundTripsOnlyWithItsKey()
        {
            // The static form encrypts when its flag is true and decrypts when it is false. It
            // must round-trip text containing @, spaces and angle brackets.
            string tmpSecret = TConnectionManager.Encryption("p@ss <word>", true);
            Assert.NotEqual("p@ss <word>", tmpSecret);
            Assert.Equal("p@ss <word>", TConnectionManager.Encryption(tmpSecret, false));

            // The instance methods take an explicit key, and decrypting with any other key must
            // fail. Their output is also rejected by the static decrypt, so the two forms cannot
            // be swapped.
            TConnectionManager tmpManager = new TConnectionManager();
            string tmpOwn = tmpManager.Encryption("secret", "MyKey");
            Assert.Equal("secret", tmpManager.Decryption(tmpOwn, "MyKey"));
            Assert.ThrowsAny<Exception>(() => tmpManager.Decryption(tmpOwn, "OtherKey"));
            Assert.ThrowsAny<Exception>(() => TConnectionManager.Encryption(tmpOwn, false));
        }

        [Fact]
        public void BMFEncrypt_DependsOnInputAndKeyAlone()
        {
            // The same input twice must give the same output, so the result has no per-call
            // randomness. It must still change with the input, and through the Encrypt.BMFEncrypt
            // overload with the key.
            string tmpFirst = TConnectionManager.BMFEncrypt("secret");
            Assert.Equal(tmpFirst, TConnectionManager.BMFEncrypt("secret"));
            Assert.NotEqual("secret", tmpFirst);
            Assert.NotEqual(tmpFirst, TConnectionManager.BMFEncrypt("secret2"));
            Assert.NotEqual(tmpFirst, Quest.Tuning.Common.Encrypt.BMFEncrypt("secret", "OtherKey"));
        }

        [Fact]
        public void CheckPrivilege_RanksSysAdminOverAzure()
        {
            ConnectionPrivilege tmpPrivilege = new ConnectionPrivilege();
            // A null privilege reads as not connected, and a fresh one as a limited user. When
            // both flags are set, SysAdmin outranks the Azure flag, so the order of the checks
            // inside CheckPrivilege matters.
            Assert.Equal("Not Connected", TConnectionManager.CheckPrivilege(null));
            Assert.Equal("Limited User", TConnectionManager.CheckPrivilege(tmpPrivilege));
            tmpPrivilege.PrivRunResult.IsSQLAzure = true;
            Assert.Equal("SQL Azure User", TConnectionManager.CheckPrivilege(tmpPrivilege));
            tmpPrivilege.PrivRunResult.IsSysAdmin = true;
            Assert.Equal("SysAdmin", TConnectionManager.CheckPrivilege(tmpPrivilege));
        }

        [Fact]
        public void AddModuleVersionPairToList_KeepsEachPairOnce()
        {
            // The usage map is keyed on the module and version pair, so adding the same pair twice
            // leaves one key, and a second version adds another. The map is static and shared by
            // the whole run, so the count filters on the module name.
            TConnectionManager.AddModuleVersionPairToList("Tuner", "Microsoft SQL Server 2000");
            TConnectionManager.AddModuleVersionPairToList("Tuner", "Microsoft SQL Server 2000");
            TConnectionManager.AddModuleVersionPairToList("Tuner", "Microsoft SQL Server 2005");
            Assert.Equal(2, TConnectionManager.ModuleDBVerUsage.Keys.Count(k => k.Module == "Tuner"));
            // The lookup uses a new ModuleVersionPair instance, so the pair must have value
            // equality, and a newly added pair is expected to hold zero.
            Assert.Equal(0, TConnectionManager.ModuleDBVerUsage[new ModuleVersionPair("Tuner", "Microsoft SQL Server 2000")]);
        }

        [Fact]
        public void GetCurrentWinUser_GivesLoginName()
        {
            // The expected value is the bare user name, unlike TestPool.WinUser, which holds the
            // full identity name with its domain or machine prefix.
            Assert.Equal(Environment.UserName, TConnectionManager.GetCurrentWinUser());
        }

        [Fact]
        public void ConnAsmHelper_RegistersAndUnregistersEngine()
        {
            // Unregistering first puts the registration in a known state whatever earlier runs
            // left behind. The test then checks that Register and Unregister each flip
            // RegInfoExists.
            ConnAsmHelper.Unregister();
            Assert.False(ConnAsmHelper.RegInfoExists());
            ConnAsmHelper.Register();
            Assert.True(ConnAsmHelper.RegInfoExists());
            ConnAsmHelper.Unregister();
            Assert.False(ConnAsmHelper.RegInfoExists());
            Assert.False(ConnAsmHelper.IsTraceAPIAvailable);
            Assert.NotEmpty(ConnAsmHelper.CurrentClientVersion);
        }
    }
}
