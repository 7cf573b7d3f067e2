/*
 * Runs whole upgrades of frmMain against the simulated board and checks the OnProg results, the
 * log label, the program button and the board's flash file. Failures are forced by a missing port,
 * by a simulator option, and by killing the simulator when the log reaches a chosen step.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MicroUpgrade.Tests
{
	public class ProgrammerTests
	{
		[Fact]
		public void Aggiorna_ScriveLImmagineNellaFlashAncheLaSecondaVolta()
		{
			using (Scheda scheda = new Scheda(""))
			{
				frmMain frm = Finestre.Apri(scheda.Porta);
				byte[] bin = Finestre.Campo<byte[]>(frm, "binfile");
				// The image must be longer than one 128-byte packet and end with a partial one, so
				// the flash comparison below covers a short last packet.
				Assert.True(bin.Length > 128 && bin.Length % 128 != 0);
				for (int i = 0; i < 2; i++)
				{
					// Two runs check that the form can start a second upgrade after the first, and
					// each run must report exactly one true result.
					Assert.Equal("T", Finestre.Aggiorna(frm));
					Assert.Equal("Aggiornamento eseguito con successo!", Finestre.Campo<Label>(frm, "lblLog").Text);
					Assert.True(Finestre.Campo<Button>(frm, "btnProg").Enabled);
				}
				byte[] flash = File.ReadAllBytes(scheda.FileFlash);
				Assert.Equal(bin, flash.Take(bin.Length));
				// Nothing may be written past the image, so the rest of the flash keeps its erased
				// value.
				Assert.All(flash.Skip(bin.Length), b => Assert.Equal(0xFF, b));
				frm.Close();
			}
		}

		[Fact]
		public void Aggiorna_PortaChiusaVerificaErrataESchedaStaccata()
		{
			frmMain frm = Finestre.Apri("/dev/porta_inesistente");
			Assert.Equal("F", Finestre.Aggiorna(frm));
			Assert.Equal("Errore apertura porta.", Finestre.Campo<Label>(frm, "lblLog").Text);
			Assert.Equal(Color.DarkRed, Finestre.Campo<Label>(frm, "lblLog").ForeColor);
			frm.Close();

			using (Scheda scheda = new Scheda("--cella-guasta 0x85"))
			{
				frm = Finestre.Apri(scheda.Porta);
				// Only the absence of a true result is required, so any number of false results
				// passes.
				Assert.DoesNotContain("T", Finestre.Aggiorna(frm));
				Assert.Equal("Verifica in corso... ... errore: numero pacchetto: 2", Finestre.Campo<Label>(frm, "lblLog").Text);
				Assert.True(Finestre.Campo<Button>(frm, "btnProg").Enabled);
				frm.Close();
			}

			// la scheda si stacca prima di una scrittura (inizio programmazione) o durante un'attesa (reset):
			// l'aggiornamento fallisce e il programma resta aperto
			foreach (string strPasso in new[] { "Programmazione in corso...", "Reset..." })
				using (Scheda scheda = new Scheda(""))
				{
					frm = Finestre.Apri(scheda.Porta);
					Label lblLog = Finestre.Campo<Label>(frm, "lblLog");
					// Kills the simulator when the log shows the chosen step; for Reset the kill
					// waits 500 ms on a pool thread so that it happens during the wait. The later
					// Dispose from using does no harm, since it skips a process that has exited
					// and File.Delete ignores a missing file.
					lblLog.TextChanged += (s, e) => {
						if (lblLog.Text != strPasso) return;
						if (strPasso == "Reset...") ThreadPool.QueueUserWorkItem(o => { Thread.Sleep(500); scheda.Dispose(); });
						else scheda.Dispose();
					};
					Assert.Equal("F", Finestre.Aggiorna(frm));
					Assert.True(Finestre.Campo<Button>(frm, "btnProg").Enabled);
					frm.Close();
				}
		}
	}
}
