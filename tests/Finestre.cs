using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MicroUpgrade.Tests
{
	/// <summary>
	/// Aiuti dei test: apre frmMain come Main, ne legge i campi e risponde alle finestre modali.
	/// Il registro è quello della HOME temporanea data dal comando dei test.
	/// </summary>
	static class Finestre
	{
		/// <summary>
		/// Tests share this registry key and the forms, so they run one at a time.
		/// </summary>
		public const string strChiave = @"Software\Dalvidor\Upgrade";

		// frmMain come la crea Main, sul registro vuoto o con la porta data
		public static frmMain Apri(string strPorta)
		{
			// Removes the key first so each test starts from an empty registry.
			Registry.CurrentUser.DeleteSubKeyTree(strChiave, false);
			if (strPorta != null)
				Registry.CurrentUser.CreateSubKey(strChiave).SetValue("ComPort", strPorta);
			frmMain frm = new frmMain();
			frm.Show();
			return frm;
		}

		public static T Campo<T>(object o, string strNome)
		{
			// Reads a private instance field by name; a wrong name throws NullReferenceException.
			return (T)o.GetType().GetField(strNome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		// alla prossima finestra modale che si apre esegue la risposta
		public static void Rispondi(Action<Form> risposta)
		{
			EventHandler h = null;
			// The handler detaches itself before answering, so only the first modal form gets the
			// answer.
			h = delegate {
				foreach (Form f in Application.OpenForms)
					if (f.Modal) { Application.Idle -= h; risposta(f); return; }
			};
			Application.Idle += h;
		}

		public static void Premi(Form f, string strTesto)
		{
			foreach (Control c in f.Controls)
				if (c is Button && c.Text == strTesto) ((Button)c).PerformClick();
		}

		// Aggiorna e OK nella conferma; attende la fine del thread di programmazione e ne dà gli esiti di OnProg
		public static string Aggiorna(frmMain frm)
		{
			string strEsiti = "";
			Campo<Programmer>(frm, "prog").OnProg += (s, b) => strEsiti += b ? "T" : "F";
			Rispondi(f => Premi(f, "OK"));
			Campo<Button>(frm, "btnProg").PerformClick();
			Stopwatch sw = Stopwatch.StartNew();
			// Waits up to 60 s for the thread, then pumps once more so pending Invokes and events
			// land; one success gives "T".
			while (Campo<Thread>(frm, "tr").IsAlive && sw.ElapsedMilliseconds < 60000)
				Application.DoEvents();
			Application.DoEvents();
			return strEsiti;
		}
	}

	/// <summary>
	/// La scheda simulata di stubs/scheda.py, con la sua flash salvata in un file temporaneo.
	/// </summary>
	class Scheda : IDisposable
	{
		private Process p;
		public string Porta;
		public string FileFlash = Path.GetTempFileName();

		public Scheda(string strOpzioni)
		{
			// Four levels up from the build output.
			string strScript = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/scheda.py");
			ProcessStartInfo psi = new ProcessStartInfo("python3", String.Format("\"{0}\" \"{1}\" {2}", strScript, FileFlash, strOpzioni));
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			// LD_PRELOAD is dropped so it does not apply to the python child.
			psi.EnvironmentVariables.Remove("LD_PRELOAD");
			p = Process.Start(psi);
			// The script prints the port name as its first output line.
			Porta = p.StandardOutput.ReadLine();
		}

		public void Dispose()
		{
			if (!p.HasExited) { p.Kill(); p.WaitForExit(); }
			File.Delete(FileFlash);
		}
	}
}
