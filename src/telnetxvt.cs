/*
 * Emulates a VT52/VT100-style terminal one received byte at a time. While print_control is off,
 * vtwrite passes each byte to the check_* handler chosen by stateevent. Those handlers move the
 * 1-based cursor (xcor, ycor) and draw through the Form1 methods. A multi-byte escape sequence is
 * parsed across calls: ESC enters STATE_ESC, '[' or byte 155 enters STATE_ESC_BRACKET, parameter
 * bytes gather in pn, and a final letter runs a command on the numbers calc_pn derives into
 * pn_real. Replies to host queries are left in response_data with response set; the caller sees
 * that through vtwrite's return value and collects the reply with read(). While print_control is
 * on, bytes go instead to a FileStream on param_auxport, which is opened lazily and closed by
 * printflush.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
namespace mtelnet
{
	/// <summary>
	///  virtual terminal class.
	/// </summary>
	public class telnetxvt
	{
		#region define parameter.

		private const int    AUX_SIZE       = 4096;
		private const int    BELL           = 07;
		private const int    BS             = 08;
		private const int    LF             = 10;
		private const int    CR             = 13;
		private const int    TAB            = 9;
		private const int    ESC            = 27;
		private const int    CTRLN          = 14;
		private const int    CTRLO          = 15;

		private const int    LEDON          = 2;
		private const int    LEDOFF         = 1;

		/// <summary>
		/// stateevent holds one of these values, and it selects the handler that vtwrite calls for
		/// the next byte.
		/// </summary>
		private const int    STATE_NORMAL      = 0;
		private const int    STATE_ESC         = 1;
		private const int    STATE_ESC_BRACKET = 2;
		private const int    STATE_FILLSCRN    = 3;
		private const int    STATE_G0SET       = 4;
		private const int    STATE_G1SET       = 5;
		private const int    STATE_ESC_CURSOR  = 6;
		private const int    STATE_ESC_KEYS    = 7;
		#endregion

		#region define variables
		/// <summary>
		/// Public mode flags. Escape sequences set them, and code holding this object can read or
		/// change them.
		/// </summary>
		public bool          application_flag;
		public bool          vt52_flag;
		public bool          vt100_flag;
		public bool          new_line_mode;
		/// <summary>
		/// When true, CsiToByteArray starts replies with the single byte 155 instead of ESC '['.
		/// </summary>
		public bool          bitmode8_flag;
		/// <summary>
		/// Sent back byte by byte, followed by a zero byte, in reply to ENQ (005).
		/// </summary>
		private String param_myid = "SOLRIREL_TELNET";
		public bool repeat_flag = true;

		/// <summary>
		/// While true, vtwrite sends every byte to the print path instead of the screen. CSI 5 i
		/// sets it; CSI 4 i, or ESC [ 4 i seen on the print path, clears it.
		/// </summary>
		private bool         print_control;
		/// <summary>
		/// Cursor positions kept for partition 0 and partition 1 while the other partition is
		/// active. CSI s swaps them.
		/// </summary>
		private int          cur0xcor;
		private int          cur0ycor;
		private int          cur1xcor;
		private int          cur1ycor;
		/// <summary>
		/// Position saved by ESC 7 (DECSC) and restored by ESC 8.
		/// </summary>
		private int          save_xcor;
		private int          save_ycor;
		/// <summary>
		/// Set by '"' inside a CSI sequence so that a final 'p' or 'q' takes its alternate meaning.
		/// Any parameter byte clears it.
		/// </summary>
		private bool         goose_flag;
		/// <summary>
		/// Set by ESC space, so that a following ESC F or ESC G can switch the reply format.
		/// </summary>
		private bool         space_flag;
		/// <summary>
		/// Set by '!' inside a CSI sequence, so that a final 'p' performs a full init_all(false).
		/// </summary>
		private bool         soft_reset;
		private bool         cursor_on;
		/// <summary>
		/// Previous byte seen inside a device control string, kept so that the pair ESC '\' can end
		/// it.
		/// </summary>
		private byte         last_down_key;
		// progressive scroll
		private int          psize;
		/// <summary>
		/// Line count set by CSI Pn p. psize takes this value while partition 0 is active and
		/// vt_height while partition 1 is active.
		/// </summary>
		private int          partition;
		private ulong        saveattrib;
		/// <summary>
		/// Set by '?' after CSI. It selects the private-mode tables in 'h' and 'l' and the
		/// protected variants of erase in 'J' and 'K'. Each new ESC clears it.
		/// </summary>
		private bool         questmark;
		/// <summary>
		/// Set by '&gt;' after CSI, so that a final 'c' answers with the secondary device
		/// attributes.
		/// </summary>
		private bool         sec_response_flag;
		/// <summary>
		/// Pending wrap. A printable byte written in the last column with wrap on leaves the cursor
		/// there and sets this flag. The next printable byte then first moves to column 1 of the
		/// next line, scrolling at the bottom margin. Example, width 80: a byte drawn at column 80
		/// sets the flag, and the next byte lands at column 1 one line down.
		/// </summary>
		private bool         secondflag;
		private bool         savesecondflag;
		/// <summary>
		/// True while partition 0 is active. The *0 and *1 fields below hold each partition's
		/// margins, attribute and pending-wrap flag while the other partition is in use.
		/// </summary>
		private bool         part0;
		/// <summary>
		/// Scroll region, 1-based and inclusive. LF, IND, RI and NEL scroll only lines top..bottom
		/// when the cursor reaches a margin.
		/// </summary>
		private int          top;
		private int          bottom;
		private int          cur1y;
		private int          top0;
		private int          top1;
		private int          bot0;
		private int          bot1;
		private short        attb0;
		private short        attb1;
		private bool         secf0;
		private bool         secf1;
		/// <summary>
		/// Set by CSI 4 h and cleared by CSI 4 l. In insert mode every printable byte first shifts
		/// the line right with insertchar.
		/// </summary>
		private bool         insert_mode;
		private bool         wrapflag;
		private bool         origin;
		/// <summary>
		/// Character set designated to G0 and G1: 0x80 after a final '0', 0 after 'A' or 'B'.
		/// chrmode holds whichever set is invoked, and a nonzero chrmode draws with the graphic
		/// attribute. gemg0, gemg1 and gemchrmode are the copies saved by ESC 7.
		/// </summary>
		private int          g0;
		private int          g1;
		private int          gemg0;
		private int          gemg1;
		private int          chrmode;
		private int          gemchrmode;
		/// <summary>
		/// True while G0 is invoked (after SI), false after SO. A new designation updates chrmode
		/// only for the set currently invoked.
		/// </summary>
		private bool         g0last;
		private bool[]    led = new bool[6];
		//
		private int          pncount;
		/// <summary>
		/// Raw CSI parameter bytes; pncount is how many are stored. The acceptor keeps pncount at
		/// most 19, so calc_pn never sees more than 19 ';' and pn_real's 20 slots are enough.
		/// </summary>
		private byte[]       pn = new byte[20];
		private int pn_real_count;
		private int[] pn_real = new int[20];
		/// <summary>
		/// Indexed by 1-based column: 0 marks a tab stop and 1 marks no stop.
		/// </summary>
		private byte[] tab_tabel = new byte[133];  // max 132 chars + 1(new line char)
		/// <summary>
		/// Reply waiting for read(). vtwrite returns response, so it stays true until read() takes
		/// the reply.
		/// </summary>
		private bool response;
		private byte[] response_data;
		private int          stateevent;
		public int xcor, ycor;
		/// <summary>
		/// Line buffer for formatted printing. It is prefilled with spaces so that columns skipped
		/// by TAB or never written print as blanks.
		/// </summary>
		private byte[] ppbuf  = new byte[400];    // print (aux) buffer
		private System.IO.FileStream aux_port;
		//
		private Form1 m_form;
		/// <summary>
		/// 0-based write position in ppbuf. pp_bufmode counts how much of the ESC [ 4 prefix has
		/// been held back on the print path: 1 after ESC, 2 after ESC [ or 155, 3 after '4'.
		/// </summary>
		private int p_xcor;
		/// <summary>前半に2つのESCを先読みするため、1:ESC,2:[,3:4</summary>
		private int pp_bufmode;
		#endregion

		/// <summary>
		/// Plays the error sound through the native MessageBeep. If that call throws, a message box
		/// is shown instead.
		/// </summary>
		public void beep_error()
		{
			try
			{
				MessageBeep.Beep(MessageBeepType.Error);
			}
			catch (System.Exception)
			{
				System.Windows.Forms.MessageBox.Show("beep failed");
			}
		}

		/// <summary>
		/// 文字列から文字コードのバイト配列へと変換する.
		/// Form1クラスのparam_encodingメンバの指定に従う.
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public byte[] StrToByteArray(String str)
		{
			// If param_encoding cannot be used, falls back to GetEncoding(0), the system default
			// code page. If that also throws, returns the single byte '?', so the result is never
			// null.
			System.Text.Encoding encoding;
			try
			{
				encoding = System.Text.Encoding.GetEncoding(m_form.param_encoding);
				return encoding.GetBytes(str);
			}
			catch (Exception)
			{
				try
				{
					encoding = System.Text.Encoding.GetEncoding(0);
					return encoding.GetBytes(str);
				}
				catch (Exception)
				{
					return new byte[] { (byte) '?' };
				}
			}
		}

		/// <summary>
		/// 文字コードのバイト配列から文字列へと変換する.
		/// Form1クラスのparam_encodingメンバの指定に従う.
		/// </summary>
		public String ByteArrayToStr(byte[] barr, int index, int length)
		{
			// Uses the same fallback chain as StrToByteArray, ending in the string "?".
			System.Text.Encoding encoding;
			try
			{
				encoding = System.Text.Encoding.GetEncoding(m_form.param_encoding);
				return encoding.GetString(barr, index, length);
			}
			catch (Exception)
			{
				try
				{
					encoding = System.Text.Encoding.GetEncoding(0);
					return encoding.GetString(barr, index, length);
				}
				catch (Exception)
				{
					return "?";
				}
			}
		}

		/// <summary>
		/// Prints one line, the first nLength bytes and CR LF, to the aux port; false when that fails.
		/// </summary>
		public Boolean Sendaux(byte[] dat, int nLength)
		{
			// Exceptions from opening the port or from either write are caught. When false is
			// returned, the text may already have been written without its CR LF.
			Boolean ret = true;
			try
			{
				aux_write(dat, nLength);
				aux_write(new byte[] { CR, LF }, 2);
			}
			catch (Exception)
			{
				ret = false;
			}
			return ret;
		}

		// The aux port (Form1.param_auxport, a file or device) is opened for append on first use.
		private void aux_write(byte[] dat, int nLength)
		{
			// The stream stays open across calls until printflush closes it. FileMode.Append
			// creates the file if it is missing.
			if (aux_port == null)
			{
				aux_port = new System.IO.FileStream(m_form.param_auxport, System.IO.FileMode.Append);
			}
			aux_port.Write(dat, 0, nLength);
		}

		/// <summary>
		/// Builds a reply control sequence. The placeholder 'X' is encoded together with dat and
		/// then overwritten, which works while 'X' encodes to one byte. Example, dat "0n": 7-bit
		/// mode gives ESC [ 0 n, and 8-bit mode gives 155 0 n.
		/// </summary>
		private byte[] CsiToByteArray(String dat)
		{
			String cmd;
			byte[] buffer;
			if (!bitmode8_flag)
			{
				cmd = "X[" + dat;
				buffer = StrToByteArray(cmd);
				buffer[0] = ESC;
			}
			else
			{
				cmd = "X" + dat;
				buffer = StrToByteArray(cmd);
				buffer[0] = 155;
			}
			return buffer;
		}

		/// <summary>
		/// Reads vt_height from the form, so the form must already have its size when this runs.
		/// The starting state matches init_all(true) apart from g1, which starts at 0 here.
		/// </summary>
		public telnetxvt(Form1 form)
		{
			m_form = form;

			for (int i = 0; i < ppbuf.Length; i++)
			{
				ppbuf[i] = 32;
			}
			xcor = 1;
			ycor = 1;
			cur0xcor = 1;
			cur0ycor = 1;
			cur1xcor = 1;
			print_control = false;
			vt52_flag = false;
			vt100_flag = false;
			goose_flag = false;
			space_flag = false;
			soft_reset = false;
			bitmode8_flag = false;
			cursor_on = true;
			last_down_key = (byte) 'A';
			stateevent = STATE_NORMAL;
			saveattrib = 0;
			questmark = false;
			sec_response_flag = false;
			secondflag = false;
			savesecondflag = false;
			part0 = true;
			top = 1;
			top0 = 1;
			attb0 = 0;
			attb1 = 0;
			secf0 = false;
			secf1 = false;
			insert_mode = false;
			wrapflag = true;
			origin = false;
			g0 = 0;
			g1 = 0;
			gemg0 = 0;
			gemg1 = 0;
			chrmode = 0;
			gemchrmode = 0;
			g0last = true;
			for (int i = 0; i < led.Length; i++)
			{
				led[i] = false;
			};
			new_line_mode = false;
			pncount = 0;
			pn_real_count = 0;
			response = false;
			response_data = null;
			psize = m_form.vt_height;
			partition = m_form.vt_height;
			bottom = m_form.vt_height;
			cur1y = m_form.vt_height;
			bot0 = m_form.vt_height;
			bot1 = m_form.vt_height;
			top1 = m_form.vt_height;
			//
			reset_tab_tabel();
			repeat_flag = true;
			application_flag = false;
		}

		// get cursor position.
		public int get_peger()
		{
			return xcor + (ycor << 8);
		}

		// set cursor position. (x must be small or equal width)
		private void set_peger()
		{
			if (xcor > m_form.vt_width)
			{
				xcor = m_form.vt_width;
			}
		}

		// set wrapflag
		public void set_wrap(bool mode)
		{
			wrapflag = mode;
		}

		// get wrap flag.
		private bool get_wrap()
		{
			return wrapflag;
		}

		// get cursor on or off.
		public bool get_cursor_on()
		{
			return cursor_on;
		}

		// read from vt.
		public byte[] read()
		{
			if (response)
			{
				response = false;
				return response_data;
			}
			return null;
		}

		/// <summary>
		/// Raw passthrough of one byte to the aux port. Failures are swallowed.
		/// </summary>
		private void do_raw_print(byte ch)
		{
			try
			{
				aux_write(new byte[] { ch }, 1);
			}
			catch (Exception)
			{
				// Like Sendaux, a failed print loses the byte and the terminal goes on.
			}
		}

		/// <summary>
		/// write byte
		/// </summary>
		/// <param name="ch"></param>
		/// <returns>need resend or not.</returns>
		public Boolean vtwrite(byte ch)
		{
			// Print mode is checked before the state machine, so while it is on no byte reaches
			// the screen and stateevent does not advance.
			if (print_control)
			{
				// Raw print. Bytes pass through unchanged except for the prefix of ESC [ 4 i,
				// which is held back. If the next byte breaks the pattern, the held prefix is
				// replayed as ESC, [ and 4 before that byte. Example: ESC [ 4 x prints all four
				// bytes, while ESC [ 4 i ends print mode and closes the port without printing
				// anything.
				if (m_form.param_raw_print)
				{
					// エスケープシーケンスをパススルーする。
					switch ((int) ch)
					{
						case ESC:
							this.pp_bufmode = 1;
							break;
						case '[':
							if (this.pp_bufmode == 1) {
								this.pp_bufmode = 2;
								break;
							}
							// A '[' that does not follow ESC is an ordinary byte.
							goto default;
						case 155:
							this.pp_bufmode = 2;
							break;
						default:
							if (this.pp_bufmode == 3 && ch == 'i')
							{
								this.print_control = false;
								this.printflush();
								this.pp_bufmode = 0;
							}
							else if (this.pp_bufmode == 2 && ch == '4')
							{
								this.pp_bufmode = 3;
							}
							else
							{
								switch (pp_bufmode)
								{
									case 1:
										do_raw_print(ESC);
										break;
									case 2:
										do_raw_print(ESC);
										do_raw_print((byte)'[');
										break;
									case 3:
										do_raw_print(ESC);
										do_raw_print((byte)'[');
										do_raw_print((byte)'4');
										break;
									default:
										// 何もしない
										break;
								}
								this.pp_bufmode = 0;
								this.do_raw_print(ch);
							}
							break;
					}
					return false;   // リターンコードはここでは決めない。
				}
				else
				{
					// Formatted print. Bytes build one line in ppbuf. LF sends the line with CR
					// LF, and form feed sends any pending text and then closes the port, ending
					// the page.
					switch ((int)ch)
					{
						case CR:
							// LFで改行したとき、改行してしまうので、改行文字として解釈しないようにする。
							break;
						case LF:
							// Only the first p_xcor bytes are sent. The buffer is then refilled
							// with spaces for the next line.
							this.Sendaux(this.ppbuf, this.p_xcor);
							this.p_xcor = 0;
							for (int i = 0; i < this.ppbuf.Length; i++)
							{
								this.ppbuf[i] = 32;
							}
							break;
						case BS:
							// Backspace moves back one position, so the next byte overwrites the
							// previous one.
							if (this.p_xcor > 0) { this.p_xcor--; }
							break;
						// Advances to the next column marked as a stop, but not past vt_width. If
						// the loop stops on a column that is not a stop, it steps back one.
						// Example, width 80 from 75: the loop reaches 80, which is not a stop, and
						// ends at 79.
						case TAB:
							if (this.p_xcor < this.m_form.vt_width)
							{
								do {
									this.p_xcor++;
								} while (this.tab_tabel[this.p_xcor] != 0 && this.p_xcor < this.m_form.vt_width);
							}
							if (this.p_xcor >= this.tab_tabel.Length || this.tab_tabel[this.p_xcor] == 0) {
								// タブストップの位置まで移動した場合
							}
							else {
								// 終端まで移動して、文字があれば、１文字戻る。
								this.p_xcor--;
							}
							break;
						case 12:
							if (this.p_xcor > 0)
							{
								this.Sendaux(this.ppbuf, this.p_xcor);
								this.p_xcor = 0;
								for (int i = 0; i < this.ppbuf.Length; i++)
								{
									this.ppbuf[i] = 32;
								}
							}
							// Closing the stream completes the page; the next printed byte reopens
							// the port in append mode.
							this.printflush();
							this.p_xcor = 0;
							this.pp_bufmode = 0;
							break;
						case 155:
							this.pp_bufmode = 2;
							break;
						case '[':
							if (this.pp_bufmode == 1) {
								this.pp_bufmode = 2;
								break;
							}
							goto default;
						case ESC:
							this.pp_bufmode = 1;
							break;
						default:
							// Control bytes below 32 that are not handled above are dropped.
							if (ch >= 32)
							{
								// ESC [ 4 i ends print mode, flushing any partial line first.
								if (this.pp_bufmode == 3 && ch == 'i')
								{
									this.print_control = false;
									if (this.p_xcor > 0)
									{
										this.Sendaux(this.ppbuf, this.p_xcor);
									}
									for (int i = 0; i < this.ppbuf.Length; i++)
									{
										this.ppbuf[i] = 32;
									}
									this.printflush();
									this.p_xcor = 0;
									this.pp_bufmode = 0;
								}
								else if (this.pp_bufmode == 2 && ch == '4')
								{
									this.pp_bufmode = 3;
								}
								else
								{
									// A broken prefix is replayed into the line before the current
									// byte.
									switch (this.pp_bufmode)
									{
										case 1:
											this.ppbuf[this.p_xcor] = ESC;
											// p_xcor stops at 190, after which bytes overwrite
											// index 190. Writes therefore stay well inside the
											// 400-byte buffer, and a line holds at most 191 bytes.
											if (this.p_xcor < 190) { this.p_xcor++; }
											break;
										case 2:
											this.ppbuf[this.p_xcor] = ESC;
											if (this.p_xcor < 190)
											{
												this.p_xcor++;
											}
											this.ppbuf[this.p_xcor] = (byte) '[';
											if (this.p_xcor < 190) { this.p_xcor++; }
											break;
										case 3:
											this.ppbuf[this.p_xcor] = ESC;
											if (this.p_xcor < 190)
											{
												this.p_xcor++;
											}
											this.ppbuf[this.p_xcor] = (byte) '[';
											if (this.p_xcor < 190)
											{
												this.p_xcor++;
											}
											this.ppbuf[this.p_xcor] = (byte) '4';
											if (this.p_xcor < 190)
											{
												this.p_xcor++;
											}
											break;
										default:
											// 何もしない
											break;
									}
									this.pp_bufmode = 0;
									this.ppbuf[this.p_xcor] = ch;
									if (this.p_xcor < 190) { this.p_xcor++; }
								}
							}
							break;
					}
					return false;   // リターンコードはここでは決めない。
				}
			}
			// Each handler sets stateevent for the following byte, normally back to STATE_NORMAL.
			switch (stateevent)
			{
				case STATE_NORMAL:
					check_normal(ch);
					break;
				case STATE_ESC:
					check_esc(ch);
					break;
				case STATE_FILLSCRN:
					check_fillscrn(ch);
					break;
				case STATE_G0SET:
					check_g0set(ch);
					break;
				case STATE_G1SET:
					check_g1set(ch);
					break;
				case STATE_ESC_BRACKET:
					check_escbracket(ch);
					break;
				case STATE_ESC_CURSOR:
					check_esc_cursor(ch);
					break;
				case STATE_ESC_KEYS:
					check_esc_keys(ch);
					break;
			}
			// This is the flag as it stands, so it also reports a reply left by an earlier byte
			// that read() has not yet taken.
			return response;
	}

		private void check_normal(byte ch)
		{
			// The 8-bit C1 controls are mapped to their ESC equivalents: 155 to CSI, 144 to DCS,
			// 132 to IND, 141 to RI and 143 to SS3. Any other byte of 128 or more falls through
			// and is drawn as a character.
			if (ch > 128)
			{
				// ansi escape sequence
				if (ch == 155)
				{
					questmark = false;
					sec_response_flag = false;
					// check_esc is called directly, as though ESC had already been received, so it
					// sets stateevent itself.
					check_esc((byte) '[');
					return;
				}
				if (ch == 144)
				{
					sec_response_flag = false;
					questmark = false;
					check_esc((byte) 'P');
					return;
				}
				if (ch == 132)
				{
					sec_response_flag = false;
					questmark = false;
					check_esc((byte) 'D');
					return;
				}
				if (ch == 141)
				{
					sec_response_flag = false;
					questmark = false;
					check_esc((byte) 'M');
					return;
				}
				if (ch == 143)
				{
					sec_response_flag = false;
					questmark = false;
					check_esc((byte) 'O');
					return;
				}
			}
			if (ch >= 32)
			{
				// normal key
				if (secondflag)
				{
					if (xcor == m_form.vt_width)
					{
						xcor = 1;
						if (ycor == bottom)
						{
							m_form.scroll_up(1, top, bottom);
						}
						else
						{
							ycor++;
						}
					}
				}
				secondflag = false;
				if (insert_mode)
				{
					// The line is shifted right first, so the character lands in the gap that
					// opens.
					m_form.insertchar(ycor, xcor);
				}
				if (chrmode != 0)
				{
					m_form.set_attr_grafik(true);
					m_form.ramwrite(ch, ycor, xcor);
					m_form.set_attr_grafik(false);
				}
				else
				{
					m_form.ramwrite(ch, ycor, xcor);
				}
				// With wrap off, the cursor stays in the last column and each further byte
				// overwrites it.
				if (xcor < m_form.vt_width)
				{
					xcor++;
				}
				else if (wrapflag)
				{
					secondflag = true;
				}
				set_peger();
			}
			else
			{
				// conttol key
				switch (ch)
				{
					// ENQ reply: each character of param_myid is cast to a byte and a zero byte is
					// appended.
					case 005: // ENQ
						response_data = new byte[param_myid.Length + 1];
						int i = 0;
						for (; i < param_myid.Length; i++)
						{
							response_data[i] = (byte) param_myid[i];
						}
						response_data[i] = (byte)'\0';
						response = true;
						break;
					case BS:
						if (xcor > 1)
						{
							xcor--;
						}
						set_peger();
						break;
					// Moves down only; the column is unchanged. At the bottom margin the scroll
					// region moves up instead.
					case LF:
						if (ycor == bottom)
						{
							m_form.scroll_up(1, top, bottom);
						}
						else
						{
							ycor++;
						}
						set_peger();
						break;
					case CR:
						xcor = 1;
						set_peger();
						break;
					// Moves to the next tab stop. If it stops on a column that is not a stop, at
					// the right edge, it steps back one. Example: from column 1 the cursor reaches
					// 9; at width 80, from 75 it ends at 79.
					case TAB: // HT
						if (xcor < m_form.vt_width)
						{
							do
							{ xcor++; } while (tab_tabel[xcor] != 0 && xcor < m_form.vt_width);
						}
						if (tab_tabel[xcor] != 0)
						{
							xcor--;
						}
						set_peger();
						break;
					case ESC:
						// Clearing questmark and sec_response_flag keeps one sequence's prefixes
						// from leaking into the next.
						stateevent = STATE_ESC;
						sec_response_flag = false;
						questmark = false;
						break;
					case BELL:
						if (m_form.param_bell) beep_error();
						break;
					// SO invokes G1 and SI invokes G0; the choice is remembered in g0last for
					// later designations.
					case CTRLN: // shift out
						chrmode = g1;
						g0last  = false;
						break;
					case CTRLO: // shift in
						chrmode = g0;
						g0last  = true;
						break;
					default:
						// No Opration
						break;
				}
			}
		}

		/// <summary>
		/// Stops fall at columns 9, 17, 25 … 129, every 8 columns; columns 1 to 8 have none.
		/// </summary>
		private void reset_tab_tabel()
		{
			for (int i = 0; i <= 132; i++)
			{
				tab_tabel[i] = 1;
			}
			for (int i = 9; i <= 132; i += 8)
			{
				tab_tabel[i] = 0;
			}
		}

		/// <summary>
		/// Resets cursor, margins, partitions, character sets and modes. When onboot is true the
		/// screen is left untouched: no line is cleared, the attribute is not reset, and set_peger
		/// is skipped. The clearing loop uses ycor as its counter before ycor is reset to 1.
		/// </summary>
		public void init_all(bool onboot)
		{
			if (!onboot)
			{
				ycor = 1;
				while (ycor <= m_form.vt_height)
				{
					m_form.fillline(ycor, 32, true);
					ycor++;
				}
			}
			print_control = false;
			xcor = 1;
			ycor = 1;
			cur0xcor = 1;
			cur0ycor = 1;
			cur1xcor = 1;
			cur1ycor = 1;
			psize = m_form.vt_height;
			partition = m_form.vt_height;
			bottom = m_form.vt_height;
			cur1y = m_form.vt_height;
			bot0 = m_form.vt_height;
			bot1 = m_form.vt_height;
			top1 = m_form.vt_height;
			if (!onboot)
			{
				m_form.set_attr_normal();
			}
			questmark = false;
			sec_response_flag = false;
			secondflag = false;
			part0 = true;
			top = 1;
			top0 = 1;
			attb0 = 0;
			attb1 = 0;
			secf0 = false;
			secf1 = false;
			insert_mode = false;
			wrapflag = true;
			origin = false;
			g0 = 0;
			g1 = 1;
			chrmode = 0;
			g0last = true;
			repeat_flag = true;
			application_flag = false;
			vt52_flag = false;
			goose_flag = false;
			space_flag = false;
			soft_reset = false;
			bitmode8_flag = false;
			vt100_flag = false;
			cursor_on = true;
			reset_tab_tabel();
			if (!onboot)
			{
				set_peger();
			}
		}

		/// <summary>
		/// Discards the bytes of a device control string until ESC '\'. An ESC inside it does not
		/// restart escape parsing.
		/// </summary>
		private void check_esc_keys(byte ch)
		{
			if (last_down_key == ESC && ch == '\\')
			{
				stateevent = STATE_NORMAL;
			}
			else
			{
				last_down_key = ch;
			}
		}

		/// <summary>
		/// Handles the byte after ESC. The state is reset to normal first, so an unknown byte ends
		/// the sequence; cases that need more bytes set a new state.
		/// </summary>
		private void check_esc(byte ch)
		{
			stateevent = STATE_NORMAL;
			switch ((int)ch)
			{
				case ESC: // 27
					stateevent = STATE_ESC;
					break;
				// Starts a CSI sequence with an empty parameter list.
				case '[':
					stateevent = STATE_ESC_BRACKET;
					pncount = 0;
					pn_real[0] = 0; pn_real[1] = 0;
					break;
				case '#':
					stateevent = STATE_FILLSCRN;
					break;
				case ' ':
					space_flag = true;
					stateevent = STATE_ESC;
					break;
				case 'P': // device control string.
					stateevent = STATE_ESC_KEYS;
						break;
				// ESC space F selects 7-bit replies and ESC space G selects 8-bit replies. Both
				// are ignored in VT52 mode, and in VT100 mode they only consume the space flag.
				case 'F':
					if (!vt52_flag && space_flag)
					{
						space_flag = false;
						if (!vt100_flag)
							bitmode8_flag = false;
					}
					break;
				case 'G':
					if (!vt52_flag && space_flag)
					{
						space_flag = false;
						if (!vt100_flag)
							bitmode8_flag = true;
					}
					break;
				// In VT52 mode this homes the cursor; otherwise it sets a tab stop at the current
				// column.
				case 'H':
					if (vt52_flag)
					{
						xcor = 1;
						ycor = 1;
						set_peger();
					}
					else
					{
						tab_tabel[xcor] = 0;
					}
					break;
				// Saves the attribute, position, pending wrap and character-set state, all of
				// which ESC 8 restores together.
				case '7': // DECSC
					saveattrib = m_form.get_attrib();
					savesecondflag = secondflag;
					save_xcor = xcor;
					save_ycor = ycor;
					gemg0 = g0;
					gemg1 = g1;
					gemchrmode = chrmode;
					break;
				case '8': // DECRC
					m_form.put_attrib(saveattrib);
					secondflag = savesecondflag;
					xcor = save_xcor;
					ycor = save_ycor;
					g0 = gemg0;
					g1 = gemg1;
					chrmode = gemchrmode;
					set_peger();
					break;
				case 'c':
						init_all(false);
						break;
				case 'I': // CUB
					if (vt52_flag)
					{
						goto case 'M';
					}
					break;
				// Reverse index: at the top margin the region scrolls down instead of the cursor
				// moving up.
				case 'M': // CUU
					if (ycor == top)
					{
						m_form.scroll_down(1, top, bottom);
					}
					else
					{
						ycor--;
					}
					set_peger();
					break;
				// A, B and C move the cursor only in VT52 mode; in ANSI mode these bytes do
				// nothing here.
				case 'A': // CUU
					if (vt52_flag)
					{
						if ((ycor = ycor - 1) < 1)
						{
							ycor = 1;
						}
						set_peger();
					}
					break;
				case 'B': // CUD
					if (vt52_flag)
					{
						if ((ycor = ycor + 1) > m_form.vt_height)
						{
							ycor--;
						}
						set_peger();
					}
					break;
				case 'C': // CUF
					if (vt52_flag)
					{
						if ((xcor = xcor + 1) > m_form.vt_width)
						{
							xcor--;
						}
						set_peger();
					}
					break;
				// VT52 erase from the cursor to the end of the screen, using the current line's
				// remainder plus every line below.
				case 'J': // fill scrn.
					if (vt52_flag)
					{
						int i = xcor;
						for (; i <= m_form.vt_width; i++)
						{
							m_form.ramwrite(32, ycor, i);
						}
						i = ycor + 1;
						for (; i <= m_form.vt_height; i++)
						{
							m_form.fillline(i, 32, true);
						}
					}
					break;
				case 'K':
					if (vt52_flag)
					{
						int i = xcor;
						for (; i <= m_form.vt_width; i++)
						{
							m_form.ramwrite(32, ycor, i);
						}
					}
					break;
				// Row and column follow as two more bytes, which check_esc_cursor reads.
				case 'Y':     // escape sequence (vt52)
					if (vt52_flag)
					{
						stateevent = STATE_ESC_CURSOR;
						pncount = 0;
					}
					break;
				case 'Z':     // escape sequence (vt52)
					if (vt52_flag)
					{
						response_data = new byte[4] { ESC, (byte)'/', (byte)'Z', (byte)'\0' };
						response = true;
					}
					break;
				// In ANSI mode this is index, moving down or scrolling at the bottom margin; in
				// VT52 mode it moves the cursor left, stopping at column 1.
				case 'D':
					if (!vt52_flag)
					{
						if (ycor == bottom)
						{
							m_form.scroll_up(1, top, bottom);
						}
						else
						{
							ycor++;
						}
					}
					else
					{
						if ((xcor = xcor - 1) < 1)
						{
							xcor = 1;
						}
					}
					set_peger();
					break;
				// Next line: index, then column 1.
				case 'E':
					if (ycor == bottom)
					{
						m_form.scroll_up(1, top, bottom);
					}
					else
					{
						ycor++;
					}
					xcor = 1;
					set_peger();
					break;
				case '=':
					application_flag = true;
					break;
				case '>':
					application_flag = false;
					break;
				// Leaves VT52 mode for VT100 mode with 7-bit replies.
				case '<':
					vt52_flag = false;
					vt100_flag = true;
					bitmode8_flag = false;
					break;
				case '(':
					stateevent = STATE_G0SET;
					break;
				case ')':
					stateevent = STATE_G1SET;
					break;
				default:
					// No Opration
					break;
			}
		}

		/// <summary>
		/// Keeps the cursor in the left half when a line becomes double width or double height.
		/// Example: at width 80 the column is capped at 40.
		/// </summary>
		private void make_half(int ycor)
		{
			if (xcor > (m_form.vt_width >> 1))
			{
				xcor = m_form.vt_width >> 1;
			}
		}

		/// <summary>
		/// Handles ESC # n. 8 fills every line with 'E'; 3 and 4 set double height (top and bottom
		/// halves); 5 sets single width; 6 sets double width.
		/// </summary>
		private void check_fillscrn(byte ch)
		{
			stateevent = STATE_NORMAL;
			switch ((int)ch)
			{
				case ESC:
					stateevent = STATE_ESC;
					break;
				case '8':
					for (int i = 1; i <= m_form.vt_height; i++)
					{
						m_form.fillline(i, (byte)'E', false);
					}
					break;
				case '3':
					m_form.set_double_height_top(ycor);
					make_half(ycor);
					break;
				case '4':
					m_form.set_double_height_bottom(ycor);
					make_half(ycor);
					break;
				case '5':
					m_form.set_single_width(ycor);
					break;
				case '6':
					m_form.set_single_width(ycor);
					m_form.set_double_width(ycor);
					make_half(ycor);
					break;
				case '7':
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// A final '0' selects the 0x80 set, and 'A' or 'B' select 0. Any other byte returns
		/// without touching chrmode.
		/// </summary>
		private void check_g0set(byte ch)
		{
			stateevent = STATE_NORMAL;
			switch ((int)ch)
			{
				case ESC:
					stateevent = STATE_ESC;
					break;
				case '0':
					g0 = 0x80;
					break;
				case 'A':
					goto case 'B';
				case 'B':
					g0 = 0;
					break;
				default:
					return;
			}
			if (g0last) chrmode = g0;
		}

		private void check_g1set(byte ch)
		{
			stateevent = STATE_NORMAL;
			switch ((int)ch)
			{
				case ESC:
					stateevent = STATE_ESC;
					break;
				case '0':
					g1 = 0x80;
					break;
				case 'A':
					goto case 'B';
				case 'B':
					g1 = 0;
					break;
				default:
					return;
			}
			if (!g0last) chrmode = g1;
		}

		/// <summary>
		/// Splits pn into numbers at each ';'. Non-digit bytes such as '\'' are skipped, and empty
		/// fields become 0. Example: "12;;5" gives 12, 0, 5 with a count of 3; an empty list gives
		/// a single 0. pn_real[1] is zeroed first, so commands reading a second value see 0 when
		/// only one was sent.
		/// </summary>
		private void calc_pn()
		{
			pn_real_count = 0;
			pn_real[0] = 0; pn_real[1] = 0;
			int temp = 0;
			for (int i = 0; i < pncount; i++)
			{
				if (pn[i] == ';')
				{
					pn_real[pn_real_count] = temp;
					pn_real_count++;
					temp = 0;
				}
				else if (pn[i] >= '0' && pn[i] <= '9')
				{
					int digit = pn[i] - '0';
					// temp * 10 + digit fits in an int exactly when temp <= (MaxValue - digit) /
					// 10. A value that would overflow is held at int.MaxValue.
					if (temp > (int.MaxValue - digit) / 10)
					{
						temp = int.MaxValue;
					}
					else
					{
						temp = (temp*10) + digit;
					}
				}
			}
			pn_real[pn_real_count] = temp;
			pn_real_count++;
		}

		/// <summary>
		/// VT52 ESC Y takes the row byte and then the column byte, each with 31 subtracted, and
		/// clamps both to the screen. Example: '!' (33) and '%' (37) give row 2, column 6.
		/// </summary>
		private void check_esc_cursor(byte ch)
		{
			stateevent = STATE_NORMAL;
			if (ch == ESC)
			{
				pncount = 0;
				stateevent = STATE_ESC;
			}
			else
			{
				pn[pncount] = ch;
				if ((++pncount) > 1)
				{
					ycor = pn[0] - 31;
					xcor = pn[1] - 31;
					if (ycor > m_form.vt_height)
					{
						ycor = m_form.vt_height;
					}
					if (ycor <= 0)
					{
						ycor = 1;
					}
					if (xcor > m_form.vt_width)
					{
						xcor = m_form.vt_width;
					}
					if (xcor <= 0)
					{
						xcor = 1;
					}
					set_peger();
					pncount = 0;
				}
				else
				{
					stateevent = STATE_ESC_CURSOR;
				}
			}
		}

		/// <summary>
		/// Handles the bytes after CSI. Bytes that extend the sequence put the state back to
		/// STATE_ESC_BRACKET, and a final byte runs its command, usually after calc_pn.
		/// </summary>
		private void check_escbracket(byte ch)
		{
			stateevent = STATE_NORMAL;
			int i, j, k, l;
			byte[] cpdata;
			int tempxcor;
			ulong save_attrib;

			switch ((int)ch)
			{
				// A backspace inside the sequence removes the last parameter byte.
				case BS:
					if (pncount > 0)
					{
						stateevent = STATE_ESC_BRACKET;
						pncount--;
					}
					break;
				case ESC:
					pncount = 0;
					stateevent = STATE_ESC;
					break;
				case '!':
					soft_reset = true;
					stateevent = STATE_ESC_BRACKET;
					break;
				case '"':
					goose_flag = true;
					stateevent = STATE_ESC_BRACKET;
					break;
				case '\'':
				case '0':
				case '1':
				case '2':
				case '3':
				case '4':
				case '5':
				case '6':
				case '7':
				case '8':
				case '9':
				case ';':
					soft_reset = false;
					goose_flag = false;
					pn[pncount] = ch;
					// parameter section acceptor
					if ((pncount > 0) && (ch == '0'))
					{
						for (i = 0; i < pncount; i++)
						{
							if (pn[i] != '0')
							{
								break;
							}
						}
						if (i == pncount)
						{
							stateevent = STATE_ESC_BRACKET;
							break;
						}
					}
					// ignore many zero parameter charactor.
					if ((++pncount) < pn.Length)
					{
						stateevent = STATE_ESC_BRACKET;
					}
					else
					{
						pncount = 0;
					}
					break;
				case '=':
					response_data = StrToByteArray("Not implemented");
					response = true;
					break;
				case '>':
					sec_response_flag = true;
					stateevent = STATE_ESC_BRACKET;
					break;
				case '?':
					questmark = true;
					stateevent = STATE_ESC_BRACKET;
					break;
				// Inserts that many blanks at the cursor (default 1), never more than the screen
				// width.
				case '@':
					calc_pn();
					if (pn_real[0] == 0)
					{
						pn_real[0] = 1;
					}
					for (tempxcor = 0; tempxcor < pn_real[0] && tempxcor < m_form.vt_width; tempxcor++)
					{
						m_form.insertchar(ycor, xcor);
						m_form.ramwrite(32, ycor, xcor);
					}
					break;
				case 'A':
					calc_pn();
					if (pn_real_count != 1)
					{
						break;
					}
					tempxcor = pn_real[0];
					if (tempxcor == 0)
					{
						tempxcor = 1;
					}
					if (ycor >= top)
					{
						ycor -= tempxcor;
						if (ycor < top)
						{
							ycor = top;
						}
					}
					else
					{
						ycor -= tempxcor;
						if (ycor < 1)
						{
							ycor = 1;
						}
					}
					set_peger();
					break;
				// Moves down, stopping at bottom when starting at or above it, and otherwise at
				// vt_height.
				case 'B':
					calc_pn();
					if (pn_real_count != 1)
					{
						break;
					}
					tempxcor = pn_real[0];
					if (tempxcor == 0)
					{
						tempxcor = 1;
					}
					if (tempxcor > m_form.vt_height)
					{
						tempxcor = m_form.vt_height;
					}
					if (ycor <= bottom)
					{
						ycor += tempxcor;
						if (ycor > bottom)
						{
							ycor = bottom;
						}
					}
					else
					{
						ycor += tempxcor;
						if (ycor > m_form.vt_height)
						{
							ycor = m_form.vt_height;
						}
					}
					set_peger();
					break;
				// Moves right; a missing count or a count of 0 means 1, and the result is clamped
				// to the width.
				case 'C': // forward
					calc_pn();
					if (pn_real_count == 1)
					{
						tempxcor = pn_real[0];
						if (tempxcor == 0)
						{
							tempxcor = 1;
						}
						if (tempxcor > m_form.vt_width)
						{
							tempxcor = m_form.vt_width;
						}
						xcor += tempxcor;
						if (xcor > m_form.vt_width)
						{
							xcor = m_form.vt_width;
						}
					}
					set_peger();
					break;
				case 'D': // backward
					calc_pn();
					if (pn_real_count == 1)
					{
						tempxcor = pn_real[0];
						if (tempxcor == 0)
						{
							tempxcor = 1;
						}
						xcor -= tempxcor;
						if (xcor<1) xcor = 1;
					}
					set_peger();
					break;
				// Each parameter is applied in turn: 0 erases from the cursor to the end, 1 from
				// the start through the cursor, 2 everything. Blanks are written with the normal
				// attribute, and the saved attribute is restored afterwards.
				case 'J': // erase display
					calc_pn();
					save_attrib = m_form.get_attrib();
					m_form.set_attr_normal();
					for (j = 0; j < pn_real_count; j++)
					{
						k = pn_real[j];
						switch (k)
						{
							case 0:
								if (questmark)
								{
									for (tempxcor = xcor; tempxcor <= m_form.vt_width; tempxcor++)
									{
										m_form.protected_write(32, ycor, tempxcor);
									}
									for (tempxcor = ycor + 1; tempxcor <= m_form.vt_height; tempxcor++)
									{
										m_form.protected_fillline(tempxcor, 32, true);
									}
								}
								else
								{
									for (tempxcor = xcor; tempxcor <= m_form.vt_width; tempxcor++)
									{
										m_form.ramwrite(32, ycor, tempxcor);
									}
									for (tempxcor = ycor + 1; tempxcor <= m_form.vt_height; tempxcor++)
									{
										m_form.fillline(tempxcor, 32, true);
									}
								}
								break;
							case 1:
								if (questmark)
								{
									for (tempxcor = 1; tempxcor <= xcor; tempxcor++)
									{
										m_form.protected_write(32, ycor, tempxcor);
									}
									for (tempxcor = 1; tempxcor < ycor; tempxcor++)
									{
										m_form.protected_fillline(tempxcor, 32, true);
									}
								}
								else
								{
									for (tempxcor = 1; tempxcor <= xcor; tempxcor++)
									{
										m_form.ramwrite(32, ycor, tempxcor);
									}
									for (tempxcor = 1; tempxcor < ycor; tempxcor++)
									{
										m_form.fillline(tempxcor, 32, true);
									}
								}
								break;
							case 2:
								if (questmark)
								{
									for (tempxcor = 1; tempxcor <= m_form.vt_height; tempxcor++)
									{
										m_form.protected_fillline(tempxcor, 32, true);
									}
								}
								else
								{
									for (tempxcor = 1; tempxcor <= m_form.vt_height; tempxcor++)
									{
										m_form.fillline(tempxcor, 32, true);
									}
								}
								break;
						}
					}
					m_form.put_attrib(save_attrib);
					set_peger();
					break;
				// Erase in line, using the same parameter meanings and attribute handling as 'J'.
				case 'K': // erase line
					calc_pn();
					save_attrib = m_form.get_attrib();
					m_form.set_attr_normal ();
					for (j = 0; j < pn_real_count; j++)
					{
						l = pn_real[j];
						switch (l)
						{
							case 0:
								if (questmark)
								{
									for (tempxcor = xcor; tempxcor <= m_form.vt_width; tempxcor++)
									{
										m_form.protected_write(32, ycor, tempxcor);
									}
								}
								else
								{
									for (tempxcor = xcor; tempxcor <= m_form.vt_width; tempxcor++)
									{
										m_form.ramwrite(32, ycor, tempxcor);
									}
								}
								break;
							case 1:
								if (questmark)
								{
									for (tempxcor = 1; tempxcor <= xcor; tempxcor++)
									{
										m_form.protected_write(32, ycor, tempxcor);
									}
								}
								else
								{
									for (tempxcor = 1; tempxcor <= xcor; tempxcor++)
									{
										m_form.ramwrite(32, ycor, tempxcor);
									}
								}
								break;
							case 2:
								if (questmark)
								{
									for (tempxcor = 1; tempxcor <= m_form.vt_width; tempxcor++)
									{
										m_form.protected_write(32, ycor, tempxcor);
									}
								}
								else
								{
									m_form.fillline(ycor, 32, false);
								}
								break;
						}
					}
					m_form.put_attrib(save_attrib);
					set_peger();
					break;
				case 'L':
					calc_pn();
					tempxcor = pn_real[0];
					if (tempxcor == 0)
					{
						tempxcor = 1;
					}
					if (tempxcor > m_form.vt_height)
					{
						tempxcor = m_form.vt_height;
					}
					if (ycor < top)
					{
						m_form.scroll_down(tempxcor, ycor, top - 1);
					}
					else if (ycor>(bottom))
					{
						m_form.scroll_down(tempxcor, bottom + 1, ycor);
					}
					else
					{
						m_form.scroll_down(tempxcor, ycor, bottom);
					}
					xcor = 1;
					set_peger();
					break;
				// Deletes lines by scrolling up, with the same choice of range as 'L'.
				case 'M':
					calc_pn();
					tempxcor = pn_real[0];
					if (tempxcor == 0)
					{
						tempxcor = 1;
					}
					if (tempxcor > m_form.vt_height)
					{
						tempxcor = m_form.vt_height;
					}
					if (ycor < top)
					{
						m_form.scroll_up(tempxcor, ycor, top - 1);
					}
					else if (ycor > (bottom))
					{
						m_form.scroll_up(tempxcor, bottom + 1, ycor);
					}
					else
					{
						m_form.scroll_up(tempxcor, ycor, bottom);
					}
					xcor = 1;
					set_peger();
					break;
				// Deletes that many characters at the cursor (default 1), never more than the
				// screen width.
				case 'P': // delete char
					calc_pn();
					if (pn_real[0] == 0)
					{
						pn_real[0] = 1;
					}
					for (tempxcor = 0; tempxcor < pn_real[0] && tempxcor < m_form.vt_width; tempxcor++)
					{
						m_form.deletechar(ycor, xcor);
					}
					break;
				// Clears tab stops: parameter 3 clears all of them, and 0 or none clears the stop
				// at the current column.
				case 'g': // 0x67 TBC
					calc_pn();
					if (pn_real[0] == 3)
					{
						for (i = 1; i <= 132; i++)
						{
							tab_tabel[i] = 1;
						}
					}
					else if (pn_real[0] == 0)
					{
						tab_tabel[xcor] = 1;
					}
					break;
				case 'f':
					goto case 'H';
				// Positions the cursor at row;column, where 0 or a missing value means 1 and both
				// are clamped to the screen. With origin mode on, the row counts from top.
				// Example: top 5, CSI 3;1 H gives ycor 3 - 1 + 5 = 7. This also cancels a pending
				// wrap.
				case 'H': // CURSOR
					calc_pn();
					if (origin)
					{
						ycor = Math.Min(Math.Max(pn_real[0], 1), m_form.vt_height) - 1 + top;
					}
					else
					{
						ycor = pn_real[0];
					}
					if (ycor > m_form.vt_height)
					{
						ycor = m_form.vt_height;
					}
					if (ycor == 0)
					{
						ycor = 1;
					}
					xcor = pn_real[1];
					if (xcor > m_form.vt_width)
					{
						xcor = m_form.vt_width;
					}
					if (xcor == 0)
					{
						xcor = 1;
					}
					set_peger();
					secondflag = false;
					break;
				// Parameter 0 prints every screen row, 4 stops printing, and 5 starts it.
				case 'i': // print request
					calc_pn();
					for (i = 0; i < this.pn_real_count; i++)
					{
						switch(this.pn_real[i])
						{
							case 0:     // print screen
								// The 140-byte buffer holds one row of up to 132 columns.
								cpdata = new byte[140];
								for (j = 1; j <= this.m_form.vt_height; j++)
								{
									for (int l1 = 1; l1 <= this.m_form.vt_width; l1++)
									{
										cpdata[l1-1] = (byte) (this.m_form.read(j, l1) & 0xff);
									}
									this.Sendaux(cpdata, this.m_form.vt_width);

								}
								this.printflush();
								break;
							case 4:     // stop print request
								this.printflush();
								this.print_control = false;
								break;
							case 5:     // start print request
								this.print_control = true;
								break;
						}
					}
					break;
				// Acts only after '"': 1 sets the protected attribute, while 0 or 2 clears it.
				case 'q': // ledon/ledoff
					if (!goose_flag)
					{
						break;
					}
					calc_pn();
					switch (pn_real[0])
					{
						case 1:
							this.m_form.set_attr_protected(true);
							break;
						case 0:
							goto case 2;
						case 2:
							this.m_form.set_attr_protected(false);
							break;
						default:
							break;
					}
					break;
				// Resets modes: 4 (insert), 12 (turns echo on) and 20 (new line). With '?', the
				// private modes are 1 cursor keys, 2 VT52, 3 80 columns, 5 screen mode, 6 origin,
				// 7 wrap, 8 repeat and 25 cursor.
				case 'l':
					calc_pn();
					if (!questmark)
					{
						for (i = 0; i < pn_real_count; i++)
						{
							switch (pn_real[i])
							{
								case 4:
									insert_mode = false;
									break;
								case 12:
									m_form.param_echo = true;
									break;
								case 20:
									new_line_mode = false;
									break;
								default:
									break;
							}
						}
					}
					else
					{
						for (i = 0; i < pn_real_count; i++)
						{
							switch (pn_real[i])
							{
								case 1:
									application_flag = false;
									break;
								case 2:
									vt52_flag = true;
									break;
								case 3:
									// A column change clears every line and homes the cursor.
									m_form.setwidth(80);
									secondflag = false;
									ycor = 1;
									while (ycor <= m_form.vt_height)
									{
										m_form.fillline(ycor, 32, false);
										ycor++;
									}
									xcor = 1;
									ycor = 1;
									break;
								case 5:
									m_form.setscreenmode(false);
									break;
								case 6:
									origin = false;
									xcor = 1;
									ycor = 1;
									break;
								case 7:
									this.set_wrap(false);
									break;
								case 8:
									repeat_flag = false;
									break;
								case 25:
									cursor_on = false;
									break;
								case 4:
									break;
								default:
									break;
							}
						}
					}
					set_peger();
					break;
				// Sets the same modes that 'l' resets, with the opposite effects.
				case 'h':
					calc_pn();
					if (!questmark)
					{
						for (i = 0; i < pn_real_count; i++)
						{
							switch (pn_real[i])
							{
								case 4:
									insert_mode = true;
									break;
								case 12:
									m_form.param_echo = false;
									break;
								case 20:
									new_line_mode = true;
									break;
								default:
									break;
							}
						}
					}
					else
					{
						for (i = 0; i < pn_real_count; i++)
						{
							switch (pn_real[i])
							{
								case 1:
									application_flag = true;
									break;
								case 2:     // ANSI mode
									continue;
								case 3:
									secondflag = false;
									m_form.setwidth(132);
									ycor = 1;
									while (ycor <= m_form.vt_height)
									{
										m_form.fillline(ycor, 32, false);
										ycor++;
									}
									xcor = 1;
									ycor = 1;
									break;
								case 5:
									m_form.setscreenmode(true);
									break;
								case 6:
									origin = true;
									ycor = top;
									break;
								case 7:
									wrapflag = true;
									break;
								case 8:
									repeat_flag = true;
									break;
								case 25:
									cursor_on = true;
									break;
								case 4:
									break;
								default:
									break;
							}
						}
					}
					set_peger();
					break;
				// Parameters 0 and 40 reset the attribute; 1, 4, 5 and 7 turn bold, underline,
				// blink and reverse on, and 22, 24, 25 and 27 turn them off. An empty list counts
				// as 0.
				case 'm': // character attribute modes
					calc_pn();
					for (i = 0; i < pn_real_count; i++)
					{
						switch (pn_real[i])
						{
							case 0:
							case 40:
								m_form.set_attr_normal();
								break;
							case 1:
								m_form.set_attr_increased(true);
								break;
							case 4:
								m_form.set_attr_underscore(true);
								break;
							case 5:
								m_form.set_attr_blinking(true);
								break;
							case 7:
								m_form.set_attr_reverse(true);
								break;
							case 22:
								m_form.set_attr_increased(false);
								break;
							case 24:
								m_form.set_attr_underscore(false);
								break;
							case 25:
								m_form.set_attr_blinking(false);
								break;
							case 27:
								m_form.set_attr_reverse(false);
								break;
							case 02:
							case 03:
							case 06:
							case 23:
							case 26:
								// No Operation
								break;
							default:
								break;
						}
					}
					set_peger();
					break;
				// Device attributes: the primary reply is ?62;1;6c, and after '>' the secondary
				// reply is >1;1;0c.
				case 'c':
					if (sec_response_flag)
					{
						sec_response_flag = false;
						response_data = CsiToByteArray(">1;1;0c");
						response = true;
						break;
					}
					response_data = CsiToByteArray("?62;1;6c");
					response = true;
					break;
				// Terminal parameter report: a request of 0 gets a reply starting with 2, and any
				// other request gets one starting with 3.
				case 'x':
					calc_pn();
					if (pn_real[0] == 0)
					{
						response_data = CsiToByteArray("2;1;1;128;128;1;0x");
					}
					else
					{
						response_data = CsiToByteArray("3;1;1;128;128;1;0x");
					}
					response = true;
					break;
				// Status reports. 5 replies 0n; 6 reports the 1-based cursor, so row 3, column 10
				// gives CSI 3;10R.
				case 'n':
					calc_pn();
					switch (pn_real[0])
					{
						case 5:
							response_data = CsiToByteArray("0n");
							response = true;
							break;
						case 6:
							response_data = CsiToByteArray(ycor + ";" + xcor + "R");
							response = true;
							break;
						case 15:
							// No printer available.
							response_data = CsiToByteArray("?13n");
							response = true;
							break;
						case 25:
							response_data = CsiToByteArray("?21n");
							response = true;
							break;
						case 26:
							response_data = CsiToByteArray("?27;1;0;1n");
							response = true;
							break;
					}
					break;
				case 'p':
					if (goose_flag)
					{
						calc_pn();
						if (pn_real[0] == 61)
						{
							vt100_flag = true;
						}
						else
						{
							vt100_flag = false;
							if (pn_real[1] == 1)
							{
								bitmode8_flag = false;
							}
							else
							{
								bitmode8_flag = true;
							}
						}
						goose_flag = false;
						break;
					}
					if (soft_reset)
					{
						init_all(false);
						soft_reset = false;
						break;
					}
					calc_pn();
					l = pn_real[0];
					if (l == 0)
					{
						break;
					}
					if (l > m_form.vt_height) l = m_form.vt_height;
					part0 = true;
					cur0xcor = 1;
					cur0ycor = 1;
					cur1xcor = 1;
					cur1ycor = m_form.vt_height;
					psize = l;
					partition = l;
					bottom = l;
					bot0 = l;
					top1 = l+1;
					if (l == m_form.vt_height)
					{
						cur1ycor = 1;
						top1 = 1;
					}
					xcor = 1;
					ycor = 1;
					set_peger();
					break;
				// Sets the scroll region; a missing bottom means the full height. The request is
				// ignored when either edge exceeds vt_height or the region is under two lines.
				// Example: CSI 5;20 r sets top 5 and bottom 20 and moves the cursor to column 1,
				// row 5.
				case 'r':
					calc_pn();
					if (pn_real_count <= 1)
					{
						pn_real_count = 2;
						pn_real[0] = Math.Max(pn_real[0], 1);
						pn_real[1] = m_form.vt_height;
					}
					if (pn_real_count == 1)
					{
						break;
					}
					if (pn_real[1] == 0)
					{
						pn_real[1] = 1;
					}
					if (pn_real[0] == 0)
					{
						pn_real[0] = 1;
					}

					if (pn_real[0] > m_form.vt_height)
					{
						break;
					}
					if (pn_real[1] > m_form.vt_height)
					{
						break;
					}
					if ((pn_real[1] - pn_real[0]) < 1)
					{
						break;
					}
					top=pn_real[0];
					bottom=pn_real[1];
					xcor=1;
					ycor=top;
					set_peger();
					break;
				// CSI 1 s switches from partition 0 to 1, and CSI 0 s switches back. Each switch
				// stores the active partition's cursor, margins, attribute (cast to short) and
				// pending wrap, then loads the other's. A request for the partition already active
				// is ignored.
				case 's':
					calc_pn();
					if (pn_real_count != 1)
					{
						break;
					}
					if (pn_real[0] == 0 && (!part0))
					{
						cur1xcor = xcor;
						cur1ycor = ycor;
						top1 = top;
						bot1 = bottom;
						attb1 = (short) m_form.get_attrib();
						secf1 = secondflag;
						part0 = true;
						psize = partition;
						xcor = cur0xcor;
						ycor = cur0ycor;
						set_peger();
						top = top0;
						bottom = bot0;
						m_form.put_attrib((ulong) attb0);
						secondflag = secf0;
					}
					else if ((pn_real[0] == 1) && part0)
					{
						cur0xcor = xcor;
						cur0ycor = ycor;
						top0 = top;
						bot0 = bottom;
						attb0 = (short) m_form.get_attrib();
						secf0 = secondflag;
						part0 = false;
						psize = m_form.vt_height;
						xcor = cur1xcor;
						ycor = cur1ycor;
						set_peger();
						top = top1;
						bottom = bot1;
						m_form.put_attrib((ulong) attb1);
						secondflag = secf1;
					}
					break;
				// CSI 2;1 y resets fully; CSI 2 with any other second value clears the screen and
				// homes the cursor.
				case 'y':
					calc_pn();
					if (pn_real[0] == 2)
					{
						if (pn_real[1] == 1)
						{
							init_all(false);
						}
						else
						{
							ycor = 1;
							while (ycor <= m_form.vt_height)
							{
								m_form.fillline(ycor, 32, false);
								ycor++;
							}
							xcor = 1;
							ycor = 1;
						}
					}
					set_peger();
					break;
				// Erases up to that many characters (at least 1) from the cursor, not past the
				// line end. The normal attribute is used and the cursor does not move.
				case 'X': // ECH
					calc_pn();
					tempxcor = Math.Max(pn_real[0], 1);
					save_attrib = m_form.get_attrib();
					m_form.set_attr_normal();
					for (i = xcor; tempxcor > 0 && i <= (m_form.vt_width); i++, tempxcor--)
					{
						m_form.ramwrite(32, ycor, i);
					}
					m_form.put_attrib(save_attrib);
					break;
				default:
					// No Operation
					break;
			}
		}

		/// <summary>
		/// Closes the aux port so that the next aux_write reopens it in append mode.
		/// </summary>
		private void printflush()
		{
			if (aux_port != null)
			{
				aux_port.Close();
				aux_port = null;
			}
		}
		/// <summary>
		/// Calls the native MessageBeep exported by coredll.dll.
		/// </summary>
		public class MessageBeep
		{
			[DllImport("coredll.dll", EntryPoint = "MessageBeep", SetLastError = true)]
			public static extern bool Beep(MessageBeepType type);
		}
		/// <summary>
		/// Sound types passed to MessageBeep, matching the Win32 values; -1 requests the simple
		/// beep.
		/// </summary>
		public enum MessageBeepType
		{
			Default = -1,
			Ok = 0x00000000,
			Error = 0x00000010,
			Question = 0x00000020,
			Warning = 0x00000030,
			Information = 0x00000040,
		}
	}
}
