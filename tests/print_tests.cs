/*
 * Tests the terminal's printing to the aux port file, by feeding host data straight into
 * receive_data without a connection. They cover the print controller (ESC[5i to start, ESC[4i to
 * stop), print screen (ESC[0i), raw printing, and a path that cannot be opened as a file. The file
 * is read back to check the exact bytes.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace mtelnet.tests
{
	public class print_tests : program_test
	{
		[Fact]
		public void the_print_controller_and_print_screen_write_lines_to_the_aux_port()
		{
			string aux = Path.GetTempFileName();
			Form1 form = harness.start();
			form.param_auxport = aux;
			// Text between ESC[5i and ESC[4i goes to the file and not to the screen.
			harness.feed(form, "shown\r\n\u001b[5iprinted\r\nline two\r\n\u001b[4iafter");
			Assert.Equal("printed\r\nline two\r\n", File.ReadAllText(aux));
			Assert.Equal("shown\nafter", harness.screen(form).TrimEnd());
			harness.feed(form, "\u001b[0i");
			// Print screen writes all 24 rows, each padded to 80 columns and ended with CR LF.
			string screen = "shown".PadRight(80) + "\r\n" + "after".PadRight(80) + "\r\n"
				+ string.Concat(Enumerable.Repeat(new string(' ', 80) + "\r\n", 22));
			Assert.Equal("printed\r\nline two\r\n" + screen, File.ReadAllText(aux));
			// A tab past the screen's width keeps the column.
			harness.feed(form, "\u001b[5i" + new string('-', 140) + "\t.\r\n\u001b[4i");
			Assert.EndsWith(screen + new string('-', 140) + ".\r\n", File.ReadAllText(aux));
			File.Delete(aux);
		}

		[Fact]
		public void raw_printing_passes_the_bytes_through_unchanged()
		{
			string aux = Path.GetTempFileName();
			Form1 form = harness.start();
			form.param_auxport = aux;
			form.param_raw_print = true;
			harness.feed(form, "\u001b[5i\u001b[1mbold[\u0007\r\n\u001b[4iafter");
			// In raw mode even escape sequences and BEL go to the file unchanged.
			Assert.Equal("\u001b[1mbold[\u0007\r\n", File.ReadAllText(aux));
			Assert.Equal("after", harness.screen(form).Trim());
			File.Delete(aux);
		}

		[Fact]
		public void a_port_that_cannot_be_opened_loses_the_print_and_the_terminal_goes_on()
		{
			Form1 form = harness.start();
			// The path is a directory, so it cannot be opened as a file.
			form.param_auxport = Path.GetTempPath();
			harness.feed(form, "\u001b[5iprinted\r\n\u001b[4i\u001b[0i");
			form.param_raw_print = true;
			harness.feed(form, "\u001b[5iraw\u001b[4iafter");
			Assert.Equal("after", harness.screen(form).Trim());
		}
	}
}
