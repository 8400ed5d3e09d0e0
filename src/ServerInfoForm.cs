/*
 * Modal dialog that asks for a server name and whether to keep it. Open shows the form, and only
 * an OK result turns the trimmed text and the check-box state into a ServerInfo; Cancel, Escape or
 * closing the window gives null. The Load handler fills every visible text from Localise for the
 * current thread's culture, so InitializeComponent leaves the labels empty and only sets the
 * window title.
 */
using System;
using System.ComponentModel;

namespace FenreLix
{
    using System.Drawing;
    using System.Windows.Forms;

    //Asks for the SELDAREX server name when none is given nor saved
    public class ServerInfoForm : Form
    {
        #region Controls
        private IContainer components = null;
        private Label label1;
        private TextBox textBox1;
        private CheckBox checkBox1;
        private Button buttonOK;
        private Button buttonCancel;
        #endregion

        #region Public Methods
        /// <summary>
        /// Shows the dialog and returns what was typed and ticked on OK, null on Cancel
        /// </summary>
        public static ServerInfo Open()
        {
            // The using disposes the form once Open returns, so the text box and check box are
            // read inside it, after ShowDialog and before disposal.
            using (ServerInfoForm form = new ServerInfoForm())
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    ServerInfo serverInfo = new ServerInfo();
                    // An empty or blank entry still returns a ServerInfo, with an empty name, not
                    // null.
                    serverInfo.ServerName = form.textBox1.Text.Trim();
                    serverInfo.SaveServerName = form.checkBox1.Checked;
                    return serverInfo;
                }
            }

            return null;
        }
        #endregion

        #region Form methods
        //C'tor
        public ServerInfoForm()
        {
            InitializeComponent();
        }

        //Method underway at the start-up of the window
        private void ServerInfoForm_Load(object sender, EventArgs e)
        {
            Localise.ChangeCulture(System.Threading.Thread.CurrentThread.CurrentCulture.Name);
            label1.Text = Localise.ServerName;
            checkBox1.Text = Localise.SaveServerName;
            buttonOK.Text = Localise.OK;
            buttonCancel.Text = Localise.CANCEL;
        }
        #endregion

        #region Windows Form Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a 300 by 110 dialog, centred on screen: the server name label and text box, the
        /// "save server name" check box, and the OK and Cancel buttons at the bottom right.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.textBox1 = new TextBox();
            this.checkBox1 = new CheckBox();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new Point(12, 12);
            this.label1.Name = "label1";
            this.label1.Size = new Size(276, 18);
            this.label1.TabIndex = 0;
            // 
            // textBox1
            // 
            this.textBox1.Location = new Point(12, 32);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(276, 20);
            this.textBox1.TabIndex = 1;
            // 
            // checkBox1
            // 
            this.checkBox1.Location = new Point(12, 56);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new Size(276, 20);
            this.checkBox1.TabIndex = 2;
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = DialogResult.OK;
            this.buttonOK.Location = new Point(132, 80);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(75, 23);
            this.buttonOK.TabIndex = 3;
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(213, 80);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.TabIndex = 4;
            // 
            // ServerInfoForm
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(300, 110);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ServerInfoForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = Program.ApplicationName;
            this.Load += new EventHandler(this.ServerInfoForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
