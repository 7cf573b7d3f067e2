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
			int cks = 0;
			foreach (byte b in bin) cks += b;

			frmMain frm = Finestre.Apri(null);
			Assert.Equal(String.Format("Aggiornamento << {0} ver. {1} >>", rm.GetString("Programma"), rm.GetString("Versione")), frm.Text);
			Assert.Equal(String.Format("File di aggiornamento: dim {0} bytes - cks {1:X}", bin.Length, cks), Finestre.Campo<Label>(frm, "lblProgram").Text);
			Assert.Equal("Porta COM1", Finestre.Campo<Label>(frm, "lblPort").Text);
			frm.Close();
		}
	}
}
