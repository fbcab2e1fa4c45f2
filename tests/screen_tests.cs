/*
 * Drives Form1 by feeding it terminal escape sequences through the harness, then checks the screen
 * text, cell attributes, screen size and painted pixels that result. Each test starts a fresh
 * window with harness.start and sends input with harness.feed. It reads results back through
 * harness.row, harness.screen or form.read. Later feeds in a test build on the cursor position and
 * screen contents that earlier feeds left. The lit helper renders the window to a bitmap, so
 * painting is checked apart from the stored text.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace mtelnet.tests
{
	public class screen_tests : program_test
	{
		[Fact]
		public void starts_full_screen_with_an_empty_80x24_screen_and_its_menu()
		{
			Form1 form = harness.start();
			Assert.Equal(80, form.vt_width);
			Assert.Equal(24, form.vt_height);
			Assert.Equal("", harness.screen(form).Trim());
			Assert.Equal(new[] { "Connect", "Disconnect", "Settings", "Minimize", "Exit" },
				form.Menu.MenuItems.Cast<MenuItem>().Select(item => item.Text));
			Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
			Assert.False(form.ControlBox);
			// Minimize runs through Kiosk and the coredll stand-in.
			form.Menu.MenuItems[3].PerformClick();
			Assert.True(form.ControlBox);
		}

		[Fact]
		public void text_line_ends_cursor_moves_and_erasing_in_vt100_and_vt52()
		{
			Form1 form = harness.start();
			// Row 5 gets "five" from column 10, which leaves the cursor at column 14. Moving up 2
			// and left 3 puts it at row 3, column 11, where "up" lands after 10 spaces.
			harness.feed(form, "hello\r\nworld\u001b[5;10Hfive\u001b[2A\u001b[3Dup");
			Assert.Equal("hello", harness.row(form, 1));
			Assert.Equal("world", harness.row(form, 2));
			Assert.Equal("          up", harness.row(form, 3));
			Assert.Equal("         five", harness.row(form, 5));
			// Three erases: from column 3 to the end of row 1, from the start of row 2 through
			// column 3, and from row 4 to the screen's end, which removes "five".
			harness.feed(form, "\u001b[1;3H\u001b[K\u001b[2;3H\u001b[1K\u001b[4;1H\u001b[J");
			Assert.Equal("he\n   ld\n          up", harness.screen(form).TrimEnd());
			// VT52: ESC Y row col, ESC D left, ESC K erases to the end of the line, ESC B down.
			harness.feed(form, "\u001b[?2l\u001bY$*abcdef\u001bD\u001bD\u001bD\u001bK\u001bBx");
			// Under VT52, ESC Y's bytes are offset by 32, so '$' gives row 5 and '*' gives column
			// 11. Stepping back 3 from column 17 and erasing leaves "abc". ESC B then drops to row
			// 6 at column 14.
			Assert.Equal("          abc", harness.row(form, 5));
			Assert.Equal("             x", harness.row(form, 6));
		}

		[Fact]
		public void scroll_region_and_inserting_and_deleting_lines_and_characters()
		{
			Form1 form = harness.start();
			// With the region set to rows 2 to 4, a line feed on row 4 scrolls only that region.
			// Row 2 is lost, row 4 is cleared and row 5 stays in place.
			harness.feed(form, "1\r\n2\r\n3\r\n4\r\n5\u001b[2;4r\u001b[4;1H\n");
			Assert.Equal("1\n3\n4\n\n5", harness.screen(form).TrimEnd());
			// Inserting at row 2 pushes the region's rows down, and the blank row 4 falls off the
			// region's bottom.
			harness.feed(form, "\u001b[2;1H\u001b[L");
			Assert.Equal("1\n\n3\n4\n5", harness.screen(form).TrimEnd());
			// Deleting 2 lines at row 2 pulls "4" up and blanks the region's last two rows. ESC [
			// r then resets the region to the whole screen.
			harness.feed(form, "\u001b[2M\u001b[r");
			Assert.Equal("1\n4\n\n\n5", harness.screen(form).TrimEnd());
			harness.feed(form, "\u001b[1;1Habcdef\u001b[1;3H\u001b[2@\u001b[@");
			Assert.Equal("ab   cdef", harness.row(form, 1));
			// Deleting 3 characters leaves "  cdef". Insert mode then puts X in front of them
			// instead of overwriting.
			harness.feed(form, "\u001b[1;1H\u001b[3P\u001b[4hX\u001b[4l");
			Assert.Equal("X  cdef", harness.row(form, 1));
			// In origin mode the cursor's home is the region's first row.
			harness.feed(form, "\u001b[3;5r\u001b[?6h\u001b[Ho\u001b[?6l\u001b[r");
			Assert.Equal("o", harness.row(form, 3));
		}

		[Fact]
		public void attributes_line_drawing_and_132_columns_are_kept_in_the_cells()
		{
			Form1 form = harness.start();
			harness.feed(form, "\u001b[1mA\u001b[22;4mB\u001b[24;5mC\u001b[25;7mD\u001b[27mE\u001b(0q\u001b(Bq");
			// The bits above the low byte of each cell hold its attributes.
			int[] attributes = Enumerable.Range(1, 7).Select(x => form.read(1, x) >> 8).ToArray();
			Assert.Equal("ABCDEqq", harness.row(form, 1));
			// Seven cells give six distinct values: bold, underline, blink, reverse and line
			// drawing each differ, and both plain cells share zero.
			Assert.Equal(6, attributes.Distinct().Count());
			Assert.Equal(0, attributes[4]);
			Assert.Equal(0, attributes[6]);
			harness.feed(form, "\u001b[?3h\u001b[1;132HZ");
			Assert.Equal(132, form.vt_width);
			Assert.Equal(new string(' ', 131) + "Z", harness.row(form, 1));
			harness.feed(form, "\u001b[?3l");
			Assert.Equal(80, form.vt_width);
		}

		[Fact]
		public void paints_the_cursor_double_size_rows_and_the_reverse_screen()
		{
			Form1 form = harness.start();
			Assert.True(lit(form, 1, 1, 1));
			Assert.False(lit(form, 1, 2, 2));
			// Hides the cursor. It draws double-width MM on row 3 and normal MM on row 4, then
			// puts a reverse space on the top and bottom halves of a double-height line on rows 5
			// and 6.
			harness.feed(form, "\u001b[?25l\u001b[3;1H\u001b#6MM\u001b[4;1HMM\u001b[5;1H\u001b#3\u001b[7m \r\n\u001b#4 \u001b[m");
			Assert.False(lit(form, 1, 1, 1));
			// The second double-width M spans columns 3 and 4, while the normal MM on row 4 stops
			// at column 2.
			Assert.True(lit(form, 3, 3, 4));
			Assert.False(lit(form, 4, 3, 4));
			// A double-size cell is two columns wide, so the reverse space also lights column 2 on
			// both halves.
			Assert.True(lit(form, 5, 2, 2));
			Assert.True(lit(form, 6, 2, 2));
			Assert.False(lit(form, 10, 1, 80));
			// Reverse screen mode turns the empty rows from black to lit.
			harness.feed(form, "\u001b[?5h");
			Assert.True(lit(form, 10, 1, 80));
		}

		/// <summary>Whether the window paints anything but black in row y, columns from..to.</summary>
		private static bool lit(Form1 form, int y, int from, int to)
		{
			Size size = form.ClientSize;
			using (Bitmap bitmap = new Bitmap(size.Width, size.Height))
			{
				form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, size));
				// Cell sizes stay fractional so that cell edges do not drift across 80 or 132
				// columns.
				float cw = (float)size.Width / form.vt_width, ch = (float)size.Height / form.vt_height;
				// One pixel is skipped at each edge of the range so that a neighbouring cell's
				// edge cannot count.
				for (int py = (int)((y - 1) * ch) + 1; py < (int)(y * ch) - 1; py++)
				{
					for (int px = (int)((from - 1) * cw) + 1; px < (int)(to * cw) - 1; px++)
					{
						if (bitmap.GetPixel(px, py).GetBrightness() > 0.3f) return true;
					}
				}
			}
			return false;
		}
	}
}
