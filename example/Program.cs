/*
 * Drives the connection-pool wrapper TConnectionManager from the console through one pass. It adds
 * a profile built from the arguments, lists the saved profiles, checks the new profile, reads its
 * login details and privileges, reads the licence state, asks for a session and frees connections.
 * The profile string built right after the add is the key passed to the later profile calls. One
 * DataTable is shared by ref by NewConnection, RetrieveConnectionProfile and CheckAndGetProfile.
 * Each step prints its own outcome, and the program carries on after a failure.
 */
using System;
using System.Data;
using System.IO;
using Quest.Tuning.SQLSvr.ConnectionPoolWrapper;

namespace Example
{
    /// <summary>
    /// A caller's part: adds a connection, lists and checks it, and prints what the pool answers.
    /// Usage: Example [server [login [password]]]
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            // The pool stand-in reads its servers from here and saves its profiles here.
            Environment.SetEnvironmentVariable("CONNPOOL_HOME", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connpool"));

            ConnectionProfile tmpProfile = new ConnectionProfile();
            // A missing argument falls back to its default: with one argument only the server
            // changes, and the login and password keep their defaults.
            tmpProfile.ServerName = args.Length > 0 ? args[0] : "SRV1";
            tmpProfile.LoginName = args.Length > 1 ? args[1] : "sa";
            tmpProfile.Pin = args.Length > 2 ? args[2] : "secret";
            tmpProfile.SavePin = true;
            DataTable tmpTable = new DataTable();
            if (TConnectionManager.NewConnection(ref tmpProfile, ref tmpTable) == TConnectionManager.DONE)
                Console.WriteLine("NewConnection: added {0}", tmpProfile.ProfileString);
            else
                Console.WriteLine("NewConnection: failed: {0}", tmpProfile.ErrorMessage);
            // Built from tmpProfile after NewConnection, which takes it by ref and so may have
            // changed its fields; the string is reused below whether or not the add succeeded.
            string tmpProfileString = TConnectionManager.BuildConnectProfileString(tmpProfile);

            // The loop runs whatever the result and prints any rows the table then holds.
            Console.WriteLine("RetrieveConnectionProfile: {0}", TConnectionManager.RetrieveConnectionProfile(ref tmpTable) == TConnectionManager.DONE ? "DONE" : "FAILED");
            foreach (DataRow tmpRow in tmpTable.Rows)
                Console.WriteLine("  {0}  save password: {1}  last connect: {2}", tmpRow[TConnectionManager.DTCN_PROFILE_STR],
                    tmpRow[TConnectionManager.DTCN_SAVEPIN], tmpRow[TConnectionManager.DTCN_LASTCONNECTIONTIME]);

            // Only ProfileString is set, so the check has only that string to work from; on
            // failure, each row's message is printed.
            ConnectionProfile[] tmpProfiles = { new ConnectionProfile() };
            tmpProfiles[0].ProfileString = tmpProfileString;
            if (TConnectionManager.CheckAndGetProfile(ref tmpProfiles, ref tmpTable) == TConnectionManager.DONE)
                Console.WriteLine("CheckAndGetProfile: {0} passed", tmpProfileString);
            else
                foreach (DataRow tmpRow in tmpTable.Rows)
                    Console.WriteLine("CheckAndGetProfile: failed: {0}", tmpRow[TConnectionManager.DTCN_MESSAGE]);

            // Only the profile string is given; RequestLoginInfo gets the profile by ref, and the
            // success branch prints the fields it holds afterwards.
            ConnectionProfile tmpLogin = new ConnectionProfile();
            tmpLogin.ProfileString = tmpProfileString;
            if (TConnectionManager.RequestLoginInfo(ref tmpLogin) == TConnectionManager.DONE)
                Console.WriteLine("RequestLoginInfo: user {0} on {1}, schema {2}, {3} ({4}, {5})", tmpLogin.LoginName, tmpLogin.ServerName,
                    tmpLogin.CurrentSchema, tmpLogin.DBVersionStr, tmpLogin.DBVersion, tmpLogin.DBEdition);
            else
                Console.WriteLine("RequestLoginInfo: failed for {0}", tmpProfileString);

            string tmpMessage;
            ConnectionPrivilege? tmpPrivilege;
            // The success branch reads tmpPrivilege.Value, so it depends on GetPrivilege setting
            // the privilege whenever it returns true; on failure CheckPrivilege is still given the
            // possibly null value.
            if (TConnectionManager.GetPrivilege(tmpProfileString, out tmpMessage, out tmpPrivilege))
                Console.WriteLine("GetPrivilege: {0}, show plan: {1}, view server state: {2}", TConnectionManager.CheckPrivilege(tmpPrivilege),
                    tmpPrivilege.Value.DatabasePriv.HasPriv_ShowPlan, tmpPrivilege.Value.ServerRolePriv.HasPriv_ViewServerState);
            else
                Console.WriteLine("GetPrivilege: failed: {0} ({1})", tmpMessage, TConnectionManager.CheckPrivilege(tmpPrivilege));

            LicenseInfo tmpLicense;
            TConnectionManager.GetLicenseInfo(out tmpLicense);
            Console.WriteLine("ValidLicense: {0}", TConnectionManager.ValidLicense());
            Console.WriteLine("GetLicenseInfo: {0}, expired: {1}, days left: {2}", tmpLicense.Version, tmpLicense.Expired, tmpLicense.DaysLeft);

            // A refused session shows up as an exception whose message is printed; every exception
            // is caught, so FreeConnection runs either way.
            try
            {
                TConnectionManager.RequestSQLSvrSession(tmpProfileString);
                Console.WriteLine("RequestSQLSvrSession: opened");
            }
            catch (Exception ex)
            {
                Console.WriteLine("RequestSQLSvrSession: refused: {0}", ex.Message);
            }
            TConnectionManager.FreeConnection();
        }
    }
}
