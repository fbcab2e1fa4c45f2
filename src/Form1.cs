/*
 * Holds the terminal screen as a grid of cells and paints it to fill a full-screen window. Each
 * cell is a character byte with attribute bits above it, and each row also has a size. Bytes from
 * the connection's thread are moved to the UI thread, offered first to netop for Telnet
 * negotiation and then to telnetxvt. telnetxvt edits the cells through the public screen methods
 * and may leave an answer, which is sent back to the host. Keys travel the other way, shaped by
 * the terminal's modes. Settings are loaded from the current user's registry before the license
 * check and before any connection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;

namespace mtelnet
{
	/// <summary>
	/// The main window: the terminal screen and its memory, the menu and the settings. Joins the
	/// connection, the Telnet negotiation and the terminal.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		// Attribute bits of a cell, above its character byte.
		private const int ATTR_INCREASED  = 0x100;
		/// <summary>
		/// Each bit is ORed into the cell's int. For example, 'A' (0x41) written while reverse is
		/// on is stored as 0x841, and painting masks the character back out with 0xff.
		/// </summary>
		private const int ATTR_UNDERSCORE = 0x200;
		private const int ATTR_BLINKING   = 0x400;
		private const int ATTR_REVERSE    = 0x800;
		private const int ATTR_PROTECTED  = 0x1000;
		private const int ATTR_GRAFIK     = 0x2000;

		/// <summary>
		/// Values for line_size. OnPaint scales and clips a row by these values, and copy_line
		/// carries them along when rows scroll.
		/// </summary>
		private const int LINE_NORMAL        = 0;
		private const int LINE_DOUBLE_WIDTH  = 1;
		private const int LINE_DOUBLE_TOP    = 2;
		private const int LINE_DOUBLE_BOTTOM = 3;

		/// <summary>
		/// vram always has 132 columns whatever vt_width is, so a switch between 80 and 132 columns
		/// through setwidth needs no new array and keeps the hidden columns.
		/// </summary>
		private const int MAX_WIDTH = 132;
		private const string REGISTRY_KEY = @"Software\mTelnet";
		/// <summary>DEC special graphics, for the bytes 0x5f..0x7e of a grafik cell.</summary>
		private const string DEC_GRAPHICS = " ◆▒␉␌␍␊°±␤␋┘┐┌└┼⎺⎻─⎼⎽├┤┴┬│≤≥π≠£·";
		private static readonly Keys[] arrow_keys = { Keys.Up, Keys.Down, Keys.Right, Keys.Left };
		private static readonly StringFormat cell_format = new StringFormat(StringFormatFlags.NoClip) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

		/// <summary>
		/// Columns in use, changed only by setwidth. Fills, inserts, deletes and painting stop at
		/// this column.
		/// </summary>
		public int vt_width = 80;
		public int vt_height = 24;
		public int screen_width;
		public telnetxvt xvt;
		public mytcp mytcp;
		public vtwrite m_vtwrite;
		/// <summary>
		/// Set by check_license.
		/// </summary>
		public bool license_ok;

		public string param_host = "";
		public int param_port = 23;
		public string param_termtype = "VT100";
		public int param_encoding = 1252;
		public bool param_echo;
		public bool param_bell;
		public bool param_raw_print;
		public string param_auxport = "print.txt";
		public string param_company = "";
		public string param_lickey = "";

		/// <summary>
		/// Replaced by connect, so option state from one connection does not carry into the next.
		/// </summary>
		private netop m_netop;
		/// <summary>Cells of rows 1..vt_height, columns 1..132.</summary>
		private int[,] vram;
		/// <summary>
		/// One size per row, indexed from 1 like vram.
		/// </summary>
		private int[] line_size;
		/// <summary>
		/// Current attribute bits, applied by ramwrite to every cell written after them. Blanks
		/// made by copy_line, insertchar and deletechar do not get these bits.
		/// </summary>
		private int attrib;
		private bool screen_reverse;
		private Font font;
		private Font bold_font;
		private Timer keep_alive_timer;
		/// <summary>
		/// held_key and key_repeated together tell a key's auto-repeat apart from a new press.
		/// </summary>
		private Keys held_key;
		private bool key_repeated;

		public Form1()
		{
			// Index 0 of both dimensions is left unused so that rows and columns can be addressed
			// from 1, as the terminal counts them.
			vram = new int[vt_height + 1, MAX_WIDTH + 1];
			line_size = new int[vt_height + 1];
			init_vram();
			// The registry must be read before check_license, because the check uses param_company
			// and param_lickey.
			load_registry();
			check_license();
			xvt = new telnetxvt(this);
			m_netop = new netop(this);
			// Text sent through m_vtwrite runs through the terminal emulator, not straight into
			// vram.
			m_vtwrite = new vtwrite(write_text);
			// The connection calls back on its own thread; the screen is written on the UI thread.
			mytcp = new mytcp(
				delegate (byte[] ary, int index, int len) { on_ui(delegate { receive_data(ary, index, len); }); },
				delegate { on_ui(connect_failed); },
				delegate { on_ui(connection_closed); },
				delegate (string s) { on_ui(delegate { write_line(s); }); },
				log_data);
			keep_alive_timer = new Timer();
			// Runs every 60 seconds, but only while connect has enabled it. Each path that ends a
			// connection disables it again.
			keep_alive_timer.Interval = 60000;
			keep_alive_timer.Tick += delegate { m_netop.keep_alive(); };

			MainMenu menu = new MainMenu();
			menu.MenuItems.Add("Connect", delegate { connect(); });
			menu.MenuItems.Add("Disconnect", delegate { mytcp.disconnect(); });
			menu.MenuItems.Add("Settings", delegate { new optionForm(this).ShowDialog(); });
			menu.MenuItems.Add("Minimize", delegate { Kiosk.Minimize(this); });
			menu.MenuItems.Add("Exit", delegate { Close(); });
			Menu = menu;

			// Kiosk: the whole screen, with neither border nor control box.
			Text = "mTelnet";
			FormBorderStyle = FormBorderStyle.None;
			ControlBox = false;
			// Bounds already covers the whole primary screen, so the window has no border or
			// control box and cannot be moved.
			screen_width = Screen.PrimaryScreen.Bounds.Width;
			StartPosition = FormStartPosition.Manual;
			Bounds = Screen.PrimaryScreen.Bounds;
			WindowState = FormWindowState.Maximized;
			BackColor = Color.Black;
			DoubleBuffered = true;
			// Needs vt_height and vt_width, which are set above, and the client size that Bounds
			// just gave.
			resize_font();
		}

		#region screen memory
		public int read(int y, int x)
		{
			return vram[y, x];
		}

		public void ramwrite(byte ch, int y, int x)
		{
			// The attribute bits overwrite whatever the cell held before. They are not merged with
			// them.
			vram[y, x] = ch | attrib;
		}

		public void protected_write(byte ch, int y, int x)
		{
			// A cell written while ATTR_PROTECTED was set stays unchanged here until an
			// unprotected write or a scroll replaces it.
			if ((vram[y, x] & ATTR_PROTECTED) == 0)
			{
				ramwrite(ch, y, x);
			}
		}

		public void fillline(int y, byte ch, bool reset)
		{
			// Only the visible columns are filled. Columns past vt_width keep their old contents.
			for (int x = 1; x <= vt_width; x++)
			{
				ramwrite(ch, y, x);
			}
			if (reset) line_size[y] = LINE_NORMAL;
		}

		public void protected_fillline(int y, byte ch, bool reset)
		{
			for (int x = 1; x <= vt_width; x++)
			{
				protected_write(ch, y, x);
			}
			if (reset) line_size[y] = LINE_NORMAL;
		}

		public void scroll_up(int n, int top, int bottom)
		{
			for (int y = top; y <= bottom; y++)
			{
				// Rows are visited from the top, so each source row is read before it is
				// overwritten. For n=1, top=1, bottom=24: row 1 takes row 2, and so on, until row
				// 24 takes from 0 and is blanked.
				copy_line(y, y + n <= bottom ? y + n : 0);
			}
		}

		public void scroll_down(int n, int top, int bottom)
		{
			for (int y = bottom; y >= top; y--)
			{
				// Rows are visited from the bottom so that sources are read before they are
				// overwritten. The top n rows take from 0 and are blanked.
				copy_line(y, y - n >= top ? y - n : 0);
			}
		}

		/// <summary>Row y takes the cells and size of row from; from 0 blanks it.</summary>
		private void copy_line(int y, int from)
		{
			// All 132 columns are copied or blanked, so columns hidden beyond vt_width scroll
			// together with the visible ones.
			for (int x = 1; x <= MAX_WIDTH; x++)
			{
				vram[y, x] = from > 0 ? vram[from, x] : ' ';
			}
			line_size[y] = from > 0 ? line_size[from] : LINE_NORMAL;
		}

		public void insertchar(int y, int x)
		{
			// Cells shift right within vt_width, and the cell in the last column is lost. The gap
			// becomes a space with no attributes.
			for (int i = vt_width; i > x; i--)
			{
				vram[y, i] = vram[y, i - 1];
			}
			vram[y, x] = ' ';
		}

		public void deletechar(int y, int x)
		{
			// Cells shift left within vt_width, and the last column is blanked without attributes.
			for (int i = x; i < vt_width; i++)
			{
				vram[y, i] = vram[y, i + 1];
			}
			vram[y, vt_width] = ' ';
		}

		public void init_vram()
		{
			for (int y = 1; y <= vt_height; y++)
			{
				copy_line(y, 0);
			}
		}
		#endregion

		#region attributes and line sizes
		/// <summary>
		/// get_attrib and put_attrib let the caller save and restore the current attribute bits
		/// unchanged.
		/// </summary>
		public ulong get_attrib()
		{
			return (ulong)attrib;
		}

		public void put_attrib(ulong a)
		{
			attrib = (int)a;
		}

		public void set_attr_normal()
		{
			attrib = 0;
		}

		public void set_attr_increased(bool on)
		{
			set_attr(ATTR_INCREASED, on);
		}

		public void set_attr_underscore(bool on)
		{
			set_attr(ATTR_UNDERSCORE, on);
		}

		public void set_attr_blinking(bool on)
		{
			set_attr(ATTR_BLINKING, on);
		}

		public void set_attr_reverse(bool on)
		{
			set_attr(ATTR_REVERSE, on);
		}

		public void set_attr_protected(bool on)
		{
			set_attr(ATTR_PROTECTED, on);
		}

		public void set_attr_grafik(bool on)
		{
			set_attr(ATTR_GRAFIK, on);
		}

		private void set_attr(int bit, bool on)
		{
			attrib = on ? attrib | bit : attrib & ~bit;
		}

		public void set_double_height_top(int y)
		{
			line_size[y] = LINE_DOUBLE_TOP;
		}

		public void set_double_height_bottom(int y)
		{
			line_size[y] = LINE_DOUBLE_BOTTOM;
		}

		public void set_double_width(int y)
		{
			line_size[y] = LINE_DOUBLE_WIDTH;
		}

		public void set_single_width(int y)
		{
			line_size[y] = LINE_NORMAL;
		}

		public void setwidth(int cols)
		{
			// The cells are kept as they are; only the font and the paint geometry change.
			vt_width = cols;
			resize_font();
			Invalidate();
		}

		public void setscreenmode(bool reverse)
		{
			screen_reverse = reverse;
			Invalidate();
		}
		#endregion

		#region painting
		protected override void OnResize(EventArgs e)
		{
			resize_font();
			Invalidate();
			base.OnResize(e);
		}

		/// <summary>A monospace font as large as a cell of vt_width columns allows.</summary>
		private void resize_font()
		{
			// The font size takes the smaller of the two limits, one from the row height and one
			// from the column width. For a 1024×768 client at 80×24: 768/24/1.2 = 26.7 and
			// 1024/80/0.62 = 20.6, so the font is 20.6 pixels.
			float size = Math.Min((float)ClientSize.Height / vt_height / 1.2f, (float)ClientSize.Width / vt_width / 0.62f);
			// The size never drops below 1, so a window shrunk to almost nothing still gets a
			// font.
			font = new Font(FontFamily.GenericMonospace, Math.Max(size, 1), GraphicsUnit.Pixel);
			bold_font = new Font(font, FontStyle.Bold);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			// Cell width and height follow from the client size and the terminal size. Every cell
			// on a normal row has the same box.
			float cw = (float)ClientSize.Width / vt_width;
			float ch = (float)ClientSize.Height / vt_height;
			g.Clear(Color.Black);
			for (int y = 1; y <= vt_height; y++)
			{
				// A double size row is drawn scaled and shows half the columns; a double height
				// row shows the top or the bottom half of its characters.
				int size = line_size[y];
				// A double-size row shows only the first vt_width/2 cells, each drawn twice as
				// wide by the scaling below.
				int cols = size == LINE_NORMAL ? vt_width : vt_width / 2;
				GraphicsState state = g.Save();
				// A bottom-half row starts one row higher and is scaled twice as tall, so only its
				// lower half falls on row y. With ch=32 and y=5 the origin is at 96, and the clip
				// from 16 to 32 in scaled units covers pixels 128 to 160.
				g.TranslateTransform(0, (size == LINE_DOUBLE_BOTTOM ? y - 2 : y - 1) * ch);
				if (size != LINE_NORMAL) g.ScaleTransform(2, size == LINE_DOUBLE_WIDTH ? 1 : 2);
				// The clip is in scaled coordinates. For a top-half row, 0 to ch/2 scaled becomes
				// the full row on screen.
				g.SetClip(new RectangleF(0, size == LINE_DOUBLE_BOTTOM ? ch / 2 : 0, ClientSize.Width, size >= LINE_DOUBLE_TOP ? ch / 2 : ch));
				byte[] chars = new byte[cols];
				for (int x = 1; x <= cols; x++)
				{
					// The cast to byte strips the attribute bits. The whole row is then decoded at
					// once, by the terminal's encoding, into the characters to draw.
					chars[x - 1] = (byte)vram[y, x];
				}
				string text = xvt.ByteArrayToStr(chars, 0, cols);
				for (int x = 1; x <= cols; x++)
				{
					bool cursor = xvt.get_cursor_on() && x == xvt.xcor && y == xvt.ycor;
					// If decoding yields fewer characters than cells, the remaining cells are
					// drawn as spaces. The cell's own attributes still apply.
					draw_cell(g, vram[y, x], x <= text.Length ? text[x - 1] : ' ', (x - 1) * cw, cw, ch, cursor);
				}
				g.Restore(state);
			}
		}

		private void draw_cell(Graphics g, int cell, char c, float left, float cw, float ch, bool cursor)
		{
			// Blinking takes precedence over bold when choosing the colour. Blinking cells are
			// drawn steadily in yellow.
			Color fore = (cell & ATTR_BLINKING) != 0 ? Color.Yellow : (cell & ATTR_INCREASED) != 0 ? Color.White : Color.LightGray;
			Color back = Color.Black;
			// The cursor and the reverse screen show in reverse video too.
			if (((cell & ATTR_REVERSE) != 0) ^ screen_reverse ^ cursor)
			{
				back = fore;
				fore = Color.Black;
			}
			int b = cell & 0xff;
			// The graphics glyph is picked from the raw cell byte, not from the decoded character.
			// Byte 0x5f is index 0 and byte 0x7e is the last index.
			if ((cell & ATTR_GRAFIK) != 0 && b >= 0x5f && b <= 0x7e) c = DEC_GRAPHICS[b - 0x5f];
			// The whole screen was cleared to black, so only other background colours need
			// filling.
			if (back != Color.Black)
			{
				using (Brush brush = new SolidBrush(back)) g.FillRectangle(brush, left, 0, cw, ch);
			}
			if (c != ' ')
			{
				// The bold font is chosen by the increased bit. The character is centred in its
				// cell box.
				using (Brush brush = new SolidBrush(fore)) g.DrawString(c.ToString(), (cell & ATTR_INCREASED) != 0 ? bold_font : font, brush, new RectangleF(left, 0, cw, ch), cell_format);
			}
			if ((cell & ATTR_UNDERSCORE) != 0)
			{
				// The underline is drawn on the bottom pixel row of the cell, in the foreground
				// colour, so it also appears on spaces.
				using (Pen pen = new Pen(fore)) g.DrawLine(pen, left, ch - 1, left + cw, ch - 1);
			}
		}
		#endregion

		#region host data and keyboard
		/// <summary>
		/// Host data, on the UI thread: Telnet commands go to netop, the rest to the terminal,
		/// whose answers go back to the host.
		/// </summary>
		public void receive_data(byte[] ary, int index, int len)
		{
			for (int i = index; i < index + len; i++)
			{
				// do_nego returns true when it takes the byte as Telnet, and the terminal never
				// sees that byte. When vtwrite returns true it has an answer ready, which is read
				// and sent at once so that replies keep the order of the requests.
				if (!m_netop.do_nego(ary[i]) && xvt.vtwrite(ary[i]))
				{
					byte[] answer = xvt.read();
					mytcp.send_to_net(answer, answer.Length);
				}
			}
			// One repaint per received block, not one per byte.
			Invalidate();
		}

		private void write_text(string t)
		{
			foreach (byte b in xvt.StrToByteArray(t))
			{
				xvt.vtwrite(b);
			}
			Invalidate();
		}

		/// <summary>A message of the program's own, on a line of its own.</summary>
		private void write_line(string s)
		{
			// If the cursor is past column 1, a new line is started first, so the message never
			// joins the host's text.
			m_vtwrite((xvt.xcor > 1 ? "\r\n" : "") + s + "\r\n");
		}

		protected override bool IsInputKey(Keys keyData)
		{
			// Every key goes to the host, the arrows and Tab too.
			return true;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// While auto-repeat is off (DECARM) a held key sends once.
			key_repeated = !xvt.repeat_flag && e.KeyCode == held_key;
			held_key = e.KeyCode;
			int arrow = Array.IndexOf(arrow_keys, e.KeyCode);
			if (arrow >= 0 && !key_repeated)
			{
				// The order of arrow_keys matches "ABCD". Up sends ESC A in VT52 mode, ESC O A in
				// application mode, and ESC [ A otherwise.
				send_key((xvt.vt52_flag ? "\u001b" : xvt.application_flag ? "\u001bO" : "\u001b[") + "ABCD"[arrow], false);
			}
			base.OnKeyDown(e);
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			// Releasing the key clears held_key, so the next press of the same key is sent again.
			held_key = Keys.None;
			base.OnKeyUp(e);
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			if (!key_repeated)
			{
				// key_repeated comes from the KeyDown just before this event, so a repeated key's
				// character is dropped too. With new line mode on, Enter sends CR LF.
				send_key(e.KeyChar == '\r' && xvt.new_line_mode ? "\r\n" : e.KeyChar.ToString(), param_echo);
			}
			// The key is consumed here, so the form does nothing more with it.
			e.Handled = true;
			base.OnKeyPress(e);
		}

		private void send_key(string s, bool echo)
		{
			byte[] ary = xvt.StrToByteArray(s);
			mytcp.send_to_net(ary, ary.Length);
			// Echo is written through the terminal, so a local echo is handled like text from the
			// host.
			if (echo) m_vtwrite(s);
		}
		#endregion

		#region connection
		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// A host saved in the settings is connected to as soon as the window first shows.
			if (param_host != "") connect();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			// The timer is stopped before the socket is closed, so no keep-alive is sent on a dead
			// connection.
			keep_alive_timer.Enabled = false;
			mytcp.disconnect();
			base.OnFormClosed(e);
		}

		private void connect()
		{
			// Each connection negotiates its Telnet options afresh.
			m_netop = new netop(this);
			// mytcp.connect returns before the socket connects. The timer is enabled right away,
			// and connect_failed or connection_closed disables it later.
			mytcp.connect(param_host, param_port);
			keep_alive_timer.Enabled = true;
		}

		private void connect_failed()
		{
			keep_alive_timer.Enabled = false;
			MessageBox.Show("Could not connect to " + param_host + ":" + param_port, "Connection failed");
		}

		private void connection_closed()
		{
			keep_alive_timer.Enabled = false;
			write_line("Connection closed");
		}

		private void log_data(string s, byte[] dat, int index, int len)
		{
			// Each block sent or received is written to the trace as a label plus hex bytes, such
			// as "recv 41-42".
			Trace.WriteLine(s + " " + BitConverter.ToString(dat, index, len));
		}

		/// <summary>Runs a callback of the connection's thread on the UI thread; none once the window is gone.</summary>
		private void on_ui(MethodInvoker m)
		{
			try
			{
				// Invoke blocks the connection thread until the UI thread is done. mytcp reuses
				// its read buffer, so the bytes cannot change under receive_data. A form that is
				// closing or disposed throws InvalidOperationException (ObjectDisposedException
				// derives from it), and the callback is dropped.
				Invoke(m);
			}
			catch (InvalidOperationException)
			{
			}
		}
		#endregion

		#region settings and license
		private void load_registry()
		{
			RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY);
			// If the key is missing, the field defaults stay in place.
			if (key == null) return;
			// Each value falls back to the current field when its name is missing. The booleans
			// are saved as "True"/"False" strings, and Convert.ToBoolean reads them back.
			param_host = Convert.ToString(key.GetValue("host", param_host));
			param_port = Convert.ToInt32(key.GetValue("port", param_port));
			param_termtype = Convert.ToString(key.GetValue("termtype", param_termtype));
			param_encoding = Convert.ToInt32(key.GetValue("encoding", param_encoding));
			param_echo = Convert.ToBoolean(key.GetValue("echo", param_echo));
			param_bell = Convert.ToBoolean(key.GetValue("bell", param_bell));
			param_raw_print = Convert.ToBoolean(key.GetValue("raw_print", param_raw_print));
			param_auxport = Convert.ToString(key.GetValue("auxport", param_auxport));
			param_company = Convert.ToString(key.GetValue("company", param_company));
			param_lickey = Convert.ToString(key.GetValue("lickey", param_lickey));
			key.Close();
		}

		public void save_registry()
		{
			// CreateSubKey opens the key or creates it, so saving works on the first run.
			RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY);
			key.SetValue("host", param_host);
			key.SetValue("port", param_port);
			key.SetValue("termtype", param_termtype);
			key.SetValue("encoding", param_encoding);
			key.SetValue("echo", param_echo);
			key.SetValue("bell", param_bell);
			key.SetValue("raw_print", param_raw_print);
			key.SetValue("auxport", param_auxport);
			key.SetValue("company", param_company);
			key.SetValue("lickey", param_lickey);
			key.Close();
		}

		/// <summary>license_ok only when the key is the number that the company name gives.</summary>
		public void check_license()
		{
			ulong number = 0;
			foreach (char c in param_company)
			{
				// A polynomial hash with ulong arithmetic. For company "AB": 65*31 + 66 = 2081, so
				// the key must be "2081".
				number = number * 31 + c;
			}
			// An empty company never passes, whatever the key.
			license_ok = param_company.Length > 0 && param_lickey == (number % 1000000007).ToString();
		}
		#endregion
	}
}
