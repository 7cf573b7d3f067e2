/*
 * Shows a fixed dialog for choosing a serial port, listed from the system's ports or typed by
 * hand; OK closes it only when the trimmed name is non-empty, and the caller then reads PortName.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace MicroUpgrade
{
	/// <summary>
	/// Finestra di scelta della porta seriale.
	/// </summary>
	public class frmSetting : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblPortName;
		private System.Windows.Forms.ComboBox cmbPortName;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		public frmSetting()
		{
			lblPortName = new Label();
			cmbPortName = new ComboBox();
			btnOK = new Button();
			btnCancel = new Button();

			InitializeComponent();

			// OK has no preset DialogResult, so this handler alone decides whether the dialog
			// closes.
			btnOK.Click += new System.EventHandler(btnOK_Click);
		}

		public string PortName
		{
			// A spaces-only entry trims to empty and keeps the dialog open.
			get {return cmbPortName.Text.Trim();}
			set {cmbPortName.Text = value;}
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			//
			// lblPortName
			//
			lblPortName.Size = new Size(50, 20);
			lblPortName.Location = new Point(10, 15);
			lblPortName.TextAlign = ContentAlignment.MiddleLeft;
			lblPortName.Text = "Porta";
			//
			// cmbPortName: le porte del sistema, oppure il nome scritto a mano
			//
			cmbPortName.Size = new Size(200, 20);
			cmbPortName.Location = new Point(60, 15);
			cmbPortName.DropDownStyle = ComboBoxStyle.DropDown;
			cmbPortName.Items.AddRange(SerialPort.GetPortNames());
			//
			// btnOK
			//
			btnOK.Size = new Size(80, 25);
			btnOK.Location = new Point(60, 55);
			btnOK.Text = "OK";
			//
			// btnCancel
			//
			btnCancel.Size = new Size(80, 25);
			btnCancel.Location = new Point(160, 55);
			btnCancel.Text = "Annulla";
			btnCancel.DialogResult = DialogResult.Cancel;
			//
			// frmSetting
			//
			this.Controls.Add(lblPortName);
			this.Controls.Add(cmbPortName);
			this.Controls.Add(btnOK);
			this.Controls.Add(btnCancel);
			this.AcceptButton = btnOK;
			this.CancelButton = btnCancel;

			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.ClientSize = new System.Drawing.Size(280, 95);
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Porta COM";

			this.ResumeLayout(true);
		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			// senza il nome della porta la finestra resta aperta
			if (PortName.Length > 0)
				DialogResult = DialogResult.OK;
		}
	}
}
