using System;
using System.Net.Sockets;
using System.Threading;

namespace mtelnet
{
	/// <summary>
	/// The Telnet connection: connects and reads on a background thread, hands what it reads to
	/// terminal_data, and sends the terminal's answers and keys.
	/// </summary>
	public class mytcp
	{
		private terminal_data m_terminal_data;
		private tcp_fail m_tcp_fail;
		private do_disconnect m_do_disconnect;
		private show_message m_show_message;
		private log_data m_log_data;
		private TcpClient client;
		private NetworkStream stream;

		public mytcp(terminal_data data, tcp_fail fail, do_disconnect disconnected, show_message message, log_data log)
		{
			m_terminal_data = data;
			m_tcp_fail = fail;
			m_do_disconnect = disconnected;
			m_show_message = message;
			m_log_data = log;
		}

		public void connect(string host, int port)
		{
			disconnect();
			Thread thread = new Thread(delegate () { receive(host, port); });
			thread.IsBackground = true;
			thread.Start();
		}

		private void receive(string host, int port)
		{
			TcpClient c = new TcpClient();
			m_show_message("Connecting to " + host + ":" + port);
			try
			{
				c.Connect(host, port);
			}
			catch (Exception)
			{
				c.Close();
				m_tcp_fail();
				return;
			}
			client = c;
			NetworkStream s = stream = c.GetStream();
			m_show_message("Connected to " + host);
			byte[] buffer = new byte[4096];
			try
			{
				int n;
				while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
				{
					m_log_data("recv", buffer, 0, n);
					m_terminal_data(buffer, 0, n);
				}
			}
			catch (Exception)
			{
				// A failed read ends the connection as the host closing it does.
			}
			c.Close();
			m_do_disconnect();
		}

		public void send_to_net(byte[] ary, int size)
		{
			NetworkStream s = stream;
			if (s == null) return;
			m_log_data("send", ary, 0, size);
			try
			{
				s.Write(ary, 0, size);
			}
			catch (Exception)
			{
				// The receive loop sees the broken connection and reports it.
			}
		}

		public void disconnect()
		{
			TcpClient c = client;
			client = null;
			stream = null;
			if (c != null) c.Close();
		}
	}
}
