// Stand-in for a music player announcing its song to MSN Messenger (WM_COPYDATA to the "MsnMsgrUIManager"
// window). No other process can reach the program's window under Mono, so this runs the server and the
// program's Main in one process and sends each stdin line ("title<TAB>artist"; empty: stopped) to it.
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
        [STAThread]
        public static void Main(string[] args)
        {
            new StandInServer(args.Length > 0 ? int.Parse(args[0]) : 8780, args.Length > 1 ? args[1] : "stub_user", args.Length > 2 ? args[2] : "1.0.0.0");
            Thread player = new Thread(() =>
            {
                for (string line; (line = Console.ReadLine()) != null; )
                    Play(line.Split('\t')[0], (line + "\t").Split('\t')[1]);
            });
            player.IsBackground = true;
            player.Start();
            typeof(Belvetra.りすにんぐついったー.MainForm).Assembly.EntryPoint.Invoke(null, null);
        }

        // Mono's SendMessage to another thread's window returns before the window reads it: the memory is kept.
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

            string text = "\\0Music\\0" + (title + artist == "" ? "0" : "1") + "\\0{0} - {1}\\0" + title + "\\0" + artist + "\\0\\0\\0";
            // COPYDATASTRUCT: dwData 0x547, cbData, lpData
            IntPtr data = Marshal.AllocHGlobal(3 * IntPtr.Size);
            Marshal.WriteIntPtr(data, (IntPtr)0x547);
            Marshal.WriteInt32(data, IntPtr.Size, (text.Length + 1) * 2);
            Marshal.WriteIntPtr(data, 2 * IntPtr.Size, Marshal.StringToHGlobalUni(text));
            Type msg = typeof(Control).Assembly.GetType("System.Windows.Forms.Msg");
            typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI").GetMethod("SendMessage", BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null)
                .Invoke(null, new object[] { handle, Enum.ToObject(msg, 0x4A), IntPtr.Zero, data });
            return true;
        }
    }
}
