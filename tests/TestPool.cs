/*
 * Builds a throwaway pool home for each test and drives TConnectionManager through it. NewHome
 * writes Servers.xml with two servers and their logins, points CONNPOOL_HOME at the folder and
 * resets the static manager. After that, Add, Profiles and Row go through NewConnection and
 * RetrieveConnectionProfile and assert DONE. TAnswerer polls for modal dialogs and applies one
 * scripted action per dialog, and Click supplies the action of pressing a named button.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Quest.Tuning.SQLSvr.ConnectionPoolWrapper;
using Xunit;

namespace ConnectionPoolWrapper.Tests
{
    /// <summary>
    /// Gives each test a fresh pool folder with the servers that the tests connect to, and answers
    /// the modal dialogs that a test opens.
    /// </summary>
    internal static class TestPool
    {
        /// <summary>
        /// Full Windows identity name, used as the login of the Windows entry in the fixture and in
        /// expected Windows profile strings.
        /// </summary>
        public static readonly string WinUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

        public static string NewHome()
        {
            // A GUID in the folder name keeps each call's home apart, so one test never sees
            // another's saved profiles.
            string tmpHome = Path.Combine(Path.GetTempPath(), "connpool-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmpHome);
            // SRV1 has a sysadmin SQL login and a Windows login, while SRV2 runs 9.00 with a
            // limited guest login and a non-English language, giving tests two privilege levels
            // and two versions.
            File.WriteAllText(Path.Combine(tmpHome, "Servers.xml"),
                "<Servers>" +
                "<Server Name='SRV1' VersionNumber='10.50.1600.1' VersionStr='Microsoft SQL Server 2008 R2' VersionCategory='Enterprise Edition' Language='us_english' Databases='master,Sales'>" +
                "<Login User='sa' Password='secret' Schema='dbo' IsSysAdmin='TRUE' SHOWPLAN='TRUE' ALTERSERVERSTATE='TRUE' />" +
                "<Login User='" + WinUser + "' Schema='win' /></Server>" +
                "<Server Name='SRV2' VersionNumber='9.00.1399.06' VersionStr='Microsoft SQL Server 2005' VersionCategory='Standard Edition' Language='Deutsch' Databases='master'>" +
                "<Login User='guest' Password='pw' Schema='guest' EXECUTE='TRUE' /></Server>" +
                "</Servers>");
            // The variable is set before the reload so the manager reads this folder. The owner
            // form is then cleared and any open connection freed, so no state carries over from
            // the previous test.
            Environment.SetEnvironmentVariable("CONNPOOL_HOME", tmpHome);
            TConnectionManager.OwnerForm = null;
            TConnectionManager.ReloadConnectionProfile();
            TConnectionManager.FreeConnection();
            return tmpHome;
        }

        public static ConnectionProfile Profile(string aServer, string aUser, string aPin, bool aSavePin,
            SQLSvrAuthMode aMode = SQLSvrAuthMode.SQLServer, string aDatabase = "")
        {
            ConnectionProfile tmpProfile = new ConnectionProfile();
            tmpProfile.ServerName = aServer;
            tmpProfile.LoginName = aUser;
            tmpProfile.Pin = aPin;
            tmpProfile.SavePin = aSavePin;
            tmpProfile.AuthMode = aMode;
            tmpProfile.ConnectToDatabase = aDatabase;
            return tmpProfile;
        }

        /// <summary>
        /// Adds a connection through NewConnection and gives its profile string.
        /// </summary>
        public static string Add(string aServer, string aUser, string aPin, bool aSavePin = true, string aDatabase = "")
        {
            // NewConnection takes the profile by ref, and its ProfileString is read after the call
            // returns.
            ConnectionProfile tmpProfile = Profile(aServer, aUser, aPin, aSavePin, SQLSvrAuthMode.SQLServer, aDatabase);
            DataTable tmpTable = new DataTable();
            Assert.Equal(TConnectionManager.DONE, TConnectionManager.NewConnection(ref tmpProfile, ref tmpTable));
            return tmpProfile.ProfileString;
        }

        public static DataTable Profiles()
        {
            DataTable tmpTable = new DataTable();
            Assert.Equal(TConnectionManager.DONE, TConnectionManager.RetrieveConnectionProfile(ref tmpTable));
            return tmpTable;
        }

        public static DataRow Row(string aProfileString)
        {
            // SingleOrDefault gives null when no row has the string and throws if two do, so a
            // duplicated profile fails the test.
            return Profiles().Rows.Cast<DataRow>().SingleOrDefault(r => (string)r[TConnectionManager.DTCN_PROFILE_STR] == aProfileString);
        }

        /// <summary>
        /// Answers each modal dialog that opens, in turn, with the next action, and lists the
        /// answered dialogs' titles.
        /// </summary>
        public sealed class TAnswerer : IDisposable
        {
            public readonly List<string> Answered = new List<string>();
            /// <summary>
            /// This is the Windows Forms timer, so ticks run through the UI message loop, which
            /// keeps pumping while a modal dialog is shown.
            /// </summary>
            private readonly Timer FTimer = new Timer();

            public TAnswerer(Action<Form>[] aActions)
            {
                FTimer.Interval = 100;
                FTimer.Tick += (s, e) =>
                {
                    // Takes the first visible modal form. A tick with no dialog, or after every
                    // action has been used, does nothing, so extra dialogs stay open.
                    Form tmpDialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
                    if (tmpDialog == null || Answered.Count >= aActions.Length)
                        return;
                    // The title is recorded before the action runs, so Answered.Count minus one
                    // indexes this dialog's action: the first dialog gets action 0, the second
                    // action 1.
                    Answered.Add(tmpDialog.Text);
                    aActions[Answered.Count - 1](tmpDialog);
                };
                FTimer.Start();
            }

            public void Dispose()
            {
                // Disposing stops the timer, so no later dialog is answered.
                FTimer.Dispose();
            }
        }

        public static TAnswerer Answer(params Action<Form>[] aActions)
        {
            return new TAnswerer(aActions);
        }

        public static Action<Form> Click(string aButton)
        {
            // Button text is compared with ampersands removed, so a caption such as &Yes matches
            // Yes. First throws when no such button exists.
            return f => f.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == aButton).PerformClick();
        }
    }
}
