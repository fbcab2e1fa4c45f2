/*
 * End-to-end tests that run a Form1 against a Telnet host on the loopback address driven by the
 * test. The host accepts the window's automatic connection, sends bytes, and checks the exact
 * bytes that come back. Meanwhile, harness.pump runs the window's messages so that the
 * connection's callbacks can reach the UI thread. The tests cover option negotiation, terminal
 * reports, keyboard sequences in each mode, reconnecting from the menu, close and refusal, and the
 * doubled 255 byte.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace mtelnet.tests
{
	public class connection_tests : program_test
	{
		/// <summary>
		/// Telnet command and option bytes. Each string is one char in Latin-1, which the harness
		/// sends as one byte.
		/// </summary>
		private const string IAC = "\u00ff", DONT = "\u00fe", DO = "\u00fd", WONT = "\u00fc", WILL = "\u00fb";
		private const string SB = "\u00fa", SE = "\u00f0", ECHO = "\u0001", TERMTYPE = "\u0018";

		/// <summary>Form1 as the keyboard reaches it.</summary>
		private class keyboard : Form1
		{
			public void press(char c)
			{
				OnKeyPress(new KeyPressEventArgs(c));
			}

			public void down(Keys key)
			{
				OnKeyDown(new KeyEventArgs(key));
			}
		}

		[Fact]
		public void connects_by_itself_and_shows_what_the_host_sends()
		{
			using (host h = new host())
			{
				Form1 form = h.connect(new Form1());
				h.send("hello from the host");
				harness.pump(() => harness.screen(form).Contains("hello from the host"));
				Assert.Contains("Connected to 127.0.0.1", harness.screen(form));
			}
		}

		[Fact]
		public void negotiates_terminal_type_and_echo_and_refuses_unknown_options()
		{
			using (host h = new host())
			{
				Form1 form = h.connect(new Form1());
				form.param_echo = true;
				h.send(IAC + DO + TERMTYPE);
				h.expect(IAC + WILL + TERMTYPE);
				h.send(IAC + SB + TERMTYPE + "\u0001" + IAC + SE);
				// SB TERMTYPE SEND (1) is answered with IS (0) followed by param_termtype, which
				// defaults to VT100.
				h.expect(IAC + SB + TERMTYPE + "\u0000VT100" + IAC + SE);
				// A second WILL ECHO is already agreed and gets no answer.
				h.send(IAC + WILL + ECHO + IAC + WILL + ECHO);
				h.expect(IAC + DO + ECHO);
				// Agreeing to the host's ECHO turns local echo off.
				Assert.False(form.param_echo);
				h.send(IAC + DO + "\u0063" + IAC + WILL + "\u0063");
				// Option 99 is unknown, so DO gets WONT and WILL gets DONT, in the order asked.
				h.expect(IAC + WONT + "\u0063" + IAC + DONT + "\u0063");
				// Go ahead has no option and no answer.
				h.send(IAC + "\u00f9\u001b[5n");
				// The DSR answer arrives first, which shows that GA was consumed without a reply.
				h.expect("\u001b[0n");
			}
		}

		[Fact]
		public void answers_device_attributes_cursor_position_and_enq()
		{
			using (host h = new host())
			{
				h.connect(new Form1());
				h.send("\u001b[c");
				h.expect("\u001b[?62;1;6c");
				h.send("\u001b[5;10H\u001b[6n");
				// The cursor position report repeats the row and column set by the CUP just before
				// it.
				h.expect("\u001b[5;10R");
				h.send("\u0005");
				h.expect("SOLRIREL_TELNET\u0000");
			}
		}

		[Fact]
		public void typed_keys_reach_the_host_in_the_terminal_modes()
		{
			using (host h = new host())
			{
				keyboard form = (keyboard)h.connect(new keyboard());
				form.press('a');
				h.expect("a");
				form.press('\r');
				h.expect("\r");
				form.down(Keys.Left);
				h.expect("\u001b[D");
				// Application cursor keys, new line mode and local echo, from the host.
				h.send("\u001b[?1h\u001b[20h\u001b[12l");
				harness.pump(() => form.xvt.application_flag);
				form.down(Keys.Up);
				h.expect("\u001bOA");
				form.press('\r');
				h.expect("\r\n");
				form.press('z');
				h.expect("z");
				Assert.Contains("z", harness.screen(form));
				// With auto-repeat off a held key sends once.
				h.send("\u001b[?8l\u001b[?2l");
				harness.pump(() => form.xvt.vt52_flag);
				form.down(Keys.Down);
				form.down(Keys.Down);
				form.down(Keys.Q);
				form.press('q');
				// The second Down counts as a repeat and is dropped. Q is a new key, so 'q' goes
				// out right after ESC B.
				h.expect("\u001bBq");
			}
		}

		[Fact]
		public void disconnect_and_connect_from_the_menu_negotiate_afresh()
		{
			using (host h = new host())
			{
				Form1 form = h.connect(new Form1());
				h.send(IAC + DO + TERMTYPE);
				h.expect(IAC + WILL + TERMTYPE);
				// MenuItems[1] is Disconnect and MenuItems[0] is Connect, in the order Form1 adds
				// them.
				form.Menu.MenuItems[1].PerformClick();
				harness.pump(() => harness.screen(form).Contains("Connection closed"));
				h.accept(() => form.Menu.MenuItems[0].PerformClick());
				h.send(IAC + DO + TERMTYPE);
				h.expect(IAC + WILL + TERMTYPE);
			}
		}

		[Fact]
		public void the_host_closing_is_shown_and_a_refused_connection_fails()
		{
			using (host h = new host())
			{
				Form1 form = h.connect(new Form1());
				h.peer.Close();
				harness.pump(() => harness.screen(form).Contains("Connection closed"));
			}
			// Takes a free port and then stops listening on it, so the connection is refused.
			TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			int port = ((IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();
			using (dialogs d = new dialogs())
			{
				harness.start(new Form1(), "127.0.0.1", port);
				// dialogs closes the message box and records its title.
				harness.pump(() => d.seen.Contains("Connection failed"));
			}
		}

		[Fact]
		public void iac_iac_is_the_data_byte_255_and_gets_no_answer()
		{
			using (host h = new host())
			{
				Form1 form = h.connect(new Form1());
				h.send("\u001b[10;1H" + IAC + IAC + "A");
				h.send("\u001b[5n");
				h.expect("\u001b[0n");
				// IAC IAC is stored as the single data byte 255 in column 1, and 'A' follows in
				// column 2.
				Assert.Equal(255, form.read(10, 1) & 0xff);
				Assert.Equal('A', form.read(10, 2) & 0xff);
			}
		}
	}
}
