/*
 * Receives now-playing messages by owning a hidden window of the class that players look for,
 * created on a background thread that runs its own message loop. WM_COPYDATA text is read as
 * UTF-16 and split on the two-character \0 separators. For the Music category it is raised as
 * ReceiveMsnCommand with the arguments that follow the format. Start must run before Stop or
 * Dispose, which use the window it creates.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Belvetra.りすにんぐついったー
{
    /// <summary>音楽プレイヤーが MSN Messenger に送る「再生中の曲」のメッセージ(WM_COPYDATA)を受け取ります</summary>
    public class MsnCommandListener : IDisposable
    {
        public class ReceiveMsnCommandEventArgs : EventArgs
        {
            /// <summary>書式の後の引数(0: 曲名, 1: アーティスト, 2: アルバム…)</summary>
            public string[] Datas;
        }

        public delegate void OnReceiveMsnCommandEventHandler(ReceiveMsnCommandEventArgs e);

        public event OnReceiveMsnCommandEventHandler ReceiveMsnCommand;

        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>プレイヤーが FindWindowEx で探す "MsnMsgrUIManager" クラスの隠しウィンドウ</summary>
        private class MsnWindow : Control
        {
            private MsnCommandListener listener;

            public MsnWindow(MsnCommandListener listener)
            {
                this.listener = listener;
                this.Visible = false;
                CreateHandle();
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams cp = base.CreateParams;
                    cp.ClassName = "MsnMsgrUIManager";
                    return cp;
                }
            }

            protected override void WndProc(ref Message m)
            {
                const int WM_COPYDATA = 0x004A;
                if (m.Msg == WM_COPYDATA)
                {
                    COPYDATASTRUCT data = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
                    // Only copies whose dwData is 0x547 are read. cbData counts bytes including
                    // the terminator, so halving it gives UTF-16 chars: 22 bytes give 11 chars,
                    // and TrimEnd then drops the final null.
                    if (data.dwData == (IntPtr)0x547)
                        listener.Receive(Marshal.PtrToStringUni(data.lpData, data.cbData / 2).TrimEnd('\0'));
                }
                base.WndProc(ref m);
            }
        }

        private MsnWindow window;

        public void Start()
        {
            using (ManualResetEvent created = new ManualResetEvent(false))
            {
                Thread thread = new Thread(() =>
                {
                    window = new MsnWindow(this);
                    created.Set();
                    // Application.Run with no form runs this thread's message loop, which delivers
                    // WM_COPYDATA to WndProc. ReceiveMsnCommand is therefore raised on this
                    // thread, not on the UI thread.
                    Application.Run();
                });
                thread.IsBackground = true;
                thread.Start();
                // Waiting here guarantees that window is assigned before Start returns.
                created.WaitOne();
            }
        }

        private void Receive(string message)
        {
            // 例: "\0Music\01\0{0} - {1}\0Title\0Artist\0Album\0WMContentID\0"(プレイヤー、カテゴリ、有効フラグ、書式、引数)
            string[] fields = message.Split(new string[] { "\\0" }, StringSplitOptions.None);
            if (fields.Length > 5 && fields[1] == "Music" && ReceiveMsnCommand != null)
            {
                ReceiveMsnCommandEventArgs e = new ReceiveMsnCommandEventArgs();
                e.Datas = new string[fields.Length - 4];
                // For the example above, the split gives nine fields, the first of them empty.
                // Copying from index 4 yields five entries: Title, Artist, Album, WMContentID and
                // an empty string.
                Array.Copy(fields, 4, e.Datas, 0, e.Datas.Length);
                ReceiveMsnCommand(e);
            }
        }

        public void Stop()
        {
            // The window's handle belongs to the listener thread, so disposal and ExitThread run
            // there through Invoke, which also ends that thread's loop.
            window.Invoke(new MethodInvoker(() =>
            {
                window.Dispose();
                Application.ExitThread();
            }));
        }

        public void Dispose()
        {
            window.Dispose();
        }
    }
}
