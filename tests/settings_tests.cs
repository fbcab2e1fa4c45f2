/*
 * Checks that the settings and license dialogs store their boxes' values when they close, so that
 * a newly built Form1 loads them, and that the license key box filters keystrokes. Tests fill the
 * dialogs through Controls by name, and Close triggers the save. A second Form1 then reads the
 * stored values back. Inside a using block, d.seen gathers the dialogs raised meanwhile.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace mtelnet.tests
{
	public class settings_tests : program_test
	{
		[Fact]
		public void settings_are_saved_when_the_dialog_closes_and_a_new_window_starts_with_them()
		{
			optionForm settings = new optionForm(harness.start());
			settings.Show();
			settings.Controls["textBox_host"].Text = "127.0.0.1";
			settings.Controls["textBox_port"].Text = "2323";
			settings.Controls["textBox_termtype"].Text = "VT220";
			settings.Controls["textBox_encoding"].Text = "not a number";
			settings.Controls["textBox_auxport"].Text = "aux.txt";
			((CheckBox)settings.Controls["checkBox_echo"]).Checked = true;
			((CheckBox)settings.Controls["checkBox_raw_print"]).Checked = true;
			settings.Close();
			Form1 again = new Form1();
			Assert.Equal("127.0.0.1", again.param_host);
			Assert.Equal(2323, again.param_port);
			Assert.Equal("VT220", again.param_termtype);
			// The encoding box held text that is not a number, and the new window still gets 1252.
			Assert.Equal(1252, again.param_encoding);
			Assert.Equal("aux.txt", again.param_auxport);
			Assert.True(again.param_echo);
			// The bell box was never checked, so it reads back false.
			Assert.False(again.param_bell);
			Assert.True(again.param_raw_print);
		}

		[Fact]
		public void the_license_dialog_refuses_a_wrong_key_and_an_empty_company_but_saves_them()
		{
			Form1 form = harness.start();
			using (dialogs d = new dialogs())
			{
				// Two refused entries: a wrong key with a company, and an empty company with key
				// "0".
				foreach (string[] entry in new[] { new[] { "ACME", "12345" }, new[] { "", "0" } })
				{
					license_form license = new license_form(form, new optionForm(form));
					license.Show();
					license.Controls["textBox_company"].Text = entry[0];
					license.Controls["textBox_key"].Text = entry[1];
					license.Close();
					Assert.False(form.license_ok);
					Form1 again = new Form1();
					Assert.Equal(entry[0], again.param_company);
					Assert.Equal(entry[1], again.param_lickey);
					Assert.False(again.license_ok);
				}
				// One dialog is seen for each refused Close.
				Assert.Equal(2, d.seen.Count);
			}
		}

		[Fact]
		public void the_license_key_box_takes_digits_only()
		{
			license_form license = new license_form(harness.start(), null);
			Control key = license.Controls["textBox_key"];
			Assert.True(refused(key, Keys.A, 'a'));
			Assert.False(refused(key, Keys.D7, '7'));
			Assert.False(refused(key, Keys.NumPad3, '3'));
			Assert.False(refused(key, Keys.Back, '\b'));
		}

		[Fact]
		public void the_settings_dialog_opens_the_license_dialog()
		{
			optionForm settings = new optionForm(harness.start());
			settings.Show();
			using (dialogs d = new dialogs())
			{
				((Button)settings.Controls["button_license"]).PerformClick();
				Assert.Equal("license", d.seen[0]);
			}
		}

		/// <summary>Whether the box refuses the key, as its KeyDown and KeyPress handlers decide.</summary>
		private static bool refused(Control box, Keys key, char c)
		{
			BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
			// OnKeyDown and OnKeyPress are protected, so reflection is the way to run the box's
			// handlers outside a message loop.
			typeof(Control).GetMethod("OnKeyDown", flags).Invoke(box, new object[] { new KeyEventArgs(key) });
			KeyPressEventArgs press = new KeyPressEventArgs(c);
			typeof(Control).GetMethod("OnKeyPress", flags).Invoke(box, new object[] { press });
			// A key counts as refused when the handlers mark the press as handled, as happens for
			// the letter but not for digits or backspace.
			return press.Handled;
		}
	}
}
