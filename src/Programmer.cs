/*
 * Drives a device firmware update over a serial port at 38400 baud. AutoProgramming opens the port
 * and runs a fixed sequence of steps (handshake, erase, blank check, BLJB check, programming,
 * read-back verify, BSB reset, lock, reset) and stops at the first failure. Each step sends a
 * frame built by WriteComm, which hex-encodes bytes after a ':' and adds a trailing checksum. The
 * step then spins, pumping Application.DoEvents, until the shared iStato field leaves that step's
 * wait state. iStato changes when the reply collected in sbRisposta matches an expected ending, or
 * when the one-shot timer's TimerProc turns any non-StandBy state into Timeout. Messages and
 * progress reach the label and progress bar through Control.Invoke, and the outcome is reported
 * through the OnProg event as a boolean.
 */
using System;
using System.IO.Ports;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.Threading;

namespace MicroUpgrade
{
	/// \brief Programmer è la classe in cui si sviluppano le funzioni di programmazione del dispositivo tramite porta seriale.
	public class Programmer
	{
		/// \brief I parametri di connessione.
		private System.IO.Ports.SerialPort sp;
		private int _Index;
		/// <summary>
		/// Handlers for OnProg, raised with true when the whole sequence ends and with false when a
		/// step fails.
		/// </summary>
		private ProgEventHandler h;
		/// <summary>
		/// Adding and removing handlers is serialized with lock(this); the raising sites read h
		/// without the lock and check it for null first.
		/// </summary>
		public event ProgEventHandler OnProg{
			add { lock(this){ h+=value; }}
			remove{ lock(this){ h-=value; }}
		}

		/// <summary>
		/// Holds the message of the last exception caught in WriteComm.
		/// </summary>
		private String strLogTest;
		/// <summary>
		/// State of the current step, shared across threads: the wait loops poll it, reply parsing
		/// sets StandBy or Error, and TimerProc sets Timeout from a timer thread.
		/// </summary>
		private Programmer.StatoConnessione iStato;
		/// <summary>
		/// Must be assigned through the ProgressBar property before AutoProgramming, because
		/// QuickProgramming and Verify invoke on it.
		/// </summary>
		private ProgressBar _prgLog;
		private Label _lblLog;
		private bool _StartSlave;
		/// <summary>
		/// One-shot timeout timer. Each wait arms it with Change(dueTime, Infinite) and disarms it
		/// with Change(Infinite, 1000), so the period never takes effect.
		/// </summary>
		private System.Threading.Timer time;
		/// <summary>
		/// Reply text collected since the last WriteComm, which empties it before every send.
		/// </summary>
		private StringBuilder sbRisposta;
		/// <summary>
		/// Working copy of the master image, refilled from binfileM at each AutoProgramming run;
		/// QuickProgramming and Verify read from it.
		/// </summary>
		private byte[] binfile;
		private byte[] binfileM;
		private byte[] binfileS;

		/// <summary>
		/// Copies both images, so later changes to the caller's arrays do not reach a run. The
		/// second image may be null and is then left unset, while the first is dereferenced and
		/// must not be null.
		/// </summary>
		public Programmer(String strPortName, byte[] pbinfile, byte[] pbinfileS, Label plblLog)
		{
			strLogTest=null;
			iStato=Programmer.StatoConnessione.StandBy;
			_StartSlave=false;
			_Index=1;

			_lblLog=plblLog;

			binfileM=new byte[pbinfile.Length];
			pbinfile.CopyTo(binfileM,0);
			
			if(pbinfileS!=null) {
				binfileS=new byte[pbinfileS.Length];
				pbinfileS.CopyTo(binfileS,0);
			}
						
			sbRisposta=new StringBuilder();
			
			sp=new SerialPort();
			sp.PortName=strPortName;
			sp.BaudRate=38400;
			sp.Handshake=Handshake.None;
			sp.DtrEnable=true;
			sp.StopBits=StopBits.One;
			sp.Parity=Parity.None;
			
			// The timer is created disarmed: an infinite due time means TimerProc runs only after
			// a step arms it.
			time=new System.Threading.Timer(new System.Threading.TimerCallback(TimerProc));
		    time.Change(Timeout.Infinite,1000);	
		}
		
		public StopBits StopBits
		{
			set
			{
				// A value set while the port is open is dropped without notice.
				if(!sp.IsOpen)
					sp.StopBits=value;
			}
		}
		
		public String PortName
		{
			get {return sp.PortName;}
			set
			{
				// As with StopBits, a new name is taken only while the port is closed.
				if(!sp.IsOpen)
					sp.PortName=value;
			}
		}
		
		public Label Label
		{
			get {return _lblLog;}
		}
		public ProgressBar ProgressBar
		{
			get {return _prgLog;}
			set {_prgLog=value;}
		}
		public int Index
		{
			get {return _Index;}
			set {_Index=value;}
		}
		public bool StartSlave
		{
			get {return _StartSlave;}
			set {_StartSlave=value;}
		}
		/// <summary>
		/// These helpers touch the controls directly; the rest of the class calls them through
		/// Invoke with the matching delegate.
		/// </summary>
		public void SetText(string strParam)
		{
			Label.Text=strParam;
		}
		public void AddText(string strParam)
		{
			Label.Text+=strParam;
		}
		public void SetMaxValue(int iParam)
		{
			ProgressBar.Maximum=iParam;
		}
		public void SetValue(int iParam)
		{
			ProgressBar.Value=iParam;
		}
		public void SetForeColor(Color cParam)
		{
			Label.ForeColor=cParam;
		}
		/// <summary>
		/// Value may not exceed Maximum. The maxValue used by QuickProgramming and Verify leaves
		/// room for one step per 20 blocks.
		/// </summary>
		public void IncValue()
		{
			ProgressBar.Value+=1;
		}
		public void ModifyVisibleStatus(bool bParam)
		{
			ProgressBar.Visible=bParam;
		}
		/// <summary>
		/// Wrapper per l'evento di fine programmazione completa.
		/// </summary>
		public void SendEndProgramming() {
			// Blocks the calling thread for 500 ms before reporting success to OnProg.
			Thread.Sleep(500);
			if (h!=null) h(this,true);
		}
		
		/// <summary>
		/// The steps run in a fixed order, and the first failure closes the port and raises OnProg
		/// with false. The calling thread stays in this method for the whole run, and DoEvents
		/// pumps messages during every wait.
		/// </summary>
		public void AutoProgramming()
		{			
			DelegateBoolParameter delProgBarVisible=new DelegateBoolParameter(ModifyVisibleStatus);
			DelegateStringParameter delSetText=new DelegateStringParameter(SetText);
			DelegateColorParameter delSetForeColor=new DelegateColorParameter(SetForeColor);
			
			// Resets the label colour that a previous failure or timeout turned red.
			Label.Invoke(delSetForeColor, Control.DefaultForeColor);
			
			sp.DtrEnable=true;
			//Apertura porta seriale
			if(!sp.IsOpen)
			{
				try {
					// If opening fails, OnProg reports false and no step runs.
					sp.Open();
					Label.Invoke(delSetText, "Porta aperta.");
				}
				catch(Exception){
					sp.DtrEnable=true;
					Label.Invoke(delSetForeColor, Color.DarkRed);
					Label.Invoke(delSetText, "Errore apertura porta.");
					if (h!=null) h(this,false);
					return;
				}
			}
			
			if(sp.IsOpen) {
				// Fresh copy of the master image for this run, so the working buffer always starts
				// from what the constructor received.
				binfile=new byte[binfileM.Length];
				binfileM.CopyTo(binfile,0);
				
					//Inizializzazione
					if(!Init()) {
						// A failed handshake is retried once after a 1 s pause; only the second
						// failure aborts the run.
						Label.Invoke(delSetForeColor, Control.DefaultForeColor);
						sp.DtrEnable=true;
						WaitFor(1000);
						if(!Init()) {
    						Console.WriteLine("##)Errore di inizializzazione.");
    						Console.WriteLine("##)Esecuzione interrotta...");
    						ClosePort();
							if (h!=null) h(this,false);
    						return;
						}
					}

					//Cancellazione
					if(!FullErase()) {
    					Console.WriteLine("##)Errore cancellazione.");
    					Console.WriteLine("##)Esecuzione interrotta...");
    					ClosePort();
						if (h!=null) h(this,false);
    					return;
					}

					//Blank check
					if(!BlankCheck(0x7F,0xFF)) {
    					// BlankCheck or TimerProc has already put the failure text on the label,
    					// so only the abort line goes to the console.
    					Console.WriteLine("##)Esecuzione interrotta...");
    					ClosePort();
						if (h!=null) h(this,false);
    					return;
					}

					//Disciplino !BLJB	
					if(!SetBljb()) {
    					Console.WriteLine("##)Errore rimozione BLJB.");
    					Console.WriteLine("##)Esecuzione interrotta...");
    					ClosePort();
						if (h!=null) h(this,false);
    					return;
					}
					
					//Programmazione
					if(!QuickProgramming()) {
    					Console.WriteLine("##)Errore programmazione.");
    					Console.WriteLine("##)Esecuzione interrotta...");
    					ClosePort();
						if (h!=null) h(this,false);
    					return;
					}
				
				{
					//Verifica programma
					if(!Verify()) {
    					Console.WriteLine("##)Errore verifica programmazione.");
    					Console.WriteLine("##)Esecuzione interrotta...");
    					ClosePort();
						if (h!=null) h(this,false);
    					return;
					}

					ProgressBar.Invoke(delProgBarVisible, false);
				}
				
				{					
					//Reset BSB
					if(!ClearBSB()) {
						Console.WriteLine("##)Errore reset BSB MASTER.");
						Console.WriteLine("##)Esecuzione interrotta...");
						ClosePort();
						if (h!=null) h(this,false);
						return;
					}
					
					//Forzo lock
					if(!SetLock()) {
						Console.WriteLine("##)Errore lock MASTER.");
						Console.WriteLine("##)Esecuzione interrotta...");
						ClosePort();
						if (h!=null) h(this,false);
						return;
					}
					
					//Reset
					if(!HardwareReset(false)) {
						// HardwareReset(false) also runs a new handshake and sends a second start
						// frame; the true case would return after the first frame.
						Console.WriteLine("##)Errore start MASTER.");
						Console.WriteLine("##)Esecuzione interrotta...");
						ClosePort();
						if (h!=null) h(this,false);
						return;
					}
				}
				
			  	try {
					sp.Close();
			  	}
			  	catch(Exception) {
					sp.DtrEnable=true;
					Label.Invoke(delSetText, "Errore chiusura porta.");
					if (h!=null) h(this,false);
			  	}
			  	finally {
					sp.DtrEnable=true;
					Label.Invoke(delSetText, "Aggiornamento eseguito con successo!");
					if (h!=null) h(this,true);
			  	}
				return;
			}
			else
				sp.DtrEnable=true;
			// Reached only when the port is still closed after the open attempt.
			if (h!=null) h(this,false);
		}

		/// <summary>
		/// Used on every abort path. A Close exception is swallowed so that the failure report that
		/// follows is still sent.
		/// </summary>
		private void ClosePort() {
			sp.DtrEnable=true;
			if(sp.IsOpen) {
			  	try {
					sp.Close();
			  	}
			  	catch(Exception) {}
			} 			
		}
		
		/// <summary>
		/// Sends the first frame, then waits the full 3 s. The loop has no reply check, so only
		/// TimerProc (which turns Reset into Timeout without a message) or a port error in
		/// BytesToRead ends it. With bMaster false it repeats the Init handshake and sends a second
		/// frame with the same fixed wait. The result is true even when the waits end by timeout;
		/// it is false only when the port is closed or Init fails.
		/// </summary>
		private bool HardwareReset(bool bMaster) {
			DelegateStringParameter delSetText=new DelegateStringParameter(SetText);
			DelegateStringParameter delAddText=new DelegateStringParameter(AddText);
			
			if(sp.IsOpen) 
			{
				Label.Invoke(delSetText, "Reset...");
				iStato=Programmer.StatoConnessione.Reset;
				WriteComm(new byte[] {0x02, 0x00, 0x00, 0x03, 0x03, 0x00, 0x00});
			  	time.Change(3000,Timeout.Infinite);
			  	while(iStato== Programmer.StatoConnessione.Reset)
			  	{
			  		if(BytesToRead()>0){
						string strRisposta=sp.ReadExisting();
						// Bytes are collected here but never inspected.
						sbRisposta.Append(strRisposta);
			  		}
			  		Application.DoEvents();
			  	}
			  	
			  	if(bMaster)
					return true;
			  	
			  	if(!Init())
					return false;
			
				time.Change(Timeout.Infinite,1000);				
				Label.Invoke(delSetText, "Start...");
				iStato=Programmer.StatoConnessione.Reset;
				WriteComm(new byte[] {0x04, 0x00, 0x00, 0x03, 0x03, 0x01, 0x00, 0x00, 0x00});
				time.Change(3000,Timeout.Infinite);
			  	while(iStato== Programmer.StatoConnessione.Reset)
			  		Application.DoEvents();
				time.Change(Timeout.Infinite,1000);
				Label.Invoke(delAddText, " eseguito");
				// Clears the Timeout left by the timer, so the next step starts from StandBy.
				iStato=Programmer.StatoConnessione.StandBy;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Pauses for pause milliseconds while pumping messages. It uses the Reset state so that
		/// TimerProc ends the wait without reporting a timeout.
		/// </summary>
		private void WaitFor(int pause)
		{
			DelegateStringParameter delSetText=new DelegateStringParameter(SetText);
			Label.Invoke(delSetText, "Attendere...");
			iStato=Programmer.StatoConnessione.Reset;
		  	time.Change(pause,Timeout.Infinite);
		  	while(iStato== Programmer.StatoConnessione.Reset)
		  		Application.DoEvents();
	  		time.Change(Timeout.Infinite,1000);
	  		iStato=Programmer.StatoConnessione.StandBy;
		}
		
		/// <summary>
		/// Handshake: sends a single 'U' and succeeds only when one ReadExisting chunk is exactly
		/// 'U' within 2 s. A write failure sets Error and ends the loop at once. Any other ending
		/// (timeout or other text) returns false, and the state is put back to StandBy for the next
		/// step.
		/// </summary>
		private bool Init()
		{
			DelegateStringParameter delSetText=new DelegateStringParameter(SetText);
			DelegateStringParameter delAddText=new DelegateStringParameter(AddText);
			
			if(sp.IsOpen) {
				Label.Invoke(delSetText, "Inizializzazione in corso ...");
				iStato=Programmer.StatoConnessione.Init;
				try {
					sp.Write("U");
				}
				catch(Exception) {
					iStato=Programmer.StatoConnessione.Error;
				}
			  	time.Change(2000,Timeout.Infinite);
			  	while(iStato== Programmer.StatoConnessione.Init)
			  	{
			  		// A chunk that is not exactly 'U' is dropped, so a 'U' that arrives together
			  		// with other bytes in one read does not count.
			  		if(BytesToRead()>0){
						String strRisposta=sp.ReadExisting();
						if(strRisposta.Equals("U"))
						{
							iStato=Programmer.StatoConnessione.StandBy;
							Label.Invoke(delAddText, " inizializzato.");
			  			}
			  		}
			  		Application.DoEvents();
			  	}
			  	time.Change(Timeout.Infinite,1000);
			  	if(iStato==Programmer.StatoConnessione.StandBy)
					return true;
			  	else
			  	{
			  		iStato=Programmer.StatoConnessione.StandBy;
					return false;
			  	}
			}
			return false;
		}
		
		/// <summary>
		/// Succeeds when any CRLF appears in the reply. The first wait is 3 s, and each chunk
		/// without a CRLF rearms the timer for 10 s, so a slow erase that keeps sending bytes is
		/// not cut short.
		/// </summary>
		private bool FullErase()
		{
			DelegateStringParameter delSetText=new DelegateStringParameter(SetText);
			DelegateStringParameter delAddText=new DelegateStringParameter(AddText);
			
			if (sp.IsOpen) {
				Label.Invoke(delSetText, "Cancellazione memoria in corso...");
				iStato=Programmer.StatoConnessione.WaitRxData;
				WriteComm(new byte[] {0x01, 0x00, 0x00, 0x03, 0x07, 0x00});
			  	time.Change(3000,Timeout.Infinite);
			  	while(iStato==Programmer.StatoConnessione.WaitRxData)
			  	{
					Application.DoEvents();
			  		if(BytesToRead()>0){
						string strRisposta=sp.ReadExisting();
						sbRisposta.Append(strRisposta);
						if(sbRisposta.ToString().IndexOf("\r\n")==-1){
							time.Change(10000,Timeout.Infinite);
						}
						else {
			  				Label.Invoke(delAddText, " cancellata.");
							iStato=Programmer.StatoConnessione.StandBy;
						}
					}
				}
			  	time.Change(Timeout.Infinite,1000);
			  	if(iStato==Programmer.StatoConnessione.StandBy)
					return true;
			  	else {
			  		iStato=Programmer.StatoConnessione.StandBy;
					return false;
			  	}
			} 
			return false;
		}

		/// <summary>
		/// Sends binfile in blocks of up to 128 bytes. Each frame holds the length, the offset high
		/// byte, the offset low byte, a zero byte, the data and a last byte that WriteComm fills
		/// with the checksum. A block counts as written once '.\r\n' appears in the reply; any
		/// other ending stops the loop and returns false. A 5000-byte image takes 39 blocks of 128
		/// bytes and one of 8.
		/// </summary>
		private bool QuickProgramming()
		{
			DelegateBoolParameter delProgBarVisible=new DelegateBoolParameter(ModifyVisibleStatus);
			DelegateIntParameter delSetValue=new DelegateIntParameter(SetValue);
			DelegateIntParameter delSetMaxValue=new DelegateIntParameter(SetMaxValue);
			DelegateVoidParameter delIncValue=new DelegateVoidParameter(IncValue);
			DelegateStringParameter delSetText=new DelegateStringParameter(SetText);
			DelegateStringParameter delAddText=new DelegateStringParameter(AddText);
			
			if(sp.IsOpen) {
				Label.Invoke(delSetText, "Programmazione in corso...");
				int len=128;
				int i=1;
				int iNumMemVisitato=0;
				int progressivo=0;
				ProgressBar.Invoke(delProgBarVisible, true);				
				// One bar step per 20 blocks, plus one: 5000 bytes gives 5000/128=39, then
				// 39/20=1, so the maximum is 2.
				int maxValue=binfile.Length/128/20+1;
				ProgressBar.Invoke(delSetMaxValue, maxValue);
				ProgressBar.Invoke(delSetValue, iNumMemVisitato);
				while(progressivo<binfile.Length)
				{
					iStato=Programmer.StatoConnessione.Programming;
					// The last block takes the remainder: at offset 4992 of 5000, len is 8.
					len=(binfile.Length-progressivo)>=128?128:(binfile.Length-progressivo);
					// Four header bytes, the data, and one trailing byte for the checksum.
					byte[] buf=new byte[len+5];
					Array.Copy(binfile, progressivo , buf, 4, len);
					buf[0]=(byte)len;
					// The offset is split into two bytes, so it travels as a 16-bit value: offset
					// 384 gives 0x01 and 0x80.
					buf[1]=(byte) (progressivo/256);
					buf[2]=(byte) (progressivo%256);
					buf[3]=0x00;
					buf[buf.GetUpperBound(0)]=0x00;
					WriteComm(buf);
				  	// Allows 3 s for the first reply bytes, then 10 s after each chunk that does
				  	// not yet hold the end marker.
				  	time.Change(3000,Timeout.Infinite);
				  	while(iStato==Programmer.StatoConnessione.Programming)
				  	{
				  		Application.DoEvents();
				  		if(BytesToRead()>0){
							string strRisposta=sp.ReadExisting();
							sbRisposta.Append(strRisposta);
							if(sbRisposta.ToString().IndexOf(".\r\n")==-1)
								time.Change(10000,Timeout.Infinite);
							else 
								iStato=Programmer.StatoConnessione.StandBy;
						}
					}
				  	if(iStato==Programmer.StatoConnessione.StandBy) {
				  		// The bar moves when i reaches a new multiple of 20: i=20 makes
				  		// iNumMemVisitato 1 and adds a step, while i=21..39 add none.
				  		if(!(i/20==iNumMemVisitato)) {
				  			iNumMemVisitato=i/20;
				  			ProgressBar.Invoke(delIncValue);
				  		}
						i++;
						// The offset moves on only after a block is acknowledged.
						progressivo+=len;
					}
				  	else {
				  		break;
				  	}
				}	
			  	time.Change(Timeout.Infinite,1000);
			  	if(iStato==Programmer.StatoConnessione.StandBy)
			  	{
					// Fills the bar to its maximum, however many steps were added.
					ProgressBar.Invoke(delSetValue, maxValue);
					Label.Invoke(delAddText, " eseguita.");
					return true;
			  	} else {
			  		iStato=Programmer.StatoConnessione.StandBy;
					return false;
				}
			}
			return false;
		}

		/// <summary>
		/// Reads back each block written by QuickProgramming and compares it with binfile. For each
		/// block it sends a request with the start and end offsets. It drops the echoed command if
		/// the reply starts with it, then waits until the reply splits into one line per 16 bytes
		/// plus the empty piece after the last CRLF. The text after '=' on each line is joined and
		/// compared with the uppercase hex of the block. A mismatch sets Error and shows the block
		/// number on the label.
		/// </summary>
		private bool Verify()
		{
			DelegateBoolParameter delProgBarVisible=new DelegateBoolParameter(ModifyVisibleStatus);
			DelegateIntParameter delSetValue=new DelegateIntParameter(SetValue);
			DelegateIntParameter delSetMaxValue=new DelegateIntParameter(SetMaxValue);
			DelegateVoidParameter delIncValue=new DelegateVoidParameter(IncValue);
			DelegateStringParameter delSetText=new DelegateStringParameter(SetText);
			DelegateStringParameter delAddText=new DelegateStringParameter(AddText);
			
			if(sp.IsOpen) {
				Label.Invoke(delSetText, "Verifica in corso...");
				int len=128;
				int i=1;
				int iNumMemVisitato=0;
				int progressivo=0;
				ProgressBar.Invoke(delProgBarVisible, true);
				int maxValue=binfile.Length/128/20+1;
				ProgressBar.Invoke(delSetMaxValue, maxValue);
				ProgressBar.Invoke(delSetValue, iNumMemVisitato);
				while(progressivo<binfile.Length)
				{
					len=(binfile.Length-progressivo)>=128?128:(binfile.Length-progressivo);
					
					// One reply line per 16 bytes, rounded up: 128 bytes give 8 lines, and an
					// 8-byte tail gives 1.
					int nByteToRead=(len/16);
					if((len%16)>0)
						nByteToRead++;
					byte[] buf=new byte[10] {0x05, 0x00, 0x00, 0x04, 0x00 ,0x00 ,0x00, 0x00, 0x00, 0x00};
					buf[4]=(byte) (progressivo/256);
					buf[5]=(byte) (progressivo%256);
					// The end offset is inclusive: offset 256 with len 128 gives start bytes 0x01
					// 0x00 and end bytes 0x01 0x7F.
					buf[6]=(byte) ((progressivo+len-1)/256);
					buf[7]=(byte) ((progressivo+len-1)%256);
					// Set before WriteComm, so an Error from a failed write is not overwritten and
					// ends the wait at once.
					iStato=Programmer.StatoConnessione.Verifing;
					string verifyCmd=WriteComm(buf);
					time.Change(3000,Timeout.Infinite);
					while(iStato==Programmer.StatoConnessione.Verifing)
					{
						Application.DoEvents();
						if(BytesToRead()>0){
							// Each incoming chunk allows another 3 s.
							time.Change(3000,Timeout.Infinite);
							string strRisposta=sp.ReadExisting();
							sbRisposta.Append(strRisposta);
							// The device may echo the command back; it is removed so that the line
							// count covers only data lines.
							if ( sbRisposta.ToString().StartsWith(verifyCmd+"\r\n") ) 
								sbRisposta.Replace(verifyCmd+"\r\n","");
							
							string strTmpRx = sbRisposta.ToString().Replace("\r\n","\n");					

							string[] astrTmpRx = strTmpRx.Split("\n".ToCharArray());
							// With 8 data lines each ending in CRLF, Split yields 9 pieces and the
							// last is empty; fewer pieces means more data is still coming.
							if ( astrTmpRx.Length == ( nByteToRead + 1 ) ) {
								time.Change(Timeout.Infinite,1000);
								//controllo stringa ricevuta x stringa inviata
								for ( int t=0; t < astrTmpRx.Length-1; t++ )
									astrTmpRx[t]=astrTmpRx[t].Remove(0,astrTmpRx[t].IndexOf("=")+1);
								// Joins only the first nByteToRead pieces, leaving out the empty
								// tail.
								strTmpRx=string.Join("",astrTmpRx,0,nByteToRead);
                	    
								// Uses the same uppercase two-digit hex as the device lines, so
								// the strings compare directly.
								string strTmpTx=ConvertToString(binfile,progressivo,len);
                	    
								if (strTmpTx.Equals(strTmpRx))
									iStato = Programmer.StatoConnessione.StandBy/*continua la lettura */;
								else {
									iStato = Programmer.StatoConnessione.Error;
									Label.Invoke(delAddText, string.Format(" ... errore: numero pacchetto: {0}", i.ToString()) );
								}
							}
						}
					}
					if(iStato==Programmer.StatoConnessione.StandBy) {
						if(!(i/20==iNumMemVisitato)) {
							iNumMemVisitato=i/20;
							ProgressBar.Invoke(delIncValue);
						}
						i++;
						progressivo+=len;
					}
					else {
						break;
					}
				}
			  	time.Change(Timeout.Infinite,1000);
			  	// Once the port was open, the bar is hidden on every outcome.
			  	ProgressBar.Invoke(delProgBarVisible, false);
			  	if(iStato==Programmer.StatoConnessione.StandBy)
			  	{
					ProgressBar.Invoke(delSetValue, maxValue);
					Label.Invoke(delAddText, " eseguita.");
					return true;
			  	} else
			  	 if(iStato==Programmer.StatoConnessione.Timeout)
			  	{
		  			iStato=Programmer.StatoConnessione.StandBy;
		  			return false;
			  	}
			  	 else {
			  		iStato=Programmer.StatoConnessione.StandBy;
					return false;
				}
				
			}
			return false;
			
		}
		
		/// <summary>
		/// Makes two reads. After the '=' of the first reply, 'FFFFFF' returns true at once.
		/// Otherwise the first two hex characters are dropped and the rest is parsed as an address,
		/// so '0012AB' becomes 0x12AB = 4779. The second read covers five bytes starting 9 below
		/// that address, here 4770 to 4774. It passes only if the text after '=' equals a fixed
		/// string; otherwise a warning goes to the label and the result is false.
		/// </summary>
		private bool SoftwareVerify()
		{
			DelegateStringParameter delSetText=new DelegateStringParameter(SetText);
			
			if(sp.IsOpen) {
				Label.Invoke(delSetText, "Verifica compatibilità sw...");
				int start=0;
				int nByteToRead=3;
				byte[] buf=new byte[10] {0x05, 0x00, 0x00, 0x04, 0x00 ,0x00 ,0x00, 0x02, 0x00, 0x00};
				iStato=Programmer.StatoConnessione.Reading;
				string verifyCmd=WriteComm(buf);
				while(iStato==Programmer.StatoConnessione.Reading)
				{
					Application.DoEvents();
					if(BytesToRead()>0){
						time.Change(3000,Timeout.Infinite);
						string strRisposta=sp.ReadExisting();
						sbRisposta.Append(strRisposta);
						if (sbRisposta.ToString().StartsWith(verifyCmd+"\r\n") ) 
							sbRisposta.Replace(verifyCmd+"\r\n","");
						
						// One CRLF-ended line is expected once the echo is removed; its CRLFs are
						// stripped before parsing.
						if(sbRisposta.ToString().IndexOf("\r\n")>=0) {
							time.Change(Timeout.Infinite,1000);
							string strRisposta1=sbRisposta.ToString().Replace("\r\n","");
							strRisposta1=strRisposta1.Remove(0, strRisposta1.IndexOf("=")+1);
							if(strRisposta1.Equals("FFFFFF"))
								return true;
							strRisposta1=strRisposta1.Remove(0, 2);
							start=int.Parse(strRisposta1, System.Globalization.NumberStyles.HexNumber);
							iStato=Programmer.StatoConnessione.StandBy;
						}
					}
				}
				if(iStato!=Programmer.StatoConnessione.StandBy)
				{
		  			iStato=Programmer.StatoConnessione.StandBy;
					return false;
				}
				start-=9;
				nByteToRead=5;
				buf=new byte[10] {0x05, 0x00, 0x00, 0x04, 0x00 ,0x00 ,0x00, 0x00, 0x00, 0x00};
				buf[4]=(byte) (start/256);
				buf[5]=(byte) (start%256);
				buf[6]=(byte) ((start+nByteToRead-1)/256);
				buf[7]=(byte) ((start+nByteToRead-1)%256);		
				iStato=Programmer.StatoConnessione.Reading;
				verifyCmd=WriteComm(buf);
				time.Change(3000,Timeout.Infinite);
				while(iStato==Programmer.StatoConnessione.Reading)
				{
					Application.DoEvents();
					if(BytesToRead()>0){
						time.Change(3000,Timeout.Infinite);
						string strRisposta=sp.ReadExisting();
						sbRisposta.Append(strRisposta);
						if (sbRisposta.ToString().StartsWith(verifyCmd+"\r\n") ) 
							sbRisposta.Replace(verifyCmd+"\r\n","");
						
						if(sbRisposta.ToString().IndexOf("\r\n")>=0) {
							time.Change(Timeout.Infinite,1000);
							string strRisposta1=sbRisposta.ToString().Replace("\r\n","");
							strRisposta1=strRisposta1.Remove(0, strRisposta1.IndexOf("=")+1);
							if(strRisposta1.Equals("4711397522"))
								iStato=Programmer.StatoConnessione.StandBy;
							else
								iStato=Programmer.StatoConnessione.Error;
						}
					}
				}		
			  	time.Change(Timeout.Infinite,1000);
			  	if(iStato==Programmer.StatoConnessione.StandBy)
					return true;
			  	else 
			  	{
					Label.Invoke(delSetText, "Attenzione! Aggiornamento software incompatibile con il dispositivo...");
			  		iStato=Programmer.StatoConnessione.StandBy;
					return false;
			  	}
			} 
			return false;
		}

		/// <summary>
		/// Sends a frame with end1 and end2 in bytes 6 and 7, then classifies the reply. '.\r\n'
		/// means success. A CRLF without the dot before it sets Error and adds a label message. A
		/// chunk with neither rearms a 10 s wait. A timeout also returns false and leaves the
		/// message to TimerProc.
		/// </summary>
		private bool BlankCheck(byte end1, byte end2)
		{
			DelegateStringParameter delSetText=new DelegateStringParameter(SetText);
			DelegateStringParameter delAddText=new DelegateStringParameter(AddText);
			
			if(sp.IsOpen) {
				Label.Invoke(delSetText, "Blank check...");
				iStato=Programmer.StatoConnessione.WaitRxData;
				byte[] buf=new byte[] {0x05, 0x00, 0x00, 0x04, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00};
				buf[6]=end1;
				buf[7]=end2;
				WriteComm(buf);

			  	time.Change(3000,Timeout.Infinite);
			  	while(iStato==Programmer.StatoConnessione.WaitRxData)
			  	{
			  		Application.DoEvents();
			  		if(BytesToRead()>0){
						string strRisposta=sp.ReadExisting();
						sbRisposta.Append(strRisposta);
						// The dot is checked first, because '.\r\n' also contains '\r\n'.
						if(sbRisposta.ToString().IndexOf(".\r\n")!=-1)
							iStato=Programmer.StatoConnessione.StandBy;
						else if (sbRisposta.ToString().IndexOf("\r\n")!=-1) 
							iStato=Programmer.StatoConnessione.Error;
			  			else
							time.Change(10000,Timeout.Infinite);
			  		}
				}
			  	time.Change(Timeout.Infinite,1000);
			  	if(iStato==Programmer.StatoConnessione.StandBy)
			  	{
					Label.Invoke(delAddText, " eseguito.");
					return true;
			  	} 
			  	else if(iStato==Programmer.StatoConnessione.Error)
			  	{
					Label.Invoke(delAddText, " errore blank check!");
			  		iStato=Programmer.StatoConnessione.StandBy;
					return false;
			  	} 
			  	else {
			  		iStato=Programmer.StatoConnessione.StandBy;
					return false;
			  	}
			} 
			return false;
		}
		
		/// <summary>
		/// Verifica e setta BLJB
		/// </summary>
		private bool SetBljb() 
		{
			// Reads a status value by parsing as hex the two characters just before the first '.'
			// in the reply. If bit 0x40 is set, it returns true without writing. Otherwise it
			// sends a second frame and succeeds on '.\r\n'. For example, '4A' gives 0x4A, which
			// has the 0x40 bit set, so nothing is written.
			DelegateStringParameter delSetText=new DelegateStringParameter(SetText);
			DelegateStringParameter delAddText=new DelegateStringParameter(AddText);
			
			if(sp.IsOpen) {
				int i=0;
				Label.Invoke(delSetText, "Lettura stato BLJB...");
				iStato=Programmer.StatoConnessione.WaitRxData;
				WriteComm(new Byte[] { 0x02, 0x00, 0x00, 0x05, 0x0b ,0x00 ,0x00});
			  	time.Change(3000,Timeout.Infinite);
		  		while(iStato==Programmer.StatoConnessione.WaitRxData) {
		  			Application.DoEvents();
		  			if(BytesToRead()>0) {
						string strRisposta=sp.ReadExisting();
						sbRisposta.Append(strRisposta);
						if(sbRisposta.ToString().IndexOf(".\r\n")!=-1) {
							iStato=Programmer.StatoConnessione.StandBy;
							int iIndex=sbRisposta.ToString().IndexOf(".");
							// The two characters before the first '.' must be hex digits, or
							// int.Parse throws.
							String str=sbRisposta.ToString().Substring(iIndex-2, 2);
							i=int.Parse(str, System.Globalization.NumberStyles.HexNumber);
						}
			  		}
				}
			  	
			  	time.Change(Timeout.Infinite,1000);
			  	if(iStato!=Programmer.StatoConnessione.StandBy)
			  	{
					Label.Invoke(delAddText, " errore di esecuzione... esecuzione interrotta.");
					iStato=Programmer.StatoConnessione.StandBy;
					return false;
			  	}
			  	else if((i&0x40) == 0x40) {
					// The bit is already set, so the second frame is skipped.
					Label.Invoke(delAddText, " BLJB già rimosso.");
			  		return true;
			  	}
			  	else {

					Label.Invoke(delAddText, " rimozione BLJB...");
					iStato=Programmer.StatoConnessione.WaitRxData;
					WriteComm(new Byte[] { 0x03, 0x00, 0x00, 0x03, 0x0a,0x04 , 0x01, 0x00});
				  	time.Change(3000,Timeout.Infinite);
			  		while(iStato==Programmer.StatoConnessione.WaitRxData) {
			  			Application.DoEvents();
			  			if(BytesToRead()>0) {
							string strRisposta=sp.ReadExisting();
							sbRisposta.Append(strRisposta);
							if(sbRisposta.ToString().IndexOf(".\r\n")!=-1) {
								iStato=Programmer.StatoConnessione.StandBy;
							}
			  			}
					}
				  	time.Change(Timeout.Infinite,1000);
				  	if(iStato==Programmer.StatoConnessione.StandBy)
				  	{
						Label.Invoke(delAddText, " eseguito.");
						return true;
				  	}
				  	else {
				  		iStato=Programmer.StatoConnessione.StandBy;
						return false;
				  	}
			  	}
			} 
			return false;
		}

		/// <summary>
		/// Returns the uppercase two-digit hex of _ilen bytes starting at _ipos, so {0x0A, 0xFF}
		/// gives '0AFF'. An _ilen of 0 gives an empty string.
		/// </summary>
		private String ConvertToString(byte[] b, int _ipos, int _ilen) {
			StringBuilder str=new StringBuilder();
			for (int i = 0; i < _ilen; i++) {
				string strByte = string.Format("{0:x2}",b[i+_ipos]);
				str.Append(strByte.ToUpper());
			}
			return str.ToString();
		}

		/// <summary>
		/// Sends one fixed frame and succeeds when '.\r\n' arrives within 3 s; a timeout or port
		/// error returns false.
		/// </summary>
		private bool SetLock() {
			DelegateStringParameter delSetText=new DelegateStringParameter(SetText);
			DelegateStringParameter delAddText=new DelegateStringParameter(AddText);
			
			if(sp.IsOpen) {
				Label.Invoke(delSetText, "Lock programma in corso...");
				iStato=Programmer.StatoConnessione.WaitRxData;
				WriteComm(new Byte[] { 0x02, 0x00, 0x00, 0x03, 0x05 ,0x01 , 0x00});
			  	time.Change(3000,Timeout.Infinite);
		  		while(iStato==Programmer.StatoConnessione.WaitRxData) {
		  			if(BytesToRead()>0) {
						string strRisposta=sp.ReadExisting();
						sbRisposta.Append(strRisposta);
						if(sbRisposta.ToString().IndexOf(".\r\n")!=-1) {
							Label.Invoke(delAddText, " eseguito.");
							iStato=Programmer.StatoConnessione.StandBy;
						}
			  		}
				}
			  	time.Change(Timeout.Infinite,1000);
			  	if(iStato==Programmer.StatoConnessione.StandBy)
					return true;
			  	else {
			  		iStato=Programmer.StatoConnessione.StandBy;
					return false;
			  	}
			} 
			return false;
		}
		
		/// <summary>
		/// Follows the same pattern as SetLock with a different fixed frame, appending 'eseguito.'
		/// to the label on success.
		/// </summary>
		private bool ClearBSB() {
			DelegateStringParameter delSetText=new DelegateStringParameter(SetText);
			DelegateStringParameter delAddText=new DelegateStringParameter(AddText);
			
			if(sp.IsOpen) {
				Label.Invoke(delSetText, "Reset BSB in corso... ");
				iStato=Programmer.StatoConnessione.WaitRxData;
				WriteComm(new Byte[] { 0x03, 0x00, 0x00, 0x03, 0x06 ,0x00 , 0x00 , 0x00});
			  	time.Change(3000,Timeout.Infinite);
		  		while(iStato==Programmer.StatoConnessione.WaitRxData) {
		  			if(BytesToRead()>0) {
						string strRisposta=sp.ReadExisting();
						sbRisposta.Append(strRisposta);
						if(sbRisposta.ToString().IndexOf(".\r\n")!=-1) {
							Label.Invoke(delAddText, "eseguito.");
							iStato=Programmer.StatoConnessione.StandBy;
						}
		  			}
				}
			  	time.Change(Timeout.Infinite,1000);
			  	if(iStato==Programmer.StatoConnessione.StandBy)
					return true;
			  	else {
			  		iStato=Programmer.StatoConnessione.StandBy;
					return false;
				}
			} 
			return false;
		}
		
		/// <summary>
		/// Clears sbRisposta, writes a checksum into the last byte of b, and sends ':' followed by
		/// the uppercase hex of every byte. The array is changed in place. The sent text is
		/// returned so that Verify and SoftwareVerify can strip the device echo. Every caller sets
		/// its wait state before calling, so the Error set on an exception ends that caller's wait
		/// loop at once; the return value is then null.
		/// </summary>
		private string WriteComm(Byte[] b)
		{
			if(sbRisposta.Length>0)
				sbRisposta.Remove(0, sbRisposta.Length);			
			try {
				StringBuilder str=new StringBuilder(":");
				int Somma=0;
				for (int i = 0; i < b.Length-1; i++) {
					Somma+=b[i];
					Somma%=256;
				}
				// The checksum makes all bytes sum to 0 mod 256. For {0x02,0,0,0x03,0x03,0x00,_},
				// the sum is 8, giving 0xF8 and the text ':020000030300F8'. A sum of zero gives
				// (byte)256, which is 0.
				b[b.Length-1]=(byte)(256-Somma);
				
				for (int i = 0; i < b.Length; i++) {
					string strByte = string.Format("{0:x2}",b[i]);
					str.Append(strByte.ToUpper());
				}
				sp.Write(str.ToString());
				return str.ToString();
			}
			catch(Exception e) {
				strLogTest=string.Format("##)Si è verificato il seguente errore: {0}", e.Message);
				iStato=Programmer.StatoConnessione.Error;
				return null;
			}
		}

		/// <summary>
		/// Byte ricevuti da leggere; se la porta non risponde più (scheda staccata) la connessione va in errore.
		/// </summary>
		private int BytesToRead()
		{
			try {
				return sp.BytesToRead;
			}
			catch(Exception) {
				// Setting Error here ends the wait loop that is polling.
				iStato=Programmer.StatoConnessione.Error;
				return 0;
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread when an armed wait expires. It disarms the timer and,
		/// unless the step has already reached StandBy, sets Timeout. The red ' errore di timeout!'
		/// message is skipped for Reset, which WaitFor and HardwareReset use as a plain delay.
		/// </summary>
		private void TimerProc(object state)
		{
			time.Change(Timeout.Infinite,1000);
			if(iStato!=Programmer.StatoConnessione.StandBy) {
			  	if(iStato!=Programmer.StatoConnessione.Reset) {
		  			DelegateColorParameter delSetForeColor=new DelegateColorParameter(SetForeColor);
					Label.Invoke(delSetForeColor, Color.DarkRed);
		  			DelegateStringParameter delAddText=new DelegateStringParameter(AddText);
					Label.Invoke(delAddText, " errore di timeout!");
			  	}
			  	iStato=Programmer.StatoConnessione.Timeout;
		  	}
		}
		#region enum
		
		/// <summary>
		/// States shared between the step loops and TimerProc. StandBy is the idle and success
		/// state. Timeout comes only from TimerProc. Error comes from port failures, a rejected
		/// reply or a verify mismatch.
		/// </summary>
		enum StatoConnessione {
			StandBy,
			Init,
			Erase,
			Programming,
			Reset,
			AutoProgramming,
			Timeout,
			WaitRxData,
			Error,
			Verifing,
			Reading
		};
		#endregion
	}
}
