// Stand-in for the DevExpress WinForms controls (not served by any registry here): the members that
// the library's forms set, on WinForms base classes. A label shows its text and font, a picture edit
// shows its image.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;

namespace DevExpress.Utils
{
    public enum WordWrap
    {
        Default = 0,
        Wrap = 1,
        NoWrap = 2
    }

    public class AppearanceOptions
    {
        public bool UseBackColor;
        public bool UseFont;
        public bool UseTextOptions;
    }

    public class TextOptions
    {
        public WordWrap WordWrap = WordWrap.Default;
    }

    public class AppearanceObject
    {
        public Color BackColor = Color.Empty;
        public Font Font = null;
        public readonly AppearanceOptions Options = new AppearanceOptions();
        public readonly TextOptions TextOptions = new TextOptions();
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public enum BorderStyles
    {
        Default = 0,
        NoBorder = 1,
        Simple = 2
    }
}

namespace DevExpress.XtraEditors
{
    public class XtraForm : Form
    {
    }

    public enum LabelAutoSizeMode
    {
        Default = 0,
        None = 1,
        Horizontal = 2,
        Vertical = 3
    }

    public class LabelControl : Label
    {
        public readonly AppearanceObject Appearance = new AppearanceObject();
        public LabelAutoSizeMode AutoSizeMode = LabelAutoSizeMode.Default;

        protected override void OnCreateControl()
        {
            // The designer sets the appearance after construction, so it is applied when shown.
            if (Appearance.Options.UseFont && Appearance.Font != null)
                Font = Appearance.Font;
            if (Appearance.Options.UseBackColor)
                BackColor = Appearance.BackColor;
            AutoSize = AutoSizeMode == LabelAutoSizeMode.Default || AutoSizeMode == LabelAutoSizeMode.Horizontal;
            base.OnCreateControl();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Draws the text in the label's bounds whatever its height, as mono's Label draws none
            // when the font's line is taller than the label.
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.NoPadding);
        }
    }

    public class RepositoryItemPictureEdit : ISupportInitialize
    {
        private readonly PictureEdit FOwner;
        public readonly AppearanceObject Appearance = new AppearanceObject();
        public Controls.BorderStyles BorderStyle = Controls.BorderStyles.Default;

        public RepositoryItemPictureEdit(PictureEdit aOwner)
        {
            FOwner = aOwner;
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            if (Appearance.Options.UseBackColor)
                FOwner.BackColor = Appearance.BackColor;
            FOwner.BorderStyle = BorderStyle == Controls.BorderStyles.NoBorder ?
                System.Windows.Forms.BorderStyle.None : System.Windows.Forms.BorderStyle.FixedSingle;
        }
    }

    public class PictureEdit : PictureBox
    {
        public readonly RepositoryItemPictureEdit Properties;

        public PictureEdit()
        {
            Properties = new RepositoryItemPictureEdit(this);
            SizeMode = PictureBoxSizeMode.Zoom;
        }

        public object EditValue
        {
            get { return Image; }
            set { Image = value as Image; }
        }
    }
}
