/*
 * Defines a NativeWindow subclass whose WndProc passes every message unchanged to the base
 * handler.
 */
using System.Windows.Forms;

namespace BalloonCS
{
	internal class InPlaceTool :NativeWindow 
	{
		#region interop
		protected override void WndProc(ref Message m) 
		{
			base.WndProc (ref m);
			
		}	
	
	
		#endregion
		public InPlaceTool()
		{
		}
	}
}
