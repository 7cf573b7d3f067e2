using System;
using System.Drawing;
using System.IO;
using System.Linq;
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
				Assert.True(bin.Length > 128 && bin.Length % 128 != 0);
				for (int i = 0; i < 2; i++)
				{
					Assert.StartsWith("T", Finestre.Aggiorna(frm));
					Assert.Equal("Aggiornamento eseguito con successo!", Finestre.Campo<Label>(frm, "lblLog").Text);
					Assert.True(Finestre.Campo<Button>(frm, "btnProg").Enabled);
				}
				byte[] flash = File.ReadAllBytes(scheda.FileFlash);
				Assert.Equal(bin, flash.Take(bin.Length));
				Assert.All(flash.Skip(bin.Length), b => Assert.Equal(0xFF, b));
				frm.Close();
			}
		}

		[Fact]
		public void Aggiorna_PortaChiusaEVerificaErrata()
		{
			frmMain frm = Finestre.Apri("/dev/porta_inesistente");
			Assert.DoesNotContain("T", Finestre.Aggiorna(frm));
			Assert.Equal("Errore apertura porta.", Finestre.Campo<Label>(frm, "lblLog").Text);
			Assert.Equal(Color.DarkRed, Finestre.Campo<Label>(frm, "lblLog").ForeColor);
			frm.Close();

			using (Scheda scheda = new Scheda("--cella-guasta 0x85"))
			{
				frm = Finestre.Apri(scheda.Porta);
				Assert.DoesNotContain("T", Finestre.Aggiorna(frm));
				Assert.Equal("Verifica in corso... ... errore: numero pacchetto: 2", Finestre.Campo<Label>(frm, "lblLog").Text);
				Assert.True(Finestre.Campo<Button>(frm, "btnProg").Enabled);
				frm.Close();
			}
		}
	}
}
