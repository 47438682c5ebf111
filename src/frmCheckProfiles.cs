/*
 * Runs a retry loop around TConnectionManager.CheckAndGetProfile. The profile strings are checked
 * first. While the check does not give DONE, the table it fills is bound to a grid and shown
 * modally, and the rows the user edits become the next batch. AutoGenerateColumns is off, so only
 * the six columns added in InitializeComponent appear. Of these, only the password and
 * save-password columns are editable, and the password is masked both when shown and when typed.
 * Retry closes the dialog with OK and Cancel with Cancel, and the loop tests for that result.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Quest.Tuning.Common;

namespace Quest.Tuning.SQLSvr.ConnectionPoolWrapper
{
    /// <summary>
    /// Checks connection profiles. The ones that fail are listed so that the user can type their
    /// passwords and retry, until all pass or the user cancels.
    /// </summary>
    public class frmCheckProfiles : BaseXtraForm
    {
        private DataGridView grdProfiles;
        private Button btnRetry;
        private Button btnCancel;

        public frmCheckProfiles()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gives DONE, without showing the dialog, when every profile passes; otherwise DONE once a
        /// retry passes, or FAILED when the user cancels.
        /// </summary>
        public int CheckProfileStringList(string[] aProfileStrings)
        {
            ConnectionProfile[] tmpProfiles = new ConnectionProfile[aProfileStrings.Length];
            for (int i = 0; i < aProfileStrings.Length; i++)
            {
                tmpProfiles[i] = new ConnectionProfile();
                tmpProfiles[i].ProfileString = aProfileStrings[i];
            }
            // CheckAndGetProfile gets the table by ref; after a failed check, the loop binds and
            // rebuilds from whatever rows it left there.
            DataTable tmpTable = null;
            while (TConnectionManager.CheckAndGetProfile(ref tmpProfiles, ref tmpTable) != TConnectionManager.DONE)
            {
                grdProfiles.DataSource = tmpTable;
                // The same form is shown again on each pass; closing it any way but Retry returns
                // FAILED.
                if (ShowDialog() != DialogResult.OK)
                    return TConnectionManager.FAILED;
                // Commits the cell still being edited into the bound table, so a password left in
                // its edit box is read below.
                grdProfiles.EndEdit();
                // Only the failed profiles are checked again, with what the user typed.
                tmpProfiles = new ConnectionProfile[tmpTable.Rows.Count];
                for (int i = 0; i < tmpTable.Rows.Count; i++)
                {
                    DataRow tmpRow = tmpTable.Rows[i];
                    tmpProfiles[i] = new ConnectionProfile();
                    tmpProfiles[i].LoginName = tmpRow[TConnectionManager.DTCN_LOGIN_NAME].ToString();
                    tmpProfiles[i].Pin = tmpRow[TConnectionManager.DTCN_PIN].ToString();
                    tmpProfiles[i].ServerName = tmpRow[TConnectionManager.DTCN_HOST].ToString();
                    tmpProfiles[i].ConnectToDatabase = tmpRow[TConnectionManager.DTCC_CONNECTTODATABASE].ToString();
                    tmpProfiles[i].AuthMode = TConnectionManager.StringToSQLSvrAuthMode(tmpRow[TConnectionManager.DTCN_AUTHMODE].ToString());
                    // The cast needs the save-password cell to hold a bool.
                    tmpProfiles[i].SavePin = (bool)tmpRow[TConnectionManager.DTCN_SAVEPIN];
                    // Each rebuilt profile pairs its row's profile string with the typed password
                    // and save choice; the other fields come from read-only columns, so they are
                    // as the check reported them.
                    tmpProfiles[i].ProfileString = tmpRow[TConnectionManager.DTCN_PROFILE_STR].ToString();
                }
            }
            return TConnectionManager.DONE;
        }

        private void grdProfiles_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            TextBox tmpText = e.Control as TextBox;
            if (tmpText != null)
                tmpText.UseSystemPasswordChar = grdProfiles.CurrentCell.OwningColumn.DataPropertyName == TConnectionManager.DTCN_PIN;
        }

        private void grdProfiles_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (grdProfiles.Columns[e.ColumnIndex].DataPropertyName == TConnectionManager.DTCN_PIN && e.Value != null)
            {
                // The cell shows one asterisk per character, so a five-character password appears
                // as *****; the table value is unchanged.
                e.Value = new String('*', e.Value.ToString().Length);
                e.FormattingApplied = true;
            }
        }

        /// <summary>
        /// Returns the column so that the caller can adjust it further, as the message column does
        /// by filling the remaining width.
        /// </summary>
        private DataGridViewColumn AddColumn(DataGridViewColumn aColumn, string aDataPropertyName, string aCaption, bool aReadOnly)
        {
            aColumn.DataPropertyName = aDataPropertyName;
            aColumn.HeaderText = aCaption;
            aColumn.ReadOnly = aReadOnly;
            grdProfiles.Columns.Add(aColumn);
            return aColumn;
        }

        private void InitializeComponent()
        {
            this.grdProfiles = new DataGridView();
            this.btnRetry = new Button();
            this.btnCancel = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.grdProfiles)).BeginInit();
            this.SuspendLayout();
            // 
            // grdProfiles
            // 
            this.grdProfiles.AllowUserToAddRows = false;
            this.grdProfiles.AllowUserToDeleteRows = false;
            this.grdProfiles.AutoGenerateColumns = false;
            this.grdProfiles.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.grdProfiles.Location = new System.Drawing.Point(12, 12);
            this.grdProfiles.Name = "grdProfiles";
            this.grdProfiles.Size = new System.Drawing.Size(660, 200);
            this.grdProfiles.TabIndex = 0;
            this.grdProfiles.EditingControlShowing += new DataGridViewEditingControlShowingEventHandler(this.grdProfiles_EditingControlShowing);
            this.grdProfiles.CellFormatting += new DataGridViewCellFormattingEventHandler(this.grdProfiles_CellFormatting);
            AddColumn(new DataGridViewTextBoxColumn(), TConnectionManager.DTCN_LOOKUP_DISPLY, rsString.DTCC_PROFILE_DISPLAY, true);
            AddColumn(new DataGridViewTextBoxColumn(), TConnectionManager.DTCC_CONNECTTODATABASE, rsString.DTCC_DATABASE, true);
            AddColumn(new DataGridViewTextBoxColumn(), TConnectionManager.DTCN_AUTHMODE, rsString.DTCC_AUTHENTICATION, true);
            AddColumn(new DataGridViewTextBoxColumn(), TConnectionManager.DTCN_PIN, rsString.DTCC_PASSWORD, false);
            AddColumn(new DataGridViewCheckBoxColumn(), TConnectionManager.DTCN_SAVEPIN, rsString.DTCC_SAVE_PWD, false);
            AddColumn(new DataGridViewTextBoxColumn(), TConnectionManager.DTCN_MESSAGE, TConnectionManager.DTCC_MESSAGE, true).AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // 
            // btnRetry
            // 
            this.btnRetry.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnRetry.DialogResult = DialogResult.OK;
            this.btnRetry.Location = new System.Drawing.Point(516, 222);
            this.btnRetry.Name = "btnRetry";
            this.btnRetry.Size = new System.Drawing.Size(75, 23);
            this.btnRetry.TabIndex = 1;
            this.btnRetry.Text = "Retry";
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(597, 222);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            // 
            // frmCheckProfiles
            // 
            this.AcceptButton = this.btnRetry;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(684, 257);
            this.Controls.Add(this.grdProfiles);
            this.Controls.Add(this.btnRetry);
            this.Controls.Add(this.btnCancel);
            this.Name = "frmCheckProfiles";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Check Connection Profiles";
            ((System.ComponentModel.ISupportInitialize)(this.grdProfiles)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
