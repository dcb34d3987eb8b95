/*
 * Edits the posting interval and the template. Loading copies them from SettingsXml.Instance, OK
 * writes them back and saves, and Cancel closes without touching the settings.
 */
using System;
using System.Windows.Forms;

namespace Belvetra.りすにんぐついったー
{
    public class SettingsForm : System.Windows.Forms.Form
    {

        #region "Windows フォーム デザイナによって生成されたコード "

        public SettingsForm()
        {
            InitializeComponent();
        }

        private System.Windows.Forms.Label label1;
        internal System.Windows.Forms.NumericUpDown intervalBox;
        private System.Windows.Forms.Label label2;
        internal System.Windows.Forms.TextBox templateBox;
        internal System.Windows.Forms.Button okBtn;
        internal System.Windows.Forms.Button cancelBtn;
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.intervalBox = new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.templateBox = new System.Windows.Forms.TextBox();
            this.okBtn = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.intervalBox)).BeginInit();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 12);
            this.label1.Text = "自動投稿の間隔(秒) ：";
            this.intervalBox.Location = new System.Drawing.Point(140, 10);
            this.intervalBox.Maximum = new decimal(86400);
            this.intervalBox.Minimum = new decimal(1);
            this.intervalBox.Size = new System.Drawing.Size(80, 19);
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(10, 40);
            this.label2.Text = "テンプレート(%0 = 曲名、%1 = アーティスト) ：";
            this.templateBox.Location = new System.Drawing.Point(10, 58);
            this.templateBox.Multiline = true;
            this.templateBox.Size = new System.Drawing.Size(330, 50);
            this.okBtn.Location = new System.Drawing.Point(184, 116);
            this.okBtn.Size = new System.Drawing.Size(75, 23);
            this.okBtn.Text = "OK";
            this.okBtn.Click += new System.EventHandler(this.okBtn_Click);
            this.cancelBtn.Location = new System.Drawing.Point(265, 116);
            this.cancelBtn.Size = new System.Drawing.Size(75, 23);
            this.cancelBtn.Text = "キャンセル";
            this.cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
            this.AutoScaleDimensions = new System.Drawing.SizeF(6.0F, 12.0F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(350, 149);
            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.label1, this.intervalBox, this.label2, this.templateBox, this.okBtn, this.cancelBtn });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "SettingsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "設定";
            this.Load += new System.EventHandler(this.SettingsForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.intervalBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private void SettingsForm_Load(object sender, EventArgs e)
        {
            // NumericUpDown throws ArgumentOutOfRangeException for values outside 1 to 86400, so a
            // settings file holding 0 makes loading this form throw.
            this.intervalBox.Value = SettingsXml.Instance.interval;
            this.templateBox.Text = SettingsXml.Instance.template;
        }

        private void okBtn_Click(object sender, EventArgs e)
        {
            // 新しい間隔は、次にカウントダウンを読み込み直したときから使われます
            SettingsXml.Instance.interval = (uint)this.intervalBox.Value;
            SettingsXml.Instance.template = this.templateBox.Text;
            // Save writes the whole instance, including the access tokens stored by AuthForm.
            SettingsXml.Save();
            Close();
        }

        private void cancelBtn_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
