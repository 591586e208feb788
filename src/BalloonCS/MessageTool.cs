using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace BalloonCS
{
	/// <summary>
	/// This type is used for interop function calls and is not intended to be used
	/// directly from your code.
	/// </summary>
	internal class MessageTool :NativeWindow 
	{	
		const int WM_LBUTTONDOWN =0x201;
        public event BalloonCS.DeActivateEventHandler DeActivate;

		protected override void WndProc(ref Message m) 
		{
			// A left-button press raises DeActivate, if anyone subscribed, before the default
			// handling runs.
			if(m.Msg == WM_LBUTTONDOWN)
			{
				
				if(DeActivate != null)
					DeActivate();
			}
			base.WndProc (ref m);
				
		}
			
		
	}
}
