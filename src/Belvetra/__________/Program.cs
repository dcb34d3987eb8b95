/*
 * Runs MainForm's message loop on an STA thread and holds the one Twitter connection that the
 * forms share.
 */
using System;
using System.Windows.Forms;

namespace Belvetra.りすにんぐついったー
{
    static class Program
    {
        internal static TwitterConnectionOAuth twitterConnection = new TwitterConnectionOAuth();

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
