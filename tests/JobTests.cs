using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Belvetra.りすにんぐついったー;
using NUnit.Framework;
using Stubs;

namespace Tests
{
    /// <summary>
    /// The program's jobs (shared/JOBS.md), through MainForm as Program starts it, against the stand-in server.
    /// </summary>
    [TestFixture]
    public class JobTests
    {
        private static StandInServer server;
        private MainForm form;
        private Thread uiThread;
        private ManualResetEvent shown;

        [TestFixtureSetUp]
        public void StartServer()
        {
            // Mono's settings provider reads no .config in NUnit's test domain: the URLs are set here.
            Belvetra.りすにんぐついったー.Properties.Settings.Default["TwitterApiUrl"] = "http://127.0.0.1:8781/";
            Belvetra.りすにんぐついったー.Properties.Settings.Default["UpdateUrl"] = "http://127.0.0.1:8781/";
            if (server == null)
                server = new StandInServer(8781, "tester", "1.0.0.0");
        }

        [SetUp]
        public void NoSavedFiles()
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml"));
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.xml"));
            Reload();
        }

        [TearDown]
        public void Exit()
        {
            if (uiThread != null && uiThread.IsAlive)
            {
                Run(form.終了XToolStripMenuItem.PerformClick);
                uiThread.Join(10000);
            }
        }

        /// <summary>Loads the settings and the log afresh from their files.</summary>
        private static void Reload()
        {
            typeof(SettingsXml).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            typeof(LogSettingsManager).GetField("logs", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        private void Start(bool waitForGreeting)
        {
            shown = new ManualResetEvent(false);
            uiThread = new Thread(() =>
            {
                form = new MainForm();
                form.Shown += delegate { shown.Set(); };
                Application.Run(form);
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.IsBackground = true;
            uiThread.Start();
            if (waitForGreeting)
                Assert.IsTrue(shown.WaitOne(20000), "MainForm_Shown did not finish");
        }

        private void Run(MethodInvoker action)
        {
            form.Invoke(action);
        }

        private T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            for (DateTime end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(100))
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (InvalidOperationException)
                { }
            }
            Assert.Fail("timed out waiting for " + what);
        }

        private static Form Dialog(Func<Form, bool> match)
        {
            Form found = null;
            WaitFor(() =>
            {
                foreach (Form f in Application.OpenForms)
                    if (match(f))
                        found = f;
                return found != null;
            }, "a window");
            return found;
        }

        private static void Close(Form dialog)
        {
            dialog.Invoke(new MethodInvoker(dialog.Close));
        }

        private static string Pin(string authorizeUrl)
        {
            return Regex.Match(new WebClient().DownloadString(authorizeUrl), "id=\"pin\">(\\d+)<").Groups[1].Value;
        }

        /// <summary>Saved tokens, as a user has them after authorizing once.</summary>
        private static void SaveTokens()
        {
            string token;
            string secret;
            Program.twitterConnection.Initialize("YOUR_CONSUMER_KEY", "YOUR_CONSUMER_SECRET", "", "", "");
            Assert.IsTrue(Program.twitterConnection.GetAccessToken(Pin(Program.twitterConnection.GetAuthorizeUrl()), out token, out secret));
            SettingsXml.Instance.accessToken = token;
            SettingsXml.Instance.accessTokenSecret = secret;
        }

        [Test]
        public void Start_WithSavedTokens_ShowsTrayListensAndCountsDown()
        {
            SaveTokens();
            SettingsXml.Instance.auto = true;
            Start(true);
            Assert.IsTrue(form.notifyIcon1.Visible);
            Assert.IsFalse(form.Visible);
            Assert.IsTrue(MusicPlayer.Play("", ""), "no now-playing listener");
            Assert.IsTrue(form.OneSecTimer.Enabled);
            WaitFor(() => form.timeLbl.Text.EndsWith("秒後に投稿されます"), "the countdown");
        }

        [TestCase("", "")]
        [TestCase("revoked", "revoked")]
        public void Start_WithoutWorkingTokens_AuthorizesByPin(string token, string secret)
        {
            SettingsXml.Instance.accessToken = token;
            SettingsXml.Instance.accessTokenSecret = secret;
            Start(false);
            Close(Dialog(f => f.Text == "Twitter認証" && !(f is AuthForm)));
            AuthForm auth = (AuthForm)Dialog(f => f is AuthForm);
            WaitFor(() => auth.authLink.Text.Contains("oauth_token="), "the authorize page's address");
            string pin = Pin(auth.authLink.Text);

            auth.Invoke(new MethodInvoker(() => auth.pinBox.Text = "0"));
            auth.BeginInvoke(new MethodInvoker(auth.okBtn.PerformClick));
            Close(Dialog(f => f.Text == "Twitter認証" && !(f is AuthForm)));
            Assert.IsTrue(auth.Visible, "a wrong PIN closed the window");

            auth.Invoke(new MethodInvoker(() => auth.pinBox.Text = pin));
            auth.BeginInvoke(new MethodInvoker(auth.okBtn.PerformClick));
            Assert.IsTrue(shown.WaitOne(20000), "MainForm_Shown did not finish");
            Assert.AreNotEqual(token, SettingsXml.Instance.accessToken);
            Assert.AreEqual("tester", Program.twitterConnection.GetMyScreenName());
            Assert.IsTrue(form.notifyIcon1.Visible);
        }

        [Test]
        public void UpdateCheck_NewerVersion_AsksToDownload()
        {
            SaveTokens();
            server.Version = "1.0.1.0";
            try
            {
                Start(false);
                Close(Dialog(f => f.Text == "りすにんぐついったー" && !(f is MainForm)));
                Assert.IsTrue(shown.WaitOne(20000), "MainForm_Shown did not finish");
            }
            finally
            {
                server.Version = "1.0.0.0";
            }
        }

        [Test]
        public void NowPlaying_FillsTemplate_StoppedPlayerClears()
        {
            SaveTokens();
            SettingsXml.Instance.template = "%0 / %1 を聴いています";
            Start(true);
            MusicPlayer.Play("夜に駆ける", "YOASOBI");
            WaitFor(() => form.tweetBox.Text == "夜に駆ける / YOASOBI を聴いています", "the song in the box");
            Assert.IsTrue(form.postBtn.Enabled);
            MusicPlayer.Play("", "");
            WaitFor(() => form.tweetBox.Text == "", "the box cleared");
            Assert.IsFalse(form.postBtn.Enabled);
        }

        [Test]
        public void PostNow_PostsTheBoxAndLogsIt()
        {
            SaveTokens();
            Start(true);
            Run(Field<ToolStripMenuItem>("メイン画面を表示VToolStripMenuItem").PerformClick);
            Run(() => form.tweetBox.Text = "曲 & 100% / test");
            Run(() =>
            {
                form.postBtn.Focus();
                form.postBtn.PerformClick();
            });
            LogItem log = LogSettingsManager.Logs[0];
            Assert.IsTrue(log.Success);
            Assert.IsFalse(log.Auto);
            Assert.AreEqual("曲 & 100% / test", server.Statuses[long.Parse(log.TweetID)]);
            Assert.IsFalse(form.postBtn.Enabled);
        }

        [Test]
        public void AutoPost_PostsAtZero_MenuTurnsItOff()
        {
            SaveTokens();
            SettingsXml.Instance.auto = true;
            SettingsXml.Instance.interval = 1;
            Start(true);
            Run(() => form.tweetBox.Text = "自動で投稿");
            WaitFor(() => LogSettingsManager.Logs.Count == 1, "the automatic post");
            Assert.IsTrue(LogSettingsManager.Logs[0].Auto);
            Assert.IsTrue(server.Statuses.ContainsValue("自動で投稿"));

            Run(form.自動投稿PToolStripMenuItem.PerformClick);
            Assert.IsFalse(form.OneSecTimer.Enabled);
            Assert.IsFalse(SettingsXml.Instance.auto);
        }

        [Test]
        public void CharCount_Over140_TurnsTheBoxRed()
        {
            SaveTokens();
            Start(true);
            Run(() => form.tweetBox.Text = new string('あ', 150));
            Assert.AreEqual("残り-10文字", Field<Label>("charcount").Text);
            Assert.AreEqual(Color.Red, form.tweetBox.BackColor);
            Run(() => form.tweetBox.Text = new string('あ', 140));
            Assert.AreEqual("残り0文字", Field<Label>("charcount").Text);
            Assert.AreNotEqual(Color.Red, form.tweetBox.BackColor);
        }

        [Test]
        public void Settings_OkSavesWhatMainFormReads_CancelLeavesThem()
        {
            Assert.Greater(SettingsXml.Instance.interval, 0u);
            StringAssert.Contains("%1", SettingsXml.Instance.template);
            SaveTokens();
            Start(true);
            Run(form.設定SToolStripMenuItem.PerformClick);
            SettingsForm settings = (SettingsForm)Dialog(f => f is SettingsForm);
            settings.Invoke(new MethodInvoker(() =>
            {
                settings.intervalBox.Value = 42;
                settings.templateBox.Text = "♪%0 - %1";
                settings.okBtn.PerformClick();
            }));
            Reload();
            Assert.AreEqual(42u, SettingsXml.Instance.interval);
            MusicPlayer.Play("曲", "歌手");
            WaitFor(() => form.tweetBox.Text == "♪曲 - 歌手", "the new template");

            Run(form.設定SToolStripMenuItem.PerformClick);
            settings = (SettingsForm)Dialog(f => f is SettingsForm && !f.IsDisposed);
            settings.Invoke(new MethodInvoker(() =>
            {
                settings.intervalBox.Value = 7;
                settings.templateBox.Text = "%0";
                settings.cancelBtn.PerformClick();
            }));
            Assert.AreEqual(42u, SettingsXml.Instance.interval);
            Assert.AreEqual("♪%0 - %1", SettingsXml.Instance.template);
        }

        [Test]
        public void TweetLog_ListsPosts_DeletesAPostedOne()
        {
            SaveTokens();
            Start(true);
            Run(() =>
            {
                form.tweetBox.Text = "ログに残る";
                form.PostTweet(false);
                form.tweetBox.Text = new string('長', 141);
                form.PostTweet(false);
            });
            Run(Field<ToolStripMenuItem>("つぶやきログLToolStripMenuItem").PerformClick);
            LogForm logForm = (LogForm)Dialog(f => f is LogForm);
            DataGridView grid = logForm.logGrid;
            Assert.AreEqual(2, grid.Rows.Count);
            Assert.AreEqual("成功", grid[3, 0].Value);
            Assert.AreEqual("失敗", grid[3, 1].Value);
            Assert.IsNotInstanceOf<DataGridViewButtonCell>(grid[4, 1]);

            long id = long.Parse(LogSettingsManager.Logs[0].TweetID);
            logForm.Invoke(new MethodInvoker(() => typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(grid, new object[] { new DataGridViewCellEventArgs(4, 0) })));
            Assert.IsFalse(server.Statuses.ContainsKey(id));
            Assert.IsNotInstanceOf<DataGridViewButtonCell>(grid[4, 0]);
            Close(logForm);

            LogSettingsManager.Save();
            Reload();
            Assert.AreEqual("ログに残る", LogSettingsManager.Logs[0].Tweet);
            Assert.IsFalse(LogSettingsManager.Logs[0].DeleteBtn);
            Assert.IsFalse(LogSettingsManager.Logs[1].Success);
        }

        [Test]
        public void Window_CloseButtonHides_ExitSaves()
        {
            SaveTokens();
            Start(true);
            Run(Field<ToolStripMenuItem>("メイン画面を表示VToolStripMenuItem").PerformClick);
            Assert.IsTrue(form.Visible);
            Run(form.Close);
            Assert.IsFalse(form.Visible);

            Run(() =>
            {
                form.Bounds = new Rectangle(10, 20, 400, 200);
                form.自動投稿PToolStripMenuItem.PerformClick();
                form.tweetBox.Text = "終了前";
                form.PostTweet(false);
            });
            Run(form.終了XToolStripMenuItem.PerformClick);
            Assert.IsTrue(uiThread.Join(10000));
            Reload();
            Assert.AreEqual(new Rectangle(10, 20, 400, 200), SettingsXml.Instance.bouds);
            Assert.IsTrue(SettingsXml.Instance.auto);
            Assert.AreEqual("終了前", LogSettingsManager.Logs[0].Tweet);
        }

        [Test]
        public void WrongTokenSecret_Gets401_NotAnException()
        {
            SaveTokens();
            TwitterConnectionOAuth connection = new TwitterConnectionOAuth();
            connection.Initialize("YOUR_CONSUMER_KEY", "YOUR_CONSUMER_SECRET", SettingsXml.Instance.accessToken, "wrong", "");
            string content = "";
            Assert.AreEqual(HttpStatusCode.Unauthorized, connection.UpdateStatus("署名違い", ref content));
            Assert.IsNull(connection.GetMyScreenName());
        }
    }
}
