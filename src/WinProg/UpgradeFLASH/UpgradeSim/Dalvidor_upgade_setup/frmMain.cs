/*
 * Loads an embedded binary image, shows its size and checksum, and on a button press runs a
 * `Programmer` on a background thread over a serial port. The port name and stop-bit count are
 * kept in the current user's registry and pushed into the `Programmer` whenever they change. When
 * the `Programmer` raises `OnProg`, the button is re-enabled and, if `bRecAudio` is set,
 * `RecAudio` plays wav files through `MCIAudio`. `Calibrate` loops a wav on the window thread
 * until a stop is requested. The flags `bRecInProgress` and `bStopPlay` link the button, the close
 * handler and these playback loops: while a loop runs, the button only asks it to stop, and
 * closing waits for it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;


namespace MicroUpgrade
{
	/// <summary>
	/// Summary description for frmMain.
	/// </summary>
	public class frmMain : System.Windows.Forms.Form
	{
        private System.Windows.Forms.Button btnProg;
		private System.Windows.Forms.Label lblLog;
		private System.Windows.Forms.Label lblProgram;
		private System.Windows.Forms.Label lblPort;
		private LabelRaised lblRecInfo;
		private System.Windows.Forms.ProgressBar prgLog;
		private System.Windows.Forms.MainMenu mnuMain;
		private System.Windows.Forms.MenuItem mnuOption;
		private System.Windows.Forms.MenuItem mnuRecAudio;
		private System.Windows.Forms.MenuItem mnuFlashProgram;
		private System.Windows.Forms.MenuItem mnuComSetting;
		private System.Windows.Forms.MenuItem mnuComName;
		private System.Windows.Forms.MenuItem mnuStopBits;
		private System.Windows.Forms.MenuItem mnuStopBit1;
		private System.Windows.Forms.MenuItem mnuStopBit2;
		private System.Windows.Forms.MenuItem mnuSep;
		private System.Windows.Forms.MenuItem mnuCalibrate;
		private System.Windows.Forms.MenuItem mnuExit;
		private System.Windows.Forms.MenuItem mnuHelp;

		/// <summary>
		/// Serial port name: read from the registry value "ComPort" in Load, defaulting to COM1,
		/// and changed only through the settings dialog, which also copies it to `prog`.
		/// </summary>
		private string _PortName;
		/// <summary>
		/// Bytes of the "BinMaster" resource, filled by `LoadMaster`; they must be loaded before
		/// `prog` is built, because the constructor receives them.
		/// </summary>
		private byte[] binfile;
		private Programmer prog;
		/// <summary>
		/// Thread running the programmer's work; the close handler aborts it if one was ever
		/// started.
		/// </summary>
		private Thread tr;
		private bool bStart;
		private bool bRecAudio;
		private bool bProgramFlash;
		/// <summary>
		/// True while `Calibrate` or `RecAudio` is looping; during that time `btnProg_Click` sets
		/// `bStopPlay` instead of starting programming.
		/// </summary>
		private bool bRecInProgress;
		/// <summary>
		/// Set when a programming run starts and cleared by the first `OnProg` event afterwards, so
		/// any later events from the same run are ignored.
		/// </summary>
		private bool bProgramInProgress;
		private bool bStopPlay;
		/// <summary>
		/// Set when the window is asked to close during calibration; `Calibrate` calls `Close`
		/// again once its loop ends.
		/// </summary>
		private bool bClose;
		private MCIAudio mciplayer;

		/// <summary>
		/// Registry key opened writable in Load; every later setting change writes through it, so
		/// no handler that uses it may run before Load.
		/// </summary>
		private Microsoft.Win32.RegistryKey rk;

		/// <summary>
		/// The controls are created before `InitializeComponent` because that method only sets
		/// properties on the existing fields and adds them to the form.
		/// </summary>
		public frmMain()
		{
			mnuMain = new MainMenu();
			mnuOption = new MenuItem();
			mnuRecAudio = new MenuItem();
			mnuFlashProgram = new MenuItem();
			mnuComSetting = new MenuItem();
			mnuComName = new MenuItem();
			mnuStopBits = new MenuItem();
			mnuStopBit1 = new MenuItem();
			mnuStopBit2 = new MenuItem();
			mnuExit = new MenuItem();
			mnuSep = new MenuItem();
			mnuCalibrate = new MenuItem();
			mnuHelp = new MenuItem();

			btnProg = new Button();
			lblLog = new Label();
			lblProgram = new Label();
			lblPort = new Label();
			lblRecInfo = new LabelRaised();
			prgLog = new ProgressBar();

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			mnuHelp.Click += new System.EventHandler(mnuHelp_Click);
			mnuExit.Click += new System.EventHandler(mnuExit_Click);
			mnuComName.Click += new System.EventHandler(mnuComName_Click);
			mnuStopBit1.Click += new System.EventHandler(mnuStopBits_Click);
			mnuStopBit2.Click += new System.EventHandler(mnuStopBits_Click);
			mnuRecAudio.Click += new System.EventHandler(mnuOptions_Click);
			mnuFlashProgram.Click += new System.EventHandler(mnuOptions_Click);
			mnuCalibrate.Click += new System.EventHandler(mnuCalibrate_Click);
			btnProg.Click += new System.EventHandler(btnProg_Click);
			Load += new System.EventHandler(frmMain_Load);
			Closing += new System.ComponentModel.CancelEventHandler(frmMain_Close);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		/// <summary>
		/// Builds the menu tree: Options holds the COM port submenu (select port, and stop bits
		/// with items 1 and 2), a separator and Exit, followed by Help. It then lays out the
		/// labels, a hidden progress bar with range 0–30 and the button on a fixed-size form.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			//
			// MainMenu
			//
			mnuOption.Text = "Opzioni";
			//
			// sottomenu 
			//
			mnuFlashProgram.Text = "Programmazione Flash";
			mnuRecAudio.Text = "Rec Audio";
			//
			// sottomenu 
			//
			mnuComSetting.Text = "Porta COM";
			//
			// sottomenutendina
			//
			mnuComName.Text = "Seleziona porta";
			//
			// sottomenutendina
			//
			mnuStopBits.Text = "Bit di stop";
			//
			// sottomenu
			//
			mnuStopBit1.Text = "1";
			//
			// sottomenu
			//
			mnuStopBit2.Text = "2";
			//
			//aggiungo le due tendine al sottomenu
			//
			mnuStopBits.MenuItems.Add(mnuStopBit1);
			mnuStopBits.MenuItems.Add(mnuStopBit2);
			//
			//aggiungo le tendine al sottomenu
			//
			mnuComSetting.MenuItems.Add(mnuComName);
			mnuComSetting.MenuItems.Add(mnuStopBits);
			//
			// separatore
			//
			mnuSep.Text = "-";
			//
			// uscita
			//
			mnuExit.Text = "Esci";
            //
            // Calibrazione audio
            //
            mnuCalibrate.Text = "Calibrazione audio";
			//
			//separo il menù prima dell'uscita
			//
			mnuOption.MenuItems.Add(mnuComSetting);

			mnuOption.MenuItems.Add(mnuSep);
			mnuOption.MenuItems.Add(mnuExit);

			mnuHelp.Text = "Aiuto";
			//
			// aggiungo i due sottomenù al menù principale
			//
			mnuMain.MenuItems.Add(mnuOption);
			mnuMain.MenuItems.Add(mnuHelp);
			//
			// lblProgram
			//
			lblProgram.Size = new Size(450, 20);
			lblProgram.Location = new Point(3,272);
			lblProgram.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			lblProgram.TextAlign = ContentAlignment.MiddleLeft;
			lblProgram.Text = "";
			//
			// lblPort
			//
			lblPort.Size = new Size(85, 20);
			lblPort.Location = new Point(455,272);
			lblPort.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			lblPort.TextAlign = ContentAlignment.MiddleLeft;
			lblPort.Text = "";
			//
			// lblLog
			//
			lblLog.Size = new Size(525, 25);
			lblLog.Location = new Point(10, 50);
			lblLog.Font = new System.Drawing.Font(FontFamily.GenericMonospace, 9, FontStyle.Bold);
			lblLog.TextAlign = ContentAlignment.MiddleCenter;
            lblLog.Text = "";
			//
			//lblRecInfo
			//
			lblRecInfo.Size = new System.Drawing.Size(470, 30);
			lblRecInfo.Location = new Point(10, 235);
			lblRecInfo.Font = new Font(lblRecInfo.Font.FontFamily, 10, FontStyle.Bold);
			lblRecInfo.TextAlign = ContentAlignment.MiddleCenter;
			lblRecInfo.Text = "";
			//
			// prgLog
			//
			prgLog.Size = new Size(405, 20);
			prgLog.Location = new Point(70, 100);
			prgLog.Minimum = 0; prgLog.Maximum = 30;
			prgLog.Visible = false;
            //
            // btnProg
            //
            btnProg.Size = new Size(100, 25);
            btnProg.Location = new System.Drawing.Point(225, 200);
            btnProg.Text = "Aggiorna";
			//
			// FrmMain
			//
			this.Menu = mnuMain;
			this.Controls.Add(btnProg);
			this.Controls.Add(prgLog);
			this.Controls.Add(lblLog);
			this.Controls.Add(lblProgram);
			this.Controls.Add(lblPort);
			this.Controls.Add(lblRecInfo);

			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.Size = new System.Drawing.Size(550, 350);
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Prova";

			this.ResumeLayout(true);
		}

		/// <summary>
		/// Windows Forms needs a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		public static void Main() 
		{
			Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new frmMain());
		}

		/// <summary>
		/// The order matters: settings are read first, then the title comes from the resources,
		/// then `LoadMaster` fills `binfile`, and only then is `Programmer` built from the port
		/// name and that image.
		/// </summary>
		private void frmMain_Load(object sender, EventArgs e)
		{
			String sValue;
            
			bRecAudio = false; bProgramFlash = true;
			lblRecInfo.Hide();
            // Centres the label horizontally; for example, a form width of 550 and a label width
            // of 470 give Left = 40.
            lblRecInfo.Left = (Width-lblRecInfo.Width)/2;

            // Opened writable so that missing defaults, and later menu choices, can be stored; the
            // key is created on first run.
            rk = Registry.CurrentUser.OpenSubKey(@"Software\Dalvidor\Upgrade", true);
            if (rk == null)
                rk = Registry.CurrentUser.CreateSubKey(@"Software\Dalvidor\Upgrade");
            // A missing value is written back with its default, so after the first run both values
            // always exist.
            sValue = (String)rk.GetValue("ComPort");
            if (sValue == null)
            {
                sValue = "COM1";
                rk.SetValue("ComPort", sValue);
            }
			_PortName = sValue; lblPort.Text = String.Format("Porta {0}", _PortName);

            sValue = (String)rk.GetValue("StopBits");
            if (sValue == null)
            {
                sValue = "2";
                rk.SetValue("StopBits", sValue);
            }
			// Only the stored text "1" selects one stop bit; any other value, including "2",
			// checks the second item.
			if (mnuStopBit1.Text.Equals(sValue))
				mnuStopBit1.Checked = true;
			else
				mnuStopBit2.Checked = true;

			bRecAudio = false; bProgramFlash = true;
			if (!bProgramFlash)
				btnProg.Text = "Rec Audio";
			bRecInProgress = false;
			mnuRecAudio.Checked = bRecAudio;
			mnuFlashProgram.Checked = bProgramFlash;

			// The same "BinProg" resource set supplies the program name and version for the title
			// and, in `LoadMaster`, the binary image.
			ResourceManager resourceManager = new ResourceManager("BinProg", Assembly.GetExecutingAssembly());
			string Name=resourceManager.GetString("Programma");
			string Version=resourceManager.GetString("Versione");
			this.Text = String.Format("Aggiornamento << {0} ver. {1} >>", Name, Version);

            LoadMaster();

			// Carico le informazioni del Device
			prog = new Programmer(_PortName, binfile, null, lblLog);
			if (mnuStopBit1.Checked)
				prog.StopBits = System.IO.Ports.StopBits.One;
			else
				prog.StopBits = System.IO.Ports.StopBits.Two;
			prog.Index = 1;
			prog.ProgressBar = prgLog;
			// la barra nascosta non ha ancora l'handle: lo creo nel thread della finestra, altrimenti
			// sotto Mono lo crea il thread di programmazione e il secondo aggiornamento resta bloccato
			IntPtr hPrgLog = prgLog.Handle;
			prog.OnProg += new ProgEventHandler(prog_OnProg);

			// creo il lettore audio
			mciplayer = new MCIAudio();
			// The player's end-of-play notification is shown as text in `lblLog` by
			// `mciplayer_OnEndPlay`.
			mciplayer.OnMciEndPlay +=new MciEventHandler(mciplayer_OnEndPlay);
		}

		private void frmMain_Close(object sender, CancelEventArgs e)
		{
			// While playback is looping, the button click only sets `bStopPlay`; the loop then
			// pumps messages every 100 ms until the playback loop clears `bRecInProgress`.
			if (bRecInProgress)
			{
				btnProg.PerformClick();
				// la calibrazione suona nel thread della finestra, sotto questo evento: chiudo alla sua fine
				if (mnuCalibrate.Checked) { bClose = true; e.Cancel = true; return; }
				while (bRecInProgress)
				{
					Thread.Sleep(100);
					Application.DoEvents();
				}
			}
			if (tr != null) tr.Abort();
		}

		private void mnuHelp_Click(object sender, EventArgs e)
		{
			//stringa di aiuto dove si spiega come funziona la macchina
			string cIstruzioni= "Collegare la scheda da aggiornare (spenta) al PC tramite il cavo seriale di programmazione.\n";
			cIstruzioni+="Cliccare sul pulsante Aggiorna e seguire le istruzioni a video.\n\n";
			MessageBox.Show(cIstruzioni ,"Istruzioni preliminari per l'aggiornamento");

		}
		
		private void mnuExit_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Only an OK result changes anything; the new name is then persisted, displayed and copied
		/// into the programmer.
		/// </summary>
		private void mnuComName_Click(object sender, EventArgs e)
		{
			frmSetting frm = new frmSetting();

			frm.PortName = _PortName;
			frm.ShowDialog();
			if (frm.DialogResult == DialogResult.OK)
			{
				_PortName = frm.PortName;
				rk.SetValue("ComPort", _PortName);
				lblPort.Text = String.Format("Porta {0}", _PortName);
				prog.PortName = _PortName;

			}
		}

		private void mnuCalibrate_Click(object sender, EventArgs e)
		{
			if (!bRecInProgress)
				Calibrate();
		}

		/// <summary>
		/// Both stop-bit items share this handler and act like radio buttons. Clicking the item
		/// that is already checked does nothing; otherwise its text, "1" or "2", is stored, which
		/// is exactly what Load compares against.
		/// </summary>
		private void mnuStopBits_Click(object sender, EventArgs e)
		{
			MenuItem mnu = (MenuItem)sender;

			if (mnu.Checked)
				return;

			mnuStopBit1.Checked = false; mnuStopBit2.Checked = false;
			mnu.Checked = true;
			rk.SetValue("StopBits", mnu.Text);
			if (mnuStopBit1.Checked)
				prog.StopBits = System.IO.Ports.StopBits.One;
			else
				prog.StopBits = System.IO.Ports.StopBits.Two;
		}

		private void mnuOptions_Click(object sender, EventArgs e)
		{
			if (sender == mnuRecAudio)
			{

			}
			else if (sender == mnuFlashProgram)
			{

			}
		}

        // premendo il pulsante Programma parte il processo di programmazione
		private void btnProg_Click(object sender, EventArgs e)
		{
			// While playback is looping, the button acts as a stop request. It stays disabled
			// until the loop finishes and enables it again.
			if (bRecInProgress)
			{
				btnProg.Enabled = false;
				bStopPlay = true;
				return;
			}

			if (bProgramFlash)
			{
				prgLog.Visible = false;
				bProgramInProgress = true; bStart = true;
				if (bStart)
				{
				}

				//testo il mio messagebox per sapere se l'utente ha cliccato il pulsante cancella, in tal caso esco
				String cIstruzioni = "Collegare la scheda spenta al PC tramite il cavo di programmazione.";
				cIstruzioni += "\r\nAccendere la scheda.\r\n\r\n\r\n\r\n";
				//Pulsante pieno di Ok e Cancel 
				DialogResult dlgres = MessageBox.Show(cIstruzioni, "Avviso", MessageBoxButtons.OKCancel);
				if (dlgres == DialogResult.Cancel) 
				{
					return;
				}
				// `StartSlave` follows the audio-recording flag, which Load sets to false.
				prog.StartSlave = bRecAudio;
				// The programming work runs off the window thread; the button stays disabled until
				// `OnProg` is handled.
				tr = new Thread(new ThreadStart(prog.AutoProgramming));
				tr.Start();
				btnProg.Enabled = false;
				return;
			}

			// Reached only when `bProgramFlash` is false. It runs `SendEndProgramming` on its own
			// thread and leaves the button enabled.
			if (bRecAudio)
			{
				bProgramInProgress = true; bStart = true;

				tr = new Thread(new ThreadStart(prog.SendEndProgramming));
				tr.Start();
				return;
			}

		}

		/// <summary>
		/// Only the first event after a start is acted on: it re-enables the button and, if audio
		/// recording is selected, plays the recording sequence.
		/// </summary>
		private void prog_OnProg(object sender, bool bState)
		{
			if (!bProgramInProgress) return;

			bProgramInProgress = false;
			btnProg.Enabled = true;

			if (!bRecAudio) return;

			RecAudio();
		}

		/// <summary>
		/// Loops `Calibra.wav` until `bStopPlay` is set. Each play is polled every 100 ms, with
		/// `DoEvents` so that button and close clicks are still handled. `Monitor.Wait` needs the
		/// lock on this and serves as a timed pause.
		/// </summary>
		private void Calibrate()
		{
            mnuCalibrate.Checked = true;
            lblRecInfo.Show(); lblRecInfo.BringToFront();
			lblRecInfo.Text = "Calibrazione audio......"; 
			btnProg.Text = "Stop Audio";
            bRecInProgress = true; bStopPlay = false;
            mciplayer.Open("Calibra.wav");
            lock (this)
            {
                while (!bStopPlay)
                {
                    mciplayer.Play();

                    while (mciplayer.Status() != "stopped")
                    {
                        Application.DoEvents();
                        Monitor.Wait(this, 100);
                        if (bStopPlay) mciplayer.Stop();
                    }

                }
            }
			mciplayer.Close();
			lblRecInfo.Hide();
			lblRecInfo.Text = "";
			mnuCalibrate.Checked = false;
			btnProg.Enabled = true;
			// Restores the button caption for the selected mode; since `bProgramFlash` is true
			// here, the caption becomes "Programma".
			if (bProgramFlash)
				btnProg.Text = "Programma";
			else
				btnProg.Text = "Rec Audio";
			bStopPlay = false; bRecInProgress = false;
			// Completes a close that was cancelled while calibration was running.
			if (bClose) Close();
		}

		/// <summary>
		/// Plays `Amica.wav` and once per second refreshes the label with the total duration and
		/// the current position. Playback stops when the position string equals the duration string
		/// or a stop is requested. If it was not stopped, `Camp.wav` then plays up to 20 times.
		/// </summary>
		private void RecAudio()
		{
			lblRecInfo.Show();
			btnProg.Text = "Stop Audio";
			bRecInProgress = true; bStopPlay = false;
			mciplayer.Open("Amica.wav");
			mciplayer.Play();
			string totalDevLen = mciplayer.Duration;
			lblRecInfo.Text = String.Format("Registrazione audio (durata totale {0}) .................. 00:00", totalDevLen);
			// mentre il file wav viene riprodotto stoppo il flusso dell'esecuzione finchè il file non ha terminato la riproduzione
            lock (this)
            {
                while (mciplayer.Status() != "stopped")
                {
                    Monitor.Wait(this, 1000);
                    Application.DoEvents();
                    string curposlen = mciplayer.Position;
                    lblRecInfo.Text = String.Format("Registrazione audio (durata totale {0}) .................. {1}", totalDevLen, curposlen);
                    // Position and duration are compared as the strings the player returns, not as
                    // numbers.
                    if (curposlen.Equals(totalDevLen) || bStopPlay) mciplayer.Stop();
                }
            }
            mciplayer.Close();
			// After a stop request, the sampling file is skipped entirely.
			if (!bStopPlay)
			{
				mciplayer.Open("Camp.wav");
                // alla fine riproduco il file di campionamento fino a 20 volte
				int Nrip=0;
                lock (this)
                {
                    while (Nrip < 20 && !bStopPlay)
                    {
                        mciplayer.Play();

                        while (mciplayer.Status() != "stopped")
                        {
                            Application.DoEvents();
                            Monitor.Wait(this, 100);
                            if (bStopPlay) mciplayer.Stop();
                        }
                        Nrip++;
                    }

                }
			}
			lblRecInfo.Text = "";
			btnProg.Enabled = true;
			if (bProgramFlash)
				btnProg.Text = "Programma";
			else
				btnProg.Text = "Rec Audio";
            bRecInProgress = false; lblRecInfo.Hide();
		}

		private void mciplayer_OnEndPlay(object sender,string strState) 
		{
			lblLog.Text = strState;
		}

        # region LoadMaster carica il file bin da trasmettere

        /// <summary>
        /// Loads the embedded image and shows its length together with a simple checksum.
        /// </summary>
        private void LoadMaster()
		{

			ResourceManager resourceManager = new ResourceManager("BinProg", Assembly.GetExecutingAssembly());
			binfile = (byte[])resourceManager.GetObject("BinMaster");

			// calcolo il checksum
			int cks = 0;
			// The checksum is the plain sum of the unsigned bytes in an int. For example, bytes
			// 0x10, 0xFF and 0x01 sum to 0x110, which is shown as "110".
			for (int i = 0; i < binfile.Length; i++)
			{
				cks += binfile[i];
			}
			// The "x" format gives lowercase hex, which `ToUpper` then converts, so 0xab0 is shown
			// as "AB0".
			String strcks = String.Format("{0:x}", cks);
			lblProgram.Text = String.Format("File di aggiornamento: dim {0} bytes - cks {1}", binfile.Length.ToString(), strcks.ToUpper());
		}
        #endregion
    }

}
