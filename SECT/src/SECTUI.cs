/*
 * Provides a Windows Forms window with three tabs: one encrypts or decrypts pasted text and whole
 * folders, one generates keys, and one derives a public key from a private key. Both text and
 * folder work start from the Process button. It takes a symmetric key and iv from the Direct tab,
 * or an RSA key from the PKCS tab, where a stored key and iv may also be unwrapped from a key.sek
 * file in the chosen folder. Folder work goes to static methods on Program, and the cryptography
 * and base64 handling come from the SecureExchangesSDK helpers. Generated keys are listed in
 * cmbKeys, and the selected one can be copied to the clipboard.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Collections.Generic;
using SecureExchangesSDK.Helpers;
using System.Diagnostics;

namespace SECT
{
    /// <summary>
    /// This class used to manage the user interface.
    /// </summary>
    public class SECTUI : Form
    {
        private IContainer components;
        private FolderBrowserDialog folderBrowserDialog;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private Label lblStatus;
        private Button btnProcess;
        private TextBox txtPath;
        private Label label3;
        private Button btnChooDir;
        private TabPage tabPage2;
        private Button btnGenerate;
        /// <summary>
        /// The order of its items sets the indexes that btnGenerate_Click switches on, so
        /// reordering them changes which generator runs.
        /// </summary>
        private ComboBox cmbMode;
        private TextBox txtGenerate;
        private RadioButton rdioDecrypt;
        private RadioButton rdioEncrypt;
        /// <summary>
        /// The selected page decides whether btnProcess_Click reads the Direct key and iv or the
        /// RSA key in txtPKCS.
        /// </summary>
        private TabControl tabMode;
        private TabPage tabDirect;
        private TextBox txtIV;
        private TextBox txtKey;
        private Label label2;
        private Label label1;
        private TabPage tabPKCS;
        /// <summary>
        /// Holds the RSA key text, read here as either "&lt;RSAKey" XML or base64.
        /// </summary>
        private TextBox txtPKCS;
        private Label label4;
        private Label label6;
        private Label label5;
        private TextBox txtResult;
        private TextBox txtToProcess;
        private TabPage tabPage3;
        private Button btnExtractKeys;
        private Label label8;
        private Label label7;
        private TextBox txtPublic;
        private TextBox txtPrivate;
        private RadioButton rdoBase64;
        private RadioButton rdoXml;
        /// <summary>
        /// Filled with KeyModel entries on each generation; btnCopy_Click copies the Value of the
        /// selected entry.
        /// </summary>
        private ComboBox cmbKeys;
        private Button btnCopy;

        /// <summary>
        /// Builds and wires every control before the form is shown, so no handler can run before
        /// the fields are set.
        /// </summary>
        public SECTUI()
        {
            
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        #region Method

        /// <summary>
        /// This method used to initialize a directory path.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnChooDir_Click(object sender, EventArgs e)
        {
            // Opens the dialog at the folder already typed, if any.
            if (!string.IsNullOrEmpty(this.txtPath.Text))
            {
                this.folderBrowserDialog.SelectedPath = this.txtPath.Text;
            }
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                // The path is replaced only when the user confirms; cancelling keeps whatever was
                // typed.
                this.txtPath.Text = this.folderBrowserDialog.SelectedPath;
            }
        }
        #endregion

        #region private method

        /// <summary>
        /// Handles the text boxes and the folder in one click: the text in txtToProcess is
        /// processed first, then the folder if a path is given. An exception in the key or text
        /// step shows its message and ends the click before the folder is touched.
        /// </summary>
        private void btnProcess_Click(object sender, EventArgs e)
        {
            this.lblStatus.Text = "start";
            // The folder step at the end picks its branch from whether both of these end up set.
            byte[] key = null;
            byte[] iv = null;
            // On the PKCS tab, key and iv are filled only when the folder holds key.sek. Otherwise
            // they stay null and the folder step below falls through to the RSA branch.
            if (this.tabMode.SelectedTab == tabPKCS)
            {
                // Any failure here ends the click before the folder step, for example a key that
                // is neither "<RSAKey" XML nor valid base64, or a key.sek whose content is not
                // base64.
                try
                {
                    // This code added to retrieve key and iv encrypted in the file key.sek
                    if (this.txtPath.Text != null && File.Exists(Path.Combine(this.txtPath.Text, "key.sek")))
                    {
                    
                        // The private key in txtPKCS is raw XML or base64, as in the decrypt path below.
                        // key.sek holds base64 RSA ciphertext of a JSON Keys object.
                        SecureExchangesSDK.Models.Transport.Keys keys = CryptoHelper.DecryptRSAContentToString((this.txtPKCS.Text.StartsWith("<RSAKey") ? this.txtPKCS.Text : Encoding.UTF8.GetString(Convert.FromBase64String(this.txtPKCS.Text))), 
                            Convert.FromBase64String(File.ReadAllText(Path.Combine(this.txtPath.Text, "key.sek"))),
                            true)
                            .DeserializeFromJson<SecureExchangesSDK.Models.Transport.Keys>();
                        // Keys carries the iv and key as base64 strings, so both are decoded back to
                        // raw bytes.
                        iv = Convert.FromBase64String(keys.Base64IV);
                        key = Convert.FromBase64String(keys.Base64Key);
                    }
                    // Text processing is separate from the folder, so with an empty txtToProcess
                    // only the key.sek loading and the folder step have an effect.
                    if (!string.IsNullOrEmpty(this.txtToProcess.Text))
                    {
                        if (this.rdioDecrypt.Checked)
                        {
                            // Accepts either the raw XML key, recognised by its "<RSAKey" prefix, or
                            // the same XML encoded as base64.
                            string pkcskey = (this.txtPKCS.Text.StartsWith("<RSAKey") ? this.txtPKCS.Text : Encoding.UTF8.GetString(Convert.FromBase64String(this.txtPKCS.Text)));
                            this.txtResult.Text = CryptoHelper.DecryptRSAContentToString(pkcskey, Convert.FromBase64String(this.txtToProcess.Text), true);
                        }
                        else
                        {
                            // The ciphertext is shown as base64 so it can be pasted back into the
                            // decrypt path, which base64-decodes its input.
                            this.txtResult.Text = Convert.ToBase64String(CryptoHelper.EncryptRSAContent(SerializationHelper.DeserializeTextFromBase64(this.txtPKCS.Text), Encoding.UTF8.GetBytes(this.txtToProcess.Text), true));
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return;
                }
            }
            else
            {
                // A missing key or iv only warns, so text is still processed with null. If the
                // helper then throws, its message is shown and the click ends.
                try
                {
                    // An empty key or iv only shows a warning and execution continues with null.
                    // The null check after the try block stops the folder step.
                    if (!string.IsNullOrEmpty(this.txtKey.Text))
                    {
                        // Convert.FromBase64String throws FormatException on text that is not
                        // base64, and the catch below reports it.
                        key = Convert.FromBase64String(this.txtKey.Text);
                    }
                    else
                    {
                        MessageBox.Show("Please enter a valid key");
                    }
                    if (!string.IsNullOrEmpty(this.txtIV.Text))
                    {
                        iv = Convert.FromBase64String(this.txtIV.Text);
                    }
                    else
                    {
                        MessageBox.Show("Please enter a valid iv");
                    }
                    // Runs after key and iv parsing, so a base64 error in either stops text
                    // processing as well as the folder step.
                    if (!string.IsNullOrEmpty(this.txtToProcess.Text))
                    {
                        if (this.rdioDecrypt.Checked)
                        {
                            // Decryption expects base64 ciphertext and returns plain text.
                            this.txtResult.Text = CryptoHelper.DecryptStringFromBase64(this.txtToProcess.Text, key, iv);
                        }
                        else
                        {
                            this.txtResult.Text = CryptoHelper.EncryptStringToB64(this.txtToProcess.Text, key, iv);
                        }
                    }
                   
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return;
                }
                if (key == null || iv == null)
                {
                    // This check runs even when txtPath is empty, so a missing key or iv gets this
                    // message after the earlier warnings.
                    MessageBox.Show("You must provide a valid key and iv");
                    return;
                }
            }

            // When both key and iv are set, whether from the Direct tab or from key.sek, the
            // folder is processed symmetrically. This takes precedence over the RSA branch.
            if (!string.IsNullOrEmpty(this.txtPath.Text) && key != null && iv != null)
            {
                if (this.rdioDecrypt.Checked)
                {
                    Program.UnEncrypt(this.txtPath.Text, key, iv);
                }
                else if (this.rdioEncrypt.Checked)
                {
                    Program.Encrypt(this.txtPath.Text, key, iv);
                }   
                // "completed" is set only on this symmetric path.
                this.lblStatus.Text = "completed";
            }
            else if (!string.IsNullOrEmpty(this.txtPath.Text) && !string.IsNullOrEmpty(this.txtPKCS.Text))
            {
                // Reachable only from the PKCS tab, because the Direct tab returns earlier when
                // key or iv is null. The Program methods get txtPKCS.Text as typed, without the
                // XML or base64 handling used for text above.
                try
                {
                    if (this.rdioDecrypt.Checked)
                    {
                        Program.UnEncryptSee(this.txtPath.Text, this.txtPKCS.Text);
                    }
                    else if (this.rdioEncrypt.Checked)
                    {
                        Program.EncryptSeeFile(this.txtPath.Text, this.txtPKCS.Text);
                    } 
                }
                catch (Exception ex)
                {
                    // No return is needed because nothing follows, and lblStatus keeps "start" on
                    // this path.
                    MessageBox.Show(ex.Message);
                }
            }
        }
        #endregion

        private void tabPage1_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Writes a readable report to txtGenerate and registers the generated values in cmbKeys so
        /// they can be copied.
        /// </summary>
        private void btnGenerate_Click(object sender, EventArgs e)
        {
            // Indexes follow the order of cmbMode items: 0 is AES, 1 is PKCS 4096. With nothing
            // selected (-1) no case matches, leaving both outputs cleared.
            int modeKeyGenerate = this.cmbMode.SelectedIndex;
            this.txtGenerate.Clear();
            // The copy list only ever holds keys from the latest generation. The PKCS generator
            // fills it itself.
            this.cmbKeys.Items.Clear();
            switch (modeKeyGenerate)
            {
                case 0:
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("AES key and IV 256 bit generation");
                    sb.AppendLine("--------------");
                    sb.AppendLine("");
                    // 32 matches the 256-bit heading (32 × 8 = 256). The IV length of 16 equals
                    // the AES block size.
                    string key = Program.GenerateAES(32);
                    sb.AppendLine("Key: " + key);
                    sb.AppendLine("");
                    string iv = Program.GenerateAES(16);
                    sb.AppendLine("IV : " + iv);
                    sb.AppendLine("");
                    sb.AppendLine("ATTENTION KEEP THOSE INFORMATIONS SECRET. DO NOT LOOSE IT BECAUSE YOU WILL NOT ABLE TO RETREIVED YOUR ENCRYPTED FILES.");
                    // Each KeyModel pairs a display name with the same string shown in the report,
                    // and btnCopy_Click puts that string on the clipboard.
                    this.cmbKeys.Items.Add(new KeyModel("AES key", key));
                    this.cmbKeys.Items.Add(new KeyModel("AES iv", iv));
                    this.txtGenerate.Text = sb.ToString();
                    break;
                case 1:
                    // The 4096 passed here matches the "PKCS 4096" item label. The returned text
                    // becomes the whole report.
                    this.txtGenerate.Text = Program.GeneratePKCSKeys(4096, this.cmbKeys);
                    break;
                
            }
        }

        /// <summary>
        /// Reads a base64-encoded private key, derives its public key through CryptoHelper, and
        /// shows it as XML or base64 depending on rdoBase64.
        /// </summary>
        private void btnExtractKeys_Click(object sender, EventArgs e)
        {
            // Set before the try so that, on any failure, the box shows this placeholder instead
            // of an earlier result.
            this.txtPublic.Text = "Not process";
            try
            {
                // The private key must be entered as base64. The xml/base64 choice applies only to
                // the output.
                string privateKey = SerializationHelper.DeserializeStringFromBase64(this.txtPrivate.Text);
                string publicKey = CryptoHelper.GetPublicKeyFromPrivateKey(privateKey);
                // rdoBase64 starts checked, so base64 is the default output and rdoXml gives the
                // raw key text.
                if (this.rdoBase64.Checked)
                {
                    this.txtPublic.Text = publicKey.SerializeStringToBase64();
                }
                else
                {
                    this.txtPublic.Text = publicKey;
                }
            }
            catch (Exception ex)
            {
                // ToString includes the exception type and stack trace, not just the message.
                MessageBox.Show("The keys is not valid: " + ex.ToString());
            }
        }

        private void btnCopy_Click(object sender, EventArgs e)
        {
            // Does nothing when no key is selected.
            if (this.cmbKeys.SelectedItem is KeyModel key)
            {
                Clipboard.SetText(key.Value);
                MessageBox.Show("The key " + key.Name + " has been copied in the clipboard.");
            }
        }

        private void rdioEncrypt_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Releases the components container only when called with disposing true and the container
        /// exists, then always calls the base Form disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the three tabs and wires the Click and CheckedChanged handlers; the constructor
        /// calls it once. The handlers above depend on these controls and on the order of the
        /// cmbMode items. Layout is suspended while controls are added and resumed at the end, so
        /// the form lays out once instead of after every change.
        /// </summary>
        private void InitializeComponent()
        {
            this.folderBrowserDialog = new FolderBrowserDialog();
            this.tabControl1 = new TabControl();
            this.tabPage1 = new TabPage();
            this.label6 = new Label();
            this.label5 = new Label();
            this.txtResult = new TextBox();
            this.txtToProcess = new TextBox();
            this.rdioDecrypt = new RadioButton();
            this.rdioEncrypt = new RadioButton();
            this.tabMode = new TabControl();
            this.tabDirect = new TabPage();
            this.txtIV = new TextBox();
            this.txtKey = new TextBox();
            this.label2 = new Label();
            this.label1 = new Label();
            this.tabPKCS = new TabPage();
            this.txtPKCS = new TextBox();
            this.label4 = new Label();
            this.lblStatus = new Label();
            this.btnProcess = new Button();
            this.txtPath = new TextBox();
            this.label3 = new Label();
            this.btnChooDir = new Button();
            this.tabPage2 = new TabPage();
            this.cmbKeys = new ComboBox();
            this.btnCopy = new Button();
            this.btnGenerate = new Button();
            this.cmbMode = new ComboBox();
            this.txtGenerate = new TextBox();
            this.tabPage3 = new TabPage();
            this.rdoBase64 = new RadioButton();
            this.rdoXml = new RadioButton();
            this.btnExtractKeys = new Button();
            this.label8 = new Label();
            this.label7 = new Label();
            this.txtPublic = new TextBox();
            this.txtPrivate = new TextBox();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabMode.SuspendLayout();
            this.tabDirect.SuspendLayout();
            this.tabPKCS.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Location = new Point(12, 12);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new Size(614, 435);
            this.tabControl1.TabIndex = 12;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.label6);
            this.tabPage1.Controls.Add(this.label5);
            this.tabPage1.Controls.Add(this.txtResult);
            this.tabPage1.Controls.Add(this.txtToProcess);
            this.tabPage1.Controls.Add(this.rdioDecrypt);
            this.tabPage1.Controls.Add(this.rdioEncrypt);
            this.tabPage1.Controls.Add(this.tabMode);
            this.tabPage1.Controls.Add(this.lblStatus);
            this.tabPage1.Controls.Add(this.btnProcess);
            this.tabPage1.Controls.Add(this.txtPath);
            this.tabPage1.Controls.Add(this.label3);
            this.tabPage1.Controls.Add(this.btnChooDir);
            this.tabPage1.Location = new Point(4, 25);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new Padding(3);
            this.tabPage1.Size = new Size(606, 406);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Encryption / Decryption";
            this.tabPage1.UseVisualStyleBackColor = true;
            this.tabPage1.Click += new EventHandler(this.tabPage1_Click);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new Point(275, 213);
            this.label6.Name = "label6";
            this.label6.Size = new Size(45, 16);
            this.label6.TabIndex = 26;
            this.label6.Text = "Result";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new Point(15, 213);
            this.label5.Name = "label5";
            this.label5.Size = new Size(76, 16);
            this.label5.TabIndex = 25;
            this.label5.Text = "To process";
            // 
            // txtResult
            // 
            this.txtResult.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtResult.Location = new Point(285, 233);
            this.txtResult.MaxLength = 6250000;
            this.txtResult.Multiline = true;
            this.txtResult.Name = "txtResult";
            this.txtResult.ScrollBars = ScrollBars.Vertical;
            this.txtResult.Size = new Size(246, 119);
            this.txtResult.TabIndex = 24;
            this.txtResult.WordWrap = false;
            // 
            // txtToProcess
            // 
            this.txtToProcess.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.txtToProcess.Location = new Point(17, 233);
            this.txtToProcess.MaxLength = 6250000;
            this.txtToProcess.Multiline = true;
            this.txtToProcess.Name = "txtToProcess";
            this.txtToProcess.ScrollBars = ScrollBars.Vertical;
            this.txtToProcess.Size = new Size(246, 119);
            this.txtToProcess.TabIndex = 23;
            this.txtToProcess.WordWrap = false;
            // 
            // rdioDecrypt
            // 
            this.rdioDecrypt.AutoSize = true;
            this.rdioDecrypt.Checked = true;
            this.rdioDecrypt.Location = new Point(112, 171);
            this.rdioDecrypt.Name = "rdioDecrypt";
            this.rdioDecrypt.Size = new Size(75, 20);
            this.rdioDecrypt.TabIndex = 22;
            this.rdioDecrypt.TabStop = true;
            this.rdioDecrypt.Text = "Decrypt";
            this.rdioDecrypt.UseVisualStyleBackColor = true;
            // 
            // rdioEncrypt
            // 
            this.rdioEncrypt.AutoSize = true;
            this.rdioEncrypt.Location = new Point(18, 171);
            this.rdioEncrypt.Name = "rdioEncrypt";
            this.rdioEncrypt.Size = new Size(73, 20);
            this.rdioEncrypt.TabIndex = 21;
            this.rdioEncrypt.Text = "Encrypt";
            this.rdioEncrypt.UseVisualStyleBackColor = true;
            this.rdioEncrypt.CheckedChanged += new EventHandler(this.rdioEncrypt_CheckedChanged);
            // 
            // tabMode
            // 
            this.tabMode.Controls.Add(this.tabDirect);
            this.tabMode.Controls.Add(this.tabPKCS);
            this.tabMode.Location = new Point(13, 3);
            this.tabMode.Name = "tabMode";
            this.tabMode.SelectedIndex = 0;
            this.tabMode.Size = new Size(518, 162);
            this.tabMode.TabIndex = 20;
            // 
            // tabDirect
            // 
            this.tabDirect.Controls.Add(this.txtIV);
            this.tabDirect.Controls.Add(this.txtKey);
            this.tabDirect.Controls.Add(this.label2);
            this.tabDirect.Controls.Add(this.label1);
            this.tabDirect.Location = new Point(4, 25);
            this.tabDirect.Name = "tabDirect";
            this.tabDirect.Padding = new Padding(3);
            this.tabDirect.Size = new Size(510, 133);
            this.tabDirect.TabIndex = 0;
            this.tabDirect.Text = "Direct";
            this.tabDirect.UseVisualStyleBackColor = true;
            // 
            // txtIV
            // 
            this.txtIV.Location = new Point(95, 49);
            this.txtIV.Name = "txtIV";
            this.txtIV.Size = new Size(409, 22);
            this.txtIV.TabIndex = 20;
            // 
            // txtKey
            // 
            this.txtKey.Location = new Point(95, 10);
            this.txtKey.Name = "txtKey";
            this.txtKey.Size = new Size(409, 22);
            this.txtKey.TabIndex = 19;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(5, 52);
            this.label2.Name = "label2";
            this.label2.Size = new Size(71, 16);
            this.label2.TabIndex = 18;
            this.label2.Text = "Base 64 IV";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(5, 13);
            this.label1.Name = "label1";
            this.label1.Size = new Size(79, 16);
            this.label1.TabIndex = 17;
            this.label1.Text = "Base64 Key";
            // 
            // tabPKCS
            // 
            this.tabPKCS.Controls.Add(this.txtPKCS);
            this.tabPKCS.Controls.Add(this.label4);
            this.tabPKCS.Location = new Point(4, 25);
            this.tabPKCS.Name = "tabPKCS";
            this.tabPKCS.Padding = new Padding(3);
            this.tabPKCS.Size = new Size(510, 133);
            this.tabPKCS.TabIndex = 1;
            this.tabPKCS.Text = "PKCS";
            this.tabPKCS.UseVisualStyleBackColor = true;
            // 
            // txtPKCS
            // 
            this.txtPKCS.Location = new Point(6, 23);
            this.txtPKCS.Multiline = true;
            this.txtPKCS.Name = "txtPKCS";
            this.txtPKCS.Size = new Size(498, 104);
            this.txtPKCS.TabIndex = 21;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(4, 3);
            this.label4.Name = "label4";
            this.label4.Size = new Size(79, 16);
            this.label4.TabIndex = 20;
            this.label4.Text = "Base64 Key";
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new Point(21, 184);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(0, 16);
            this.lblStatus.TabIndex = 19;
            // 
            // btnProcess
            // 
            this.btnProcess.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnProcess.Location = new Point(461, 371);
            this.btnProcess.Name = "btnProcess";
            this.btnProcess.Size = new Size(80, 29);
            this.btnProcess.TabIndex = 18;
            this.btnProcess.Text = "Process";
            this.btnProcess.UseVisualStyleBackColor = true;
            this.btnProcess.Click += new EventHandler(this.btnProcess_Click);
            // 
            // txtPath
            // 
            this.txtPath.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.txtPath.Location = new Point(13, 378);
            this.txtPath.Name = "txtPath";
            this.txtPath.Size = new Size(393, 22);
            this.txtPath.TabIndex = 17;
            // 
            // label3
            // 
            this.label3.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label3.AutoSize = true;
            this.label3.Location = new Point(17, 358);
            this.label3.Name = "label3";
            this.label3.Size = new Size(272, 16);
            this.label3.TabIndex = 16;
            this.label3.Text = "Please choose the path to decrypt or encrypt";
            // 
            // btnChooDir
            // 
            this.btnChooDir.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnChooDir.Location = new Point(412, 371);
            this.btnChooDir.Name = "btnChooDir";
            this.btnChooDir.Size = new Size(48, 29);
            this.btnChooDir.TabIndex = 15;
            this.btnChooDir.Text = "...";
            this.btnChooDir.UseVisualStyleBackColor = true;
            this.btnChooDir.Click += new EventHandler(this.btnChooDir_Click);
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.cmbKeys);
            this.tabPage2.Controls.Add(this.btnCopy);
            this.tabPage2.Controls.Add(this.btnGenerate);
            this.tabPage2.Controls.Add(this.cmbMode);
            this.tabPage2.Controls.Add(this.txtGenerate);
            this.tabPage2.Location = new Point(4, 25);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new Padding(3);
            this.tabPage2.Size = new Size(606, 406);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Generate keys";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // cmbKeys
            // 
            this.cmbKeys.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.cmbKeys.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbKeys.FormattingEnabled = true;
            this.cmbKeys.Location = new Point(245, 359);
            this.cmbKeys.Name = "cmbKeys";
            this.cmbKeys.Size = new Size(271, 24);
            this.cmbKeys.TabIndex = 4;
            // 
            // btnCopy
            // 
            this.btnCopy.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCopy.Location = new Point(522, 350);
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Size = new Size(75, 40);
            this.btnCopy.TabIndex = 3;
            this.btnCopy.Text = "Copier";
            this.btnCopy.UseVisualStyleBackColor = true;
            this.btnCopy.Click += new EventHandler(this.btnCopy_Click);
            // 
            // btnGenerate
            // 
            this.btnGenerate.Location = new Point(503, 7);
            this.btnGenerate.Name = "btnGenerate";
            this.btnGenerate.Size = new Size(97, 40);
            this.btnGenerate.TabIndex = 2;
            this.btnGenerate.Text = "Generate";
            this.btnGenerate.UseVisualStyleBackColor = true;
            this.btnGenerate.Click += new EventHandler(this.btnGenerate_Click);
            // 
            // cmbMode
            // 
            this.cmbMode.FormattingEnabled = true;
            this.cmbMode.Items.AddRange(new object[] {
            "AES key and IV 256 bit",
            "PKCS 4096"});
            this.cmbMode.Location = new Point(6, 23);
            this.cmbMode.Name = "cmbMode";
            this.cmbMode.Size = new Size(180, 24);
            this.cmbMode.TabIndex = 1;
            // 
            // txtGenerate
            // 
            this.txtGenerate.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtGenerate.Location = new Point(3, 53);
            this.txtGenerate.Multiline = true;
            this.txtGenerate.Name = "txtGenerate";
            this.txtGenerate.Size = new Size(594, 284);
            this.txtGenerate.TabIndex = 0;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.rdoBase64);
            this.tabPage3.Controls.Add(this.rdoXml);
            this.tabPage3.Controls.Add(this.btnExtractKeys);
            this.tabPage3.Controls.Add(this.label8);
            this.tabPage3.Controls.Add(this.label7);
            this.tabPage3.Controls.Add(this.txtPublic);
            this.tabPage3.Controls.Add(this.txtPrivate);
            this.tabPage3.Location = new Point(4, 25);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Size = new Size(606, 406);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "ManagePKCS";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // rdoBase64
            // 
            this.rdoBase64.AutoSize = true;
            this.rdoBase64.Checked = true;
            this.rdoBase64.Location = new Point(518, 35);
            this.rdoBase64.Name = "rdoBase64";
            this.rdoBase64.Size = new Size(76, 20);
            this.rdoBase64.TabIndex = 6;
            this.rdoBase64.TabStop = true;
            this.rdoBase64.Text = "base 64";
            this.rdoBase64.UseVisualStyleBackColor = true;
            // 
            // rdoXml
            // 
            this.rdoXml.AutoSize = true;
            this.rdoXml.Location = new Point(518, 8);
            this.rdoXml.Name = "rdoXml";
            this.rdoXml.Size = new Size(73, 20);
            this.rdoXml.TabIndex = 5;
            this.rdoXml.Text = "xml key";
            this.rdoXml.UseVisualStyleBackColor = true;
            // 
            // btnExtractKeys
            // 
            this.btnExtractKeys.Location = new Point(387, 8);
            this.btnExtractKeys.Name = "btnExtractKeys";
            this.btnExtractKeys.Size = new Size(125, 48);
            this.btnExtractKeys.TabIndex = 4;
            this.btnExtractKeys.Text = "Extract keys";
            this.btnExtractKeys.UseVisualStyleBackColor = true;
            this.btnExtractKeys.Click += new EventHandler(this.btnExtractKeys_Click);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new Point(3, 42);
            this.label8.Name = "label8";
            this.label8.Size = new Size(74, 16);
            this.label8.TabIndex = 3;
            this.label8.Text = "Private key";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new Point(3, 229);
            this.label7.Name = "label7";
            this.label7.Size = new Size(69, 16);
            this.label7.TabIndex = 2;
            this.label7.Text = "Public key";
            // 
            // txtPublic
            // 
            this.txtPublic.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtPublic.Location = new Point(3, 249);
            this.txtPublic.Multiline = true;
            this.txtPublic.Name = "txtPublic";
            this.txtPublic.Size = new Size(600, 154);
            this.txtPublic.TabIndex = 1;
            // 
            // txtPrivate
            // 
            this.txtPrivate.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtPrivate.Location = new Point(3, 62);
            this.txtPrivate.Multiline = true;
            this.txtPrivate.Name = "txtPrivate";
            this.txtPrivate.Size = new Size(600, 154);
            this.txtPrivate.TabIndex = 0;
            // 
            // SECTUI
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(641, 459);
            this.Controls.Add(this.tabControl1);
            this.Name = "SECTUI";
            this.Text = "SECTUI";
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabMode.ResumeLayout(false);
            this.tabDirect.ResumeLayout(false);
            this.tabDirect.PerformLayout();
            this.tabPKCS.ResumeLayout(false);
            this.tabPKCS.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.tabPage3.ResumeLayout(false);
            this.tabPage3.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
