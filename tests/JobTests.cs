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
using AppSettings = Belvetra.りすにんぐついったー.Properties.Settings;

namespace Tests
{
    // The jobs of shared/JOBS.md, through MainForm as Program starts it, against the stand-in server.
    [TestFixture]
    public class JobTests
    {
        private static StandInServer server;
        private MainForm form;
        private Thread uiThread;
        /// <summary>
        /// Set by MainForm's Shown event; Start resets it, and the authorization and update tests
        /// wait on it themselves.
        /// </summary>
        private ManualResetEvent shown = new ManualResetEvent(false);

        /// <summary>
        /// The URLs are set before the connection is used, and the files are deleted before Reload,
        /// so tokens and settings come from an empty state. Then tokens go into SettingsXml for
        /// MainForm to find.
        /// </summary>
        [SetUp]
        public void SavedTokensOnly()
        {
            // Mono's settings provider reads no .config in NUnit's test domain: the URLs are set here.
            AppSettings.Default["TwitterApiUrl"] = AppSettings.Default["UpdateUrl"] = "http://127.0.0.1:8781/";
            server = server ?? new StandInServer(8781, "tester", "1.0.0.0");
            foreach (string file in new string[] { "Settings.xml", "Log.xml" })
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + file);
            Reload();
            string token, secret;
            // Empty token and secret, so the connection asks for a request token first.
            Program.twitterConnection.Initialize("YOUR_CONSUMER_KEY", "YOUR_CONSUMER_SECRET", "", "", "");
            // Pin reads the server's authorize page; a failed exchange fails the whole test here.
            Assert.IsTrue(Program.twitterConnection.GetAccessToken(Pin(Program.twitterConnection.GetAuthorizeUrl()), out token, out secret));
            SettingsXml.Instance.accessToken = token;
            SettingsXml.Instance.accessTokenSecret = secret;
        }

        [TearDown]
        public void Exit()
        {
            // Some tests end the UI thread themselves, and then there is nothing to exit.
            // Resetting the field afterwards keeps a later call from exiting again.
            if (uiThread != null && uiThread.IsAlive)
                Run(form.終了XToolStripMenuItem.PerformClick);
            uiThread = null;
        }

        /// <summary>
        /// Clears the private static caches. Tests call this after a save or exit and then read
        /// Instance and Logs, so they check what was written rather than what stayed in memory.
        /// </summary>
        private static void Reload()
        {
            typeof(SettingsXml).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            typeof(LogSettingsManager).GetField("logs", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        /// <summary>
        /// The form is made on the thread that runs its message loop. The thread is a background
        /// thread, so a hung form can't keep the test process alive. Pass false when a dialog comes
        /// before the main form is shown, so the test can answer it.
        /// </summary>
        private void Start(bool waitForGreeting)
        {
            shown.Reset();
            uiThread = new Thread(() =>
            {
                form = new MainForm();
                form.Shown += delegate { shown.Set(); };
                Application.Run(form);
            });
            uiThread.IsBackground = true;
            uiThread.Start();
            Assert.IsTrue(!waitForGreeting || shown.WaitOne(20000), "MainForm_Shown did not end");
        }

        /// <summary>
        /// Invoke blocks until the action has run on the UI thread, so the assertions that follow
        /// see its effects.
        /// </summary>
        private void Run(MethodInvoker action)
        {
            form.Invoke(action);
        }

        /// <summary>
        /// Reads a private MainForm field by reflection, for controls the tests can't reach
        /// directly.
        /// </summary>
        private T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>
        /// Polls every 100 ms for up to 20 s. An InvalidOperationException, such as from
        /// enumerating a collection another thread is changing, counts as "not yet".
        /// </summary>
        private static void WaitFor(Func<bool> condition)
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
            Assert.Fail("timed out");
        }

        /// <summary>
        /// If several open forms match, the last one in OpenForms wins.
        /// </summary>
        private static Form Window(Func<Form, bool> match)
        {
            Form found = null;
            WaitFor(() =>
            {
                foreach (Form f in Application.OpenForms)
                    if (match(f))
                        found = f;
                return found != null;
            });
            return found;
        }

        /// <summary>
        /// Closes on the window's own thread and waits for it.
        /// </summary>
        private static void Close(Form window)
        {
            window.Invoke(new MethodInvoker(window.Close));
        }

        /// <summary>
        /// On no match, Groups[1].Value is an empty string, not null.
        /// </summary>
        private static string Pin(string authorizeUrl)
        {
            return Regex.Match(new WebClient().DownloadString(authorizeUrl), "id=\"pin\">(\\d+)<").Groups[1].Value;
        }

        [Test]
        public void Start_WithSavedTokens_ShowsTrayListensAndCountsDown()
        {
            SettingsXml.Instance.auto = true;
            Start(true);
            Assert.IsTrue(form.notifyIcon1.Visible && !form.Visible);
            // Play's result tells whether MainForm received the now-playing message.
            Assert.IsTrue(MusicPlayer.Play("", ""), "no now-playing listener");
            WaitFor(() => form.timeLbl.Text.EndsWith("秒後に投稿されます"));
        }

        /// <summary>
        /// "" covers missing tokens; "revoked" covers a saved token the server rejects.
        /// </summary>
        [TestCase("")]
        [TestCase("revoked")]
        public void Start_WithoutWorkingTokens_AuthorizesByPin(string token)
        {
            SettingsXml.Instance.accessToken = SettingsXml.Instance.accessTokenSecret = token;
            Start(false);
            // The notice box shown before AuthForm has the same title, so AuthForm is excluded
            // here.
            Close(Window(f => f.Text == "Twitter認証" && !(f is AuthForm)));
            AuthForm auth = (AuthForm)Window(f => f is AuthForm);
            WaitFor(() => auth.authLink.Text.Contains("oauth_token="));
            auth.Invoke(new MethodInvoker(() => auth.pinBox.Text = "0"));
            // BeginInvoke, because the click opens a modal error box that Invoke would wait on
            // forever.
            auth.BeginInvoke(new MethodInvoker(auth.okBtn.PerformClick));
            Close(Window(f => f.Text == "Twitter認証" && !(f is AuthForm)));
            Assert.IsTrue(auth.Visible, "a wrong PIN closed the window");
            // The link holds the authorize URL, so Pin gets the right code from it.
            auth.Invoke(new MethodInvoker(() => auth.pinBox.Text = Pin(auth.authLink.Text)));
            auth.BeginInvoke(new MethodInvoker(auth.okBtn.PerformClick));
            Assert.IsTrue(shown.WaitOne(20000));
            Assert.AreNotEqual(token, SettingsXml.Instance.accessToken);
            Assert.AreEqual("tester", Program.twitterConnection.GetMyScreenName());
        }

        [Test]
        public void Authorization_Cancelled_EndsTheProgram()
        {
            SettingsXml.Instance.accessToken = "";
            Start(false);
            Close(Window(f => f.Text == "Twitter認証" && !(f is AuthForm)));
            AuthForm auth = (AuthForm)Window(f => f is AuthForm);
            // Cancelling must end Application.Run, which the Join checks.
            auth.BeginInvoke(new MethodInvoker(auth.cancelBtn.PerformClick));
            Assert.IsTrue(uiThread.Join(10000));
        }

        [Test]
        public void UpdateCheck_NewerVersion_AsksToDownload()
        {
            // A newer version makes a message box titled with the app's name appear before the
            // main form. It is restored once the box is closed.
            server.Version = "1.0.1.0";
            Start(false);
            Close(Window(f => f.Text == "りすにんぐついったー" && !(f is MainForm)));
            server.Version = "1.0.0.0";
            Assert.IsTrue(shown.WaitOne(20000));
            Exit();
            // Port 1 has no server, so this checks that a failed update check still lets the form
            // be shown.
            AppSettings.Default["UpdateUrl"] = "http://127.0.0.1:1/";
            Start(true);
        }

        [Test]
        public void NowPlaying_FillsTemplate_StoppedPlayerClears()
        {
            // %0 takes the title and %1 the artist: Play("曲名", "歌手") gives "曲名 / 歌手".
            SettingsXml.Instance.template = "%0 / %1";
            Start(true);
            MusicPlayer.Play("曲名", "歌手");
            WaitFor(() => form.tweetBox.Text == "曲名 / 歌手" && form.postBtn.Enabled);
            MusicPlayer.Play("", "");
            WaitFor(() => form.tweetBox.Text == "" && !form.postBtn.Enabled);
        }

        [Test]
        public void PostNow_PostsTheBoxAndLogsIt()
        {
            Start(true);
            // Shows the main window first, since Start(true) leaves it hidden in the tray.
            Run(Field<ToolStripMenuItem>("メイン画面を表示VToolStripMenuItem").PerformClick);
            Run(() =>
            {
                // "&" and "%" check that the text survives URL encoding unchanged.
                form.tweetBox.Text = "曲 & 100% / test";
                form.postBtn.Focus();
                form.postBtn.PerformClick();
            });
            LogItem log = LogSettingsManager.Logs[0];
            Assert.IsTrue(log.Success && !log.Auto && !form.postBtn.Enabled);
            // The server stores each status under the ID the log recorded.
            Assert.AreEqual("曲 & 100% / test", server.Statuses[long.Parse(log.TweetID)]);
        }

        [Test]
        public void AutoPost_PostsAtZero_MenuTurnsItOff()
        {
            SettingsXml.Instance.auto = true;
            // An interval of 1 makes the countdown reach zero quickly.
            SettingsXml.Instance.interval = 1;
            Start(true);
            Run(() => form.tweetBox.Text = "自動で投稿");
            WaitFor(() => LogSettingsManager.Logs.Count == 1);
            Assert.IsTrue(LogSettingsManager.Logs[0].Auto && server.Statuses.ContainsValue("自動で投稿"));
            Run(form.自動投稿PToolStripMenuItem.PerformClick);
            Assert.IsFalse(form.OneSecTimer.Enabled || SettingsXml.Instance.auto);
        }

        [Test]
        public void CharCount_Over140_TurnsTheBoxRed()
        {
            Start(true);
            // 140 − 141 = −1 characters left.
            Run(() => form.tweetBox.Text = new string('あ', 141));
            Assert.AreEqual("残り-1文字", Field<Label>("charcount").Text);
            Assert.AreEqual(Color.Red, form.tweetBox.BackColor);
        }

        [Test]
        public void Settings_OkSavesWhatMainFormReads_CancelLeavesThem()
        {
            // Preconditions from the default settings: the interval is positive and the template
            // uses %1.
            Assert.Greater(SettingsXml.Instance.interval, 0u);
            StringAssert.Contains("%1", SettingsXml.Instance.template);
            Start(true);
            // The OK pass saves 42 and "♪%0 - %1". The Cancel pass enters 7 and "%0", and after
            // the reload the interval must still be 42.
            foreach (bool ok in new bool[] { true, false })
            {
                Run(form.設定SToolStripMenuItem.PerformClick);
                // The disposed form from the first pass may still be listed, hence !IsDisposed.
                SettingsForm settings = (SettingsForm)Window(f => f is SettingsForm && !f.IsDisposed);
                settings.Invoke(new MethodInvoker(() =>
                {
                    settings.intervalBox.Value = ok ? 42 : 7;
                    settings.templateBox.Text = ok ? "♪%0 - %1" : "%0";
                    (ok ? settings.okBtn : settings.cancelBtn).PerformClick();
                }));
                Reload();
                Assert.AreEqual(42u, SettingsXml.Instance.interval);
            }
            MusicPlayer.Play("曲", "歌手");
            // Shows that MainForm uses the template saved by OK, not the cancelled one.
            WaitFor(() => form.tweetBox.Text == "♪曲 - 歌手");
        }

        [Test]
        public void TweetLog_ListsPosts_DeletesAPostedOne()
        {
            Start(true);
            Run(() =>
            {
                form.tweetBox.Text = "ログに残る";
                form.PostTweet(false);
                // A 141-character post fails, so the log has one success and one failure.
                form.tweetBox.Text = new string('長', 141);
                form.PostTweet(false);
            });
            Run(Field<ToolStripMenuItem>("つぶやきログLToolStripMenuItem").PerformClick);
            LogForm logForm = (LogForm)Window(f => f is LogForm);
            DataGridView grid = logForm.logGrid;
            Assert.AreEqual(2, grid.Rows.Count);
            // Column 3 holds the result and column 4 the delete button, which only successful rows
            // get.
            Assert.AreEqual("成功", grid[3, 0].Value);
            Assert.AreEqual("失敗", grid[3, 1].Value);
            Assert.IsNotInstanceOf<DataGridViewButtonCell>(grid[4, 1]);

            long id = long.Parse(LogSettingsManager.Logs[0].TweetID);
            // OnCellContentClick is protected; calling it with (4, 0) acts like clicking the first
            // row's delete button.
            logForm.Invoke(new MethodInvoker(() => typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(grid, new object[] { new DataGridViewCellEventArgs(4, 0) })));
            Assert.IsFalse(server.Statuses.ContainsKey(id));
            Assert.IsNotInstanceOf<DataGridViewButtonCell>(grid[4, 0]);
            Close(logForm);

            // Saving, then reloading, shows that the deletion is kept in the file.
            LogSettingsManager.Save();
            Reload();
            Assert.AreEqual("ログに残る", LogSettingsManager.Logs[0].Tweet);
            Assert.IsFalse(LogSettingsManager.Logs[0].DeleteBtn || LogSettingsManager.Logs[1].Success);
        }

        [Test]
        public void Window_CloseButtonHides_ExitSaves()
        {
            Start(true);
            Run(Field<ToolStripMenuItem>("メイン画面を表示VToolStripMenuItem").PerformClick);
            Assert.IsTrue(form.Visible);
            // The close button only hides the form; the thread keeps running.
            Run(form.Close);
            Assert.IsFalse(form.Visible);
            Run(() =>
            {
                form.Bounds = new Rectangle(10, 20, 400, 200);
                // Auto-posting starts off in the fresh settings, so one click turns it on.
                form.自動投稿PToolStripMenuItem.PerformClick();
                form.tweetBox.Text = "終了前";
                form.PostTweet(false);
                form.終了XToolStripMenuItem.PerformClick();
            });
            // Exiting ends the message loop, and the reload then reads what was saved on exit.
            Assert.IsTrue(uiThread.Join(10000));
            Reload();
            Assert.AreEqual(new Rectangle(10, 20, 400, 200), SettingsXml.Instance.bouds);
            Assert.IsTrue(SettingsXml.Instance.auto);
            Assert.AreEqual("終了前", LogSettingsManager.Logs[0].Tweet);
        }

        [Test]
        public void WrongTokenSecret_Gets401_NotAnException()
        {
            TwitterConnectionOAuth connection = new TwitterConnectionOAuth();
            // The right token with the wrong secret gives a bad signature.
            connection.Initialize("YOUR_CONSUMER_KEY", "YOUR_CONSUMER_SECRET", SettingsXml.Instance.accessToken, "wrong", "");
            string content = "";
            // The failure comes back as a status code, not an exception.
            Assert.AreEqual(HttpStatusCode.Unauthorized, connection.UpdateStatus("署名違い", ref content));
            Assert.IsNull(connection.GetMyScreenName());
        }
    }
}
