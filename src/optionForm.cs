/*
 * A modal dialog that edits Form1's connection, terminal and printing settings. On load it copies
 * Form1's param_ fields into text boxes and check boxes. Whenever it closes it copies them back
 * and writes them to the registry. Rows of controls are placed on a fixed 27-pixel grid by helper
 * methods. Changed settings take effect where Form1 next reads them; host and port, for example,
 * apply on the next connect.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace mtelnet
{
	/// <summary>
	/// Dialog for the connection and terminal settings; opens the license dialog.
	/// </summary>
	public class optionForm : System.Windows.Forms.Form
	{
		private Form1 m_form;
		private TextBox textBox_host;
		private TextBox textBox_port;
		private TextBox textBox_termtype;
		private TextBox textBox_encoding;
		private TextBox textBox_auxport;
		private CheckBox checkBox_echo;
		private CheckBox checkBox_bell;
		private CheckBox checkBox_raw_print;
		private Button button_license;
		private Button button1;

		private void InitializeComponent()
		{
			this.textBox_host = add_textbox("textBox_host", "Host:", 0);
			this.textBox_port = add_textbox("textBox_port", "Port:", 1);
			this.textBox_termtype = add_textbox("textBox_termtype", "Terminal type:", 2);
			this.textBox_encoding = add_textbox("textBox_encoding", "Code page:", 3);
			this.textBox_auxport = add_textbox("textBox_auxport", "Aux port:", 4);
			this.checkBox_echo = add_checkbox("checkBox_echo", "Local echo", 5);
			this.checkBox_bell = add_checkbox("checkBox_bell", "Bell", 6);
			this.checkBox_raw_print = add_checkbox("checkBox_raw_print", "Raw print", 7);
			// 
			// button_license
			// 
			this.button_license = new System.Windows.Forms.Button();
			this.button_license.Location = new System.Drawing.Point(14, 227);
			this.button_license.Name = "button_license";
			this.button_license.Size = new System.Drawing.Size(90, 24);
			this.button_license.Text = "License...";
			this.button_license.Click += new System.EventHandler(this.button_license_Click);
			// 
			// button1
			// 
			this.button1 = new System.Windows.Forms.Button();
			this.button1.Location = new System.Drawing.Point(108, 227);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(111, 24);
			this.button1.Text = "Save and close";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// optionForm
			// 
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(240, 294);
			this.Controls.Add(this.button_license);
			this.Controls.Add(this.button1);
			this.Name = "optionForm";
			this.Text = "settings";
		}

		private TextBox add_textbox(string name, string text, int row)
		{
			TextBox box = new TextBox();
			// Row r is placed at y = 11 + 27·r, so row 3 sits at 92. The buttons at 227 come after
			// row 7, which sits at 200.
			box.Location = new Point(108, 11 + row * 27);
			box.Name = name;
			box.Size = new Size(111, 21);
			// The label goes in the left column, on the same row as the box.
			add_label(text, row);
			Controls.Add(box);
			return box;
		}

		private CheckBox add_checkbox(string name, string text, int row)
		{
			CheckBox box = new CheckBox();
			box.Location = new Point(14, 11 + row * 27);
			box.Name = name;
			box.Size = new Size(205, 20);
			box.Text = text;
			Controls.Add(box);
			return box;
		}

		private void add_label(string text, int row)
		{
			Label label = new Label();
			label.Location = new Point(14, 11 + row * 27);
			label.Size = new Size(90, 20);
			label.Text = text;
			Controls.Add(label);
		}

		public optionForm(Form1 form)
		{
			m_form = form;
			InitializeComponent();
			FormBorderStyle = FormBorderStyle.FixedDialog;
			// TopMost keeps the dialog above the full-screen terminal window.
			TopMost = true;
			MaximizeBox = false;
			MinimizeBox = false;
			// Runs after InitializeComponent, because it fills the controls that method creates.
			load_data();
		}

		/// <summary>
		/// Runs on every close, as license_form's does, so the values are always saved.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			save_data();
			base.OnClosed(e);
		}

		private void button1_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void button_license_Click(object sender, EventArgs e)
		{
			// The license dialog is modal, and the settings dialog stays open underneath it.
			new license_form(m_form, this).ShowDialog();
		}

		private void load_data()
		{
			textBox_host.Text = m_form.param_host;
			textBox_port.Text = Convert.ToString(m_form.param_port);
			textBox_termtype.Text = m_form.param_termtype;
			textBox_encoding.Text = Convert.ToString(m_form.param_encoding);
			textBox_auxport.Text = m_form.param_auxport;
			checkBox_echo.Checked = m_form.param_echo;
			checkBox_bell.Checked = m_form.param_bell;
			checkBox_raw_print.Checked = m_form.param_raw_print;
		}

		private void save_data()
		{
			int n;
			m_form.param_host = textBox_host.Text;
			// A number that does not parse leaves the setting as it was.
			if (int.TryParse(textBox_port.Text, out n)) m_form.param_port = n;
			m_form.param_termtype = textBox_termtype.Text;
			if (int.TryParse(textBox_encoding.Text, out n)) m_form.param_encoding = n;
			m_form.param_auxport = textBox_auxport.Text;
			m_form.param_echo = checkBox_echo.Checked;
			m_form.param_bell = checkBox_bell.Checked;
			m_form.param_raw_print = checkBox_raw_print.Checked;
			// Every field is written, changed or not.
			m_form.save_registry();
		}
	}
}
