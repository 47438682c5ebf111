/*
 * Drives the connection manager's dialogs against a real owner form. Each test builds profiles
 * through TestPool and frees or keeps pool connections, which decides whether a check must
 * reconnect and so ask anything. It then queues answers with TestPool.Answer, so each dialog the
 * call opens is answered in turn and recorded in Answered for the asserts.
 * TConnectionManager.OwnerForm is static state: the constructor sets it to a freshly created form
 * and Dispose clears it again, so no test sees another test's owner.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Quest.Tuning.SQLSvr.ConnectionPoolWrapper;
using Xunit;

namespace ConnectionPoolWrapper.Tests
{
    /// <summary>
    /// The dialogs that the owner form drives, run under Xvfb; each test answers the dialogs that
    /// it opens.
    /// </summary>
    public class DialogTests : IDisposable
    {
        /// <summary>
        /// Owner form the status form and dialogs are shown on; xUnit builds a new class instance
        /// for each test, so every test gets its own form.
        /// </summary>
        private readonly Form FOwner = new Form();

        public DialogTests()
        {
            // Starts a new pool home so profiles saved by other tests don't appear in this one.
            TestPool.NewHome();
            // Reading Handle creates the window without showing the form, so the owner has a live
            // window before it is handed to the manager.
            IntPtr tmpHandle = FOwner.Handle;
            TConnectionManager.OwnerForm = FOwner;
        }

        public void Dispose()
        {
            // Clears the static owner before disposing, so no later call can reach a disposed
            // form.
            TConnectionManager.OwnerForm = null;
            FOwner.Dispose();
        }

        /// <summary>
        /// Builds the answer for the password-retry dialog: it expects one grid with a Password
        /// column, writes the PIN into the first row of the bound table, then presses Retry.
        /// </summary>
        private static Action<Form> TypePassword(string aPin)
        {
            return f =>
            {
                // Single throws unless there is exactly one grid, so a changed dialog layout fails
                // here instead of typing into the wrong control.
                DataGridView tmpGrid = f.Controls.OfType<DataGridView>().Single();
                Assert.Contains("Password", tmpGrid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
                ((DataTable)tmpGrid.DataSource).Rows[0][TConnectionManager.DTCN_PIN] = aPin;
                TestPool.Click("Retry")(f);
            };
        }

        [Fact]
        public void ConnectStatus_ShowsSingleOrSeveralDatabases()
        {
            // With true, the single-server message shows, including its trailing space, and the
            // database list stays hidden.
            using (frmConnectStatus tmpForm = new frmConnectStatus("SRV1", true))
            {
                tmpForm.Show();
                Assert.Equal("Connecting to SRV1, please wait... ", tmpForm.Controls["lblConnectMessage"].Text);
                Assert.True(tmpForm.Controls["lblConnectMessage"].Visible);
                Assert.False(tmpForm.Controls["lblDatabases"].Visible);
                Assert.NotNull(((PictureBox)tmpForm.Controls["pictureEdit1"]).Image);
                Assert.NotNull(tmpForm.Icon);
            }
            // With false, the multiple-database label shows, and lblDatabases carries the server
            // list exactly as passed.
            using (frmConnectStatus tmpForm = new frmConnectStatus("SRV1, SRV2", false))
            {
                tmpForm.Show();
                Assert.False(tmpForm.Controls["lblConnectMessage"].Visible);
                Assert.True(tmpForm.Controls["lblMultipleConnectMessage"].Visible);
                Assert.Equal("SRV1, SRV2", tmpForm.Controls["lblDatabases"].Text);
            }
        }

        [Fact]
        public void ConnectingJobs_RunStatusDialogOnOwner()
        {
            // NewConnection adds and connects SRV1; after a second profile is added,
            // FreeConnection drops every connection, so CheckAndGetProfile must reconnect both.
            ConnectionProfile tmpProfile = TestPool.Profile("SRV1", "sa", "secret", true);
            DataTable tmpTable = new DataTable();
            Assert.Equal(TConnectionManager.DONE, TConnectionManager.NewConnection(ref tmpProfile, ref tmpTable));
            string[] tmpStrings = { tmpProfile.ProfileString, TestPool.Add("SRV2", "guest", "pw") };
            TConnectionManager.FreeConnection();
            ConnectionProfile[] tmpProfiles = tmpStrings.Select(s => new ConnectionProfile() { ProfileString = s }).ToArray();
            Assert.Equal(TConnectionManager.DONE, TConnectionManager.CheckAndGetProfile(ref tmpProfiles, ref tmpTable));
            Assert.True(TConnectionManager.IsConnected(tmpStrings));
            // The status form shown on the owner during the reconnect must be closed again by the
            // time the call returns.
            Assert.Empty(Application.OpenForms.OfType<frmConnectStatus>());
        }

        [Fact]
        public void CheckConnProfile_PassesWithoutDialog()
        {
            // Both profiles keep their saved passwords, so the checks reconnect silently, and the
            // queued Cancel answer must stay unused across the array, list and two-string
            // overloads.
            string[] tmpStrings = { TestPool.Add("SRV1", "sa", "secret"), TestPool.Add("SRV2", "guest", "pw") };
            TConnectionManager.FreeConnection();
            using (TestPool.TAnswerer tmpAnswerer = TestPool.Answer(TestPool.Click("Cancel")))
            {
                Assert.True(TConnectionManager.CheckConnProfile(tmpStrings));
                Assert.True(TConnectionManager.CheckConnProfile(tmpStrings.ToList()));
                Assert.True(TConnectionManager.CheckConnProfile(tmpStrings[0], tmpStrings[1]));
                Assert.Empty(tmpAnswerer.Answered);
            }
        }

        [Fact]
        public void CheckConnProfile_RetriesWithTypedPasswordOrCancels()
        {
            // Added with false, so the password isn't saved; after FreeConnection, the check has
            // to ask for it.
            string tmpProfileString = TestPool.Add("SRV2", "guest", "pw", false);
            TConnectionManager.FreeConnection();
            // The first typed password is wrong and brings the dialog back; the second succeeds,
            // which makes two answers in all.
            using (TestPool.TAnswerer tmpAnswerer = TestPool.Answer(TypePassword("bad"), TypePassword("pw")))
            {
                Assert.True(TConnectionManager.CheckConnProfile(tmpProfileString));
                Assert.Equal(2, tmpAnswerer.Answered.Count);
            }
            TConnectionManager.FreeConnection();
            // After freeing again, Cancel on the first dialog makes the check fail and leaves the
            // profile disconnected.
            using (TestPool.TAnswerer tmpAnswerer = TestPool.Answer(TestPool.Click("Cancel")))
            {
                Assert.False(TConnectionManager.CheckConnProfile(tmpProfileString));
                Assert.Single(tmpAnswerer.Answered);
            }
            Assert.False(TConnectionManager.IsConnected(new[] { tmpProfileString }));
        }

        [Fact]
        public void CheckConnProfileWithStatus_NoOwnerFails()
        {
            string tmpProfileString = TestPool.Add("SRV1", "sa", "secret");
            // With no owner form, the status variant fails instead of showing its form.
            TConnectionManager.OwnerForm = null;
            Assert.Equal(TConnectionManager.FAILED, TConnectionManager.CheckConnProfileWithStatus(new[] { tmpProfileString }.ToList()));
        }

        [Fact]
        public void RequestSQLSvrSession_WithOwnerStillRefusedByLicence()
        {
            string tmpProfileString = TestPool.Add("SRV1", "sa", "secret");
            // An owner form doesn't change the outcome: the session request still throws with the
            // licence message.
            Assert.Equal("Your license key is invalid!",
                Assert.Throws<Exception>(() => TConnectionManager.RequestSQLSvrSession(tmpProfileString)).Message);
        }

        [Fact]
        public void EnsureConnectionPasswordSaved_AsksAndSaves()
        {
            string tmpSaved = TestPool.Add("SRV1", "sa", "secret");
            string tmpNotSaved = TestPool.Add("SRV2", "guest", "pw", false);
            using (TestPool.TAnswerer tmpAnswerer = TestPool.Answer(TestPool.Click("No"), TestPool.Click("Yes")))
            {
                // A list whose passwords are all saved returns true and asks nothing.
                Assert.True(TConnectionManager.EnsureConnectionPasswordSaved(new[] { tmpSaved }, "Save", "Save passwords?"));
                Assert.Empty(tmpAnswerer.Answered);
                // One unsaved profile brings the Save question; answering No returns false.
                Assert.False(TConnectionManager.EnsureConnectionPasswordSaved(new[] { tmpSaved, tmpNotSaved }, "Save", "Save passwords?"));
                // Answering Yes saves; the upper-cased copy of the same profile string is expected
                // to count as the same profile, so this call asks only once.
                Assert.True(TConnectionManager.EnsureConnectionPasswordSaved(new[] { tmpNotSaved, tmpNotSaved.ToUpper() }, "Save", "Save passwords?"));
                Assert.Equal(new[] { "Save", "Save" }, tmpAnswerer.Answered);
            }
            // The Yes answer set the save-password flag on the profile's row.
            Assert.Equal(true, TestPool.Row(tmpNotSaved)[TConnectionManager.DTCN_SAVEPIN]);
        }

        [Fact]
        public void EnsureConnectionPasswordSaved_ShowsFailedSave()
        {
            string tmpNotSaved = TestPool.Add("SRV2", "guest", "pw", false);
            TConnectionManager.FreeConnection();
            // With the connection freed there is no password left to store, so answering Yes leads
            // to an Error box, which is answered with OK.
            using (TestPool.TAnswerer tmpAnswerer = TestPool.Answer(TestPool.Click("Yes"), TestPool.Click("OK")))
            {
                Assert.False(TConnectionManager.EnsureConnectionPasswordSaved(new[] { tmpNotSaved }, "Save", "Save passwords?"));
                Assert.Equal(new[] { "Save", "Error" }, tmpAnswerer.Answered);
            }
            // The failed save leaves the save-password flag false.
            Assert.Equal(false, TestPool.Row(tmpNotSaved)[TConnectionManager.DTCN_SAVEPIN]);
        }
    }
}
