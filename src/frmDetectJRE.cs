/*
 * Dialog that asks for the Java runtime folder. The constructor looks up the default JRE home in
 * the registry, falls back to the JDK, and fills the text box with the result. CheckJRE enables OK
 * and sets JREPath only when the folder contains bin\java.exe. It runs after detection, when the
 * text box loses focus, and after a folder is picked in the browse dialog, which DialogState shows
 * on a separate STA thread. OK and Cancel hide the form without closing it, so the caller can
 * still read DialogResult and JREPath.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JavaPOSInstaller
{
    public class frmDetectJRE : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
        private System.Windows.Forms.Label lblPrompt;
        private System.Windows.Forms.Label lblDetectionResult;
        private TextBox txtJREPath;
        private Button btSelect;
        private Button btOK;
        private Button btCancel;
        private Label lblError;
        /// <summary>
        /// The checked folder with a trailing backslash; CheckJRE sets it to null when its check
        /// fails, and Cancel clears it.
        /// </summary>
        private string _jrePath;

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        protected override void Dispose(bool disposing)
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

        #region Vom Windows Form-Designer generierter Code
        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.lblPrompt = new System.Windows.Forms.Label();
            this.lblDetectionResult = new System.Windows.Forms.Label();
            this.txtJREPath = new System.Windows.Forms.TextBox();
            this.btSelect = new System.Windows.Forms.Button();
            this.btOK = new System.Windows.Forms.Button();
            this.btCancel = new System.Windows.Forms.Button();
            this.lblError = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // folderBrowserDialog
            // 
            this.folderBrowserDialog.Description = "Please choose the folder containing the Java Runtime Environment)";
            this.folderBrowserDialog.ShowNewFolderButton = false;
            // 
            // lblPrompt
            // 
            this.lblPrompt.AutoSize = true;
            this.lblPrompt.Location = new System.Drawing.Point(18, 21);
            this.lblPrompt.Name = "lblPrompt";
            this.lblPrompt.Size = new System.Drawing.Size(372, 13);
            this.lblPrompt.TabIndex = 0;
            this.lblPrompt.Text = "Please specify the directory of the Java Runtime Environment JavaPOS uses.";
            // 
            // lblDetectionResult
            // 
            this.lblDetectionResult.AutoSize = true;
            this.lblDetectionResult.ForeColor = System.Drawing.Color.Blue;
            this.lblDetectionResult.Location = new System.Drawing.Point(18, 47);
            this.lblDetectionResult.Name = "lblDetectionResult";
            this.lblDetectionResult.Size = new System.Drawing.Size(89, 13);
            this.lblDetectionResult.TabIndex = 0;
            this.lblDetectionResult.Text = "[DetectionResult]";
            //
            // txtJREPath
            //
            this.txtJREPath.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.txtJREPath.Location = new System.Drawing.Point(21, 118);
            this.txtJREPath.Name = "txtJREPath";
            this.txtJREPath.Size = new System.Drawing.Size(345, 20);
            this.txtJREPath.TabIndex = 1;
            this.txtJREPath.Leave += new System.EventHandler(this.txtJREPath_Leave);
            //
            // btSelect
            //
            this.btSelect.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btSelect.Location = new System.Drawing.Point(372, 116);
            this.btSelect.Name = "btSelect";
            this.btSelect.Size = new System.Drawing.Size(29, 23);
            this.btSelect.TabIndex = 2;
            this.btSelect.Text = "...";
            this.btSelect.UseVisualStyleBackColor = true;
            this.btSelect.Click += new System.EventHandler(this.btSelect_Click);
            //
            // btOK
            //
            this.btOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btOK.Enabled = false;
            this.btOK.Location = new System.Drawing.Point(195, 212);
            this.btOK.Name = "btOK";
            this.btOK.Size = new System.Drawing.Size(100, 23);
            this.btOK.TabIndex = 3;
            this.btOK.Text = "OK";
            this.btOK.UseVisualStyleBackColor = true;
            this.btOK.Click += new System.EventHandler(this.btOK_Click);
            //
            // btCancel
            //
            this.btCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.Location = new System.Drawing.Point(301, 212);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(100, 23);
            this.btCancel.TabIndex = 3;
            this.btCancel.Text = "Cancel";
            this.btCancel.UseVisualStyleBackColor = true;
            this.btCancel.Click += new System.EventHandler(this.btCancel_Click);
            //
            // lblError
            //
            this.lblError.AutoSize = true;
            this.lblError.ForeColor = System.Drawing.Color.Red;
            this.lblError.Location = new System.Drawing.Point(18, 141);
            this.lblError.Name = "label1";
            this.lblError.Size = new System.Drawing.Size(263, 26);
            this.lblError.TabIndex = 4;
            this.lblError.Text = "This folder contains no JRE.\r\nIt must contain a subfolder \"bin\" containing \"java.exe\"";
            this.lblError.Visible = false;
            // 
            // frmJavaPOSDetails
            // 
            this.AcceptButton = this.btOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btCancel;
            this.ClientSize = new System.Drawing.Size(413, 247);
            this.ControlBox = false;
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.btCancel);
            this.Controls.Add(this.btOK);
            this.Controls.Add(this.btSelect);
            this.Controls.Add(this.txtJREPath);
            this.Controls.Add(this.lblDetectionResult);
            this.Controls.Add(this.lblPrompt);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "frmJavaPOSDetails";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "JVM Selection";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        /// <summary>
        /// Null unless the last CheckJRE passed and the user did not cancel.
        /// </summary>
        public string JREPath
        {
            get
            {
                return _jrePath;
            }
        }

        public frmDetectJRE()
        {
            //
            // Erforderlich für die Windows Form-Designerunterstützung
            //
            InitializeComponent();

            string javaHome = null;
            
            // GetValue returns the given default, null, when the key or value is absent.
            string sJREInstalled = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\JavaSoft\\Java Runtime Environment", "CurrentVersion", null);
            if (sJREInstalled != null)
            {
                javaHome = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\JavaSoft\\Java Runtime Environment\\" + sJREInstalled, "JavaHome", null);
            }

            // The JDK entry is read only when the JRE lookup gave no home.
            if (javaHome == null)
            {
                string sJDKInstalled = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\JavaSoft\\Java Development Kit", "CurrentVersion", null);
                if (sJDKInstalled != null)
                {
                    javaHome = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\JavaSoft\\Java Development Kit\\" + sJDKInstalled, "JavaHome", null);
                }
            }

            if (javaHome != null)
            {
                lblDetectionResult.Text = "The following JRE was detected by setup:\n\n" +
                    javaHome +
                    "\n\nYou can choose another JRE if you do not want to use the default JRE.";
                txtJREPath.Text = javaHome;
                // Checks the detected path at once, so OK is enabled without the user typing
                // anything.
                CheckJRE();
            }
            else
            {
                // OK stays disabled, as set in InitializeComponent, until the user gives a folder
                // that passes CheckJRE.
                lblDetectionResult.Text = "The default JRE could not be detected.\n" +
                    "Please specify the path to your JRE manually:\n" +
                    "(e.g. \"C:\\Program Files\\Java\\jre\")";
                lblDetectionResult.ForeColor = System.Drawing.Color.Red;
            }
        }

        private void txtJREPath_Leave(object sender, System.EventArgs e)
        {
            CheckJRE();
        }

        /// <summary>
        /// Shows the folder browser on a new STA thread, because the dialog needs a single-threaded
        /// apartment and the calling thread may not be one. Join blocks until the user closes the
        /// dialog; the result is read afterwards.
        /// </summary>
        private System.Windows.Forms.DialogResult STAShowDialog()
        {
            DialogState ds = new DialogState();
            ds.dialog = folderBrowserDialog;

            System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(ds.ThreadProcShowDialog));
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            t.Join();

            return ds.result;
        }

        private void CheckJRE()
        {
            string folder = txtJREPath.Text;
            // Adds a trailing backslash when missing, e.g. "C:\Java\jre" becomes "C:\Java\jre\"
            // and the file checked is "C:\Java\jre\bin\java.exe".
            if (! folder.EndsWith ("\\"))
            {
                folder += "\\";
            }

            string Exe = folder + "bin\\java.exe";

            // The OK button, JREPath and the error label are all set from this one result.
            bool bJVMFileExists = System.IO.File.Exists(Exe);
            btOK.Enabled = bJVMFileExists;
            _jrePath = bJVMFileExists ? folder : null;
            lblError.Visible = !bJVMFileExists;
        }

        private void btSelect_Click(object sender, System.EventArgs e)
        {
            if (STAShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtJREPath.Text = folderBrowserDialog.SelectedPath;
                CheckJRE();
            }
        }

        private void btOK_Click(object sender, System.EventArgs e)
        {
            // Sets the result and hides the form, so the caller can still read JREPath.
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Hide();
        }

        private void btCancel_Click(object sender, System.EventArgs e)
        {
            // Clears the path so the caller gets null even after a folder passed the check.
            _jrePath = null;
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Hide();
        }

    }

    /// <summary>
    /// Passes the dialog into the STA thread and its result back out; the fields are read only
    /// after Join returns.
    /// </summary>
    public class DialogState
    {
        public System.Windows.Forms.DialogResult result;
        public System.Windows.Forms.FolderBrowserDialog dialog;

        public void ThreadProcShowDialog()
        {
            result = dialog.ShowDialog();
        }
    }
}
