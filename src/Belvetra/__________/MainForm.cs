/*
 * Runs as a tray-icon app that turns each pair of values from the command listener into a status
 * text using the settings template, and posts it manually or when a one-second countdown reaches
 * zero. MainForm_Shown hides the window, checks for a newer release, makes sure Twitter
 * credentials work, and only then subscribes to the listener and starts the timer. PostTweet reads
 * tweetBox, skips text that is empty or equal to the last posted text, logs every attempt and
 * restarts the countdown. The close button only hides the form; isExit must be set first for a
 * real close, which then saves settings and the log.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.Xml;

namespace Belvetra.りすにんぐついったー
{
    public class MainForm : System.Windows.Forms.Form
    {

        #region "Windows フォーム デザイナによって生成されたコード "

        //この呼び出しは Windows フォーム デザイナで必要です。
        public MainForm()
        {
            InitializeComponent();
            // The icons are assigned after InitializeComponent because notifyIcon1 does not exist
            // before it runs.
            this.Icon = Properties.Resources.mainIco;
            this.notifyIcon1.Icon = Properties.Resources.mainIco;
        }

        //Form はコンポーネント一覧に後処理を実行するために dispose をオーバーライドします。
        protected override void Dispose(bool disposing)
        {
            // The notify icon, context menu and timer were created with this.components as their
            // container, so disposing it releases all three.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        //Windows フォーム デザイナで必要です。
        private System.ComponentModel.IContainer components;
        internal System.Windows.Forms.NotifyIcon notifyIcon1;
        internal System.Windows.Forms.ContextMenuStrip mainContextMenu;
        internal System.Windows.Forms.ToolStripMenuItem 設定SToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem 自動投稿PToolStripMenuItem;
        internal System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        internal System.Windows.Forms.ToolStripMenuItem 終了XToolStripMenuItem;

        //メモ: 以下のプロシージャは Windows フォーム デザイナで必要です。
        //Windows フォーム デザイナを使用して変更できます。 
        //コード エディタは使用しないでください。
        internal System.Windows.Forms.Button postBtn;
        internal System.Windows.Forms.Label timeLbl;
        internal System.Windows.Forms.TextBox tweetBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ToolStripMenuItem 今すぐ投稿NToolStripMenuItem;
        /// <summary>
        /// Ticks every 1000 ms while running; each tick takes one second off interval.
        /// </summary>
        public System.Windows.Forms.Timer OneSecTimer;
        private System.Windows.Forms.ToolStripMenuItem メイン画面を表示VToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem つぶやきログLToolStripMenuItem;
        private System.Windows.Forms.Label charcount;
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.mainContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.メイン画面を表示VToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.設定SToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.今すぐ投稿NToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.自動投稿PToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.つぶやきログLToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.終了XToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.label1 = new System.Windows.Forms.Label();
            this.postBtn = new System.Windows.Forms.Button();
            this.timeLbl = new System.Windows.Forms.Label();
            this.tweetBox = new System.Windows.Forms.TextBox();
            this.OneSecTimer = new System.Windows.Forms.Timer(this.components);
            this.charcount = new System.Windows.Forms.Label();
            this.mainContextMenu.SuspendLayout();
            this.SuspendLayout();
            //
            //notifyIcon1
            //
            this.notifyIcon1.ContextMenuStrip = this.mainContextMenu;
            this.notifyIcon1.Text = "りすにんぐついったー";
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            //
            //mainContextMenu
            //
            this.mainContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.メイン画面を表示VToolStripMenuItem,
            this.設定SToolStripMenuItem,
            this.toolStripSeparator1,
            this.今すぐ投稿NToolStripMenuItem,
            this.自動投稿PToolStripMenuItem,
            this.toolStripSeparator2,
            this.つぶやきログLToolStripMenuItem,
            this.toolStripSeparator3,
            this.終了XToolStripMenuItem});
            this.mainContextMenu.Name = "mainContextMenu";
            this.mainContextMenu.Size = new System.Drawing.Size(194, 154);
            //
            //メイン画面を表示VToolStripMenuItem
            //
            this.メイン画面を表示VToolStripMenuItem.Font = new Font("メイリオ", 9F, System.Drawing.FontStyle.Bold);
            this.メイン画面を表示VToolStripMenuItem.Name = "メイン画面を表示VToolStripMenuItem";
            this.メイン画面を表示VToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.メイン画面を表示VToolStripMenuItem.Text = "メイン画面を表示(&V)";
            this.メイン画面を表示VToolStripMenuItem.Click += new System.EventHandler(this.メイン画面を表示VToolStripMenuItem_Click);
            //
            //設定SToolStripMenuItem
            //
            this.設定SToolStripMenuItem.Name = "設定SToolStripMenuItem";
            this.設定SToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.設定SToolStripMenuItem.Text = "設定(&S)";
            this.設定SToolStripMenuItem.Click += new System.EventHandler(this.設定SToolStripMenuItem_Click);
            //
            //toolStripSeparator1
            //
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(190, 6);
            //
            //今すぐ投稿NToolStripMenuItem
            //
            this.今すぐ投稿NToolStripMenuItem.Enabled = false;
            this.今すぐ投稿NToolStripMenuItem.Name = "今すぐ投稿NToolStripMenuItem";
            this.今すぐ投稿NToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.今すぐ投稿NToolStripMenuItem.Text = "今すぐ投稿(&N)";
            this.今すぐ投稿NToolStripMenuItem.Click += new System.EventHandler(this.postBtn_Click);
            //
            //自動投稿PToolStripMenuItem
            //
            this.自動投稿PToolStripMenuItem.CheckOnClick = true;
            this.自動投稿PToolStripMenuItem.Name = "自動投稿PToolStripMenuItem";
            this.自動投稿PToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.自動投稿PToolStripMenuItem.Text = "自動投稿(&P)";
            this.自動投稿PToolStripMenuItem.CheckedChanged += new System.EventHandler(this.自動投稿PToolStripMenuItem_CheckedChanged);
            //
            //toolStripSeparator2
            //
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(190, 6);
            //
            //つぶやきログLToolStripMenuItem
            //
            this.つぶやきログLToolStripMenuItem.Name = "つぶやきログLToolStripMenuItem";
            this.つぶやきログLToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.つぶやきログLToolStripMenuItem.Text = "つぶやきログ(&L)";
            this.つぶやきログLToolStripMenuItem.Click += new System.EventHandler(this.つぶやきログLToolStripMenuItem_Click);
            //
            //toolStripSeparator3
            //
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(190, 6);
            //
            //終了XToolStripMenuItem
            //
            this.終了XToolStripMenuItem.Name = "終了XToolStripMenuItem";
            this.終了XToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.終了XToolStripMenuItem.Text = "終了(&X)";
            this.終了XToolStripMenuItem.Click += new System.EventHandler(this.終了XToolStripMenuItem_Click);
            //
            //Label1
            //
            this.label1.AutoSize = true;
            this.label1.Font = new Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label1.Location = new System.Drawing.Point(2, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(162, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "投稿内容を確認してください ：";
            //
            //postBtn
            //
            this.postBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.postBtn.Enabled = false;
            this.postBtn.Location = new System.Drawing.Point(272, 94);
            this.postBtn.Name = "postBtn";
            this.postBtn.Size = new System.Drawing.Size(75, 23);
            this.postBtn.TabIndex = 2;
            this.postBtn.Text = "投稿";
            this.postBtn.UseVisualStyleBackColor = true;
            this.postBtn.Click += new System.EventHandler(this.postBtn_Click);
            //
            //timeLbl
            //
            this.timeLbl.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.timeLbl.AutoSize = true;
            this.timeLbl.Location = new System.Drawing.Point(2, 105);
            this.timeLbl.Name = "timeLbl";
            this.timeLbl.Size = new System.Drawing.Size(0, 12);
            this.timeLbl.TabIndex = 3;
            //
            //tweetBox
            //
            this.tweetBox.AcceptsReturn = true;
            this.tweetBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tweetBox.Location = new System.Drawing.Point(1, 21);
            this.tweetBox.Multiline = true;
            this.tweetBox.Name = "tweetBox";
            this.tweetBox.Size = new System.Drawing.Size(346, 67);
            this.tweetBox.TabIndex = 4;
            this.tweetBox.TextChanged += new System.EventHandler(this.tweetBox_TextChanged);
            this.tweetBox.Enter += new System.EventHandler(this.tweetBox_Enter);
            this.tweetBox.Leave += new System.EventHandler(this.tweetBox_Leave);
            //
            //OneSecTimer
            //
            this.OneSecTimer.Interval = 1000;
            this.OneSecTimer.Tick += new System.EventHandler(this.OneSecTimer_Tick);
            //
            //charcount
            //
            this.charcount.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.charcount.Location = new System.Drawing.Point(257, 7);
            this.charcount.Name = "charcount";
            this.charcount.Size = new System.Drawing.Size(90, 12);
            this.charcount.TabIndex = 5;
            this.charcount.Text = "残り140文字";
            this.charcount.TextAlign = System.Drawing.ContentAlignment.BottomRight;
            //
            //MainForm
            //
            this.AcceptButton = this.postBtn;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6.0F, 12.0F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(348, 119);
            this.Controls.Add(this.charcount);
            this.Controls.Add(this.tweetBox);
            this.Controls.Add(this.postBtn);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.timeLbl);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "りすにんぐついったー";
            this.Activated += new System.EventHandler(this.MainForm_Activated);
            this.Deactivate += new System.EventHandler(this.MainForm_Deactivate);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.mainContextMenu.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Set by the exit menu item and by a cancelled authorisation, so that FormClosing does a
        /// real close instead of hiding the window.
        /// </summary>
        private bool isExit = false;
        /// <summary>
        /// True while the text is over 140 characters; it stops the focus handlers from painting
        /// over the red warning colour.
        /// </summary>
        private bool over = false;

        /// <summary>
        /// Holds the last text posted successfully; it blocks reposting the same text and keeps the
        /// post button disabled while the box still holds it.
        /// </summary>
        private string oldData = "";
        private MsnCommandListener msn = new MsnCommandListener();

        /// <summary>
        /// Seconds left until the automatic post; reset to the configured interval after every
        /// attempt and whenever auto posting is switched off.
        /// </summary>
        private uint interval;

        private void OneSecTimer_Tick(object sender, EventArgs e)
        {
            // For example, with interval at 90 this tick leaves 89, shown as 1 minute 29 seconds
            // (89 / 60 = 1, 89 % 60 = 29).
            this.interval -= 1;
            uint minute = this.interval / 60;
            uint second = this.interval % 60;
            this.timeLbl.Text = minute.ToString() + "分" + second.ToString() + "秒後に投稿されます";

            if (this.interval == 0)
            {
                // Passing true marks the log entry as automatic; if PostTweet skips the text, the
                // countdown still starts over from the full interval.
                this.PostTweet(true);
                this.interval = SettingsXml.Instance.interval;
            }
        }

        /// <summary>
        /// Posts only when the form is hidden or tweetBox lacks focus, so nothing is sent while the
        /// user is typing; a click on the post button moves focus off tweetBox first. Returns true
        /// whenever a send was attempted, successful or not, and false when the text was skipped.
        /// </summary>
        internal bool PostTweet(bool auto)
        {
            bool isPosted = false;

            string tweet = this.tweetBox.Text;

            if ((!this.Visible || !this.tweetBox.Focused) && tweet != oldData && !String.IsNullOrEmpty(tweet))
            {
                //ポーズと「Sending」を表示
                this.OneSecTimer.Stop();
                postBtn.Enabled = false;
                this.timeLbl.Text = "Sending...";

                //「Sending」が表示されないのを防ぐために処理を受け渡す
                Application.DoEvents();

                LogItem log = new LogItem();
                log.Tweet = tweet;
                log.Auto = auto;

                //投稿
                string response = "";
                string id;
                // Success needs both an HTTP 200 and a status id that can be parsed from the XML
                // reply; the id is stored with the log entry.
                if (Program.twitterConnection.UpdateStatus(tweet, ref response) == System.Net.HttpStatusCode.OK && tryGetStatusIdFromXml(response, out id))
                {
                    log.TweetID = id;

                    // oldData changes only on success, so text that failed to post can be sent
                    // again.
                    this.oldData = tweet;

                    //風船海苔
                    this.notifyIcon1.ShowBalloonTip(0, "投稿しました", tweet, ToolTipIcon.Info);

                    isPosted = true;

                    postBtn.Enabled = false;
                    今すぐ投稿NToolStripMenuItem.Enabled = false;

                    log.Success = true;
                    log.DeleteBtn = true;
                }
                else
                {
                    //失敗...
                    this.notifyIcon1.ShowBalloonTip(0, "投稿に失敗しました", tweet, ToolTipIcon.Error);
                    // After a failure the button is enabled again so that the user can retry by
                    // hand.
                    postBtn.Enabled = true;
                    isPosted = true;
                }

                // Every attempt, successful or failed, is stamped and added to the log.
                log.Date = DateTime.Now;
                LogSettingsManager.AddLog(log);

                //タイマースタート
                this.timeLbl.Text = "";
                // The countdown is reset after manual posts as well, but the timer is restarted
                // only if auto posting is on in the settings.
                this.interval = SettingsXml.Instance.interval;

                if (SettingsXml.Instance.auto)
                {
                    OneSecTimer.Start();
                }
            }

            return isPosted;
        }

        /// <summary>
        /// Expects a root status element with an id child; malformed XML or a missing node gives
        /// false and an empty id.
        /// </summary>
        private bool tryGetStatusIdFromXml(string xml, out string statusId)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(xml);
            }
            catch (XmlException)
            {
                statusId = "";
                return false;
            }

            XmlNode node = doc.SelectSingleNode("/status/id");
            if (node == null)
            {
                statusId = "";
                return false;
            }
            else
            {
                statusId = node.InnerText;
                return true;
            }
        }

        private void msn_ReceiveMsnCommand(MsnCommandListener.ReceiveMsnCommandEventArgs e)
        {
            // Invoke runs the update on the form's UI thread, which the controls require.
            this.Invoke(new MethodInvoker(() =>
                {
                    string tweet = SettingsXml.Instance.template;
                    // For example, the template "%0 / %1" with the values "A" and "B" gives "A /
                    // B"; only the first two entries of Datas are used.
                    tweet = tweet.Replace("%0", e.Datas[0]).Replace("%1", e.Datas[1]);
                    if (e.Datas[0].Trim().Length == 0 || e.Datas[1].Trim().Length == 0)
                    {
                        tweet = "";
                        this.postBtn.Enabled = false;
                        this.今すぐ投稿NToolStripMenuItem.Enabled = false;
                    }
                    else
                    {
                        this.postBtn.Enabled = true;
                        this.今すぐ投稿NToolStripMenuItem.Enabled = true;
                    }
                    // Setting Text raises TextChanged, which sets postBtn.Enabled again from the
                    // length and oldData; the menu item keeps the state set above.
                    this.tweetBox.Text = tweet;
                }));
        }

        private void MainForm_Shown(object sender, System.EventArgs e)
        {
            // The form is hidden at once, so the app starts in the tray.
            this.Visible = false;

            //アップデート確認
            Version myVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            WebClient client = new WebClient();
            Version remoteVersion = myVersion;
            try
            {
                // The file text must parse as a Version; any download or parse failure leaves
                // remoteVersion equal to myVersion, so no prompt appears.
                remoteVersion = new Version(client.DownloadString(Properties.Settings.Default.UpdateUrl + "version.txt"));
            }
            catch
            { }
            client.Dispose();

            if (remoteVersion > myVersion)
            {
                if (MessageBox.Show("最新版 " + remoteVersion.ToString() + " がリリースされています。ダウンロードしますか？", "りすにんぐついったー", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    System.Diagnostics.Process.Start(Properties.Settings.Default.UpdateUrl + "releases/");
                }
            }


            SettingsXml settings = SettingsXml.Instance;

            // With no stored token pair the user must authorise first; if the dialog is cancelled
            // the form closes and none of the setup below runs.
            if (String.IsNullOrEmpty(settings.accessToken) || String.IsNullOrEmpty(settings.accessTokenSecret))
            {
                if (!this.auth())
                    return;
            }
            else
            {
                Program.twitterConnection.Initialize("YOUR_CONSUMER_KEY", "YOUR_CONSUMER_SECRET", settings.accessToken, settings.accessTokenSecret, "");
            }

            //アイコン確認
            notifyIcon1.Visible = true;

            string myScreenName = Program.twitterConnection.GetMyScreenName();
            // A null name means the request or its parsing failed, so authorisation runs again
            // with the tray icon hidden during the dialog.
            if (myScreenName == null)
            {
                notifyIcon1.Visible = false;
                if (!this.auth())
                    return;
                notifyIcon1.Visible = true;
                myScreenName = Program.twitterConnection.GetMyScreenName();
            }

            notifyIcon1.ShowBalloonTip(0, "", "@" + myScreenName + " さん、ようこそ", ToolTipIcon.None);


            // The listener is subscribed and started only after a working login, so commands
            // cannot fill the box before then.
            msn.ReceiveMsnCommand += new MsnCommandListener.OnReceiveMsnCommandEventHandler(msn_ReceiveMsnCommand);
            msn.Start();

            this.interval = settings.interval;

            if (settings.auto)
            {
                OneSecTimer.Start();
            }
        }

        /// <summary>
        /// Any dialog result other than Cancel counts as success; Cancel sets isExit and closes the
        /// form, ending the app instead of hiding it.
        /// </summary>
        private bool auth()
        {
            MessageBox.Show("Twitter認証を行います。", "Twitter認証", MessageBoxButtons.OK, MessageBoxIcon.Information);

            AuthForm frm = new AuthForm();
            if (frm.ShowDialog(this) == DialogResult.Cancel)
            {
                this.isExit = true;
                Close();
                return false;
            }
            return true;
        }

        private void 終了XToolStripMenuItem_Click(System.Object sender, System.EventArgs e)
        {
            this.isExit = true;
            Close();
        }

        private void MainForm_FormClosing(System.Object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // A user close without isExit only hides the window; every other close (the exit menu,
            // a cancelled authorisation, system shutdown) falls through to the cleanup below.
            if (e.CloseReason == System.Windows.Forms.CloseReason.UserClosing && !this.isExit)
            {
                e.Cancel = true;
                this.Visible = false;
            }
            else
            {
                // Errors while stopping the listener are ignored so that the settings and the log
                // are still saved.
                try
                {
                    this.msn.Stop();
                    this.msn.Dispose();
                }
                catch
                { }

                //保存
                SettingsXml.Instance.bouds = Bounds;

                SettingsXml.Save();
                LogSettingsManager.Save();
            }
        }

        private void notifyIcon1_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            Visible = true;
        }

        private void tweetBox_Enter(object sender, EventArgs e)
        {
            // Skipped while over is true so that the red warning colour stays.
            if (over == false)
                tweetBox.BackColor = SystemColors.Info;
        }

        private void tweetBox_Leave(object sender, EventArgs e)
        {
            if (over == false)
                tweetBox.BackColor = SystemColors.Window;
        }

        private void tweetBox_TextChanged(object sender, EventArgs e)
        {
            // For example, 150 characters shows "残り-10文字" and sets over; the count is TextLength,
            // so every character counts as one.
            charcount.Text = "残り" + (140 - tweetBox.TextLength) + "文字";
            if (tweetBox.TextLength > 140)
            {
                over = true;
            }
            else
            {
                over = false;
            }
            TweetBoxBackColor();
            // Going over 140 characters does not disable the button; it depends only on the text
            // being non-empty and different from the last posted text.
            postBtn.Enabled = (tweetBox.TextLength != 0 && tweetBox.Text != oldData);
        }

        /// <summary>
        /// Applies the colour by precedence: red when over the limit, then the focused colour, then
        /// the normal window colour.
        /// </summary>
        public void TweetBoxBackColor()
        {
            if (over)
            {
                tweetBox.BackColor = Color.Red;
                return;
            }

            if (tweetBox.Focused)
            {
                tweetBox_Enter(tweetBox, new EventArgs());
                return;
            }

            tweetBox_Leave(tweetBox, new EventArgs());
        }

        private void 設定SToolStripMenuItem_Click(System.Object sender, System.EventArgs e)
        {
            SettingsForm frm = new SettingsForm();
            frm.Show(this);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            SettingsXml settings = SettingsXml.Instance;

            // Runs before Shown. Setting Checked to true raises CheckedChanged, which writes auto
            // back and starts the timer at this point.
            this.Bounds = settings.bouds;
            this.interval = settings.interval;
            自動投稿PToolStripMenuItem.Checked = settings.auto;
        }

        private void postBtn_Click(object sender, EventArgs e)
        {
            PostTweet(false);
        }

        private void 自動投稿PToolStripMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            bool c = 自動投稿PToolStripMenuItem.Checked;
            // The choice is written to the settings at once and saved when the app exits.
            SettingsXml.Instance.auto = c;
            if (c)
            {
                this.OneSecTimer.Start();
            }
            else
            {
                this.OneSecTimer.Stop();
                this.timeLbl.Text = "";
                // Switching auto posting off resets the countdown, so switching it on again starts
                // from the full interval.
                this.interval = SettingsXml.Instance.interval;
            }
        }

        private void メイン画面を表示VToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            this.Visible = true;
        }

        private void MainForm_Deactivate(object sender, EventArgs e)
        {
            // While the form is inactive the box is drawn as unfocused; Activated applies the full
            // colour rule again.
            tweetBox_Leave(tweetBox, new EventArgs());
        }

        private void MainForm_Activated(object sender, EventArgs e)
        {
            TweetBoxBackColor();
        }

        private void つぶやきログLToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LogForm.ShowForm();
        }
    }
}
