// Stand-in for a music player that announces its song to MSN Messenger's "now playing" (WM_COPYDATA to the
// window of class "MsnMsgrUIManager"). Under Mono no other process can reach the program's window, so this
// program runs the stand-in server, starts the program's own Main in this process, and sends each line
// read from standard input ("title<TAB>artist"; an empty line: the player stopped) to its listener window.
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Stubs
{
    public static class MusicPlayer
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [STAThread]
        public static void Main(string[] args)
        {
            new StandInServer(args.Length > 0 ? int.Parse(args[0]) : 8780, args.Length > 1 ? args[1] : "stub_user", args.Length > 2 ? args[2] : "1.0.0.0");
            Thread player = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] song = (line + "\t").Split('\t');
                    Play(song[0], song[1]);
                }
            });
            player.IsBackground = true;
            player.Start();
            typeof(Belvetra.りすにんぐついったー.MainForm).Assembly.EntryPoint.Invoke(null, null);
        }

        /// <summary>
        /// Sends the song (both blank: stopped) as a player does, to the window of class "MsnMsgrUIManager"
        /// in this process. Mono's SendMessage to another thread's window returns before the window reads
        /// the message, so its buffers are left to the process (a few bytes a song).
        /// </summary>
        public static bool Play(string title, string artist)
        {
            IntPtr handle = IntPtr.Zero;
            PropertyInfo createParams = typeof(Control).GetProperty("CreateParams", BindingFlags.Instance | BindingFlags.NonPublic);
            Hashtable windows = (Hashtable)typeof(NativeWindow).GetField("window_collection", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            lock (windows)
                foreach (DictionaryEntry e in windows)
                {
                    Control control = Control.FromHandle((IntPtr)e.Key);
                    if (control != null && ((CreateParams)createParams.GetValue(control, null)).ClassName == "MsnMsgrUIManager")
                        handle = (IntPtr)e.Key;
                }
            if (handle == IntPtr.Zero)
                return false;

            bool playing = title.Length > 0 || artist.Length > 0;
            string text = "\\0Music\\0" + (playing ? "1" : "0") + "\\0{0} - {1}\\0" + title + "\\0" + artist + "\\0\\0\\0";
            COPYDATASTRUCT data = new COPYDATASTRUCT();
            data.dwData = (IntPtr)0x547;
            data.cbData = (text.Length + 1) * 2;
            data.lpData = Marshal.StringToHGlobalUni(text);
            IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(data));
            Marshal.StructureToPtr(data, lParam, false);
            Assembly forms = typeof(NativeWindow).Assembly;
            Type msg = forms.GetType("System.Windows.Forms.Msg");
            forms.GetType("System.Windows.Forms.XplatUI").GetMethod("SendMessage", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null)
                .Invoke(null, new object[] { handle, Enum.ToObject(msg, 0x4A), IntPtr.Zero, lParam });
            return true;
        }
    }
}
