using System;
using DevExpress.XtraEditors;
using Quest.Tuning.Common;
using Quest.Tuning.SQLSvr.Connection.Engine;

namespace Quest.Tuning.SQLSvr.ConnectionPoolWrapper
{
    public class frmConnectStatus : BaseXtraForm
    {
        #region Variables
        private System.ComponentModel.IContainer components;
        #endregion

        #region Constructors & Destructors
        public frmConnectStatus()
        {
            InitializeComponent();
        }

        public frmConnectStatus(String aConnectString, Boolean SingleConnect)
        {
            InitializeComponent();
            if (SingleConnect)
            {
                this.lblConnectMessage.Text = String.Format(this.lblConnectMessage.Text, aConnectString);
                this.lblConnectMessage.Visible = true;
                this.lblMultipleConnectMessage.Visible = false;
            }
            else
            {
                this.lblConnectMessage.Visible = false;
                lblDatabases.Text = String.Format(lblDatabases.Text, aConnectString);
                this.lblMultipleConnectMessage.Visible = true;
                this.lblDatabases.Visible = true;
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #endregion

        private DevExpress.XtraEditors.PictureEdit pictureEdit1;
        private DevExpress.XtraEditors.LabelControl lblMultipleConnectMessage;
        private DevExpress.XtraEditors.LabelControl lblDatabases;
        private DevExpress.XtraEditors.LabelControl lblConnectMessage;

        #region Component Designer generated code
        /// <summary> 
        ///Required method for Designer support - do not modify 
        ///the contents of this method with the code editor.
        ///</summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmConnectStatus));
            this.pictureEdit1 = new DevExpress.XtraEditors.PictureEdit();
            this.lblMultipleConnectMessage = new DevExpress.XtraEditors.LabelControl();
            this.lblDatabases = new DevExpress.XtraEditors.LabelControl();
            this.lblConnectMessage = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)(this.pictureEdit1.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureEdit1
            // 
            this.pictureEdit1.EditValue = ((object)(resources.GetObject("pictureEdit1.EditValue")));
            this.pictureEdit1.Location = new System.Drawing.Point(11, 11);
            this.pictureEdit1.Name = "pictureEdit1";
            this.pictureEdit1.Properties.Appearance.BackColor = System.Drawing.Color.Transparent;
            this.pictureEdit1.Properties.Appearance.Options.UseBackColor = true;
            this.pictureEdit1.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pictureEdit1.Size = new System.Drawing.Size(61, 61);
            this.pictureEdit1.TabIndex = 0;
            // 
            // lblMultipleConnectMessage
            // 
            this.lblMultipleConnectMessage.Appearance.Options.UseTextOptions = true;
            this.lblMultipleConnectMessage.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblMultipleConnectMessage.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblMultipleConnectMessage.Location = new System.Drawing.Point(81, 34);
            this.lblMultipleConnectMessage.Name = "lblMultipleConnectMessage";
            this.lblMultipleConnectMessage.Size = new System.Drawing.Size(238, 13);
            this.lblMultipleConnectMessage.TabIndex = 4;
            this.lblMultipleConnectMessage.Text = "Connecting to following databases, please wait... ";
            this.lblMultipleConnectMessage.Visible = false;
            // 
            // lblDatabases
            // 
            this.lblDatabases.Appearance.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.lblDatabases.Appearance.Options.UseFont = true;
            this.lblDatabases.Appearance.Options.UseTextOptions = true;
            this.lblDatabases.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblDatabases.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblDatabases.Location = new System.Drawing.Point(92, 53);
            this.lblDatabases.Name = "lblDatabases";
            this.lblDatabases.Size = new System.Drawing.Size(250, 13);
            this.lblDatabases.TabIndex = 5;
            this.lblDatabases.Text = "{0}";
            this.lblDatabases.Visible = false;
            // 
            // lblConnectMessage
            // 
            this.lblConnectMessage.Appearance.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.lblConnectMessage.Appearance.Options.UseFont = true;
            this.lblConnectMessage.Appearance.Options.UseTextOptions = true;
            this.lblConnectMessage.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblConnectMessage.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblConnectMessage.Location = new System.Drawing.Point(81, 34);
            this.lblConnectMessage.Name = "lblConnectMessage";
            this.lblConnectMessage.Size = new System.Drawing.Size(260, 13);
            this.lblConnectMessage.TabIndex = 6;
            this.lblConnectMessage.Text = "Connecting to {0}, please wait... ";
            // 
            // frmConnectStatus
            // 
            this.ClientSize = new System.Drawing.Size(353, 92);
            this.Controls.Add(this.lblConnectMessage);
            this.Controls.Add(this.lblDatabases);
            this.Controls.Add(this.lblMultipleConnectMessage);
            this.Controls.Add(this.pictureEdit1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmConnectStatus";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Connecting to Database";
            ((System.ComponentModel.ISupportInitialize)(this.pictureEdit1.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
