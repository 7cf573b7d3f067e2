using System;
using System.Windows.Forms;

namespace MicroUpgrade
{
	/// <summary>
	/// Label con il bordo 3D in rilievo.
	/// </summary>
	public class LabelRaised : System.Windows.Forms.Label
	{
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			ControlPaint.DrawBorder3D(e.Graphics, ClientRectangle, Border3DStyle.Raised);
		}
	}
}
