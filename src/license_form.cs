/*
 * Edits the company name and license key held on m_form. The constructor copies both values into
 * the text boxes, and closing the form by any route copies them back. It then calls
 * m_form.check_license, shows a message based on license_ok and calls save_registry. The key box
 * accepts only digits and Back: KeyDown sets a flag that the following KeyPress reads. An image
 * button at the bottom toggles the soft input panel.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;


namespace mtelnet
{
	/// <summary>
	/// Dialog for entering the company name and license key.
	/// </summary>
	public class license_form : System.Windows.Forms.Form
	{
		private const bool JANLOG = false;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private Label label1;
		private Label label2;
		private TextBox textBox_company;
		private TextBox textBox_key;
		private Microsoft.WindowsCE.Forms.InputPanel inputPanel1;
		private Button button1;
		private optionForm m_form_settings;
		private Form1 m_form;
		private ImageButton keyboardKnap;
		/// <summary>
		/// Written by textBox_key_KeyDown and read by textBox_key_KeyPress for the same key, so it
		/// relies on KeyDown firing first.
		/// </summary>
		private bool nonNumberEntered = false;
		
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.textBox_company = new System.Windows.Forms.TextBox();
			this.textBox_key = new System.Windows.Forms.TextBox();
			this.inputPanel1 = new Microsoft.WindowsCE.Forms.InputPanel();
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(14, 11);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(100, 20);
			this.label1.Text = "Company name:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(14, 67);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(100, 20);
			this.label2.Text = "License key:";
			// 
			// textBox_company
			// 
			this.textBox_company.Location = new System.Drawing.Point(14, 34);
			this.textBox_company.Name = "textBox_company";
			this.textBox_company.Size = new System.Drawing.Size(205, 21);
			this.textBox_company.TabIndex = 3;
			// 
			// textBox_key
			// 
			this.textBox_key.Location = new System.Drawing.Point(14, 90);
			this.textBox_key.Name = "textBox_key";
			this.textBox_key.Size = new System.Drawing.Size(205, 21);
			this.textBox_key.TabIndex = 4;
			this.textBox_key.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBox_key_KeyDown);
			this.textBox_key.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBox_key_KeyPress);
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(108, 127);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(111, 20);
			this.button1.TabIndex = 7;
			this.button1.Text = "Save and close";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// license_form
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(240, 294);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.textBox_key);
			this.Controls.Add(this.textBox_company);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.MinimizeBox = false;
			this.Name = "license_form";
			this.Text = "license";
			this.ResumeLayout(false);
		}
		public license_form(Form1 form, optionForm settings)
		{
			m_form = form;
			m_form_settings = settings;
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			FormBorderStyle = FormBorderStyle.FixedDialog;
			WindowState = FormWindowState.Normal;
			TopMost = true;
			// Stretches the form from the top of the working area to the bottom of the screen,
			// e.g. 320 - 26 = 294 pixels.
			Height = Screen.PrimaryScreen.Bounds.Height - Screen.PrimaryScreen.WorkingArea.Top;
			Width = Screen.PrimaryScreen.WorkingArea.Size.Width;
			MaximizeBox = false;
			MinimizeBox = false;
			load_data();
			keyboardKnap=new ImageButton();
			bool showLargeButtons=false;
            Rectangle rect=ClientRectangle;
			// A client area wider than 400 pixels selects the larger keyboard image.
			if (rect.Width>400)
			 showLargeButtons=true;
			if (showLargeButtons)
				keyboardKnap.Image =new Bitmap(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("mTelnet.images.keyboard66.gif"));
			else
				keyboardKnap.Image =new Bitmap(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("mTelnet.images.keyboard33.gif"));
			// Centres the button on m_form.screen_width and sits it 10 pixels above the bottom
			// edge, e.g. (240 - 33) / 2 = 103 for x.
			keyboardKnap.Location = new System.Drawing.Point((m_form.screen_width-keyboardKnap.Image.Width)/2, ClientRectangle.Height - (keyboardKnap.Image.Height+10));
			keyboardKnap.Size = new System.Drawing.Size(keyboardKnap.Image.Width, keyboardKnap.Image.Height);
			keyboardKnap.Click+=new EventHandler(keyboardknap_click);
			this.Controls.Add(keyboardKnap);
			keyboardKnap.BringToFront();
			inputPanel1.Enabled = true;
			textBox_company.Focus();
		}
		/// <summary>
		/// Saving runs here rather than in button1_Click, so any close stores the values and shows
		/// the result message.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			inputPanel1.Enabled = false;
			save_data();
			base.OnClosed(e);
		}
		private void button1_Click(object sender, EventArgs e)
		{
			Close();
		}
		private void keyboardknap_click(object sender, System.EventArgs e) 
		{
			if(!inputPanel1.Enabled) 
			{
				inputPanel1.Enabled = true;
			}
			else 
			{
				inputPanel1.Enabled = false;
			}
		}
		private void load_data()
		{
			textBox_company.Text = m_form.param_company;
			textBox_key.Text = m_form.param_lickey;
		}

		private void save_data()
		{
			m_form.param_company = textBox_company.Text;
			m_form.param_lickey = textBox_key.Text;
			m_form.check_license();
			if (m_form.license_ok)
			{
				MessageBox.Show("License key has been accepted");
			}
			else
			{
				MessageBox.Show("Wrong license key. Check the spelling!");
			}
			// The registry is written whether the key was accepted or not.
			m_form.save_registry();
		}
		private void textBox_key_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Digits, on the top row or the keypad, and Back pass; KeyPress refuses any other key.
			nonNumberEntered = !((e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9)
				|| (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9)
				|| e.KeyCode == Keys.Back);
		}

		private void textBox_key_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Marking the event handled keeps the refused character out of the text box.
			if(nonNumberEntered == true) 
			{
				// Stop the character from being entered into the control since it is non-numerical.
				e.Handled = true;
			}			
		}
	}
}
