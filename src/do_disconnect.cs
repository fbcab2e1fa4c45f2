# region using
using System;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using System.Net.Sockets;
#endregion using

namespace mtelnet
{
    /// <summary>
    /// Callback signatures; terminal_data and log_data take a buffer with a start index and byte
    /// count.
    /// </summary>
    public delegate void do_disconnect();
    public delegate void log_data(string s, byte[] dat, int index, int len);
    public delegate void tcp_fail();
    public delegate void show_message(string sNewMessage);
    public delegate void terminal_data(byte[] ary, int index, int len);
    public delegate void vtwrite(String t);
}
