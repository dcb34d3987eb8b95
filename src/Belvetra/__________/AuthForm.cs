/*
 * Runs the PIN sign-in. Loading the form fetches a request token and shows the authorize address
 * as a link, and clicking the link opens that address in the default browser. The 認証 button
 * exchanges the typed PIN for an access token, copies the token into SettingsXml.Instance and ends
 * the dialog with OK. A failed exchange shows an error and leaves the dialog open for another try,
 * and nothing is written to disk here.
 */
using System;
using System.Windows.Forms;

namespace Belvetra.りすにんぐついったー
{
    /// <summary>Twitter認証(PIN方式)</summary>
    public class AuthForm : System.Windows.Forms.Form
    {

        #region "Windows フォーム デザイナによって生成されたコード "

        public AuthForm()
        {
            InitializeComponent();
        }

        private System.Windows.Forms.Label label1;
        internal System.Windows.Forms.LinkLabel authLink;
        private System.Windows.Forms.Label label2;
        internal System.Windows.Forms.TextBox pinBox;
        internal System.Windows.Forms.Button okBtn;
        internal System.Windows.Forms.Button cancelBtn;
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.authLink = new System.Windows.Forms.LinkLabel();
            this.label2 = new System.Windows.Forms.Label();
            this.pinBox = new System.Windows.Forms.TextBox();
            this.okBtn = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 10);
            this.label1.Text = "次のページを開いてアプリケーションを許可してください ：";
            this.authLink.Location = new System.Drawing.Point(10, 30);
            this.authLink.Size = new System.Drawing.Size(380, 30);
            this.authLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.authLink_LinkClicked);
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(10, 70);
            this.label2.Text = "表示された PIN ：";
            this.pinBox.Location = new System.Drawing.Point(110, 67);
            this.pinBox.Size = new System.Drawing.Size(120, 19);
            this.okBtn.Location = new System.Drawing.Point(234, 100);
            this.okBtn.Size = new System.Drawing.Size(75, 23);
            this.okBtn.Text = "認証";
            this.okBtn.Click += new System.EventHandler(this.okBtn_Click);
            this.cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelBtn.Location = new System.Drawing.Point(315, 100);
            this.cancelBtn.Size = new System.Drawing.Size(75, 23);
            this.cancelBtn.Text = "キャンセル";
            this.AcceptButton = this.okBtn;
            this.CancelButton = this.cancelBtn;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6.0F, 12.0F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 133);
            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.label1, this.authLink, this.label2, this.pinBox, this.okBtn, this.cancelBtn });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "AuthForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Twitter認証";
            this.Load += new System.EventHandler(this.AuthForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private void AuthForm_Load(object sender, EventArgs e)
        {
            // リクエストトークンはアプリケーションのキーだけで署名します
            Program.twitterConnection.Initialize("YOUR_CONSUMER_KEY", "YOUR_CONSUMER_SECRET", "", "", "");
            this.authLink.Text = Program.twitterConnection.GetAuthorizeUrl();
        }

        private void authLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start(this.authLink.Text);
        }

        private void okBtn_Click(object sender, EventArgs e)
        {
            string token;
            string secret;
            // Trim drops spaces or line breaks picked up when the PIN is pasted. GetAccessToken
            // signs with the request token that the Load handler left in the shared connection, so
            // Load must have run first.
            if (Program.twitterConnection.GetAccessToken(this.pinBox.Text.Trim(), out token, out secret))
            {
                SettingsXml.Instance.accessToken = token;
                SettingsXml.Instance.accessTokenSecret = secret;
                this.DialogResult = DialogResult.OK;
            }
            else
            {
                MessageBox.Show("認証に失敗しました。PIN を確かめてもう一度入力してください。", "Twitter認証", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
