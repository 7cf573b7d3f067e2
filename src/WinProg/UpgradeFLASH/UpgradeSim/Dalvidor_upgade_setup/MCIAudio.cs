using System;
using System.Text;
using System.Runtime.InteropServices;

namespace MicroUpgrade
{
	/// \brief Evento dell'audio: strState è il testo dell'errore MCI.
	public delegate void MciEventHandler(object sender, string strState);

	/// <summary>
	/// Lettore dei file wav tramite i comandi stringa MCI di Windows (winmm.dll).
	/// </summary>
	public class MCIAudio
	{
		[DllImport("winmm.dll", CharSet = CharSet.Auto)]
		private static extern int mciSendString(string strCommand, StringBuilder strReturn, int iReturnLength, IntPtr hwndCallback);
		[DllImport("winmm.dll", CharSet = CharSet.Auto)]
		private static extern bool mciGetErrorString(int iError, StringBuilder strError, int iErrorLength);

		/// <summary>
		/// Raised with the MCI error text whenever a command fails, not only at the end of
		/// playback.
		/// </summary>
		public event MciEventHandler OnMciEndPlay;

		/// <summary>
		/// Every command addresses the alias "audio", so one file is open at a time. The
		/// milliseconds format is what MinSec expects.
		/// </summary>
		public void Open(string strFile)
		{
			SendCommand(String.Format("open \"{0}\" type waveaudio alias audio", strFile));
			SendCommand("set audio time format milliseconds");
		}
		public void Play()
		{
			SendCommand("play audio from 0");
		}
		public void Stop()
		{
			SendCommand("stop audio");
		}
		public void Close()
		{
			SendCommand("close audio");
		}
		public string Status()
		{
			return SendCommand("status audio mode");
		}
		public string Duration
		{
			get {return MinSec(SendCommand("status audio length"));}
		}
		public string Position
		{
			get {return MinSec(SendCommand("status audio position"));}
		}

		/// <summary>
		/// Milliseconds to mm:ss, so 125000 gives "02:05"; unparsable text gives "00:00".
		/// </summary>
		private string MinSec(string strMs)
		{
			int ms;
			int.TryParse(strMs, out ms);
			return String.Format("{0:00}:{1:00}", ms / 60000, ms / 1000 % 60);
		}

		// invia il comando e, se MCI risponde con un errore, ne passa il testo all'evento
		private string SendCommand(string strCommand)
		{
			StringBuilder sbRet = new StringBuilder(128);
			int iErr = mciSendString(strCommand, sbRet, sbRet.Capacity, IntPtr.Zero);
			if (iErr != 0 && OnMciEndPlay != null)
			{
				StringBuilder sbErr = new StringBuilder(128);
				mciGetErrorString(iErr, sbErr, sbErr.Capacity);
				OnMciEndPlay(this, sbErr.ToString());
			}
			return sbRet.ToString();
		}
	}
}
