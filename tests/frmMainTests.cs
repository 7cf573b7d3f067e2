/*
 * Checks what frmMain shows at start-up, the help and exit menu items, and the port and stop-bit
 * settings, reading private fields by reflection and the settings key in the current user's
 * registry. Each test opens the form on an emptied key, so the defaults are COM1 and two stop
 * bits. Modal dialogs are answered by handlers queued with Finestre.Rispondi before the menu click
 * that opens them.
 */
using System;
using System.IO.Ports;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MicroUpgrade.Tests
{
	public class frmMainTests
	{
		[Fact]
		public void Avvio_TitoloFileEPortaDalleRisorseEDalRegistro()
		{
			ResourceManager rm = new ResourceManager("BinProg", typeof(frmMain).Assembly);
			byte[] bin = (byte[])rm.GetObject("BinMaster");
			// The checksum is the plain int sum of the image bytes, shown in uppercase hex: bytes
			// 0x10 and 0xF0 give 0x100, printed as cks 100.
			int cks = 0;
			foreach (byte b in bin) cks += b;

			frmMain frm = Finestre.Apri(null);
			Assert.Equal(String.Format("Aggiornamento << {0} ver. {1} >>", rm.GetString("Programma"), rm.GetString("Versione")), frm.Text);
			Assert.Equal(String.Format("File di aggiornamento: dim {0} bytes - cks {1:X}", bin.Length, cks), Finestre.Campo<Label>(frm, "lblProgram").Text);
			Assert.Equal("Porta COM1", Finestre.Campo<Label>(frm, "lblPort").Text);
			frm.Close();
		}

		[Fact]
		public void Aiuto_MostraLeIstruzioni()
		{
			frmMain frm = Finestre.Apri(null);
			string strTitolo = null, strTesto = null;
			Finestre.Rispondi(f => {
				strTitolo = f.Text;
				// The text comes from the private msgbox_text field, so the help box must be a
				// form that has that field.
				strTesto = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
				Finestre.Premi(f, "OK");
			});
			Finestre.Campo<MenuItem>(frm, "mnuHelp").PerformClick();
			Assert.Equal("Istruzioni preliminari per l'aggiornamento", strTitolo);
			Assert.StartsWith("Collegare la scheda da aggiornare (spenta) al PC", strTesto);
			frm.Close();
		}

		[Fact]
		public void Esci_ChiudeLaFinestra()
		{
			frmMain frm = Finestre.Apri(null);
			Finestre.Campo<MenuItem>(frm, "mnuExit").PerformClick();
			// Only IsDisposed is checked, because the menu item closes the form by itself.
			Assert.True(frm.IsDisposed);
		}

		[Fact]
		public void SelezionaPorta_OKSalvaAnnullaNoNomeVuotoRifiutato()
		{
			frmMain frm = Finestre.Apri(null);
			MenuItem mnuComName = Finestre.Campo<MenuItem>(frm, "mnuComName");
			string strIniziale = null;
			Finestre.Rispondi(f => {
				strIniziale = ((frmSetting)f).PortName;
				((frmSetting)f).PortName = "/dev/ttyS7";
				Finestre.Premi(f, "Annulla");
			});
			mnuComName.PerformClick();
			Assert.Equal("COM1", strIniziale);
			Assert.Equal("Porta COM1", Finestre.Campo<Label>(frm, "lblPort").Text);
			// Apri deleted the key, so this COM1 was written by the form itself, and Annulla left
			// it untouched.
			Assert.Equal("COM1", Registry.CurrentUser.OpenSubKey(Finestre.strChiave).GetValue("ComPort"));

			DialogResult drVuoto = DialogResult.Abort;
			Finestre.Rispondi(f => {
				((frmSetting)f).PortName = "";
				Finestre.Premi(f, "OK");
				// An empty name leaves DialogResult at None and the dialog open, so the same
				// handler can retry with a valid name.
				drVuoto = f.DialogResult;
				((frmSetting)f).PortName = "/dev/ttyS7";
				Finestre.Premi(f, "OK");
			});
			mnuComName.PerformClick();
			Assert.Equal(DialogResult.None, drVuoto);
			Assert.Equal("Porta /dev/ttyS7", Finestre.Campo<Label>(frm, "lblPort").Text);
			Assert.Equal("/dev/ttyS7", Registry.CurrentUser.OpenSubKey(Finestre.strChiave).GetValue("ComPort"));
			// OK stores the name in three places: the label, the registry and the Programmer.
			Assert.Equal("/dev/ttyS7", Finestre.Campo<Programmer>(frm, "prog").PortName);
			frm.Close();
		}

		[Fact]
		public void BitDiStop_SpostaIlSegnoSalvaERilegge()
		{
			frmMain frm = Finestre.Apri(null);
			MenuItem mnuStopBit1 = Finestre.Campo<MenuItem>(frm, "mnuStopBit1");
			Assert.True(Finestre.Campo<MenuItem>(frm, "mnuStopBit2").Checked);
			mnuStopBit1.PerformClick();
			// A second click on the item that is already checked must not clear it.
			mnuStopBit1.PerformClick();
			Assert.True(mnuStopBit1.Checked);
			Assert.False(Finestre.Campo<MenuItem>(frm, "mnuStopBit2").Checked);
			Assert.Equal("1", Registry.CurrentUser.OpenSubKey(Finestre.strChiave).GetValue("StopBits"));
			Assert.Equal(StopBits.One, Finestre.Campo<SerialPort>(Finestre.Campo<Programmer>(frm, "prog"), "sp").StopBits);
			frm.Close();

			// The form is built without Apri, so the saved key is kept and the new form must read
			// StopBits back from it.
			frmMain frmNuova = new frmMain();
			frmNuova.Show();
			Assert.True(Finestre.Campo<MenuItem>(frmNuova, "mnuStopBit1").Checked);
			Assert.Equal(StopBits.One, Finestre.Campo<SerialPort>(Finestre.Campo<Programmer>(frmNuova, "prog"), "sp").StopBits);
			frmNuova.Close();
		}
	}
}
