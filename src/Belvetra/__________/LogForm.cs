/*
 * Shows the tweet log as a grid with one row per LogItem and a 削除 button on rows that can still be
 * deleted. ShowForm keeps at most one window, which fills itself from LogSettingsManager.Logs when
 * loaded and takes later entries through AddLog while it is open. A click on a button asks the
 * shared connection to delete that tweet and turns the cell into plain text when the reply is OK.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace Belvetra.りすにんぐついったー
{
    /// <summary>つぶやきログ(投稿したつぶやきの一覧と削除)</summary>
    public class LogForm : System.Windows.Forms.Form
    {

        #region "Windows フォーム デザイナによって生成されたコード "

        public LogForm()
        {
            InitializeComponent();
        }

        internal System.Windows.Forms.DataGridView logGrid;
        private void InitializeComponent()
        {
            this.logGrid = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.logGrid)).BeginInit();
            this.SuspendLayout();
            this.logGrid.AllowUserToAddRows = false;
            this.logGrid.AllowUserToDeleteRows = false;
            this.logGrid.Columns.Add("dateColumn", "日時");
            this.logGrid.Columns.Add("tweetColumn", "つぶやき");
            this.logGrid.Columns.Add("autoColumn", "投稿");
            this.logGrid.Columns.Add("successColumn", "結果");
            this.logGrid.Columns.Add(new System.Windows.Forms.DataGridViewButtonColumn());
            this.logGrid.Columns[1].AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.logGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logGrid.ReadOnly = true;
            this.logGrid.RowHeadersVisible = false;
            this.logGrid.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.logGrid_CellContentClick);
            this.AutoScaleDimensions = new System.Drawing.SizeF(6.0F, 12.0F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(560, 260);
            this.Controls.Add(this.logGrid);
            this.Name = "LogForm";
            this.Text = "つぶやきログ";
            this.Load += new System.EventHandler(this.LogForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.logGrid)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        private static LogForm instance;

        /// <summary>ログ画面を開きます(開いていれば前面に出します)</summary>
        public static void ShowForm()
        {
            if (instance == null || instance.IsDisposed)
            {
                instance = new LogForm();
                instance.Show();
            }
            else
            {
                instance.Activate();
            }
        }

        internal static void AddLog(LogItem log)
        {
            // While no window is open the entry is skipped here. It still appears on the next
            // open, because Load reads the whole list.
            if (instance != null && !instance.IsDisposed)
                instance.AddRow(log);
        }

        private void LogForm_Load(object sender, EventArgs e)
        {
            foreach (LogItem log in LogSettingsManager.Logs)
                AddRow(log);
        }

        private void AddRow(LogItem log)
        {
            int i = this.logGrid.Rows.Add(log.Date, log.Tweet, log.Auto ? "自動" : "手動", log.Success ? "成功" : "失敗", "削除");
            this.logGrid.Rows[i].Tag = log;
            // Swapping the button cell for a text cell hides the button. The click handler relies
            // on this to ignore rows that are already deleted.
            if (!log.DeleteBtn)
                this.logGrid.Rows[i].Cells[4] = new DataGridViewTextBoxCell();
        }

        private void logGrid_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || !(this.logGrid.Rows[e.RowIndex].Cells[e.ColumnIndex] is DataGridViewButtonCell))
                return;

            LogItem log = (LogItem)this.logGrid.Rows[e.RowIndex].Tag;
            if (Program.twitterConnection.DeleteTweet(log.TweetID) == HttpStatusCode.OK)
            {
                // The row's Tag is the same object held in LogSettingsManager.Logs, so this flag
                // reaches Log.xml at the next Save.
                log.DeleteBtn = false;
                this.logGrid.Rows[e.RowIndex].Cells[4] = new DataGridViewTextBoxCell();
            }
            else
            {
                MessageBox.Show("削除に失敗しました。", "つぶやきログ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
