using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mtelnet.tests
{
	/// <summary>Closes the windows a test opened and the settings it saved.</summary>
	public class program_test : IDisposable
	{
		public void Dispose()
		{
			foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
			{
				form.Close();
			}
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\mTelnet", false);
		}
	}

	/// <summary>Starts the program's window and feeds it host data as its receive thread does.</summary>
	static class harness
	{
		public static readonly Encoding latin1 = Encoding.GetEncoding(28591);

		public static Form1 start(Form1 form, string host, int port)
		{
			form.param_host = host;
			form.param_port = port;
			form.Show();
			return form;
		}

		public static Form1 start()
		{
			return start(new Form1(), "", 23);
		}

		public static void feed(Form1 form, string data)
		{
			byte[] ary = latin1.GetBytes(data);
			form.receive_data(ary, 0, ary.Length);
		}

		public static string row(Form1 form, int y)
		{
			StringBuilder s = new StringBuilder();
			for (int x = 1; x <= form.vt_width; x++)
			{
				s.Append((char)(form.read(y, x) & 0xff));
			}
			return s.ToString().TrimEnd();
		}

		public static string screen(Form1 form)
		{
			return string.Join("\n", Enumerable.Range(1, form.vt_height).Select(y => row(form, y)));
		}

		/// <summary>Runs the window's messages until done, as its message loop would.</summary>
		public static void pump(Func<bool> done)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
				Application.DoEvents();
				Thread.Sleep(5);
			}
		}
	}

	/// <summary>A Telnet host on 127.0.0.1, driven by the test.</summary>
	class host : IDisposable
	{
		private TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		public Socket peer;

		public host()
		{
			listener.Start();
		}

		/// <summary>Starts the window with this host set, so that it connects by itself.</summary>
		public Form1 connect(Form1 form)
		{
			accept(() => harness.start(form, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
			return form;
		}

		public void accept(Action connect)
		{
			var accepted = listener.AcceptSocketAsync();
			connect();
			harness.pump(() => accepted.IsCompleted);
			peer = accepted.Result;
		}

		public void send(string data)
		{
			peer.Send(harness.latin1.GetBytes(data));
		}

		/// <summary>The next bytes from the terminal are these.</summary>
		public void expect(string data)
		{
			harness.pump(() => peer.Available >= data.Length);
			byte[] got = new byte[data.Length];
			peer.Receive(got);
			Assert.Equal(data, harness.latin1.GetString(got));
		}

		public void Dispose()
		{
			if (peer != null) peer.Close();
			listener.Stop();
		}
	}

	/// <summary>Closes the dialogs that the program opens modally, and keeps their titles.</summary>
	class dialogs : IDisposable
	{
		private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		private List<Form> closed = new List<Form>();
		public List<string> seen = new List<string>();

		public dialogs()
		{
			timer.Interval = 50;
			timer.Tick += delegate
			{
				Form top = Application.OpenForms.Cast<Form>().LastOrDefault();
				if (top != null && top.Modal && !closed.Contains(top))
				{
					closed.Add(top);
					seen.Add(top.Text);
					// After this tick: closing may open the next dialog, which a later tick closes.
					top.BeginInvoke(new MethodInvoker(top.Close));
				}
			};
			timer.Start();
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
